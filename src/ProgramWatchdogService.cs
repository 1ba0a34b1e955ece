/*
 * Tracks protected programs by PID across repeated Inspect calls and turns exits and long
 * unresponsiveness into StartupIncident reports. On each call, under one lock, it registers newly
 * listed processes with an opened Process handle and polls their responsiveness. Any watched PID
 * missing from the current list is treated as gone: its exit code is read and an incident may be
 * built. A hang is reported once per unresponsive stretch after 20 seconds. An exit is reported
 * only when it was an error, followed a freeze, or involved broadcast protection. Dispose releases
 * every handle, and after that Inspect returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace StreamBoost;

/// <summary>
/// 방송에 올라간 프로그램을 지킵니다.
/// 
/// 방송이 죽으면 방송하던 사람은 원인을 알 길이 없습니다. 그래서 이 파일은 세 가지를 합니다.
/// 프로그램이 비정상 종료했는지, 프로그램이 응답을 멈췄는지, 그때 PC가 어떤 상태였는지를.
/// 그리고 사용자에게 말할 때는 빼는 것 없이 전부 말합니다.
/// 
/// 원인을 모르는 것이 가장 나쁜 결과다. "알 수 없습니다" 한 줄로 끝내지 않고,
/// 있는 단서는 다 보여준다.
/// </summary>
public sealed class ProgramWatchdogService : IDisposable
{
    /// <summary>
    /// Guards _watched and _disposed; both Inspect and Dispose take it, so they never interleave.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by PID; an entry lives from the first Inspect that lists it until an Inspect that does
    /// not, or until Dispose.
    /// </summary>
    private readonly Dictionary<int, WatchedProgram> _watched = new();
    private bool _disposed;

    /// <summary>
    /// 이 시간 동안 응답이 없으면 "멈췄다"고 말합니다. Windows가 창을 "응답 없음"으로
    /// 표시하는 기준(약 5초)보다 넉넉하게 잡습니다. 방송 준비 중에 잠깐 바쁜
    /// 것을 멈춤으로 오해해서 경고를 띄우면 신뢰를 잃기 때문입니다.
    /// </summary>
    private static readonly TimeSpan HangThreshold = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Per-PID state carried between Inspect calls; Handle stays null when opening failed, which
    /// disables hang checks and leaves the exit code unknown.
    /// </summary>
    private sealed class WatchedProgram
    {
        public int Pid { get; init; }
        public string DisplayName { get; init; } = "";
        public ProtectionLevel Level { get; init; }
        public Process? Handle { get; set; }
        public DateTime FirstSeenUtc { get; init; }
        /// <summary>
        /// Start of the current unresponsive stretch; HangReported limits reporting to one per
        /// stretch, and WasNotResponding tells the exit report that the program froze before it
        /// vanished.
        /// </summary>
        public DateTime? NotRespondingSinceUtc { get; set; }
        public bool HangReported { get; set; }
        public bool WasNotResponding { get; set; }
        /// <summary>
        /// Only ever set to true, so one Inspect with broadcast active marks the program for the
        /// rest of its life.
        /// </summary>
        public bool BroadcastActiveWhenSeen { get; set; }
    }

    /// <summary>
    /// 지금 보호하는 프로그램들을 살피고, 새로 생긴 문제를 돌려줍니다.
    /// 보호 중인 목록의 PID로 각 프로그램을 따로 감시하므로, 같은 디스플레이 이름을
    /// 공유하는 프로그램도 서로 섞이지 않습니다.
    /// </summary>
    public IReadOnlyList<StartupIncident> Inspect(
        IReadOnlyCollection<ProtectedProcessInfo> protectedProcesses,
        SystemSnapshot snapshot,
        bool broadcastActive)
    {
        // The same empty list is returned when already disposed.
        var found = new List<StartupIncident>();

        lock (_sync)
        {
            if (_disposed)
            {
                return found;
            }

            var live = new HashSet<int>();
            foreach (ProtectedProcessInfo item in protectedProcesses)
            {
                // Entries at other levels are not added to live, so a watched PID that is listed
                // only at another level is treated as gone on this call.
                if (item.Level != ProtectionLevel.BroadcastCritical
                    && item.Level != ProtectionLevel.GameProtected
                    && item.Level != ProtectionLevel.UserProtected)
                {
                    continue;
                }

                live.Add(item.ProcessId);

                // DisplayName and Level are captured on first sight only; later values for the
                // same PID are ignored.
                if (!_watched.TryGetValue(item.ProcessId, out WatchedProgram? entry))
                {
                    entry = new WatchedProgram
                    {
                        Pid = item.ProcessId,
                        DisplayName = item.DisplayName,
                        Level = item.Level,
                        FirstSeenUtc = DateTime.UtcNow,
                        Handle = TryOpen(item.ProcessId)
                    };
                    _watched[item.ProcessId] = entry;
                }

                if (broadcastActive)
                {
                    entry.BroadcastActiveWhenSeen = true;
                }

                InspectResponsiveness(entry, snapshot, broadcastActive, found);
            }

            // 사라진 프로그램을 찾을 때는 이름이 아니라 PID로 봅니다. 이름으로 보면
            // 같은 이름의 다른 (관련 없는) 프로그램이 사는 사이에 원래 감시하던 프로그램이
            // 사라진 것을 놓치고, 엉뚱한 PID로 "방송 프로그램 종료"를 보고하는 착각이 생깁니다.
            foreach (int pid in _watched.Keys.Where(x => !live.Contains(x)).ToList())
            {
                // The key list was copied with ToList, which allows removing entries from the
                // dictionary inside this loop.
                WatchedProgram gone = _watched[pid];
                _watched.Remove(pid);

                // Must run before the handle is disposed below, because the exit code is read
                // through that handle.
                StartupIncident? incident = BuildExitIncident(gone, snapshot, broadcastActive);
                // The warning is logged for game-level programs even when no incident is built.
                if (gone.Level == ProtectionLevel.GameProtected)
                {
                    LoggingService.Instance.Warn(
                        $"Windows 게임 모드 게임 종료 감지: {gone.DisplayName}. StreamBoost는 게임을 종료하지 않았습니다.");
                }
                if (incident != null)
                {
                    found.Add(incident);
                }

                try { gone.Handle?.Dispose(); } catch { /* 이미 정리됨 */ }
            }
        }

        return found;
    }

    private static void InspectResponsiveness(
        WatchedProgram watched,
        SystemSnapshot snapshot,
        bool broadcastActive,
        List<StartupIncident> found)
    {
        bool responding;
        try
        {
            // An exited process is skipped here; its exit is handled once its PID leaves the list.
            // Any exception also returns without changing the state.
            if (watched.Handle == null || watched.Handle.HasExited)
            {
                return;
            }

            // Refresh discards cached process information so Responding reflects the current
            // state.
            watched.Handle.Refresh();
            responding = watched.Handle.Responding;
        }
        catch
        {
            return;
        }

        // Clearing all three flags lets a later freeze start a new stretch that can be reported
        // again.
        if (responding)
        {
            watched.NotRespondingSinceUtc = null;
            watched.WasNotResponding = false;
            watched.HangReported = false;
            return;
        }

        watched.WasNotResponding = true;
        // ??= keeps the time of the first unresponsive observation in this stretch.
        watched.NotRespondingSinceUtc ??= DateTime.UtcNow;

        if (watched.HangReported)
        {
            return;
        }

        // With the first unresponsive check at T, a check at T+10s reports nothing, one at T+25s
        // reports, and later checks in the same stretch are stopped by HangReported; detection
        // timing depends on how often Inspect runs.
        if (DateTime.UtcNow - watched.NotRespondingSinceUtc.Value < HangThreshold)
        {
            return;
        }

        watched.HangReported = true;
        found.Add(BuildHangIncident(watched, snapshot, broadcastActive));
    }

    private static StartupIncident? BuildExitIncident(
        WatchedProgram watched,
        SystemSnapshot snapshot,
        bool broadcastActive)
    {
        int? exitCode = null;
        try
        {
            // The exit code is known only when a handle exists and reports exited; any exception
            // leaves it null.
            if (watched.Handle != null && watched.Handle.HasExited)
            {
                exitCode = watched.Handle.ExitCode;
            }
        }
        catch
        {
            exitCode = null;
        }

        // An unknown exit code counts as not crashed.
        bool crashed = exitCode.HasValue && exitCode.Value != 0;
        bool froze = watched.WasNotResponding;

        // 오류 종료도 멈춤도 없었고, 방송 보호가 지금도 꺼져 있으며 감시하는 동안 한 번도
        // 켜진 적이 없다면, 방송과 무관하게 프로그램을 닫은 일반 종료로 보고 조용히 넘깁니다.
        // 방송이 실제로 돌고 있거나(broadcastActive) 감시 중에 방송 보호가 켜졌던
        // (BroadcastActiveWhenSeen) 경우에만 장애로 취급합니다.
        if (!crashed && !froze && !broadcastActive && !watched.BroadcastActiveWhenSeen)
        {
            // A normal exit with no freeze and no broadcast involvement produces no incident at
            // all.
            return null;
        }

        // Both an error exit and a freeze are reported as a crash; otherwise it is a close during
        // broadcast.
        StartupIncidentKind kind = crashed || froze
            ? StartupIncidentKind.ProgramCrash
            : StartupIncidentKind.ProgramClosedDuringBroadcast;

        string headline = kind == StartupIncidentKind.ProgramCrash
            ? $"{watched.DisplayName}이(가) 갑자기 종료됐어요"
            : $"방송 중에 {watched.DisplayName}이(가) 종료됐어요";

        // Wording priority is error exit, then freeze, then plain close.
        string summary = crashed
            ? $"{watched.DisplayName}이(가) 정상적으로 끝나지 않고 오류로 종료됐습니다. StreamBoost가 끈 것이 아닙니다."
            : froze
                ? $"{watched.DisplayName}이(가) 먼저 멈춘 뒤에 사라졌습니다. 프로그램이 버티지 못하고 종료된 경우입니다."
                : $"방송 보호가 켜져 있는 동안 {watched.DisplayName}이(가) 종료됐습니다. 직접 닫으신 것이라면 정상입니다.";

        List<string> situation = BuildSituation(watched, snapshot, broadcastActive);
        if (exitCode.HasValue)
        {
            // The exit code line is added only when the code is known.
            situation.Add($"프로그램이 남긴 종료 번호: {exitCode.Value} (0이면 정상 종료)");
        }

        return new StartupIncident
        {
            Kind = kind,
            Subject = watched.DisplayName,
            Headline = headline,
            Summary = summary,
            WhenText = $"{DateTime.Now:yyyy년 M월 d일 tt h시 mm분}에 확인했습니다.",
            Situation = situation,
            LikelyCauses = BuildCauses(watched, snapshot, crashed, froze),
            Advice = BuildAdvice(watched, snapshot, kind),
            TechnicalDetail = BuildTechnicalDetail(watched, exitCode, froze, broadcastActive),
            LogDirectory = LoggingService.Instance.LogDirectory
        };
    }

    /// <summary>
    /// A hang is reported as a freeze with no crash and no exit code, since the process is still
    /// running.
    /// </summary>
    private static StartupIncident BuildHangIncident(
        WatchedProgram watched,
        SystemSnapshot snapshot,
        bool broadcastActive)
    {
        return new StartupIncident
        {
            Kind = StartupIncidentKind.ProgramHang,
            Subject = watched.DisplayName,
            Headline = $"{watched.DisplayName}이(가) 멈춰 있어요",
            Summary = $"{watched.DisplayName} 창이 20초 넘게 응답하지 않고 있습니다. 아직 종료되지는 않았습니다. StreamBoost는 방송 중인 프로그램을 강제로 끄지 않으므로 그대로 두고 지켜봅니다.",
            WhenText = $"{DateTime.Now:yyyy년 M월 d일 tt h시 mm분}에 확인했습니다.",
            Situation = BuildSituation(watched, snapshot, broadcastActive),
            LikelyCauses = BuildCauses(watched, snapshot, false, true),
            Advice = BuildAdvice(watched, snapshot, StartupIncidentKind.ProgramHang),
            TechnicalDetail = BuildTechnicalDetail(watched, null, true, broadcastActive),
            LogDirectory = LoggingService.Instance.LogDirectory
        };
    }

    private static List<string> BuildSituation(WatchedProgram watched, SystemSnapshot snapshot, bool broadcastActive)
    {
        return new List<string>
        {
            $"프로그램: {watched.DisplayName}",
            broadcastActive || watched.BroadcastActiveWhenSeen
                ? "방송 보호가 켜져 있는 중이었습니다."
                : "방송 보호는 꺼져 있었습니다.",
            $"그때 CPU: {Usage(snapshot.CpuPercent)} · 온도 {Temperature(snapshot.CpuTemperatureC)}",
            $"그때 그래픽카드: {Usage(snapshot.GpuPercent)} · 온도 {Temperature(snapshot.GpuTemperatureC)}",
            $"그때 메모리 사용량: {Usage(snapshot.MemoryPercent)}"
        };
    }

    /// <summary>
    /// Each condition adds one sentence. A crash-kind incident always has at least one, from
    /// crashed or froze, but a plain close under normal load can give an empty list. Null GPU
    /// figures are skipped by the pattern checks.
    /// </summary>
    private static List<string> BuildCauses(WatchedProgram watched, SystemSnapshot snapshot, bool crashed, bool froze)
    {
        var causes = new List<string>();

        if (froze)
        {
            causes.Add("프로그램이 화면 응답을 멈췄습니다. PC가 감당하기 힘든 작업을 하고 있었을 수 있습니다.");
        }
        if (crashed)
        {
            causes.Add("프로그램이 스스로 오류로 종료됐습니다. 프로그램 자체 문제이거나, 플러그인·드라이버와 충돌한 경우가 많습니다.");
        }
        if (snapshot.MemoryPercent >= 92)
        {
            causes.Add($"메모리를 {snapshot.MemoryPercent:F0}%까지 쓰고 있어 여유가 거의 없었습니다. 이럴 때 프로그램이 강제로 종료되기도 합니다.");
        }
        if (snapshot.GpuPercent is { } gpu && gpu >= 97)
        {
            causes.Add($"그래픽카드를 {gpu:F0}%까지 쓰고 있었습니다. 게임과 방송이 그래픽카드를 동시에 꽉 채우면 한쪽이 버티지 못할 수 있습니다.");
        }
        if (snapshot.GpuTemperatureC is { } gpuTemp && gpuTemp >= 85)
        {
            causes.Add($"그래픽카드가 {gpuTemp:F0}도까지 올라가 많이 뜨거웠습니다.");
        }
        if (snapshot.CpuPercent >= 95)
        {
            causes.Add($"CPU를 {snapshot.CpuPercent:F0}%까지 쓰고 있어 처리 여유가 없었습니다.");
        }

        return causes;
    }

    /// <summary>
    /// Kind-specific advice comes first, then load advice using the same memory 92% and GPU 97%
    /// thresholds as BuildCauses.
    /// </summary>
    private static List<string> BuildAdvice(WatchedProgram watched, SystemSnapshot snapshot, StartupIncidentKind kind)
    {
        var advice = new List<string>();

        if (kind == StartupIncidentKind.ProgramHang)
        {
            advice.Add("잠시 기다려보세요. 무거운 작업이 끝나면 다시 움직이는 경우가 많습니다.");
            advice.Add("계속 멈춰 있으면 그 프로그램만 직접 닫았다가 다시 켜주세요. 방송은 유지됩니다.");
        }
        else if (kind == StartupIncidentKind.ProgramCrash)
        {
            advice.Add($"{watched.DisplayName}을(를) 다시 켜고 방송을 이어가세요.");
            advice.Add("같은 프로그램이 반복해서 꺼지면 그 프로그램을 최신 버전으로 업데이트해보세요.");
            advice.Add("최근에 추가한 플러그인이나 확장 기능이 있으면 하나씩 꺼보면서 확인해보세요.");
        }
        else
        {
            advice.Add("직접 닫으신 것이라면 신경 쓰지 않으셔도 됩니다.");
            advice.Add("닫은 적이 없다면 아래 [기록 복사]를 눌러 받은 내용을 전달해주세요.");
        }

        if (snapshot.MemoryPercent >= 92)
        {
            advice.Add("방송 전에 쓰지 않는 브라우저 탭과 프로그램을 닫으면 메모리에 여유가 생깁니다.");
        }
        if (snapshot.GpuPercent is { } gpu && gpu >= 97)
        {
            advice.Add("게임 그래픽 옵션을 한 단계 낮추면 그래픽카드에 여유가 생깁니다.");
        }

        return advice;
    }

    /// <summary>
    /// Plain text, one field per line separated by Environment.NewLine; the first-seen time is
    /// converted from UTC to local time.
    /// </summary>
    private static string BuildTechnicalDetail(
        WatchedProgram watched,
        int? exitCode,
        bool froze,
        bool broadcastActive)
    {
        string nl = Environment.NewLine;
        var sb = new StringBuilder();
        sb.Append("대상: ").Append(watched.DisplayName).Append(nl);
        sb.Append("PID: ").Append(watched.Pid).Append(nl);
        sb.Append("보호 등급: ").Append(watched.Level).Append(nl);
        sb.Append("처음 확인: ").Append(watched.FirstSeenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append(nl);
        sb.Append("종료 코드: ").Append(exitCode?.ToString() ?? "확인 못 함").Append(nl);
        sb.Append("응답 없음 관측: ").Append(froze ? "있음" : "없음").Append(nl);
        sb.Append("방송 보호 상태: ").Append(broadcastActive || watched.BroadcastActiveWhenSeen ? "켜짐" : "꺼짐").Append(nl);
        return sb.ToString();
    }

    /// <summary>
    /// Any exception, including for a process that is already gone, gives null instead of failing
    /// the whole Inspect.
    /// </summary>
    private static Process? TryOpen(int pid)
    {
        try
        {
            return Process.GetProcessById(pid);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null values show a placeholder; F0 rounds to whole numbers.
    /// </summary>
    private static string Usage(double? value) => value is { } v ? $"{v:F0}%" : "확인 못 함";
    private static string Temperature(double? value) => value is { } v ? $"{v:F0}도" : "확인 못 함";

    /// <summary>
    /// Repeated calls do nothing; because _disposed is set under the lock, no Inspect can add
    /// entries afterwards.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (WatchedProgram watched in _watched.Values)
            {
                try { watched.Handle?.Dispose(); } catch { /* 무시 */ }
            }
            _watched.Clear();
        }
    }
}
