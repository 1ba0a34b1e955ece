/*
 * Turns selected Windows Event Log records into incident reports and appends them to
 * IncidentHistoryService. Import loads a saved per-log timestamp cursor, scans the Application log
 * and then the System log newest-first down to that cursor, and saves the advanced cursor. Each
 * scan maps an event ID plus a source check to one builder, skips records that HasSimilarRecent
 * reports as near-duplicates, and counts the rest. The single shared instance runs each import
 * under one lock, and the cursor file is the only state kept between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace StreamBoost;

/// <summary>
/// Windows 이벤트 로그에서 프로그램 오류 종료, 응답 없음, 비정상 종료, 블루스크린 기록을 읽어 알기 쉬운 문장으로 바꿔 보여준다.
/// </summary>
public sealed class WindowsEventLogReader
{
    /// <summary>
    /// The private constructor plus this static field give one shared instance, so every caller
    /// uses the same lock and cursor file.
    /// </summary>
    private static readonly WindowsEventLogReader InstanceValue = new();
    public static WindowsEventLogReader Instance => InstanceValue;

    /// <summary>
    /// At most this many records are walked per log per scan; because the cursor still moves to the
    /// newest time seen, older records beyond the cap are not reached by later scans either.
    /// </summary>
    private const int MaxEntriesPerScan = 4000;
    private const int ApplicationErrorEventId = 1000;
    private const int ApplicationHangEventId = 1002;
    private const int KernelPowerEventId = 41;
    private const int UnexpectedShutdownEventId = 6008;
    private const int BugCheckEventId = 1001;

    /// <summary>
    /// JSON file holding the last read UTC time of each log, kept under the user's local
    /// application data folder.
    /// </summary>
    private readonly string _cursorPath;
    /// <summary>
    /// Covers the whole read-scan-write sequence in Import, so two imports on this instance cannot
    /// start from the same cursor and overwrite each other's result.
    /// </summary>
    private readonly object _sync = new();
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    private WindowsEventLogReader()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamBoost");
        // Creating the folder here means WriteCursor does not fail on a missing directory;
        // CreateDirectory does nothing if the folder exists.
        Directory.CreateDirectory(directory);
        _cursorPath = Path.Combine(directory, "eventlog-cursor.json");
    }

    /// <summary>마지막 확인 이후 Windows가 남긴 주요 이벤트를 읽어 문장으로 저장합니다.</summary>
    public int Import()
    {
        lock (_sync)
        {
            // A missing or unreadable cursor file gives default times, which Floor turns into a
            // 7-day look-back.
            var cursor = ReadCursor();
            var inserted = 0;

            // Each scan catches its own failures, so a broken Application log still lets the
            // System log be read, and the total counts only incidents actually appended.
            inserted += ScanApplicationLog(cursor);
            inserted += ScanSystemLog(cursor);

            WriteCursor(cursor);
            return inserted;
        }
    }

    // MARK: - Windows 응용 프로그램 로그

    private int ScanApplicationLog(EventLogCursor cursor)
    {
        // since is the exclusive lower bound for ReadNewest, but newest starts from the stored
        // value, so a first run that finds nothing keeps the default and the next run again looks
        // back 7 days from its own current time.
        var since = Floor(cursor.ApplicationUtc);
        var newest = cursor.ApplicationUtc;
        var inserted = 0;

        try
        {
            using var log = new EventLog("Application");
            foreach (var entry in ReadNewest(log, since))
            {
                var when = entry.TimeGenerated.ToUniversalTime();
                // Records arrive newest-first, so normally the first one sets newest; the
                // comparison keeps the cursor from moving backwards.
                if (when > newest)
                {
                    newest = when;
                }

                // The source check stops other providers that reuse the same event number from
                // matching; every other record maps to null and is skipped.
                StartupIncident? incident = EventId(entry) switch
                {
                    ApplicationErrorEventId when IsSource(entry, "Application Error") =>
                        BuildProgramCrash(entry),
                    ApplicationHangEventId when IsSource(entry, "Application Hang") =>
                        BuildProgramHang(entry),
                    _ => null,
                };

                if (incident is null)
                {
                    continue;
                }

                // Kind and Subject (the program name) are checked with a 3-minute window, whereas
                // the System scan uses 10 minutes.
                if (IncidentHistoryService.Instance.HasSimilarRecent(
                    incident.Kind, incident.Subject, when, TimeSpan.FromMinutes(3)))
                {
                    continue;
                }

                // The incident is stored with the event's own UTC time, not the time of the
                // import.
                IncidentHistoryService.Instance.Append(incident, when);
                inserted++;
            }
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("Windows 응용 프로그램 이벤트를 읽지 못했습니다: " + ex.Message);
        }

        // Runs after the try/catch, so a scan that failed partway still stores the newest time it
        // saw, and a scan that read nothing keeps its old time.
        cursor.ApplicationUtc = newest;
        return inserted;
    }

    // MARK: - Windows 시스템 로그

    private int ScanSystemLog(EventLogCursor cursor)
    {
        var since = Floor(cursor.SystemUtc);
        var newest = cursor.SystemUtc;
        var inserted = 0;

        try
        {
            using var log = new EventLog("System");
            foreach (var entry in ReadNewest(log, since))
            {
                var when = entry.TimeGenerated.ToUniversalTime();
                if (when > newest)
                {
                    newest = when;
                }

                // All three builders produce Kind SystemRestart with Subject "Windows", so
                // HasSimilarRecent below gets the same kind and subject for power-loss,
                // unexpected-shutdown and blue-screen records alike.
                StartupIncident? incident = EventId(entry) switch
                {
                    KernelPowerEventId when IsSource(entry, "Kernel-Power") =>
                        BuildPowerLoss(entry),
                    UnexpectedShutdownEventId when IsSource(entry, "EventLog") =>
                        BuildUnexpectedShutdown(entry),
                    BugCheckEventId when IsSource(entry, "BugCheck") =>
                        BuildBlueScreen(entry),
                    _ => null,
                };

                if (incident is null)
                {
                    continue;
                }

                if (IncidentHistoryService.Instance.HasSimilarRecent(
                    incident.Kind, incident.Subject, when, TimeSpan.FromMinutes(10)))
                {
                    continue;
                }

                IncidentHistoryService.Instance.Append(incident, when);
                inserted++;
            }
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("Windows 시스템 이벤트를 읽지 못했습니다: " + ex.Message);
        }

        cursor.SystemUtc = newest;
        return inserted;
    }

    /// <summary>지정한 시각보다 새로운 이벤트를 최신순으로 반환합니다.</summary>
    private static IEnumerable<EventLogEntry> ReadNewest(EventLog log, DateTime sinceUtc)
    {
        // EventLog.Entries is indexed oldest-first, so the loop counts down from count-1 to return
        // the newest records first.
        var entries = log.Entries;
        var count = entries.Count;
        var scanned = 0;

        for (var index = count - 1; index >= 0; index--)
        {
            // The post-increment counts the record before the check, so at most MaxEntriesPerScan
            // records are yielded: with 4000, the 4001st pass stops.
            if (scanned++ >= MaxEntriesPerScan)
            {
                yield break;
            }

            EventLogEntry entry;
            try
            {
                // Any failure reading an entry ends the enumeration instead of skipping that
                // entry.
                entry = entries[index];
            }
            catch
            {
                yield break;
            }

            // Stopping at the first record that is not newer relies on time order; with a cursor
            // of 10:00:00 UTC, an entry at exactly 10:00:00 counts as already seen.
            if (entry.TimeGenerated.ToUniversalTime() <= sinceUtc)
            {
                yield break;
            }

            yield return entry;
        }
    }

    private static int EventId(EventLogEntry entry)
    {
        try
        {
            // Only the low 16 bits are compared: an InstanceId of 0x400003E8 becomes 0x3E8, which
            // is 1000. A failed read returns 0, which matches none of the constants.
            return (int)(entry.InstanceId & 0xFFFF);
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsSource(EventLogEntry entry, string expected)
    {
        try
        {
            // Case-insensitive substring match, so a source such as
            // "Microsoft-Windows-Kernel-Power" passes for "Kernel-Power"; a null Source throws
            // inside the try and gives false.
            return entry.Source.Contains(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string Replacement(EventLogEntry entry, int index)
    {
        try
        {
            var values = entry.ReplacementStrings;
            // An out-of-range index, a null value or a failed read all give an empty string, so
            // builders never get null.
            return index >= 0 && index < values.Length ? (values[index] ?? "").Trim() : "";
        }
        catch
        {
            return "";
        }
    }

    // MARK: - 이벤트별 문장

    private static StartupIncident BuildProgramCrash(EventLogEntry entry)
    {
        var program = Friendly(Replacement(entry, 0));
        // Index 0 is used as the program and index 3 as the faulting module.
        var faultModule = Replacement(entry, 3);
        var when = entry.TimeGenerated;

        var causes = new List<string>
        {
            "Windows가 이 프로그램을 오류로 강제 종료했습니다.",
        };

        // Compared with the raw index-0 value, not the Friendly name, so "app.exe" as both program
        // and module adds no extra cause, while a different module adds one line naming it.
        if (faultModule.Length > 0 &&
            !faultModule.Equals(Replacement(entry, 0), StringComparison.OrdinalIgnoreCase))
        {
            causes.Add(
                $"문제를 일으킨 부분은 {faultModule} 입니다. 플러그인이나 드라이버 파일이면 그 항목을 의심해볼 수 있습니다.");
        }

        // Headline and Summary use the Friendly name; WhenText formats the local TimeGenerated,
        // and tt prints the current culture's AM/PM designator.
        return new StartupIncident
        {
            Kind = StartupIncidentKind.ProgramCrash,
            Subject = program,
            Headline = $"{program}이(가) 오류로 종료됐어요",
            Summary = $"Windows 기록에 {program}이(가) 오류로 종료된 내용이 남아 있습니다. StreamBoost가 끈 것이 아니며, 프로그램 스스로 문제가 생겨 멈춘 것입니다.",
            WhenText = $"{when:yyyy년 M월 d일 tt h시 mm분}에 Windows가 기록했습니다.",
            Situation = BuildEventSituation(entry, program),
            LikelyCauses = causes,
            Advice = new List<string>
            {
                $"{program}을(를) 다시 켜서 사용하시면 됩니다.",
                "같은 프로그램이 반복해서 꺼지면 최신 버전으로 업데이트해보세요.",
                "최근에 추가한 플러그인이나 확장 기능이 있으면 하나씩 꺼보면서 확인해보세요.",
            },
            TechnicalDetail = BuildEventDetail(entry, "Application"),
            LogDirectory = LoggingService.Instance.LogDirectory,
        };
    }

    private static StartupIncident BuildProgramHang(EventLogEntry entry)
    {
        var program = Friendly(Replacement(entry, 0));
        var when = entry.TimeGenerated;

        return new StartupIncident
        {
            Kind = StartupIncidentKind.ProgramHang,
            Subject = program,
            Headline = $"{program}이(가) 멈춰서 종료됐어요",
            Summary = $"Windows 기록에 {program}이(가) 응답을 멈춰 종료된 내용이 남아 있습니다. 프로그램이 처리하지 못할 만큼 무거운 작업을 하다가 멈춘 경우가 많습니다.",
            WhenText = $"{when:yyyy년 M월 d일 tt h시 mm분}에 Windows가 기록했습니다.",
            Situation = BuildEventSituation(entry, program),
            LikelyCauses = new List<string>
            {
                "프로그램이 화면 응답을 멈춘 상태가 오래 이어졌습니다.",
                "PC 자원이 부족하거나, 프로그램이 기다리던 작업이 끝나지 않은 경우입니다.",
            },
            Advice = new List<string>
            {
                "방송 전에 쓰지 않는 프로그램과 브라우저 탭을 닫아 여유를 만들어주세요.",
                "게임과 방송을 같이 켜신다면 게임 그래픽 옵션을 한 단계 낮춰보세요.",
                "반복되면 해당 프로그램을 최신 버전으로 업데이트해보세요.",
            },
            TechnicalDetail = BuildEventDetail(entry, "Application"),
            LogDirectory = LoggingService.Instance.LogDirectory,
        };
    }

    private static StartupIncident BuildPowerLoss(EventLogEntry entry)
    {
        var when = entry.TimeGenerated;

        return new StartupIncident
        {
            Kind = StartupIncidentKind.SystemRestart,
            Subject = "Windows",
            Headline = "PC가 정상 종료 과정 없이 꺼졌어요",
            Summary = "Windows 기록에 PC가 종료 절차를 거치지 않고 꺼진 내용이 남아 있습니다. 전원이 끊겼거나, 열 때문에 스스로 꺼졌거나, 화면이 멈춰 강제로 껐을 때 남는 기록입니다.",
            WhenText = $"{when:yyyy년 M월 d일 tt h시 mm분}에 Windows가 기록했습니다.",
            Situation = BuildEventSituation(entry, "Windows"),
            LikelyCauses = new List<string>
            {
                "전원 공급이 끊겼을 수 있습니다. 멀티탭과 전원 케이블 연결을 확인해주세요.",
                "PC 내부 온도가 너무 높아 보호를 위해 스스로 꺼졌을 수 있습니다.",
                "파워서플라이가 감당할 수 있는 전력을 넘어섰을 수 있습니다.",
            },
            Advice = new List<string>
            {
                "PC 안쪽 먼지를 청소하고 통풍이 되는 곳에 두면 온도가 내려갑니다.",
                "전원 케이블과 멀티탭을 다른 것으로 바꿔서 같은 일이 또 생기는지 확인해보세요.",
                "자주 반복되면 파워서플라이 점검을 받아보시는 것을 권합니다.",
            },
            TechnicalDetail = BuildEventDetail(entry, "System"),
            LogDirectory = LoggingService.Instance.LogDirectory,
        };
    }

    private static StartupIncident BuildUnexpectedShutdown(EventLogEntry entry)
    {
        var when = entry.TimeGenerated;

        return new StartupIncident
        {
            Kind = StartupIncidentKind.SystemRestart,
            Subject = "Windows",
            Headline = "PC가 예기치 않게 종료됐어요",
            Summary = "Windows가 지난번 종료를 정상적인 종료로 보지 않았습니다. 갑작스러운 전원 차단이나 강제 재시작이 있었다는 뜻입니다.",
            WhenText = $"{when:yyyy년 M월 d일 tt h시 mm분}에 Windows가 기록했습니다.",
            Situation = BuildEventSituation(entry, "Windows"),
            LikelyCauses = new List<string>
            {
                "전원이 갑자기 끊겼거나, 화면이 멈춰 전원 버튼으로 강제 종료한 경우입니다.",
            },
            Advice = new List<string>
            {
                "한 번뿐이라면 크게 걱정하지 않으셔도 됩니다.",
                "자주 반복되면 전원 연결과 PC 내부 온도를 함께 확인해주세요.",
            },
            TechnicalDetail = BuildEventDetail(entry, "System"),
            LogDirectory = LoggingService.Instance.LogDirectory,
        };
    }

    private static StartupIncident BuildBlueScreen(EventLogEntry entry)
    {
        var when = entry.TimeGenerated;

        return new StartupIncident
        {
            Kind = StartupIncidentKind.SystemRestart,
            Subject = "Windows",
            Headline = "파란 화면(블루스크린)이 떴어요",
            Summary = "Windows가 심각한 문제를 만나 스스로 멈추고 다시 시작했습니다. 흔히 파란 화면이라고 부르는 상황이며, 대부분 드라이버나 부품 문제에서 옵니다.",
            WhenText = $"{when:yyyy년 M월 d일 tt h시 mm분}에 Windows가 기록했습니다.",
            Situation = BuildEventSituation(entry, "Windows"),
            LikelyCauses = new List<string>
            {
                "그래픽카드나 다른 장치의 드라이버가 문제를 일으켰을 수 있습니다.",
                "메모리(RAM)나 저장장치에 문제가 있을 수 있습니다.",
            },
            Advice = new List<string>
            {
                "그래픽카드 드라이버를 최신 버전으로 다시 설치해보세요.",
                "메인 화면의 [문제 해결하기]로 Windows 기본 점검을 한 번 돌려보세요.",
                "반복되면 아래 [기록 복사]를 눌러 받은 내용을 전달해주세요.",
            },
            TechnicalDetail = BuildEventDetail(entry, "System"),
            LogDirectory = LoggingService.Instance.LogDirectory,
        };
    }

    /// <summary>
    /// Shows the local time in 24-hour form, while the scans compare and store UTC.
    /// </summary>
    private static List<string> BuildEventSituation(EventLogEntry entry, string subject)
    {
        return new List<string>
        {
            "대상: " + subject,
            "이 기록은 Windows 이벤트 뷰어에서 가져왔습니다.",
            $"Windows가 남긴 시각: {entry.TimeGenerated:yyyy-MM-dd HH:mm:ss}",
            "StreamBoost가 꺼져 있던 동안 생긴 일도 여기에 포함됩니다.",
        };
    }

    private static string BuildEventDetail(EventLogEntry entry, string logName)
    {
        var newline = Environment.NewLine;
        var builder = new StringBuilder();
        // The header is added outside the try, so the text always names the log; a failure partway
        // keeps the lines already added and appends the error message.
        builder.Append("출처: Windows 이벤트 뷰어 > Windows 로그 > ").Append(logName).Append(newline);
        try
        {
            builder.Append("원본: ").Append(entry.Source).Append(newline);
            // The full InstanceId is printed, so it can differ from the 16-bit number used for
            // matching.
            builder.Append("이벤트 ID: ").Append(entry.InstanceId).Append(newline);
            builder.Append("수준: ").Append(entry.EntryType).Append(newline);
            builder.Append("시각: ").Append(entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss")).Append(newline);
            builder.Append(newline).Append("원문:").Append(newline);
            builder.Append(entry.Message).Append(newline);
        }
        catch (Exception ex)
        {
            builder.Append("상세 정보를 읽지 못했습니다: ").Append(ex.Message).Append(newline);
        }

        return builder.ToString();
    }

    private static string Friendly(string executable)
    {
        // A blank or missing name becomes a fixed "unknown program" label.
        if (string.IsNullOrWhiteSpace(executable))
        {
            return "알 수 없는 프로그램";
        }

        var trimmed = executable.Trim();
        // Only a trailing ".exe" is cut, in any letter case: "App.EXE" becomes "App", while
        // "tool.bat" stays as it is.
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^4]
            : trimmed;
    }

    // MARK: - 읽기 위치 보관

    private static readonly TimeSpan FirstRunWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// A default cursor means nothing was stored yet; then only the last 7 days are read, e.g. a
    /// first import at noon UTC reads records newer than noon seven days earlier.
    /// </summary>
    private static DateTime Floor(DateTime cursorUtc)
    {
        return cursorUtc != default ? cursorUtc : DateTime.UtcNow - FirstRunWindow;
    }

    private EventLogCursor ReadCursor()
    {
        try
        {
            if (!File.Exists(_cursorPath))
            {
                return new EventLogCursor();
            }

            var json = File.ReadAllText(_cursorPath);
            // JSON "null" deserializes to null and is replaced with a fresh cursor; malformed JSON
            // throws and reaches the catch with the same result.
            return JsonSerializer.Deserialize<EventLogCursor>(json, _options) ?? new EventLogCursor();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("이벤트 읽기 위치를 확인하지 못했습니다: " + ex.Message);
            return new EventLogCursor();
        }
    }

    private void WriteCursor(EventLogCursor cursor)
    {
        try
        {
            // Written as UTF-8 without a BOM; a failed write is only logged, and the next import
            // starts from whatever ReadCursor then finds.
            File.WriteAllText(_cursorPath, JsonSerializer.Serialize(cursor, _options), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("이벤트 읽기 위치를 저장하지 못했습니다: " + ex.Message);
        }
    }
}
