/*
 * Checks that Add keeps earlier entries and returns the whole list, and that once the stored file
 * can't be read, Add leaves that file exactly as it was.
 */
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

public sealed class BroadcastHistoryTests
{
    [Fact]
    public void AddKeepsEarlierBroadcastsAndNeverOverwritesAnUnreadableFile()
    {
        var file = Path.Combine(TestEnvironment.DataFolder, "broadcast-history.json");
        var history = new BroadcastHistoryService();
        File.Delete(file);
        Add(history, hoursAgo: 2);
        Assert.Equal(2, Add(history, hoursAgo: 1).Count);
        Assert.Equal(2, history.Load().Count);

        // Each "StabilityScore": v becomes "StabilityScore": "x", "Unused": v, so the JSON stays
        // well-formed but the score field now holds a string.
        var broken = File.ReadAllText(file).Replace("\"StabilityScore\": ", "\"StabilityScore\": \"x\", \"Unused\": ");
        File.WriteAllText(file, broken);
        Add(history, hoursAgo: 0);
        Assert.Equal(broken, File.ReadAllText(file));
    }

    private static IReadOnlyList<BroadcastHistoryEntry> Add(BroadcastHistoryService history, int hoursAgo)
    {
        var report = new BroadcastSessionReport { StartedAt = DateTimeOffset.Now.AddHours(-hoursAgo - 1), EndedAt = DateTimeOffset.Now.AddHours(-hoursAgo), SampleCount = 10 };
        return history.Add(report, new BroadcastRecommendationService().Analyze(report));
    }
}
