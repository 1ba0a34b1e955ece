using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;

namespace StreamBoost;

/// <summary>
/// Trims StreamBoost's own memory before a broadcast: a full compacting collection of the managed
/// heap, then the process working set is handed back to Windows. Other processes are never touched.
/// </summary>
public sealed class SafeMemoryOptimizationService
{
    private const double Megabyte = 1024d * 1024d;

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);

    public Task<SafeMemoryOptimizationResult> OptimizeAsync(SystemSnapshot snapshot, IProgress<string>? progress, CancellationToken token) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        progress?.Report("StreamBoost 자체 메모리를 정리하고 있어요. 다른 프로그램은 건드리지 않습니다.");
        double before = GC.GetTotalMemory(false) / Megabyte;

        // CompactOnce also compacts the large object heap on this one collection; the collection
        // runs twice so objects freed by finalizers of the first pass are gone too.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        double after = GC.GetTotalMemory(false) / Megabyte;

        bool trimmed = TrimOwnWorkingSet();
        string message = $"StreamBoost 메모리 정리: 관리 메모리 {before:0.0} MB → {after:0.0} MB"
            + (trimmed ? ", 사용하지 않는 작업 메모리를 Windows에 돌려주었습니다." : ", 작업 메모리 반환은 건너뛰었습니다.")
            + $" (PC 메모리 사용률 {snapshot.MemoryPercent:0}%, 다른 프로그램은 건드리지 않음)";
        LoggingService.Instance.Info(message);
        return new SafeMemoryOptimizationResult(before, after, trimmed, message);
    }, token);

    /// <summary>
    /// psapi exists only on Windows; elsewhere, or when Windows refuses, the trim is skipped.
    /// </summary>
    private static bool TrimOwnWorkingSet()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            return EmptyWorkingSet(self.Handle);
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("StreamBoost 작업 메모리 반환을 건너뜁니다: " + ex.Message);
            return false;
        }
    }
}
