using System.Diagnostics;

namespace StreamBoost;

/// <summary>
/// Lists the running processes that optimization must leave alone (broadcast, audio, VTuber,
/// helper, game and user-listed programs) and tells whether OBS is running.
/// </summary>
public sealed class ProcessProtectionService
{
    private readonly DetectionCatalog _catalog;
    private readonly SettingsService _settings;
    private readonly WindowsGameModeDetector _games = new();

    public ProcessProtectionService(DetectionCatalog catalog, SettingsService settings)
    {
        _catalog = catalog;
        _settings = settings;
    }

    /// <summary>
    /// One entry per protected process. Settings are re-read on every call so a list the caller
    /// has just saved applies at once. Critical Windows processes, sync apps and launchers are
    /// never listed (the optimizer skips every listed PID). Never throws.
    /// </summary>
    public IReadOnlyList<ProtectedProcessInfo> Snapshot()
    {
        var result = new List<ProtectedProcessInfo>();
        Process[] processes;
        HashSet<string> userProtected;
        try
        {
            userProtected = _settings.Load().UserProtectedProcesses
                .Select(DetectionCatalog.Normalize)
                .Where(x => x.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            processes = Process.GetProcesses();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("보호 프로그램 확인 실패: " + ex.Message);
            return result;
        }

        foreach (var process in processes)
        {
            try
            {
                // Ids 0 and 4 are the Windows idle and System processes.
                if (process.Id <= 4)
                    continue;

                var name = DetectionCatalog.Normalize(process.ProcessName);
                if (name.Length == 0 || DetectionCatalog.Matches(name, _catalog.Critical))
                    continue;

                var match = Classify(process, name, userProtected);
                if (match is null)
                    continue;

                result.Add(new ProtectedProcessInfo(process.Id, process.ProcessName, DisplayName(process), match.Value.Level, match.Value.Reason));
            }
            catch
            {
                // The process may have exited or deny access; it is simply left out.
            }
            finally
            {
                process.Dispose();
            }
        }

        return result;
    }

    /// <summary>OBS Studio runs as obs64 or obs32, the names ObsClient checks too.</summary>
    public bool IsObsRunning()
    {
        var p64 = Array.Empty<Process>(); var p32 = Array.Empty<Process>();
        try { p64 = Process.GetProcessesByName("obs64"); p32 = Process.GetProcessesByName("obs32"); return p64.Length + p32.Length > 0; }
        catch { return false; }
        finally { foreach (var p in p64) p.Dispose(); foreach (var p in p32) p.Dispose(); }
    }

    /// <summary>
    /// First match wins. Only the audio reason contains "오디오": MainViewModel builds the audio
    /// baseline from that word.
    /// </summary>
    private (ProtectionLevel Level, string Reason)? Classify(Process process, string name, HashSet<string> userProtected)
    {
        if (DetectionCatalog.Matches(name, _catalog.Streaming))
            return (ProtectionLevel.BroadcastCritical, "방송 프로그램 보호");
        if (DetectionCatalog.Matches(name, _catalog.Audio) || name.Contains("audio", StringComparison.OrdinalIgnoreCase) || name.Contains("asio", StringComparison.OrdinalIgnoreCase))
            return (ProtectionLevel.BroadcastCritical, "오디오 프로그램 보호");
        if (DetectionCatalog.Matches(name, _catalog.Vtuber))
            return (ProtectionLevel.BroadcastCritical, "버츄얼 프로그램 보호");
        if (DetectionCatalog.Matches(name, _catalog.Helpers))
            return (ProtectionLevel.BroadcastCritical, "방송 도우미 프로그램 보호");
        if (_games.IsWindowsGame(process, name))
            return (ProtectionLevel.GameProtected, "게임 보호");
        if (userProtected.Contains(name))
            return (ProtectionLevel.UserProtected, "사용자 지정 보호");
        return null;
    }

    private static string DisplayName(Process process)
    {
        try
        {
            var description = process.MainModule?.FileVersionInfo.FileDescription;
            if (!string.IsNullOrWhiteSpace(description))
                return description.Trim();
        }
        catch
        {
            // 관리자 권한 프로세스는 파일 정보를 읽지 못할 수 있습니다.
        }

        return process.ProcessName + ".exe";
    }
}
