using System.Globalization;

namespace StreamBoost;

/// <summary>
/// One reading of OBS as ObsClient builds it: the positional values come from GetStats, the
/// stream and record status, and the init-only values from GetStreamStatus and GetVersion.
/// Missing readings stay null; the computed percentages treat them as 0.
/// </summary>
public sealed record ObsStatus(
    bool Running,
    bool Connected,
    bool Streaming,
    bool Recording,
    double? ActiveFps,
    double? ObsCpuPercent,
    double? ObsMemoryMb,
    double? AverageFrameRenderTimeMs,
    long? RenderSkippedFrames,
    long? RenderTotalFrames,
    long? OutputSkippedFrames,
    long? OutputTotalFrames,
    double? BitrateKbps,
    string StatusText)
{
    public bool OutputReconnecting { get; init; }
    /// <summary>Output congestion as OBS reports it, 0..1.</summary>
    public double? OutputCongestion { get; init; }
    public long? StreamSkippedFrames { get; init; }
    public long? StreamTotalFrames { get; init; }
    public long? OutputDurationMs { get; init; }
    public string? OutputTimecode { get; init; }
    public string? ObsVersion { get; init; }
    public string? ObsWebSocketVersion { get; init; }

    /// <summary>Frames skipped by rendering, in percent of rendered frames (0..100).</summary>
    public double RenderingLagPercent => Percent(RenderSkippedFrames, RenderTotalFrames);
    /// <summary>Frames skipped by encoding, in percent of output frames (0..100).</summary>
    public double EncodingLagPercent => Percent(OutputSkippedFrames, OutputTotalFrames);
    /// <summary>Frames dropped by the stream output, in percent of its frames (0..100).</summary>
    public double StreamDropPercent => Percent(StreamSkippedFrames, StreamTotalFrames);
    /// <summary>Output congestion in percent (0..100).</summary>
    public double CongestionPercent => Math.Clamp((OutputCongestion ?? 0) * 100, 0, 100);

    /// <summary>
    /// Stream time as hh:mm:ss (hours may pass 24) from OutputDurationMs, else OBS's timecode
    /// without its milliseconds, else "-".
    /// </summary>
    public string StreamDurationText
    {
        get
        {
            if (OutputDurationMs is { } ms && ms >= 0)
            {
                var time = TimeSpan.FromMilliseconds(ms);
                return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", (long)time.TotalHours, time.Minutes, time.Seconds);
            }
            if (!string.IsNullOrWhiteSpace(OutputTimecode))
            {
                var dot = OutputTimecode.IndexOf('.');
                return dot >= 0 ? OutputTimecode[..dot] : OutputTimecode;
            }
            return "-";
        }
    }

    public static ObsStatus NotFound => new(false, false, false, false, null, null, null, null, null, null, null, null, null, "OBS가 실행 중이 아닙니다.");

    private static double Percent(long? part, long? total)
        => part is { } p && total is { } t && t > 0 ? Math.Clamp(p * 100d / t, 0, 100) : 0;
}
