/*
 * Every case pairs a calm SystemSnapshot (20% CPU, 50% memory) with an ObsStatus built by Live, so
 * only the OBS fields decide the outcome.
 */
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

/// <summary>The rules that read ObsStatus: live alerts, the health grade and the preflight item.</summary>
public class ObsRulesTests
{
    private static readonly SystemSnapshot Calm = SystemSnapshot.Empty with { CpuPercent = 20, MemoryPercent = 50, TotalMemoryGb = 16, AvailableMemoryGb = 8 };

    /// <summary>
    /// Only fps and the two skipped counts vary; every other field of the status is fixed.
    /// </summary>
    private static ObsStatus Live(double fps = 60, long renderSkipped = 0, long encodeSkipped = 0)
        => new(true, true, true, false, fps, null, null, null, renderSkipped, 1000, encodeSkipped, 1000, 6000, "OBS 방송 중");

    [Theory]
    [InlineData(15, 0, 0, "OBS_FPS")]
    [InlineData(60, 30, 0, "OBS_RENDER")]
    [InlineData(60, 0, 30, "OBS_ENCODE")]
    public void ObsAlertComesAfterTwoBadSamplesInARow(double fps, long renderSkipped, long encodeSkipped, string code)
    {
        var monitor = new BroadcastAnomalyMonitor();
        BroadcastAnomalyEvaluation Sample(ObsStatus obs) => monitor.Evaluate(Calm, obs, obsExpected: true, obsFresh: true, audioProcessLost: false, audioFresh: true);
        var bad = Live(fps, renderSkipped, encodeSkipped);
        // The sequence bad, good, bad gives no alert, because the good sample breaks the streak.
        // Only the fourth sample, the second bad one in a row, must raise the alert with
        // ShouldNotify set.
        Assert.Null(Sample(bad).Current);
        Assert.Null(Sample(Live()).Current);
        Assert.Null(Sample(bad).Current);
        var alert = Sample(bad);
        Assert.Equal((code, true), (alert.Current?.Code, alert.ShouldNotify));
    }

    [Theory]
    [InlineData(0, 0, HealthGrade.Good)]
    [InlineData(0, 15, HealthGrade.Fair)]
    [InlineData(60, 0, HealthGrade.Bad)]
    public void HealthGradeFollowsObsLag(long renderSkipped, long encodeSkipped, HealthGrade grade)
        => Assert.Equal(grade, HealthEvaluator.Evaluate(Calm, Live(60, renderSkipped, encodeSkipped), windowsIssues: 0));

    [Fact]
    public void PreflightObsItemFollowsRunningAndConnection()
    {
        (string, string) Item(ObsStatus obs)
        {
            // The other inputs are empty or successful, so only the OBS status can change the
            // program item.
            var result = new BroadcastPreflightService().Evaluate(Calm, obs, [], new NetworkOptimizationResult(true, true, ""), new QuickHealthResult([]), "");
            var item = result.Items.Single(x => x.Title == "방송 프로그램");
            return (item.StatusText, item.Level);
        }
        Assert.Equal(("확인 필요", "check"), Item(ObsStatus.NotFound));
        Assert.Equal(("확인", "check"), Item(ObsStatus.NotFound with { Running = true }));
        Assert.Equal(("정상", "good"), Item(Live()));
    }
}
