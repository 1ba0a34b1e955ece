/*
 * Describes a PC's hardware as texts; Empty sets every text to one placeholder and lists no
 * drives.
 */
namespace StreamBoost;

public sealed record PcHardwareInfo(
    string Cpu,
    string Gpu,
    string Memory,
    string Motherboard,
    string Windows,
    IReadOnlyList<PcDriveInfo> Drives,
    string NetworkAdapter)
{
    public static PcHardwareInfo Empty => new("확인 중", "확인 중", "확인 중", "확인 중", "확인 중", Array.Empty<PcDriveInfo>(), "확인 중");
}
