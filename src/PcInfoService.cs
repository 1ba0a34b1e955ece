/*
 * Builds a hardware summary (CPU, GPU names, board, OS build, local disks and the fastest enabled
 * network adapter) from one hidden PowerShell CIM query that returns JSON, and adds memory figures
 * from the given SystemSnapshot. When the script fails or returns nothing, BuildFallback builds a
 * coarser result from environment variables, DriveInfo and the snapshot. The disk list falls back
 * the same way when the JSON has none, and the last resort is a single system-drive entry made
 * from the snapshot's free-byte count. Cancellation propagates; other exceptions are logged.
 */
namespace StreamBoost;
using System.IO;
using System.Text.Json;

public sealed class PcInfoService
{
    public async Task<PcHardwareInfo> GetAsync(SystemSnapshot snapshot, CancellationToken token)
    {
        try
        {
            // GPU names are joined with " / ", disks are limited to DriveType 3 (local disks) and
            // sorted by drive ID, and the adapter chosen is the enabled one with the highest
            // Speed.
            const string script = "[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);$cpu=(Get-CimInstance Win32_Processor -ErrorAction SilentlyContinue | Select-Object -First 1 -ExpandProperty Name);$gpu=((Get-CimInstance Win32_VideoController -ErrorAction SilentlyContinue | Where-Object {$_.Name} | Select-Object -ExpandProperty Name) -join ' / ');$bb=Get-CimInstance Win32_BaseBoard -ErrorAction SilentlyContinue | Select-Object -First 1;$os=Get-CimInstance Win32_OperatingSystem -ErrorAction SilentlyContinue | Select-Object -First 1;$disks=@(Get-CimInstance Win32_LogicalDisk -ErrorAction SilentlyContinue | Where-Object {$_.DriveType -eq 3 -and $_.DeviceID} | Sort-Object DeviceID | ForEach-Object {[pscustomobject]@{Drive=$_.DeviceID;Volume=$_.VolumeName;FS=$_.FileSystem;Size=$_.Size;Free=$_.FreeSpace}});$nic=Get-CimInstance Win32_NetworkAdapter -ErrorAction SilentlyContinue | Where-Object {$_.NetEnabled -eq $true -and $_.Name} | Sort-Object Speed -Descending | Select-Object -First 1;[pscustomobject]@{CPU=$cpu;GPU=$gpu;Board=(($bb.Manufacturer+' '+$bb.Product).Trim());OS=(($os.Caption+' / Build '+$os.BuildNumber).Trim());Disks=$disks;NIC=$nic.Name;NICSpeed=$nic.Speed} | ConvertTo-Json -Compress -Depth 5";
            var result = await HiddenProcessRunner.RunAsync("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"", TimeSpan.FromSeconds(15), token);
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput)) return BuildFallback(snapshot);
            using var document = JsonDocument.Parse(result.StandardOutput.Trim());
            var root = document.RootElement;
            string cpu = Text(root, "CPU", "확인할 수 없음");
            string gpu = Text(root, "GPU", "확인할 수 없음");
            string board = Text(root, "Board", "확인할 수 없음");
            // The OS falls back to the runtime's OS version string rather than to a placeholder.
            string os = Text(root, "OS", Environment.OSVersion.VersionString);
            string nic = Text(root, "NIC", "확인할 수 없음");
            // Speed is in bits per second, so dividing by 1,000,000 gives Mbps; for example,
            // 1000000000 is shown as 1,000 Mbps.
            double nicSpeed = Number(root, "NICSpeed");
            if (nicSpeed > 0) nic += $" · 링크 {nicSpeed / 1_000_000D:N0} Mbps";
            IReadOnlyList<PcDriveInfo> storage = ParseDrives(root);
            // An empty disk list, whether Disks is missing or has an odd shape, switches to local
            // drive enumeration.
            if (storage.Count == 0) storage = BuildFallbackDrives(snapshot);
            // The memory text comes from the snapshot, not the script; a zero total shows the
            // placeholder.
            string memory = snapshot.TotalMemoryGb > 0 ? $"{snapshot.TotalMemoryGb:F0}GB 설치 · {snapshot.UsedMemoryGb:F1}GB 사용 · {snapshot.AvailableMemoryGb:F1}GB 여유" : "확인할 수 없음";
            return new(cpu, gpu, memory, board, os, storage, nic);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            LoggingService.Instance.Warn("PC 사양 확인 실패: " + exception.Message);
            return BuildFallback(snapshot);
        }
    }

    /// <summary>
    /// Accepts Disks as an array or as a single object; any other shape, or a missing property,
    /// gives an empty list.
    /// </summary>
    private static List<PcDriveInfo> ParseDrives(JsonElement root)
    {
        var drives = new List<PcDriveInfo>();
        if (!root.TryGetProperty("Disks", out var value)) return drives;
        if (value.ValueKind == JsonValueKind.Object) { TryAddDrive(value, drives); return drives; }
        if (value.ValueKind != JsonValueKind.Array) return drives;
        foreach (var disk in value.EnumerateArray()) TryAddDrive(disk, drives);
        return drives;
    }

    private static void TryAddDrive(JsonElement disk, List<PcDriveInfo> drives)
    {
        // Entries without a drive ID are dropped. Sizes are byte counts converted to GiB, and
        // missing or unparseable values become 0.
        string drive = Text(disk, "Drive", "");
        if (string.IsNullOrWhiteSpace(drive)) return;
        string volume = Text(disk, "Volume", "이름 없음");
        string fs = Text(disk, "FS", "-");
        double size = Number(disk, "Size");
        double free = Number(disk, "Free");
        drives.Add(new PcDriveInfo(drive, volume, fs, BytesToGb(size), BytesToGb(free)));
    }

    private static PcHardwareInfo BuildFallback(SystemSnapshot snapshot)
    {
        string memory = snapshot.TotalMemoryGb > 0 ? $"{snapshot.TotalMemoryGb:F0}GB 설치 · {snapshot.UsedMemoryGb:F1}GB 사용 · {snapshot.AvailableMemoryGb:F1}GB 여유" : "확인할 수 없음";
        // The GPU text here only reflects whether the snapshot has a GPU percentage, because no
        // device names are known without the script.
        return new(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "확인할 수 없음", snapshot.GpuPercent.HasValue ? "NVIDIA GPU 감지" : "자동 감시 중", memory, "확인할 수 없음", Environment.OSVersion.VersionString, BuildFallbackDrives(snapshot), "자동 감시 중");
    }

    /// <summary>
    /// Lists ready fixed drives sorted by root name, with the trailing backslash trimmed. A drive
    /// that throws while being read is skipped, and a failure while enumerating drives leaves the
    /// list empty.
    /// </summary>
    private static IReadOnlyList<PcDriveInfo> BuildFallbackDrives(SystemSnapshot snapshot)
    {
        var drives = new List<PcDriveInfo>();
        try
        {
            foreach (var item in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed).OrderBy(x => x.Name))
            {
                try
                {
                    if (!item.IsReady) continue;
                    string name = item.Name.TrimEnd('\\');
                    string label = string.IsNullOrWhiteSpace(item.VolumeLabel) ? "이름 없음" : item.VolumeLabel;
                    drives.Add(new PcDriveInfo(name, label, item.DriveFormat, BytesToGb(item.TotalSize), BytesToGb(item.AvailableFreeSpace)));
                }
                catch { }
            }
        }
        catch { }
        // Last resort: one entry named after the SystemDrive variable (or C:), with total size 0
        // and free space taken from the snapshot; if the snapshot has no free-byte count, the list
        // stays empty.
        if (drives.Count == 0 && snapshot.SystemDriveFreeBytes > 0) drives.Add(new PcDriveInfo(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", "시스템", "-", 0, BytesToGb(snapshot.SystemDriveFreeBytes)));
        return drives;
    }

    /// <summary>
    /// Values that are not strings are read through JsonElement.ToString, so numbers come back as
    /// text; the result is trimmed, and a blank result uses the fallback.
    /// </summary>
    private static string Text(JsonElement root, string name, string fallback)
    {
        if (!root.TryGetProperty(name, out var value)) return fallback;
        string? text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        return !string.IsNullOrWhiteSpace(text) ? text.Trim() : fallback;
    }
    /// <summary>
    /// Takes JSON numbers directly and otherwise tries to parse the element's text, so numbers sent
    /// as strings still convert; anything else gives 0.
    /// </summary>
    private static double Number(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)) return number;
        return double.TryParse(value.ToString(), out number) ? number : 0;
    }
    /// <summary>
    /// Divides by 1024 three times to get GiB, and returns 0 for non-positive input; for example,
    /// 536870912000 bytes gives 500.
    /// </summary>
    private static double BytesToGb(double bytes) => bytes <= 0 ? 0 : bytes / 1024D / 1024D / 1024D;
}
