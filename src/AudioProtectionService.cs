using System.Text.Json;

namespace StreamBoost;

/// <summary>
/// Reads the Windows sound devices, read-only: it never restarts audio services or devices.
/// </summary>
public sealed class AudioProtectionService
{
    /// <summary>
    /// Empty when PowerShell fails or finds nothing; cancellation throws.
    /// </summary>
    public async Task<IReadOnlyList<AudioDeviceInfo>> DiscoverAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var devices = new List<AudioDeviceInfo>();
        try
        {
            // UTF-8 output keeps Korean device names intact.
            const string script = "[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);Get-CimInstance Win32_SoundDevice -ErrorAction SilentlyContinue | Select-Object Name,Manufacturer,Status | ConvertTo-Json -Compress";
            var result = await HiddenProcessRunner.RunAsync("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"", TimeSpan.FromSeconds(10), token);
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput)) return devices;
            using var document = JsonDocument.Parse(result.StandardOutput.Trim());
            var root = document.RootElement;
            // ConvertTo-Json emits a single object, not an array, when only one device exists.
            if (root.ValueKind == JsonValueKind.Object) Add(root, devices);
            else if (root.ValueKind == JsonValueKind.Array) foreach (var item in root.EnumerateArray()) Add(item, devices);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("오디오 장치 확인 실패: " + ex.Message);
        }

        return devices;
    }

    private static void Add(JsonElement item, List<AudioDeviceInfo> devices)
    {
        var name = Text(item, "Name");
        if (name.Length > 0) devices.Add(new AudioDeviceInfo(name, Text(item, "Manufacturer"), Text(item, "Status")));
    }

    private static string Text(JsonElement item, string property) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? ""
            : "";
}
