/*
 * Starts real processes by copying /bin/sleep under chosen names, then checks whether
 * ProcessProtectionService.Snapshot lists them and at which ProtectionLevel. The constructor saves
 * default settings first, because the service reads the user list through the same
 * SettingsService. Tests that change the list save again and then take a new snapshot. Dispose
 * kills every started process and ignores those that have already exited.
 */
using System.Diagnostics;
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

/// <summary>
/// Runs real processes under chosen names (a copy of /bin/sleep; names stay under the 15
/// characters Linux keeps) and checks how the protection service lists them.
/// </summary>
public sealed class ProtectionTests : IDisposable
{
    private readonly List<Process> _started = new();
    private readonly SettingsService _settings = new();
    private readonly ProcessProtectionService _service;

    public ProtectionTests()
    {
        _settings.Save(new StreamBoostSettings());
        _service = new ProcessProtectionService(new DetectionCatalog(), _settings);
    }

    private Process Start(string name)
    {
        var folder = Path.Combine(TestEnvironment.Root, "bin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Each name gets its own folder, so the copy can carry the exact name without clashing
        // with other copies.
        File.Copy("/bin/sleep", Path.Combine(folder, name));
        var process = Process.Start(Path.Combine(folder, name), "60");
        _started.Add(process);
        // This confirms the OS reports the copied name, which is the name the service matches
        // against.
        Assert.Equal(name, process.ProcessName);
        return process;
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            try { process.Kill(); process.WaitForExit(10_000); } catch { }
            process.Dispose();
        }
    }

    [Fact]
    public void ProtectsStreamingAndAudioProgramsAndSeesObsEnd()
    {
        var obs = Start("obs64");
        var mixer = Start("voicemeeter");

        var snapshot = _service.Snapshot();
        var obsEntry = Assert.Single(snapshot, x => x.ProcessId == obs.Id);
        var mixerEntry = Assert.Single(snapshot, x => x.ProcessId == mixer.Id);
        Assert.Equal(ProtectionLevel.BroadcastCritical, obsEntry.Level);
        // Both processes are broadcast-critical, but only the mixer's reason mentions audio.
        Assert.DoesNotContain("오디오", obsEntry.Reason);
        Assert.Equal(ProtectionLevel.BroadcastCritical, mixerEntry.Level);
        Assert.Contains("오디오", mixerEntry.Reason);

        Assert.True(_service.IsObsRunning());
        obs.Kill();
        // The test waits for the exit before asking again, so IsObsRunning sees the process gone.
        Assert.True(obs.WaitForExit(30_000));
        Assert.False(_service.IsObsRunning());
    }

    [Fact]
    public void FollowsTheSavedUserListButNeverListsCriticalNames()
    {
        var mine = Start("mytool");
        var critical = Start("svchost");
        // The saved list has mytool.exe while the process is named mytool, so the match ignores
        // the .exe ending. svchost is on the list but must still stay out of the snapshot.
        _settings.Save(new StreamBoostSettings { UserProtectedProcesses = { "mytool.exe", "svchost" } });

        var snapshot = _service.Snapshot();
        Assert.Equal(ProtectionLevel.UserProtected, Assert.Single(snapshot, x => x.ProcessId == mine.Id).Level);
        Assert.DoesNotContain(snapshot, x => x.ProcessId == critical.Id);

        // After defaults are saved again, mytool drops out of the next snapshot, so each snapshot
        // follows the list saved at that time.
        _settings.Save(new StreamBoostSettings());
        Assert.DoesNotContain(_service.Snapshot(), x => x.ProcessId == mine.Id);
    }

    [Fact]
    public async Task CatalogIsReadFromTheBuildAndAudioDiscoveryFailsSoftly()
    {
        var catalog = new DetectionCatalog();
        Assert.All(new[] { catalog.Streaming, catalog.Vtuber, catalog.Audio, catalog.Helpers, catalog.Sync, catalog.Launchers, catalog.Critical }, Assert.NotEmpty);

        // No PowerShell here: an empty list, not an error; a cancelled call still throws.
        Assert.Empty(await new AudioProtectionService().DiscoverAsync(CancellationToken.None));
        // An already-cancelled token must still throw rather than return an empty list.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new AudioProtectionService().DiscoverAsync(new CancellationToken(true)));
    }
}
