/*
 * Carries an internet speed test outcome: Mbps rates, optional ping and jitter, sample count and
 * display texts, plus a placeholder for before any test.
 */
namespace StreamBoost;

public sealed record InternetSpeedTestResult(
    bool Success,
    double DownloadMbps,
    double UploadMbps,
    long? PingMs,
    string Message,
    DateTimeOffset Timestamp)
{
    public double? JitterMs { get; init; }

    public string ServerName { get; init; } = "자동 측정";

    public string MethodText { get; init; } = "실효속도 · 3회 중앙값";

    public string QualityText { get; init; } = "측정 전";

    public int SampleCount { get; init; }

    /// <summary>
    /// Empty uses DateTimeOffset.MinValue as its timestamp and sets every display text to the
    /// not-yet-measured label.
    /// </summary>
    public static InternetSpeedTestResult Empty => new(false, 0, 0, null, "아직 측정하지 않았습니다.", DateTimeOffset.MinValue)
    {
        ServerName = "측정 전",
        MethodText = "측정 전",
        QualityText = "측정 전",
        SampleCount = 0
    };
}
