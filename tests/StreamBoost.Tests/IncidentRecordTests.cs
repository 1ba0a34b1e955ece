/*
 * Exercises SessionSentinel's detection of runs that ended without a clean exit or with a recorded
 * error, IncidentHistoryService's stored list, ProgramWatchdogService's reports on watched
 * programs that exit, and StartupIncident's share text. The sentinel and the history service are
 * shared instances, so the tests that use them reset them first.
 */
using System.Diagnostics;
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

public class IncidentRecordTests
{
    /// <summary>
    /// The values 42, 63 and 55 come back in the forced-stop test as CPU, memory and graphics-card
    /// use, and 71 and 66 come back as the CPU and graphics-card temperatures.
    /// </summary>
    private static readonly SystemSnapshot Calm =
        new(DateTimeOffset.Now, 42, 63, 10, 16, 6, 55, 2, 8, 5, 50, 20, 0, 100_000_000_000) { CpuTemperatureC = 71, GpuTemperatureC = 66 };

    [Fact]
    public void RunWithoutCleanExitIsReportedAsForcedStopWithTheLastHeartbeat()
    {
        var sentinel = SessionSentinel.Instance;
        // This first Begin takes up whatever run an earlier test left behind, so the next Begin
        // reports only this run.
        sentinel.Begin();
        // The file takes a heartbeat at most once per 20 seconds; the first one after that reaches disk.
        Thread.Sleep(TimeSpan.FromSeconds(21));
        // The blank name and the OBS64 spelling are expected to drop out, leaving "obs64, game",
        // so each name is kept once regardless of case.
        sentinel.Heartbeat(Calm, new[] { "obs64", "", "OBS64", "game" }, broadcastActive: true);

        // No MarkCleanExit came before this Begin, so the run begun above is reported as a forced
        // stop.
        var incident = sentinel.Begin();

        Assert.NotNull(incident);
        Assert.Equal(StartupIncidentKind.ForcedStop, incident.Kind);
        Assert.Contains("그때 켜져 있던 방송·게임 프로그램: obs64, game", incident.Situation);
        Assert.Contains("방송 보호가 켜져 있는 상태였습니다.", incident.Situation);
        Assert.Contains("그때 CPU: 42% · 온도 71도", incident.Situation);
        Assert.Contains("그때 그래픽카드: 55% · 온도 66도", incident.Situation);
        Assert.Contains("그때 메모리 사용량: 63%", incident.Situation);
        Assert.False(incident.HasLikelyCauses);
        Assert.DoesNotContain("짐작되는 원인", incident.BuildShareText());
    }

    [Fact]
    public void CleanExitReportsNothingAndAnErrorBeforeTheEndIsAnAppError()
    {
        var sentinel = SessionSentinel.Instance;
        sentinel.Begin();
        sentinel.MarkCleanExit();
        Assert.Null(sentinel.Begin());

        // An error recorded after Begin, with no clean exit, makes the next Begin report an
        // AppError. No heartbeat came in this run, which is why the no-programs line is expected.
        sentinel.RecordError("설정 저장", new IOException("디스크 가득 참"));
        var incident = sentinel.Begin();

        Assert.Equal(StartupIncidentKind.AppError, incident.Kind);
        Assert.Contains("StreamBoost 기능 하나에서 문제가 생겼습니다: 설정 저장", incident.LikelyCauses);
        Assert.Contains("System.IO.IOException: 디스크 가득 참", incident.TechnicalDetail);
        Assert.Contains("그때 확인된 방송·게임 프로그램은 없었습니다.", incident.Situation);
    }

    [Fact]
    public void HistoryComesBackNewestFirst()
    {
        File.Delete(Path.Combine(TestEnvironment.DataFolder, "incidents.json"));
        var history = IncidentHistoryService.Instance;
        var now = DateTime.UtcNow;
        // The entries are appended oldest first, and Load is expected to return them newest first.
        history.Append(new StartupIncident { Kind = StartupIncidentKind.ForcedStop, Headline = "오래된 일" }, now.AddHours(-2));
        history.Append(new StartupIncident { Kind = StartupIncidentKind.ProgramCrash, Subject = "OBS Studio", Headline = "새 일", Advice = new[] { "다시 켜세요" } }, now.AddHours(-1));

        var entries = history.Load();

        Assert.Equal(new[] { "새 일", "오래된 일" }, entries.Select(x => x.Headline));
        Assert.Equal("OBS Studio · 갑자기 종료됨", entries[0].ProblemText);
        Assert.Equal(new[] { "다시 켜세요" }, entries[0].ToIncident().Advice);
        // This matches despite the lowercase subject: the entry is at now minus 1 hour, and the
        // check time is 2 minutes later, inside the 3-minute window.
        Assert.True(history.HasSimilarRecent(StartupIncidentKind.ProgramCrash, "obs studio", now.AddHours(-1).AddMinutes(2), TimeSpan.FromMinutes(3)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WatchdogReportsANormalExitOnlyWhenProtectionWasOn(bool protectionOn)
    {
        // cat with redirected input keeps running until its input is closed, then exits with code
        // 0.
        using var child = Process.Start(new ProcessStartInfo("cat") { RedirectStandardInput = true })!;
        using var watchdog = new ProgramWatchdogService();
        try
        {
            var item = new ProtectedProcessInfo(child.Id, "cat", "캣", ProtectionLevel.UserProtected, "사용자 보호");
            Assert.Empty(watchdog.Inspect(new[] { item }, Calm, protectionOn));

            child.StandardInput.Close();
            Assert.True(child.WaitForExit(30_000));
            Assert.Equal(0, child.ExitCode);
            // The second call passes broadcastActive false, so whether the exit is reported
            // depends on the protection state from when the program was last seen running.
            var found = watchdog.Inspect(Array.Empty<ProtectedProcessInfo>(), Calm, broadcastActive: false);

            if (protectionOn)
            {
                Assert.Equal(StartupIncidentKind.ProgramClosedDuringBroadcast, Assert.Single(found).Kind);
            }
            else
            {
                Assert.Empty(found);
            }
        }
        finally
        {
            if (!child.HasExited) child.Kill();
        }
    }

    [Fact]
    public void ShareTextHoldsEachSectionInOrder()
    {
        var incident = new StartupIncident
        {
            Headline = "제목",
            Summary = "요약",
            WhenText = "언제",
            Situation = new[] { "상황1" },
            LikelyCauses = new[] { "원인1" },
            Advice = new[] { "조언1" },
            TechnicalDetail = "분류: ForcedStop",
            LogDirectory = "/logs"
        };

        var lines = incident.BuildShareText().Split(Environment.NewLine);

        var expected = new[] { "StreamBoost 문제 기록 (" + AppVersionInfo.Display + ")", "제목", "요약", "언제", "그때 상황", "• 상황1",
            "짐작되는 원인", "• 원인1", "이렇게 해보세요", "• 조언1", "자세한 기록", "분류: ForcedStop", "로그 폴더: /logs" };
        // Blank lines are dropped before comparing, so only the order of the filled lines is
        // checked.
        Assert.Equal(expected, lines.Where(x => x.Length > 0));
    }
}
