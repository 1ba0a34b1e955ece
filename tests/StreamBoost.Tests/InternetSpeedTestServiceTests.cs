/*
 * Tests InternetSpeedTestService against a real HTTP server process that is started once for this
 * test class on a loopback port. SpeedTestServerFixture launches the built server DLL with dotnet
 * and blocks until the server's first output line starts with "listening". Each test then hands
 * the fixture's Address to a new service. The tests check the numbers and stage order of a full
 * run, cancellation during the upload stage, and the messages for a closed port and for a 404
 * path. FreePort is also used by the OBS tests to pick unused ports.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

/// <summary>
/// Runs stubs/SpeedTestServer (built through the test project's reference) as its own process on
/// a free loopback port for the tests of this class.
/// </summary>
public sealed class SpeedTestServerFixture : IDisposable
{
    private readonly Process _process;

    public SpeedTestServerFixture()
    {
        // BaseDirectory ends in a separator, so it is trimmed first. Without that,
        // GetDirectoryName would return the output folder itself instead of its parent, and the
        // configuration name (Debug in bin/Debug/net10.0, for example) would come out wrong.
        string output = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        string configuration = Path.GetFileName(Path.GetDirectoryName(output)!);
        // Five levels up from bin/<configuration>/<tfm> of the test project is the repository
        // root. The server is looked for under the same configuration name the tests were built
        // with.
        string dll = Path.GetFullPath(Path.Combine(output, "../../../../../stubs/SpeedTestServer/bin", configuration, "net10.0/SpeedTestServer.dll"));
        int port = InternetSpeedTestServiceTests.FreePort();
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        // The wait for the first line is capped at 60 seconds, and WaitAsync throws on timeout. A
        // null line, meaning output ended, falls through to the check below and throws there.
        string? line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        if (line?.StartsWith("listening") != true) throw new InvalidOperationException("SpeedTestServer did not start: " + line);
        Address = new Uri($"http://127.0.0.1:{port}/");
    }

    public Uri Address { get; }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit(10_000);
        _process.Dispose();
    }
}

public class InternetSpeedTestServiceTests(SpeedTestServerFixture server) : IClassFixture<SpeedTestServerFixture>
{
    [Fact]
    public async Task MeasuresBothDirectionsInStages()
    {
        using var service = new InternetSpeedTestService(server.Address);
        var progress = new StageLog();

        var result = await service.MeasureAsync(progress, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.True(result.DownloadMbps > 0);
        Assert.True(result.UploadMbps > 0);
        Assert.NotNull(result.PingMs);
        Assert.NotNull(result.JitterMs);
        Assert.Equal(6, result.SampleCount);
        Assert.Equal("127.0.0.1", result.ServerName);
        Assert.Contains(result.QualityText, new[] { "안정", "보통", "변동 큼" });
        // Progress may report the same stage several times, so consecutive duplicates are
        // collapsed before comparing; for example A,A,B,B,C becomes A,B,C.
        var stages = progress.Stages.Where((stage, i) => i == 0 || stage != progress.Stages[i - 1]);
        Assert.Equal(new[] { "네트워크 준비 측정", "업로드 여유 측정", "방송 결과 계산" }, stages);
    }

    [Fact]
    public async Task CancellationDuringTheUploadThrows()
    {
        using var service = new InternetSpeedTestService(server.Address);
        using var cts = new CancellationTokenSource();
        // The token is cancelled inside Report the first time the upload stage is reported, so it
        // trips while the upload is running and the calculation stage must never be reported.
        var progress = new StageLog(p => { if (p.Stage == "업로드 여유 측정") cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.MeasureAsync(progress, cts.Token));
        Assert.DoesNotContain("방송 결과 계산", progress.Stages);
    }

    [Fact]
    public async Task FailuresGiveNoSuccessAndTheReason()
    {
        using var nobody = new InternetSpeedTestService(new Uri($"http://127.0.0.1:{FreePort()}/"));
        var unreachable = await nobody.MeasureAsync(null, CancellationToken.None);
        Assert.False(unreachable.Success);
        Assert.Contains("연결하지 못했습니다", unreachable.Message);

        using var wrongPath = new InternetSpeedTestService(new Uri(server.Address, "missing/"));
        var notFound = await wrongPath.MeasureAsync(null, CancellationToken.None);
        Assert.False(notFound.Success);
        Assert.Contains("오류 응답(404)", notFound.Message);
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port, and stopping the listener frees it for
    /// the caller to bind.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Records the stages as they are reported, on the reporting thread.</summary>
    private sealed class StageLog(Action<OperationProgress>? onReport = null) : IProgress<OperationProgress>
    {
        public List<string> Stages { get; } = new();

        public void Report(OperationProgress value)
        {
            Stages.Add(value.Stage);
            onReport?.Invoke(value);
        }
    }
}
