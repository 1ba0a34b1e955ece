using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace StreamBoost;

/// <summary>
/// Measures the effective HTTP speed against a speed-test endpoint that serves sized downloads
/// (GET /__down?bytes=N) and takes uploads (POST /__up). A few pings to the server's host give
/// latency and jitter, then three downloads and three uploads each report the median of their runs.
/// </summary>
public sealed class InternetSpeedTestService : IDisposable
{
    private const int Runs = 3;
    private const int PingCount = 5;
    private const int DownloadBytes = 10_000_000;
    private const int UploadBytes = 3_000_000;
    private static readonly Uri PublicEndpoint = new("https://speed.cloudflare.com/");

    private readonly Uri _baseAddress;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public InternetSpeedTestService() : this(PublicEndpoint) { }

    public InternetSpeedTestService(Uri baseAddress) => _baseAddress = baseAddress;

    /// <summary>
    /// Cancellation through the token throws OperationCanceledException. Any other failure (no
    /// connection, a timeout, an error status) ends the measurement with Success false and the
    /// reason in Message.
    /// </summary>
    public async Task<InternetSpeedTestResult> MeasureAsync(IProgress<OperationProgress>? progress, CancellationToken token)
    {
        string server = _baseAddress.Host;
        long? pingMs = null;
        double? jitterMs = null;
        try
        {
            progress?.Report(new OperationProgress(5, "네트워크 준비 측정", $"{server} 서버까지 핑과 지터를 확인하고 있어요."));
            (pingMs, jitterMs) = await MeasureLatencyAsync(token);

            var downloads = new List<double>();
            for (int i = 0; i < Runs; i++)
            {
                progress?.Report(new OperationProgress(15 + i * 12, "네트워크 준비 측정", $"다운로드 실효속도를 측정하고 있어요 ({i + 1}/{Runs}회)."));
                var stopwatch = Stopwatch.StartNew();
                var body = await _http.GetByteArrayAsync(new Uri(_baseAddress, $"__down?bytes={DownloadBytes}"), token);
                downloads.Add(ToMbps(body.Length, stopwatch.Elapsed));
            }

            var uploads = new List<double>();
            var payload = new byte[UploadBytes];
            Random.Shared.NextBytes(payload);
            for (int i = 0; i < Runs; i++)
            {
                progress?.Report(new OperationProgress(52 + i * 12, "업로드 여유 측정", $"업로드 실효속도를 측정하고 있어요 ({i + 1}/{Runs}회)."));
                var stopwatch = Stopwatch.StartNew();
                using var content = new ByteArrayContent(payload);
                using var response = await _http.PostAsync(new Uri(_baseAddress, "__up"), content, token);
                response.EnsureSuccessStatusCode();
                uploads.Add(ToMbps(payload.Length, stopwatch.Elapsed));
            }

            progress?.Report(new OperationProgress(90, "방송 결과 계산", "측정값의 중앙값과 변동 폭으로 방송 결과를 계산하고 있어요."));
            double download = Median(downloads);
            double upload = Median(uploads);
            return new InternetSpeedTestResult(true, download, upload, pingMs,
                $"{server} 기준 실효속도 · 다운로드 {download:F1} Mbps · 업로드 {upload:F1} Mbps", DateTimeOffset.Now)
            {
                JitterMs = jitterMs,
                ServerName = server,
                QualityText = Quality(downloads, uploads),
                SampleCount = downloads.Count + uploads.Count
            };
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            string reason = ex switch
            {
                OperationCanceledException => $"{server} 서버의 응답 시간이 초과되었습니다.",
                HttpRequestException { StatusCode: { } status } => $"{server} 서버가 오류 응답({(int)status})을 보냈습니다.",
                HttpRequestException http => $"{server} 서버에 연결하지 못했습니다. ({http.Message})",
                _ => ex.Message
            };
            LoggingService.Instance.Warn("인터넷 속도 측정 실패: " + reason);
            return new InternetSpeedTestResult(false, 0, 0, pingMs, "속도를 측정하지 못했습니다. " + reason, DateTimeOffset.Now)
            {
                JitterMs = jitterMs,
                ServerName = server,
                QualityText = "측정 실패"
            };
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// ICMP pings to the server's host first. Where ping is refused or unavailable, the round trip
    /// of an empty download is timed instead (after one request that opens the connection).
    /// Jitter is the mean change between consecutive samples.
    /// </summary>
    private async Task<(long? Ping, double? Jitter)> MeasureLatencyAsync(CancellationToken token)
    {
        var samples = new List<double>();
        try
        {
            using var ping = new Ping();
            for (int i = 0; i < PingCount; i++)
            {
                var reply = await ping.SendPingAsync(_baseAddress.Host, TimeSpan.FromSeconds(2), cancellationToken: token);
                if (reply.Status == IPStatus.Success) samples.Add(reply.RoundtripTime);
                else if (samples.Count == 0) break; // a host that drops ping is timed over HTTP at once
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            samples.Clear();
        }

        if (samples.Count == 0)
        {
            var empty = new Uri(_baseAddress, "__down?bytes=0");
            await _http.GetByteArrayAsync(empty, token);
            for (int i = 0; i < PingCount; i++)
            {
                var stopwatch = Stopwatch.StartNew();
                await _http.GetByteArrayAsync(empty, token);
                samples.Add(stopwatch.Elapsed.TotalMilliseconds);
            }
        }

        double? jitter = samples.Count < 2 ? null : samples.Zip(samples.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        return ((long)Math.Round(Median(samples)), jitter);
    }

    /// <summary>
    /// The spread of the runs (fastest minus slowest over the median) in the less steady
    /// direction: half the median or more is "변동 큼", a fifth or more "보통", else "안정".
    /// </summary>
    private static string Quality(List<double> downloads, List<double> uploads)
    {
        double spread = Math.Max(Spread(downloads), Spread(uploads));
        return spread >= 0.5 ? "변동 큼" : spread >= 0.2 ? "보통" : "안정";
    }

    private static double Spread(List<double> runs)
    {
        double median = Median(runs);
        return median > 0 ? (runs.Max() - runs.Min()) / median : 0;
    }

    private static double Median(List<double> values)
    {
        var sorted = values.Order().ToList();
        int middle = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }

    private static double ToMbps(long bytes, TimeSpan elapsed) => bytes * 8 / Math.Max(elapsed.TotalSeconds, 0.001) / 1_000_000;
}
