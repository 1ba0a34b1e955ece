/*
 * Produces a pre-broadcast readiness verdict by merging four local checks (temperature,
 * user-protected programs, pending Windows restart, last broadcast's stability) with an optional
 * earlier preflight result. Each check yields a PreflightCheckItem whose Level is "good", "check"
 * or "warning". Assess counts those levels across both sources and picks one of three statuses:
 * not_recommended, attention or ready. It also resolves the optimization mode and profile to
 * report, taking them from the start advice when the configured mode is Auto.
 */
namespace StreamBoost;

public sealed class BroadcastPreparationService
{
    /// <summary>
    /// Stateless apart from the registry reads in IsRestartPending. When basePreflight is null,
    /// only the four local items feed the counts and the internet and storage flags stay false.
    /// </summary>
    public BroadcastPreparationAssessment Assess(
        SystemSnapshot snapshot,
        BroadcastStartAdvice startAdvice,
        OptimizationMode configuredMode,
        string selectedProfileName,
        IReadOnlyList<ProtectedProcessInfo> protectedSnapshot,
        IReadOnlyList<string> configuredUserProtectedNames,
        BroadcastHistoryEntry? latestHistory,
        BroadcastPreflightResult? basePreflight = null)
    {
        // Only these four local items go into the returned list. basePreflight items affect the
        // counts and flags but are not copied into the result.
        var items = new List<PreflightCheckItem>
        {
            Temperature(snapshot),
            ProtectedPrograms(protectedSnapshot, configuredUserProtectedNames),
            Restart(),
            RecentBroadcast(latestHistory)
        };

        // Auto defers both mode and profile to the start advice; any explicit mode keeps the
        // caller's selected profile name.
        var recommendedMode = configuredMode == OptimizationMode.Auto
            ? startAdvice.RecommendedMode
            : configuredMode;
        var modeText = ModeText(recommendedMode);
        var profileName = configuredMode == OptimizationMode.Auto
            ? startAdvice.RecommendedProfile
            : selectedProfileName;

        // Counts add the local items to the base preflight's own totals, so a warning there raises
        // the severity even though its item is not returned.
        var warningCount = items.Count(x => x.Level == "warning") + (basePreflight?.WarningCount ?? 0);
        var checkCount = items.Count(x => x.Level == "check") + (basePreflight?.CheckCount ?? 0);
        // These flags match base items by exact title text and the "warning" level, so a renamed
        // title would silently stop matching.
        var internetProblem = basePreflight?.Items.Any(x => x.Title == "인터넷" && x.Level == "warning") == true;
        var storageProblem = basePreflight?.Items.Any(x => x.Title == "녹화 저장공간" && x.Level == "warning") == true;
        var temperatureProblem = items.Any(x => x.Title == "온도" && x.Level == "warning");

        string status;
        string title;
        string summary;

        // A temperature warning is itself counted in warningCount, so it alone is enough for
        // not_recommended. A single warning from the recent-broadcast check gives warningCount 1
        // and falls to attention instead. An internet warning always blocks.
        if (warningCount >= 2 || internetProblem || (temperatureProblem && warningCount >= 1))
        {
            status = "not_recommended";
            title = "현재 상태에서는 방송 시작을 권장하지 않습니다";
            summary = $"주의 항목 {warningCount}개가 확인되었습니다. " +
                      "표시된 항목을 먼저 확인한 뒤 다시 방송 준비를 실행하세요.";
        }
        else if (warningCount == 1 || checkCount > 0 || storageProblem)
        {
            // This branch also takes any "check" item, so a first-ever broadcast with no history
            // never reaches ready.
            status = "attention";
            title = "방송 시작 전 확인할 항목이 있습니다";
            summary = $"주의 {warningCount}개 · 확인 {checkCount}개입니다. " +
                      $"안전 최적화는 {modeText}로 준비했습니다.";
        }
        else
        {
            status = "ready";
            title = "방송 준비 완료";
            summary = $"현재 상태에서 큰 위험 신호가 없습니다. 안전 최적화는 {modeText}로 준비되었습니다.";
        }

        return new BroadcastPreparationAssessment(status, title, summary, recommendedMode, modeText, profileName, items);
    }

    /// <summary>
    /// Warning at CPU ≥ 90 or GPU ≥ 88, check at CPU ≥ 82 or GPU ≥ 80, otherwise good. For example,
    /// CPU 85 with no GPU reading is a check, and a missing sensor alone never triggers a warning.
    /// </summary>
    private static PreflightCheckItem Temperature(SystemSnapshot snapshot)
    {
        var cpu = snapshot.CpuTemperatureC;
        var gpu = snapshot.GpuTemperatureC;
        if (!cpu.HasValue && !gpu.HasValue)
        {
            return Item("온도", "확인 필요", "CPU/GPU 온도 센서를 읽지 못했습니다. 방송 중 실시간 감시는 계속됩니다.", "check");
        }

        if ((cpu.HasValue && cpu.Value >= 90) || (gpu.HasValue && gpu.Value >= 88))
        {
            return Item("온도", "주의", $"CPU {Temp(cpu)} · GPU {Temp(gpu)} · 방송 전 냉각 상태를 확인해주세요.", "warning");
        }

        if ((cpu.HasValue && cpu.Value >= 82) || (gpu.HasValue && gpu.Value >= 80))
        {
            return Item("온도", "확인", $"CPU {Temp(cpu)} · GPU {Temp(gpu)} · 방송 중 온도를 계속 감시합니다.", "check");
        }

        return Item("온도", "정상", $"CPU {Temp(cpu)} · GPU {Temp(gpu)} · 현재 온도 범위가 안정적입니다.", "good");
    }

    private static PreflightCheckItem ProtectedPrograms(
        IReadOnlyList<ProtectedProcessInfo> runningProtected,
        IReadOnlyList<string> configuredUserProtectedNames)
    {
        // User names are normalized, blanks are dropped and duplicates are removed
        // case-insensitively. An empty result means no user list, and the item then reports the
        // automatic protected count as good.
        var wanted = configuredUserProtectedNames
            .Select(DetectionCatalog.Normalize)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (wanted.Length == 0)
        {
            return Item("보호 프로그램", "정상", $"사용자 지정 목록은 비어 있습니다. 현재 자동 보호 대상 {runningProtected.Count}개를 보호합니다.", "good");
        }

        var running = runningProtected
            .Select(x => DetectionCatalog.Normalize(x.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts distinct wanted names found among running protected processes. Any single match
        // is enough for good; zero matches gives check, never warning.
        var matched = wanted.Count(running.Contains);
        if (matched == 0)
        {
            return Item("보호 프로그램", "확인", $"사용자 지정 보호 프로그램 {wanted.Length}개가 현재 실행 중이지 않습니다. 필요하면 방송 전에 실행하세요.", "check");
        }

        return Item("보호 프로그램", "정상", $"사용자 지정 보호 프로그램 {wanted.Length}개 중 {matched}개가 실행 중이며 보호됩니다.", "good");
    }

    private static PreflightCheckItem Restart()
    {
        if (!IsRestartPending())
        {
            return Item("Windows 재부팅", "정상", "현재 확인 가능한 범위에서 재부팅 대기 신호가 없습니다.", "good");
        }

        return Item("Windows 재부팅", "확인", "Windows 업데이트 또는 시스템 변경 후 재부팅 대기 상태가 감지되었습니다. 가능하면 방송 전에 재부팅을 권장합니다.", "check");
    }

    private static PreflightCheckItem RecentBroadcast(BroadcastHistoryEntry? latest)
    {
        if (latest is null)
        {
            return Item("최근 방송 기록", "확인", "비교할 이전 방송 기록이 아직 없습니다. 이번 방송부터 자동 기록됩니다.", "check");
        }

        // Score below 65 is a warning, 65–84 a check, 85 and up good; for example, 65 gives check.
        if (latest.StabilityScore < 65)
        {
            return Item("최근 방송 기록", "주의", $"직전 방송 안정도 {latest.StabilityScore}점 · {latest.Grade}. 이전 문제를 확인하고 시작하는 것을 권장합니다.", "warning");
        }

        if (latest.StabilityScore < 85)
        {
            return Item("최근 방송 기록", "확인", $"직전 방송 안정도 {latest.StabilityScore}점 · {latest.Grade}. 이번 방송에서 변화 추이를 계속 확인합니다.", "check");
        }

        return Item("최근 방송 기록", "정상", $"직전 방송 안정도 {latest.StabilityScore}점 · {latest.Grade}. 최근 방송 상태가 안정적이었습니다.", "good");
    }

    /// <summary>
    /// Three independent registry probes, each in its own try, so a failure reading one still lets
    /// the later ones run. The first signal found returns true.
    /// </summary>
    private static bool IsRestartPending()
    {
        try
        {
            using var reboot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (reboot is not null) return true;
        }
        catch
        {
            // Registry access failure should not break broadcast preparation.
        }

        try
        {
            using var windowsUpdate = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (windowsUpdate is not null) return true;
        }
        catch
        {
            // Registry access failure should not break broadcast preparation.
        }

        try
        {
            using var sessionManager = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager");
            // Only the presence of the value matters here, not its contents.
            if (sessionManager?.GetValue("PendingFileRenameOperations") is not null) return true;
        }
        catch
        {
            // Registry access failure should not break broadcast preparation.
        }

        return false;
    }

    /// <summary>
    /// Rounds to whole degrees. A null reading prints a placeholder rather than failing.
    /// </summary>
    private static string Temp(double? value) => value.HasValue ? $"{value.Value:F0}°C" : "센서 미지원";

    /// <summary>
    /// Any unlisted value, including Auto, falls back to the auto label.
    /// </summary>
    private static string ModeText(OptimizationMode mode) => mode switch
    {
        OptimizationMode.Minimum => "최소 모드",
        OptimizationMode.Balanced => "중간 모드",
        OptimizationMode.Maximum => "최대 모드",
        _ => "자동 모드"
    };

    private static PreflightCheckItem Item(string title, string status, string detail, string level) => new(title, status, detail, level);
}
