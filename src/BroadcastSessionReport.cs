/*
 * Holds the peak readings and alerts gathered over one broadcast protection session and formats
 * them as Korean display strings and as a plain-text report. All values are set at creation
 * through init accessors, so every derived text is computed from a fixed snapshot. ToPlainText
 * reuses the same text properties, so changing one format changes the saved file as well.
 */
using System.Text;

namespace StreamBoost
{
    /// <summary>
    /// ToPlainText writes only the time, title and detail of each alert; Level is not included.
    /// </summary>
    public sealed record BroadcastReportAlertItem(
        DateTimeOffset Timestamp,
        string Title,
        string Detail,
        string Level);

    public sealed class BroadcastSessionReport
    {
        public DateTimeOffset StartedAt { get; init; }
        public DateTimeOffset EndedAt { get; init; }
        public OptimizationMode Mode { get; init; }
        public bool RecommendationApplied { get; init; }
        public string ProfileName { get; init; } = "자동 안정형";
        public double MaxCpuPercent { get; init; }
        public double? MaxCpuTemperatureC { get; init; }
        public double? MaxGpuPercent { get; init; }
        public double? MaxGpuTemperatureC { get; init; }
        public double MaxMemoryPercent { get; init; }
        public double MaxVramPercent { get; init; }
        public long? MaxPingMs { get; init; }
        public double? MaxPacketLossPercent { get; init; }
        public double MaxObsRenderingLagPercent { get; init; }
        public double MaxObsEncodingLagPercent { get; init; }
        public double? MinObsFps { get; init; }
        public int SampleCount { get; init; }
        public string BroadcastEnvironmentGroup { get; init; } = "unknown";
        public string BroadcastEnvironmentLabel { get; init; } = "미분류";
        public IReadOnlyList<BroadcastReportAlertItem> Alerts { get; init; } = Array.Empty<BroadcastReportAlertItem>();

        /// <summary>
        /// An end at or before the start yields zero rather than a negative span.
        /// </summary>
        public TimeSpan Duration => EndedAt > StartedAt ? EndedAt - StartedAt : TimeSpan.Zero;
        /// <summary>
        /// Hours are truncated: 1 h 59 m 50 s reads as 1시간 59분. Below an hour the minute count is
        /// floored at 1, so a 30-second or zero-length session shows 1분.
        /// </summary>
        public string DurationText => Duration.TotalHours >= 1
            ? $"{(int)Duration.TotalHours}시간 {Duration.Minutes}분"
            : $"{Math.Max(1, Duration.Minutes)}분";

        public string ModeText => Mode switch
        {
            OptimizationMode.Minimum => "최소 모드",
            OptimizationMode.Balanced => "중간 모드",
            OptimizationMode.Maximum => "최대 모드",
            _ => "자동 모드"
        };

        /// <summary>
        /// F0 rounds, so a peak of 95.6% prints as 96%.
        /// </summary>
        public string CpuText => MaxCpuTemperatureC is { } cpuTemp
            ? $"최대 {MaxCpuPercent:F0}% · {cpuTemp:F0}°C"
            : $"최대 {MaxCpuPercent:F0}% · 온도 미지원";

        /// <summary>
        /// A missing GPU usage reading prints as 0% here, unlike the network and OBS texts, which
        /// show 미측정 for absent values.
        /// </summary>
        public string GpuText => MaxGpuTemperatureC is { } gpuTemp
            ? $"최대 {MaxGpuPercent.GetValueOrDefault():F0}% · {gpuTemp:F0}°C"
            : $"최대 {MaxGpuPercent.GetValueOrDefault():F0}% · 온도 미지원";

        public string MemoryText => $"RAM {MaxMemoryPercent:F0}% · VRAM {MaxVramPercent:F0}%";

        public string NetworkText =>
            $"핑 {(MaxPingMs is { } ping ? $"{ping} ms" : "미측정")} · 손실 {(MaxPacketLossPercent is { } loss ? $"{loss:F1}%" : "미측정")}";

        public string ObsText =>
            $"렌더 {MaxObsRenderingLagPercent:F1}% · 인코딩 {MaxObsEncodingLagPercent:F1}% · 최저 FPS {(MinObsFps is { } fps ? $"{fps:F1}" : "미측정")}";

        public string AlertCountText => Alerts.Count == 0
            ? "지속 경고 없음"
            : $"지속 경고 {Alerts.Count}건";

        public string Summary => Alerts.Count == 0
            ? $"{DurationText} 동안 큰 이상 경고 없이 방송 보호가 종료되었습니다."
            : $"{DurationText} 동안 지속 경고 {Alerts.Count}건이 기록되었습니다. 리포트에서 시간과 내용을 확인하세요.";

        public string ToPlainText()
        {
            var builder = new StringBuilder();
            builder.AppendLine("StreamBoost 방송 리포트");
            // Timestamps print the clock time of their stored offset without the offset itself;
            // alert lines below show only the time of day.
            builder.AppendLine($"시작: {StartedAt:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine($"종료: {EndedAt:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine($"방송 보호 시간: {DurationText}");
            builder.AppendLine($"프로필: {ProfileName}");
            builder.AppendLine($"최적화: {ModeText}");
            builder.AppendLine($"방송 환경: {BroadcastEnvironmentLabel}");
            builder.AppendLine();
            builder.AppendLine($"CPU: {CpuText}");
            builder.AppendLine($"GPU: {GpuText}");
            builder.AppendLine($"메모리: {MemoryText}");
            builder.AppendLine($"네트워크: {NetworkText}");
            builder.AppendLine($"OBS: {ObsText}");
            builder.AppendLine($"샘플: {SampleCount}회");
            builder.AppendLine();
            builder.AppendLine($"경고: {AlertCountText}");
            foreach (var alert in Alerts)
            {
                builder.AppendLine($"- {alert.Timestamp:HH:mm:ss} · {alert.Title} · {alert.Detail}");
            }
            return builder.ToString();
        }
    }
}
