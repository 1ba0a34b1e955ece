/*
 * Keeps a small JSON record of the running session in the user's local app-data folder, so the
 * next launch can tell whether the previous run ended cleanly. Begin reads the old record before
 * overwriting it with a fresh one marked unclean. Heartbeat, RecordError and MarkCleanExit then
 * update that in-memory record under one lock and save it. When the old record lacks the
 * clean-exit mark, Classify picks app error, system restart or forced stop and builds user-facing
 * text from the last saved programs, load and temperatures. BuildLiveIncident reuses the same text
 * builders for an error during the current run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace StreamBoost
{
    // 실행 상태를 주기적으로 기록해 두고, 다음 실행 때 이전 실행이 정상 종료되지 않았으면
    // 그 상황과 원인, 안내를 정리해 보여준다.
    public sealed class SessionSentinel
    {
        /// <summary>
        /// Thresholds are inclusive (&gt;=), so a GPU reading of exactly 85.0 counts as hot.
        /// BuildLikelyCauses and BuildAdvice use the same values, so a heat or memory cause and its
        /// advice appear together. SaturatedLoadPercent is checked only against GPU load.
        /// </summary>
        const double HotGpuC = 85.0;
        const double HotCpuC = 90.0;
        const double TightMemoryPercent = 92.0;
        const double SaturatedLoadPercent = 97.0;

        public static SessionSentinel Instance { get; } = new SessionSentinel();

        /// <summary>
        /// One fixed file holds a single record, and each write replaces it whole, so only the
        /// latest session survives.
        /// </summary>
        readonly string _path;
        /// <summary>
        /// Guards _current and _lastWriteUtc; every file write happens while it is held.
        /// </summary>
        readonly object _sync = new object();
        readonly JsonSerializerOptions _options = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Mutated in place by Heartbeat and RecordError and serialized whole on each write.
        /// </summary>
        SessionRecord _current = new SessionRecord();
        /// <summary>
        /// MinValue means no write yet. It advances only after a successful write, so a failed
        /// write is retried on the next heartbeat instead of waiting 20 seconds.
        /// </summary>
        DateTime _lastWriteUtc = DateTime.MinValue;

        SessionSentinel()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamBoost");
            // Runs once, when Instance is first touched, so later writes need no folder check.
            Directory.CreateDirectory(root);
            _path = Path.Combine(root, "last-session.json");
        }

        // 이전 실행의 흔적을 읽고 이번 실행 기록을 시작한다.
        public StartupIncident Begin()
        {
            SessionRecord previous;
            lock (_sync)
            {
                // The old record must be read before WriteNoLock below overwrites the same file.
                // Swapped, every launch would read the current unfinished record and report an
                // incident.
                previous = Read();
                // CleanExit starts false and only MarkCleanExit sets it, so any exit that skips
                // that call leaves a record that Classify reports on the next launch.
                _current = new SessionRecord
                {
                    Version = AppVersionInfo.Display,
                    StartedUtc = DateTime.UtcNow,
                    HeartbeatUtc = DateTime.UtcNow,
                    BootUtc = BootTimeUtc(),
                    CleanExit = false
                };
                WriteNoLock();
            }

            // Runs outside the lock; it only reads the detached previous record and recomputes
            // boot time.
            return Classify(previous);
        }

        public void Heartbeat(SystemSnapshot snapshot, IEnumerable<string> runningPrograms, bool broadcastActive)
        {
            lock (_sync)
            {
                _current.HeartbeatUtc = DateTime.UtcNow;
                _current.CpuPercent = snapshot.CpuPercent;
                _current.CpuTemperatureC = snapshot.CpuTemperatureC;
                _current.GpuPercent = snapshot.GpuPercent;
                _current.GpuTemperatureC = snapshot.GpuTemperatureC;
                _current.MemoryPercent = snapshot.MemoryPercent;
                _current.BroadcastActive = broadcastActive;
                // Blank names are dropped and names differing only in case are merged, keeping the
                // first one seen. At most 12 are kept, in input order.
                _current.RunningPrograms = runningPrograms.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();

                // Values change on every call but reach disk at most once per 20 seconds, so the
                // saved heartbeat can trail real activity by about that much, well inside
                // ResolveKind's 2-minute window. RecordError and MarkCleanExit write at once
                // regardless.
                if (DateTime.UtcNow - _lastWriteUtc < TimeSpan.FromSeconds(20))
                {
                    return;
                }
                WriteNoLock();
            }
        }

        public void RecordError(string summary, Exception ex)
        {
            lock (_sync)
            {
                _current.ErrorUtc = DateTime.UtcNow;
                // The heartbeat is set to the error time, giving a zero gap. Later heartbeats
                // widen it, so the error is blamed only if the run ends within about 2 minutes
                // after it.
                _current.HeartbeatUtc = DateTime.UtcNow;
                _current.ErrorSummary = summary;
                // Only the exception type and message are kept, with no stack trace; a null
                // exception stores an empty detail.
                _current.ErrorDetail = ex == null ? "" : ex.GetType().FullName + ": " + ex.Message;
                WriteNoLock();
            }
        }

        public void MarkCleanExit()
        {
            lock (_sync)
            {
                _current.CleanExit = true;
                _current.HeartbeatUtc = DateTime.UtcNow;
                WriteNoLock();
            }
        }

        public StartupIncident BuildLiveIncident(string summary, Exception ex)
        {
            // The error is saved first, so the record on disk also reads as AppError if the
            // process dies right after this call.
            RecordError(summary, ex);
            SessionRecord snap;
            lock (_sync)
            {
                // The text builders below run outside the lock, so they work on a detached copy
                // that concurrent Heartbeat calls cannot change. RunningPrograms gets its own list
                // for the same reason.
                snap = new SessionRecord
                {
                    Version = _current.Version,
                    StartedUtc = _current.StartedUtc,
                    HeartbeatUtc = _current.HeartbeatUtc,
                    BootUtc = _current.BootUtc,
                    CleanExit = false,
                    ErrorSummary = _current.ErrorSummary,
                    ErrorDetail = _current.ErrorDetail,
                    ErrorUtc = _current.ErrorUtc,
                    RunningPrograms = new List<string>(_current.RunningPrograms),
                    BroadcastActive = _current.BroadcastActive,
                    CpuPercent = _current.CpuPercent,
                    CpuTemperatureC = _current.CpuTemperatureC,
                    GpuPercent = _current.GpuPercent,
                    GpuTemperatureC = _current.GpuTemperatureC,
                    MemoryPercent = _current.MemoryPercent
                };
            }

            return new StartupIncident
            {
                Kind = StartupIncidentKind.AppError,
                Headline = "StreamBoost의 한 기능에서 문제가 생겼어요",
                Summary = "지금 이 문제는 StreamBoost 안에서만 생긴 것입니다. 게임과 방송 프로그램은 그대로 실행되고 있고, 방송 보호도 계속 동작합니다.",
                WhenText = "문제가 생긴 시각은 " + DateTime.Now.ToString("yyyy년 M월 d일 tt h시 mm분") + "입니다.",
                Situation = BuildSituation(snap),
                LikelyCauses = BuildLikelyCauses(snap, StartupIncidentKind.AppError),
                Advice = BuildAdvice(StartupIncidentKind.AppError, snap),
                TechnicalDetail = BuildTechnicalDetail(snap, StartupIncidentKind.AppError),
                LogDirectory = LoggingService.Instance.LogDirectory
            };
        }

        public StartupIncident Classify(SessionRecord previous)
        {
            // A missing or unreadable file reaches here as null, so it yields no incident.
            if (previous == null || previous.CleanExit)
            {
                return null;
            }

            // 기록이 전혀 없으면 가상 재난을 만들지 않고 조용히 넘긴다.
            if (previous.HeartbeatUtc == default)
            {
                return null;
            }

            StartupIncidentKind kind = ResolveKind(previous);
            // This is the last saved heartbeat, so it can trail the real end of the run by up to
            // about 20 seconds.
            DateTime lastSeenLocal = previous.HeartbeatUtc.ToLocalTime();
            string headline;
            switch (kind)
            {
                case StartupIncidentKind.AppError:
                    headline = "지난번에 StreamBoost 안에서 문제가 생겨 멈췄어요";
                    break;
                case StartupIncidentKind.SystemRestart:
                    headline = "지난번에 PC가 다시 시작되면서 StreamBoost가 꺼졌어요";
                    break;
                default:
                    headline = "지난번에 StreamBoost가 갑자기 종료됐어요";
                    break;
            }

            string summary;
            switch (kind)
            {
                case StartupIncidentKind.AppError:
                    summary = "StreamBoost 프로그램 안에서 오류가 생겼고, 그 직후에 정상적으로 끝나지 못했습니다. 게임이나 방송 프로그램이 망가진 것은 아닙니다.";
                    break;
                case StartupIncidentKind.SystemRestart:
                    summary = "StreamBoost가 켜져 있는 동안 PC가 꺼지거나 다시 시작됐습니다. 그래서 종료 인사를 남기지 못했습니다.";
                    break;
                default:
                    summary = "StreamBoost가 종료 과정을 거치지 않고 곧바로 사라졌습니다. 작업 관리자에서 강제로 끝냈거나, 프로그램이 버티지 못하고 멈춘 경우입니다.";
                    break;
            }

            return new StartupIncident
            {
                Kind = kind,
                Headline = headline,
                Summary = summary,
                WhenText = "마지막으로 확인된 시각은 " + lastSeenLocal.ToString("yyyy년 M월 d일 tt h시 mm분") + "입니다.",
                Situation = BuildSituation(previous),
                LikelyCauses = BuildLikelyCauses(previous, kind),
                Advice = BuildAdvice(kind, previous),
                TechnicalDetail = BuildTechnicalDetail(previous, kind),
                LogDirectory = LoggingService.Instance.LogDirectory
            };
        }

        // 순서가 중요하다. 오류가 남아 있으면 직접 종료보다 오류 쪽을 먼저 본다.
        static StartupIncidentKind ResolveKind(SessionRecord previous)
        {
            // Example: an error at 10:00:00 with a last saved heartbeat at 10:01:30 is a 90-second
            // gap, so AppError. A heartbeat at 10:05 means the app ran on after the error, and the
            // check falls through.
            if (previous.ErrorUtc != null)
            {
                var errorAt = previous.ErrorUtc.Value;
                if ((previous.HeartbeatUtc - errorAt) <= TimeSpan.FromMinutes(2))
                {
                    return StartupIncidentKind.AppError;
                }
            }

            // Boot time is derived and shifts slightly between calls, so boot times less than 2
            // minutes apart count as the same boot. Example: saved 08:00:00 and now 08:00:03 is
            // the same boot, giving ForcedStop; now 13:10 gives SystemRestart.
            var nowBoot = BootTimeUtc();
            // A record with no BootUtc (default) skips the restart check and ends as ForcedStop.
            if (previous.BootUtc != default && (nowBoot - previous.BootUtc) > TimeSpan.FromMinutes(2))
            {
                return StartupIncidentKind.SystemRestart;
            }

            return StartupIncidentKind.ForcedStop;
        }

        static List<string> BuildSituation(SessionRecord previous)
        {
            // Always five lines; a missing reading shows as the not-measured text from Usage or
            // Temperature.
            return new List<string>
            {
                previous.RunningPrograms.Count > 0
                    ? "그때 켜져 있던 방송·게임 프로그램: " + string.Join(", ", previous.RunningPrograms)
                    : "그때 확인된 방송·게임 프로그램은 없었습니다.",
                previous.BroadcastActive
                    ? "방송 보호가 켜져 있는 상태였습니다."
                    : "방송 보호는 꺼져 있는 상태였습니다.",
                "그때 CPU: " + Usage(previous.CpuPercent) + " · 온도 " + Temperature(previous.CpuTemperatureC),
                "그때 그래픽카드: " + Usage(previous.GpuPercent) + " · 온도 " + Temperature(previous.GpuTemperatureC),
                "그때 메모리 사용량: " + Usage(previous.MemoryPercent)
            };
        }

        static List<string> BuildLikelyCauses(SessionRecord previous, StartupIncidentKind kind)
        {
            var list = new List<string>();

            // The error summary is quoted only for AppError, so an error the app ran on after is
            // not blamed.
            if (kind == StartupIncidentKind.AppError && !string.IsNullOrWhiteSpace(previous.ErrorSummary))
            {
                list.Add("StreamBoost 기능 하나에서 문제가 생겼습니다: " + previous.ErrorSummary);
            }

            // Each check is skipped when its reading is null, so the list can be empty, which
            // collapses the causes section in the view.
            if (previous.GpuTemperatureC is double gpu && gpu >= HotGpuC)
            {
                list.Add($"그래픽카드가 {gpu:F0}도까지 올라가 많이 뜨거웠습니다. 열 때문에 PC가 스스로 꺼지기도 합니다.");
            }

            if (previous.CpuTemperatureC is double cpu && cpu >= HotCpuC)
            {
                list.Add($"CPU가 {cpu:F0}도까지 올라가 많이 뜨거웠습니다. 쿨러나 먼지를 확인해볼 만합니다.");
            }

            if (previous.MemoryPercent is double memory && memory >= TightMemoryPercent)
            {
                list.Add($"메모리를 {memory:F0}%까지 쓰고 있어 여유가 거의 없었습니다. 이럴 때 프로그램이 강제로 종료되기도 합니다.");
            }

            // CPU load appears in the situation lines but is never listed as a cause.
            if (previous.GpuPercent is double gpuLoad && gpuLoad >= SaturatedLoadPercent)
            {
                list.Add($"그래픽카드를 {gpuLoad:F0}%까지 쓰고 있었습니다. 게임 그래픽 옵션이 PC가 감당할 수 있는 수준보다 높았을 수 있습니다.");
            }

            return list;
        }

        static List<string> BuildAdvice(StartupIncidentKind kind, SessionRecord previous)
        {
            var list = new List<string>();

            if (kind == StartupIncidentKind.SystemRestart)
            {
                list.Add("PC를 다시 켠 뒤 지금처럼 StreamBoost가 잘 열린다면, 대부분 한 번으로 끝나는 문제입니다.");
                list.Add("같은 일이 또 생기면 전원 케이블과 멀티탭 연결을 확인해주세요.");
            }
            else if (kind == StartupIncidentKind.AppError)
            {
                list.Add("그대로 계속 사용하셔도 됩니다. 방송 보호 기능은 다시 정상으로 켜졌습니다.");
                list.Add("같은 화면에서 계속 문제가 생기면 아래 [기록 복사]를 눌러 받은 내용을 전달해주세요.");
            }
            else
            {
                list.Add("작업 관리자로 직접 끄신 것이라면 정상이며, 신경 쓰지 않으셔도 됩니다.");
                list.Add("직접 끄지 않았는데 이런 일이 반복되면 아래 [기록 복사]를 눌러 받은 내용을 전달해주세요.");
            }

            // Either hot part adds the same two lines, once; | evaluates both plain checks, which
            // here equals ||.
            bool gpuHot = previous.GpuTemperatureC is double gpuTemp && gpuTemp >= HotGpuC;
            bool cpuHot = previous.CpuTemperatureC is double cpuTemp && cpuTemp >= HotCpuC;
            if (gpuHot | cpuHot)
            {
                list.Add("PC 안쪽 먼지를 청소하고 통풍이 되는 곳에 두면 온도가 내려갑니다.");
                list.Add("게임 그래픽 옵션을 한 단계 낮추면 열과 부하가 함께 줄어듭니다.");
            }

            if (previous.MemoryPercent is double memory && memory >= TightMemoryPercent)
            {
                list.Add("방송 전에 쓰지 않는 브라우저 탭과 프로그램을 닫으면 메모리에 여유가 생깁니다.");
            }

            // Added for every kind, so the list always has at least three entries.
            list.Add("StreamBoost 메인 화면의 [PC 정리하기]와 [문제 해결하기]로 기본 점검을 해볼 수 있습니다.");
            return list;
        }

        static string BuildTechnicalDetail(SessionRecord previous, StartupIncidentKind kind)
        {
            var newline = Environment.NewLine;
            var sb = new StringBuilder();
            // Appends the enum member name, such as SystemRestart, untranslated.
            sb.Append("분류: ").Append(kind).Append(newline);
            sb.Append("버전: ").Append(previous.Version).Append(newline);
            sb.Append("시작: ").Append(Local(previous.StartedUtc)).Append(newline);
            sb.Append("마지막 확인: ").Append(Local(previous.HeartbeatUtc)).Append(newline);
            sb.Append("이전 부팅 시각: ").Append(Local(previous.BootUtc)).Append(newline);
            // Recomputed at call time, so it shows the boot of the process building the text.
            sb.Append("현재 부팅 시각: ").Append(Local(BootTimeUtc())).Append(newline);
            sb.Append("정상 종료 표시: ").Append(previous.CleanExit ? "있음" : "없음").Append(newline);
            if (previous.ErrorUtc != null)
            {
                sb.Append("오류 시각: ").Append(Local(previous.ErrorUtc.Value)).Append(newline);
                sb.Append("오류 위치: ").Append(previous.ErrorSummary).Append(newline);
                sb.Append("오류 내용: ").Append(previous.ErrorDetail).Append(newline);
            }

            return sb.ToString();
        }

        static string Local(DateTime utc)
        {
            // default marks a value never set, shown as a not-recorded label instead of year 0001.
            return utc == default ? "기록 없음" : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        static string Usage(double? value)
        {
            // F0 rounds, so 96.6 shows as 97% even though it stays below the 97 threshold and
            // lists no cause.
            return value is double d ? $"{d:F0}%" : "확인 못 함";
        }

        static string Temperature(double? value)
        {
            return value is double d ? $"{d:F0}도" : "확인 못 함";
        }

        static DateTime BootTimeUtc()
        {
            // TickCount64 counts milliseconds since system start, so subtracting it from now gives
            // the boot instant. The two clocks are read at slightly different moments, which is
            // why ResolveKind allows a tolerance.
            return DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        }

        SessionRecord Read()
        {
            try
            {
                // Any failure, malformed JSON included, is logged and yields null, which Classify
                // treats as no incident.
                if (!File.Exists(_path)) return null;
                return JsonSerializer.Deserialize<SessionRecord>(File.ReadAllText(_path), _options);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("이전 실행 기록을 읽지 못했습니다: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Callers must hold _sync; this method takes no lock itself.
        /// </summary>
        void WriteNoLock()
        {
            try
            {
                // Rewrites the whole file as UTF-8 without BOM. A failure is logged and swallowed,
                // so Heartbeat and the other callers never throw on disk errors.
                File.WriteAllText(_path, JsonSerializer.Serialize(_current, _options), new UTF8Encoding(false));
                _lastWriteUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("실행 기록을 저장하지 못했습니다: " + ex.Message);
            }
        }
    }
}
