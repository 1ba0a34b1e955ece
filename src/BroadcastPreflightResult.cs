/*
 * Holds a list of preflight check items, each tagged with a level string, and derives per-level
 * tallies and a readiness flag from them.
 */
namespace StreamBoost;

public sealed record PreflightCheckItem(string Title, string StatusText, string Detail, string Level)
{
    /// <summary>
    /// Any level other than "good" or "warning", including "check", shows a bullet.
    /// </summary>
    public string Icon => Level switch
    {
        "good" => "✓",
        "warning" => "!",
        _ => "•"
    };
}

public sealed record BroadcastPreflightResult(IReadOnlyList<PreflightCheckItem> Items)
{
    public int GoodCount => Items.Count(x => x.Level == "good");
    public int WarningCount => Items.Count(x => x.Level == "warning");
    public int CheckCount => Items.Count(x => x.Level == "check");
    public int AttentionCount => WarningCount + CheckCount;

    /// <summary>
    /// Check-level items count toward AttentionCount but do not block readiness.
    /// </summary>
    public bool IsReady => WarningCount == 0;
}
