/*
 * Tests three services. CleanupService deletes cache and temp files, SafeMemoryOptimizationService
 * reports managed memory before and after a trim, and BroadcastWindowsTuningService either
 * recovers or leaves its saved state file. The cleanup test creates files it expects to be deleted
 * and files it expects to be kept, runs one cleanup, and then checks the files, byte total,
 * per-step counts and progress reports. The tuning tests write windows_tuning_state.json into the
 * data folder and read the service's log files to see what was restored.
 */
using System.Runtime.CompilerServices;
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

/// <summary>
/// The cleanup tests point TMPDIR at a folder of their own inside the shared temp folder, so the
/// cleanup never reaches other tests' files (or TestEnvironment's data and config, which are
/// siblings of tmp).
/// </summary>
public sealed class CleanupServiceTests : IDisposable
{
    private static readonly string[] StepTitles = { "임시파일", "브라우저 캐시", "Windows 썸네일 캐시", "Windows 업데이트 정리", "인터넷/배달 최적화 캐시" };
    private readonly string? _sharedTemp = Environment.GetEnvironmentVariable("TMPDIR");
    /// <summary>
    /// Each test instance gets a fresh folder, which the constructor makes TMPDIR and Dispose
    /// deletes.
    /// </summary>
    private readonly string _temp = Path.Combine(TestEnvironment.Root, "tmp", "cleanup-" + Guid.NewGuid().ToString("N"));
    private readonly string _local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private readonly string _outside = Path.Combine(TestEnvironment.Root, "outside-" + Guid.NewGuid().ToString("N"));

    public CleanupServiceTests()
    {
        // LocalApplicationData must already lie under TestEnvironment.Root, because the test
        // writes browser and Windows cache folders there and Dispose deletes them.
        Assert.StartsWith(TestEnvironment.Root, _local);
        Directory.CreateDirectory(_temp);
        Environment.SetEnvironmentVariable("TMPDIR", _temp);
    }

    public void Dispose()
    {
        // The shared TMPDIR is restored before deleting, so later tests get the shared temp folder
        // back.
        Environment.SetEnvironmentVariable("TMPDIR", _sharedTemp);
        foreach (var folder in new[] { _temp, _outside, Path.Combine(_local, "Google"), Path.Combine(_local, "Mozilla"),
                     Path.Combine(_local, "Microsoft", "Windows", "Explorer"), Path.Combine(_local, "Microsoft", "Windows", "INetCache") })
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    private string Make(string folder, string relative, int bytes)
    {
        string path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public async Task DeletesOnlyOwnedCachesAndReportsUnderTheStepTitles()
    {
        string chrome = Path.Combine("Google", "Chrome", "User Data", "Default");
        string firefox = Path.Combine("Mozilla", "Firefox", "Profiles", "abc.default-release");
        string[] owned =
        {
            Make(_temp, "a.tmp", 100),
            Make(_temp, Path.Combine("setup", "b.log"), 50),
            Make(_local, Path.Combine(chrome, "Cache", "Cache_Data", "f_000001"), 200),
            Make(_local, Path.Combine(chrome, "Code Cache", "js", "index"), 30),
            Make(_local, Path.Combine(firefox, "cache2", "entries", "E1"), 40),
            Make(_local, Path.Combine("Microsoft", "Windows", "Explorer", "thumbcache_256.db"), 10),
            Make(_local, Path.Combine("Microsoft", "Windows", "INetCache", "IE", "x.dat"), 20)
        };
        string[] kept =
        {
            Make(_temp, Path.Combine("obs-studio", "profiler.log"), 5),
            Make(_local, Path.Combine(chrome, "Bookmarks"), 5),
            Make(_local, Path.Combine(chrome, "Local Storage", "leveldb", "000003.log"), 5),
            Make(_local, Path.Combine(firefox, "places.sqlite"), 5),
            Make(_local, Path.Combine("Microsoft", "Windows", "Explorer", "iconcache_32.db"), 5),
            Make(_outside, "precious.txt", 5)
        };
        // The link inside temp points at _outside; precious.txt surviving shows that the cleanup
        // does not follow the link.
        Directory.CreateSymbolicLink(Path.Combine(_temp, "link"), _outside);
        var reports = new Recorder();

        var result = await new CleanupService().CleanupAsync(false, reports, CancellationToken.None, refreshEstimate: true);

        Assert.All(owned, path => Assert.False(File.Exists(path), path));
        Assert.All(kept, path => Assert.True(File.Exists(path), path));
        // 450 is the sum of the owned sizes: 100+50 in temp, 200+30+40 in the browsers, 10 for
        // thumbnails and 20 for INetCache.
        Assert.Equal(450, result.TotalBytesFreed);
        Assert.Equal(StepTitles, result.Items.Select(x => x.Name));
        // The counts follow StepTitles order: two temp files, three browser files, one thumbnail
        // cache, no update files and one INetCache file.
        Assert.Equal(new[] { 2, 3, 1, 0, 1 }, result.Items.Select(x => x.DeletedFiles));
        // The emptied setup folder under temp is removed, while Chrome's Cache folder stays after
        // its files are gone.
        Assert.False(Directory.Exists(Path.Combine(_temp, "setup")));
        Assert.True(Directory.Exists(Path.Combine(_local, chrome, "Cache")));
        Assert.Equal(StepTitles, reports.Items.Select(x => x.Stage).Distinct());
        Assert.All(reports.Items, p => Assert.InRange(p.Percent, 0, 91));
        // The temp step's detail must show 150 B, the 100 and 50 bytes freed there.
        Assert.Contains(reports.Items, p => p.Stage == "임시파일" && p.Detail.Contains("150 B"));
    }

    private sealed class Recorder : IProgress<OperationProgress>
    {
        public List<OperationProgress> Items { get; } = new();
        /// <summary>
        /// Reports are added under a lock because they may arrive from more than one thread.
        /// </summary>
        public void Report(OperationProgress value) { lock (Items) Items.Add(value); }
    }
}

public class SafeMemoryOptimizationTests
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void MakeGarbage() => GC.KeepAlive(new byte[64 * 1024 * 1024]);

    [Fact]
    public async Task TrimReportsManagedMemoryBeforeAndAfter()
    {
        MakeGarbage();

        var result = await new SafeMemoryOptimizationService().OptimizeAsync(SystemSnapshot.Empty, null, CancellationToken.None);

        Assert.True(result.ManagedMemoryAfterMb > 0);
        // More than 32 MB must be freed, which is half of the 64 MB array and leaves slack for
        // other allocations.
        Assert.True(result.ManagedMemoryBeforeMb - result.ManagedMemoryAfterMb > 32, $"{result.ManagedMemoryBeforeMb} → {result.ManagedMemoryAfterMb}");
        Assert.Contains(result.ManagedMemoryBeforeMb.ToString("0.0"), result.Message);
        Assert.Contains(result.ManagedMemoryAfterMb.ToString("0.0"), result.Message);
        if (!OperatingSystem.IsWindows()) Assert.False(result.WorkingSetTrimmed);
    }
}

public sealed class BroadcastWindowsTuningTests : IDisposable
{
    private readonly string _stateFile = Path.Combine(TestEnvironment.DataFolder, "windows_tuning_state.json");
    /// <summary>
    /// A random GUID is used as the power scheme so the test can find its own log line among
    /// everything logged.
    /// </summary>
    private readonly string _scheme = Guid.NewGuid().ToString();

    public void Dispose() => File.Delete(_stateFile);

    private static string Log() =>
        string.Concat(Directory.GetFiles(LoggingService.Instance.LogDirectory, "*.log").Select(File.ReadAllText));

    private void WriteState(string json)
    {
        Directory.CreateDirectory(TestEnvironment.DataFolder);
        File.WriteAllText(_stateFile, json);
    }

    [Fact]
    public async Task RecoverRestoresACrashedRunsStateAndDeletesIt()
    {
        // This is a well-formed state with a scheme and no values, as a run that never restored
        // would leave it.
        WriteState("{\"PowerScheme\":\"" + _scheme + "\",\"Values\":[]}");

        await new BroadcastWindowsTuningService().RecoverPreviousSessionAsync();

        Assert.False(File.Exists(_stateFile));
        // Exactly one log line must name this scheme, and it must be the power-options restore
        // message.
        Assert.Contains("전원 관리 옵션 복원", Log().Split('\n').Single(line => line.Contains(_scheme)));
    }

    [Fact]
    public async Task BrokenStateFileIsLoggedAndLeft()
    {
        // The JSON is truncated, so parsing fails; the file must stay and the failure text must
        // appear in the log.
        WriteState("{\"PowerScheme\": " + _scheme);

        await new BroadcastWindowsTuningService().RecoverPreviousSessionAsync();

        Assert.True(File.Exists(_stateFile));
        Assert.Contains("이전 Windows 임시 설정 복원 실패", Log());
    }

    [Fact]
    public async Task RestoreWithNothingAppliedChangesNothing()
    {
        string json = "{\"PowerScheme\":\"" + _scheme + "\",\"Values\":[]}";
        WriteState(json);

        // Nothing was applied by this instance, so RestoreAsync must leave the file unchanged and
        // log nothing about the scheme.
        await new BroadcastWindowsTuningService().RestoreAsync();

        Assert.Equal(json, File.ReadAllText(_stateFile));
        Assert.DoesNotContain(_scheme, Log());
    }
}
