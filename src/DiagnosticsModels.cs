/*
 * Immutable records for health check, cleanup and bottleneck results; each collection result
 * derives its summary values from its item list every time they are read.
 */
using System.Collections.Generic;
using System.Linq;

namespace StreamBoost;

public sealed record QuickHealthIssue(
    string Code,
    string Title,
    string Description,
    string Severity,
    bool BroadcastCritical,
    bool AutoRepairable);

public sealed record QuickHealthResult(
    IReadOnlyList<QuickHealthIssue> Issues)
{
    /// <summary>
    /// Healthy means the issue list is empty; severity and flags play no part.
    /// </summary>
    public bool IsHealthy => Issues.Count == 0;
}

public sealed record CleanupItemResult(
    string Name,
    long BytesFreed,
    int DeletedFiles,
    int SkippedFiles,
    bool Success,
    string Message);

public sealed record CleanupResult(
    IReadOnlyList<CleanupItemResult> Items)
{
    /// <summary>
    /// Sums run over every item on each read, so an empty list gives zero.
    /// </summary>
    public long TotalBytesFreed => Items.Sum(x => x.BytesFreed);
    public int SkippedFiles => Items.Sum(x => x.SkippedFiles);
}

public sealed record BottleneckResult(
    string Level,
    string Title,
    string Message);
