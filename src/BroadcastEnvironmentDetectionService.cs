/*
 * Classifies the current broadcast setup by scanning the running processes once, then uses that
 * result to adjust start-up advice. Analyze puts each process name into the first catalog list it
 * matches, notes which categories appeared, and returns one insight from a fixed priority cascade
 * with a hard-coded confidence. Apply then uses that insight's confidence and recommended profile
 * to adjust a BroadcastStartAdvice. The group keys the record derives match the ones
 * BroadcastHistoryEntry normalizes.
 */
using System.Diagnostics;
using System.Linq;

namespace StreamBoost;

public sealed record BroadcastEnvironmentInsight(
    string Kind,
    string Title,
    string Summary,
    string RecommendedProfile,
    int ConfidencePercent,
    bool StreamingDetected,
    bool VtuberDetected,
    bool GameContextDetected)
{
    public string ConfidenceText => $"신뢰도 {ConfidencePercent}%";

    public string ShortText => $"{Kind} · {ConfidencePercent}%";

    /// <summary>
    /// Vtuber outranks game, which outranks streaming. Analyze's fallback insight has all three
    /// flags false and maps to unknown, while streaming alone maps to general.
    /// </summary>
    public string LearningGroup =>
        VtuberDetected && GameContextDetected ? "game_vtuber" :
        VtuberDetected ? "vtuber" :
        GameContextDetected ? "game" :
        StreamingDetected ? "general" : "unknown";

    public string LearningGroupLabel => LearningGroup switch
    {
        "game_vtuber" => "게임 + 버츄얼",
        "vtuber" => "버츄얼 방송",
        "game" => "게임 방송",
        "general" => "일반 방송",
        _ => "미분류"
    };

    /// <summary>
    /// Its confidence is zero, so Apply returns the advice unchanged for it.
    /// </summary>
    public static BroadcastEnvironmentInsight Unknown => new(
        "환경 확인 중",
        "방송 환경을 확인하고 있습니다",
        "실행 중인 방송/버츄얼/게임 관련 프로그램을 안전하게 확인합니다.",
        "자동 안정형",
        0,
        false,
        false,
        false);
}

public sealed class BroadcastEnvironmentDetectionService
{
    private readonly DetectionCatalog _catalog = new();

    /// <summary>
    /// Each name is compared exactly, ignoring case, with the normalized process name. Having one
    /// of these open does not count as a windowed context.
    /// </summary>
    private static readonly string[] BrowserAndUtilityExclusions =
    {
        "chrome", "msedge", "firefox", "opera", "brave", "vivaldi",
        "explorer", "notepad", "notepad++", "code", "devenv", "powershell",
        "pwsh", "cmd", "windowsterminal", "taskmgr", "discord"
    };

    public BroadcastEnvironmentInsight Analyze()
    {
        bool streaming = false;
        bool vtuber = false;
        bool gameLauncher = false;
        bool windowedContext = false;
        // The sets ignore case, so several processes with the same normalized name are counted
        // once in the summaries.
        var streamPrograms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var vtuberPrograms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var launchers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // IDs 0 and 4 are the Windows idle and System processes. HasExited can throw for
                // processes that may not be inspected, and the outer catch then skips that
                // process.
                if (process.Id <= 4 || process.HasExited)
                    continue;

                var name = DetectionCatalog.Normalize(process.ProcessName);
                if (name.Length == 0 || DetectionCatalog.Matches(name, _catalog.Critical))
                    continue;

                // Once a list matches, continue skips the later checks, so each process lands in
                // at most one category. A streaming program therefore never sets windowedContext
                // itself.
                if (DetectionCatalog.Matches(name, _catalog.Streaming))
                {
                    streaming = true;
                    streamPrograms.Add(name);
                    continue;
                }

                if (DetectionCatalog.Matches(name, _catalog.Vtuber))
                {
                    vtuber = true;
                    vtuberPrograms.Add(name);
                    continue;
                }

                if (DetectionCatalog.Matches(name, _catalog.Launchers))
                {
                    gameLauncher = true;
                    launchers.Add(name);
                    continue;
                }

                if (DetectionCatalog.Matches(name, _catalog.Audio) ||
                    DetectionCatalog.Matches(name, _catalog.Helpers) ||
                    DetectionCatalog.Matches(name, _catalog.Sync))
                {
                    continue;
                }

                // 일반 창 프로그램도 게임/버츄얼 자산이 아닐 수 있다.
                if (BrowserAndUtilityExclusions.Any(x => name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    continue;

                bool hasWindow = false;
                // A window counts only if it has a nonzero handle and a non-blank title. Any
                // exception leaves hasWindow false rather than ending the scan.
                try { hasWindow = process.MainWindowHandle != IntPtr.Zero && !string.IsNullOrWhiteSpace(process.MainWindowTitle); }
                catch { }
                if (hasWindow)
                    windowedContext = true;
            }
            catch
            {
            }
            finally
            {
                // Runs on continue too, so every Process object from GetProcesses is disposed.
                process.Dispose();
            }
        }

        // A titled window from any remaining program must appear together with a launcher or a
        // streaming program. For example, a streamer plus a game window gives gameContext even
        // with no launcher.
        bool gameContext = windowedContext && (gameLauncher || streaming);

        // The first branch that matches wins, so the 70% gameContext case returns before the 72%
        // streaming-only case is checked.
        if (vtuber && gameContext)
        {
            return new BroadcastEnvironmentInsight(
                "게임 + 버츄얼",
                "게임과 버츄얼 방송 환경이 함께 감지되었습니다",
                $"버츄얼/트래킹 프로그램 {vtuberPrograms.Count}개와 게임 실행 환경이 함께 감지되었습니다. GPU/VRAM 여유를 우선 확인합니다.",
                "버츄얼 방송",
                92,
                streaming,
                true,
                true);
        }

        if (vtuber)
        {
            return new BroadcastEnvironmentInsight(
                "버츄얼 방송",
                "버츄얼/트래킹 방송 환경이 감지되었습니다",
                $"버츄얼/트래킹 프로그램 {vtuberPrograms.Count}개가 감지되었습니다. CPU/GPU 부하가 동시에 증가할 수 있어 버츄얼 방송 프로필을 우선 추천합니다.",
                "버츄얼 방송",
                90,
                streaming,
                true,
                false);
        }

        if (gameContext && gameLauncher)
        {
            return new BroadcastEnvironmentInsight(
                "게임 방송",
                "게임 방송 환경이 감지되었습니다",
                $"게임 런처 {launchers.Count}개와 별도의 화면 프로그램이 함께 실행 중입니다. 게임 프레임과 OBS 안정성을 함께 고려합니다.",
                "게임 방송",
                84,
                streaming,
                false,
                true);
        }

        if (gameContext)
        {
            return new BroadcastEnvironmentInsight(
                "게임 방송 가능성",
                "게임 또는 고부하 화면 프로그램이 감지되었습니다",
                "방송 프로그램과 별도의 화면 프로그램이 함께 실행 중입니다. 게임 방송 프로필을 우선 후보로 사용하되 현재 자원 상태를 함께 확인합니다.",
                "게임 방송",
                70,
                streaming,
                false,
                true);
        }

        if (streaming)
        {
            return new BroadcastEnvironmentInsight(
                "일반 방송",
                "일반 방송 환경이 감지되었습니다",
                $"방송 송출 프로그램 {streamPrograms.Count}개가 감지되었습니다. 별도의 게임/버츄얼 신호가 없어 자동 안정형을 우선합니다.",
                "자동 안정형",
                72,
                true,
                false,
                false);
        }

        return new BroadcastEnvironmentInsight(
            "일반 환경",
            "특정 방송 유형을 확정하지 않았습니다",
            "게임/버츄얼 환경을 확정할 신호가 부족합니다. 현재 PC 상태와 네트워크를 기준으로 자동 안정형을 사용합니다.",
            "자동 안정형",
            55,
            false,
            false,
            false);
    }

    /// <summary>
    /// Confidence below 70 covers only the 55% fallback and Unknown, and they leave the advice
    /// unchanged. A caution level or the low-spec profile keeps the current profile and only gets a
    /// note added. Otherwise the insight's profile replaces it, on a copy made with `with`.
    /// </summary>
    public BroadcastStartAdvice Apply(BroadcastStartAdvice advice, BroadcastEnvironmentInsight insight)
    {
        if (insight.ConfidencePercent < 70)
            return advice;

        if (advice.Level == "주의" || advice.RecommendedProfile == "저사양 안정형")
        {
            return advice with
            {
                Detail = advice.Detail + " 현재 환경은 " + insight.Kind + "으로 감지되었지만 안정성 경고를 우선했습니다."
            };
        }

        return advice with
        {
            RecommendedProfile = insight.RecommendedProfile,
            Detail = advice.Detail + $" 방송 환경 자동 인식: {insight.Kind} ({insight.ConfidencePercent}%)."
        };
    }
}
