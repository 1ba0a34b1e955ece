/*
 * Tests ObsClient by running the obs64 program from the test output folder and by writing OBS's
 * config files under TestEnvironment.Root. StartObs picks a free port, writes the obs-websocket
 * config with that port and a password, starts obs64, and waits for "listening on". Command then
 * drives obs64 through standard input and waits for its reply. The status tests depend on that
 * order, because the client learns the port and password only from the config file. The
 * configuration and recording-folder tests just write ini and json files and start no process.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

/// <summary>ObsClient against the OBS stand-in (obs64), which reads OBS's files from the test folder.</summary>
public sealed class ObsClientTests : IDisposable
{
    /// <summary>
    /// Every test writes global.ini, the profile folders and plugin_config under this folder, and
    /// the client's results depend on what is there.
    /// </summary>
    private static readonly string ObsRoot = Path.Combine(TestEnvironment.Root, "config", "obs-studio");
    private readonly ObsClient _client = new();
    private Process? _obs;

    [Fact]
    public async Task StreamingStatusHasFpsBitrateAndDuration()
    {
        StartObs(password: "");
        Assert.False((await Status()).Streaming);
        Command("stream start", "streaming started");
        await Status(); // the bitrate's baseline
        // The two status reads two seconds apart give the client a span over which to time the
        // output. That is why the bitrate range is wide and the duration starts at 2000 ms.
        await Task.Delay(2000);
        var status = await Status();
        Assert.True(status.Connected && status.Streaming, status.StatusText);
        Assert.Equal(60, status.ActiveFps);
        Assert.InRange(status.BitrateKbps ?? 0, 3000, 12_000); // 6000 Kbps, timed by the client
        Assert.InRange(status.OutputDurationMs ?? 0, 2000, 60_000);
        // The stream has run for less than a minute here, so the duration text must have the form
        // 00:00:ss.
        Assert.Matches(@"^00:00:\d\d$", status.StreamDurationText);
    }

    [Fact]
    public async Task RightPasswordConnectsAndWrongOneFallsBackToTheLog()
    {
        var port = StartObs(password: "secret");
        Assert.True((await Status()).Connected);
        // The config is rewritten with the same port but a wrong password, so the next status call
        // fails to authenticate while obs64 keeps running.
        WriteConfig(port, "wrong");
        var refused = await Status();
        // Running stays true because the process is still found. Connected and Streaming fall to
        // false, and the status text is the authentication message.
        Assert.Equal((true, false, false, "OBS 상태 인증을 확인하지 못했습니다."), (refused.Running, refused.Connected, refused.Streaming, refused.StatusText));
        Command("stream start", "streaming started");
        Assert.True((await Status()).Streaming); // from the "==== Streaming Start" line of OBS's log
    }

    [Fact]
    public async Task WithoutObsProcessStatusIsNotFound()
        => Assert.Equal(ObsStatus.NotFound, await Status());

    [Fact]
    public async Task ConfigurationComesFromTheActiveProfile()
    {
        // With no global.ini or profile written yet, the bitrate reads "-" and Found is false.
        Assert.Equal(("-", false), await Configuration(c => (c.Bitrate, c.Found)));
        var profile = Path.Combine(ObsRoot, "basic", "profiles", "Live");
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(ObsRoot, "global.ini"), "[Basic]\nProfile=Live\nProfileDir=Live\n");
        File.WriteAllText(Path.Combine(profile, "basic.ini"),
            "[Output]\nMode=Advanced\n[SimpleOutput]\nVBitrate=2500\nStreamEncoder=x264\n[AdvOut]\nEncoder=jim_nvenc\nVBitrate=4000\n[Video]\nOutputCX=1920\nOutputCY=1080\n");
        // The expected 8000 Kbps and p5 come from streamEncoder.json, not from either VBitrate in
        // basic.ini. Mode=Advanced selects the advanced output text and the AdvOut encoder
        // jim_nvenc.
        File.WriteAllText(Path.Combine(profile, "streamEncoder.json"), "{\"bitrate\": 8000, \"preset\": \"p5\"}");
        Assert.Equal(("Live", "고급", "8000 Kbps", "1920 × 1080", "jim_nvenc", "p5"),
            await Configuration(c => (c.ProfileName, c.OutputMode, c.Bitrate, c.Resolution, c.Encoder, c.Preset)));
    }

    [Fact]
    public async Task RecordingFolderFollowsTheOutputMode()
    {
        var profile = Directory.CreateDirectory(Path.Combine(ObsRoot, "basic", "profiles", "Live")).FullName;
        File.WriteAllText(Path.Combine(ObsRoot, "global.ini"), "[Basic]\nProfileDir=Live\n");
        // The same profile is rewritten for each mode. Simple must yield SimpleOutput's FilePath
        // and Advanced must yield AdvOut's RecFilePath.
        foreach (var (mode, folder) in new[] { ("Simple", "/videos/simple"), ("Advanced", "/videos/advanced") })
        {
            File.WriteAllText(Path.Combine(profile, "basic.ini"), $"[Output]\nMode={mode}\n[SimpleOutput]\nFilePath=/videos/simple\n[AdvOut]\nRecFilePath=/videos/advanced\n");
            Assert.Equal(folder, await _client.GetRecordingDirectoryAsync(CancellationToken.None));
        }
        // The profile tree is removed so that later tests reading ObsRoot find no profile.
        Directory.Delete(Path.Combine(ObsRoot, "basic"), recursive: true);
    }

    public void Dispose()
    {
        if (_obs == null) return;
        // Kill throws InvalidOperationException when the process has already exited. That is
        // ignored so disposal still waits for the process and releases it.
        try { _obs.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _obs.WaitForExit(10_000);
        _obs.Dispose();
    }

    /// <summary>
    /// Each status read gets its own 30-second token, so a hung connection fails the test instead
    /// of blocking it.
    /// </summary>
    private Task<ObsStatus> Status() => _client.GetStatusAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

    private async Task<T> Configuration<T>(Func<ObsConfiguration, T> pick) => pick(await _client.GetConfigurationAsync(CancellationToken.None));

    private static void WriteConfig(int port, string password)
    {
        var folder = Path.Combine(ObsRoot, "plugin_config", "obs-websocket");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "config.json"), $"{{\"server_enabled\": true, \"server_port\": {port}, \"server_password\": \"{password}\"}}");
    }

    private int StartObs(string password)
    {
        var port = InternetSpeedTestServiceTests.FreePort();
        WriteConfig(port, password);
        var file = Path.Combine(AppContext.BaseDirectory, "obs-standin", OperatingSystem.IsWindows() ? "obs64.exe" : "obs64");
        var start = new ProcessStartInfo(file, "6000") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The apphost finds the runtime the tests run on.
        start.Environment.TryAdd("DOTNET_ROOT", Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", "..")));
        _obs = Process.Start(start)!;
        WaitFor("listening on");
        return port;
    }

    private void Command(string command, string answer)
    {
        _obs!.StandardInput.WriteLine(command);
        WaitFor(answer);
    }

    private void WaitFor(string text)
    {
        // Reading happens on a worker task so a silent obs64 cannot hang the test, since the wait
        // below gives up after 30 seconds. Lines that don't match are skipped, and the end of
        // output counts as failure.
        var read = Task.Run(() =>
        {
            string? line;
            while ((line = _obs!.StandardOutput.ReadLine()) != null) if (line.StartsWith(text)) return true;
            return false;
        });
        Assert.True(read.Wait(TimeSpan.FromSeconds(30)) && read.Result, "obs64 did not say: " + text);
    }
}
