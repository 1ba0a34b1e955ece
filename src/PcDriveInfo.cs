/*
 * Describes one drive's capacity and derives used space, percentage and display strings from total
 * and free gigabytes.
 */
namespace StreamBoost;

public sealed record PcDriveInfo(
    string DriveLetter,
    string VolumeName,
    string FileSystem,
    double TotalGb,
    double FreeGb)
{
    public double UsedGb => Math.Max(0, TotalGb - FreeGb);
    /// <summary>
    /// A zero or negative total gives 0%; for example, 100 GB total with 25 GB free gives 75%.
    /// </summary>
    public double UsedPercent => TotalGb <= 0 ? 0 : Math.Clamp(UsedGb / TotalGb * 100.0, 0, 100);
    public string DisplayName => string.IsNullOrWhiteSpace(VolumeName)
        ? DriveLetter
        : $"{DriveLetter}  {VolumeName}";
    public string CapacityText => $"{FreeGb:F1}GB 여유 / {TotalGb:F1}GB";
    public string UsedText => $"{UsedPercent:F0}% 사용";
}
