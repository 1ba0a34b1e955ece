/*
 * Stores one finished broadcast as a mutable history entry and converts between it and a
 * BroadcastSessionReport. From builds an entry from a report plus a recommendation, normalizing
 * the environment group and filling in a missing label. ToReport copies the measurements back. The
 * text properties format the stored peak values for display. Id, StabilityScore and Grade exist
 * only on the entry and are not carried into the report.
 */
using System.Linq;

namespace StreamBoost;

public sealed class BroadcastHistoryEntry
{
    /// <summary>
    /// A 32-digit hex GUID with no hyphens, created for each new instance, including those built by
    /// From.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset EndedAt { get; set; }
    public string ProfileName { get; set; } = "자동 안정형";
    public OptimizationMode Mode { get; set; }
    public bool RecommendationApplied { get; set; }
    /// <summary>
    /// From limits this to game_vtuber, vtuber, game, general or unknown, but direct assignment is
    /// not checked.
    /// </summary>
    public string BroadcastEnvironmentGroup { get; set; } = "unknown";
    public string BroadcastEnvironmentLabel { get; set; } = "미분류";
    public int StabilityScore { get; set; }
    public string Grade { get; set; } = "좋음";
    public double MaxCpuPercent { get; set; }
    public double? MaxCpuTemperatureC { get; set; }
    public double? MaxGpuPercent { get; set; }
    public double? MaxGpuTemperatureC { get; set; }
    public double MaxMemoryPercent { get; set; }
    public double MaxVramPercent { get; set; }
    public long? MaxPingMs { get; set; }
    public double? MaxPacketLossPercent { get; set; }
    public double MaxObsRenderingLagPercent { get; set; }
    public double MaxObsEncodingLagPercent { get; set; }
    public double? MinObsFps { get; set; }
    public int SampleCount { get; set; }
    public List<BroadcastReportAlertItem> Alerts { get; set; } = new();

    /// <summary>
    /// Clamped to zero when EndedAt is not after StartedAt, so the text never shows a negative
    /// time.
    /// </summary>
    public TimeSpan Duration => EndedAt > StartedAt ? EndedAt - StartedAt : TimeSpan.Zero;

    public string DateText => $"{EndedAt:yyyy.MM.dd HH:mm}";
    /// <summary>
    /// Hours are truncated: 90 minutes gives TotalHours 1.5, shown as 1 hour 30 minutes. Under an
    /// hour the minute count is raised to at least 1, so a 20-second or zero-length session shows 1
    /// minute.
    /// </summary>
    public string DurationText => Duration.TotalHours >= 1
        ? $"{(int)Duration.TotalHours}시간 {Duration.Minutes}분"
        : $"{Math.Max(1, Duration.Minutes)}분";
    public string ScoreText => $"{StabilityScore}점 · {Grade}";
    public string RecommendationText => RecommendationApplied ? "추천 설정 적용 방송" : "일반 설정 방송";
    public string EnvironmentText => string.IsNullOrWhiteSpace(BroadcastEnvironmentLabel) ? "미분류" : BroadcastEnvironmentLabel;
    /// <summary>
    /// A missing GPU usage prints as 0% through GetValueOrDefault, while a missing temperature
    /// prints a dash.
    /// </summary>
    public string CpuGpuText => $"CPU {MaxCpuPercent:F0}% / {(MaxCpuTemperatureC.HasValue ? $"{MaxCpuTemperatureC.Value:F0}°C" : "-")}  ·  GPU {MaxGpuPercent.GetValueOrDefault():F0}% / {(MaxGpuTemperatureC.HasValue ? $"{MaxGpuTemperatureC.Value:F0}°C" : "-")}";
    public string NetworkText => "PING " + (MaxPingMs.HasValue ? $"{MaxPingMs.Value}ms" : "-") + "  ·  LOSS " + (MaxPacketLossPercent.HasValue ? $"{MaxPacketLossPercent.Value:F1}%" : "-");
    public string ObsText => $"렌더 {MaxObsRenderingLagPercent:F1}%  ·  인코딩 {MaxObsEncodingLagPercent:F1}%";
    public string AlertText => Alerts.Count > 0 ? $"지속 경고 {Alerts.Count}건" : "지속 경고 없음";

    /// <summary>
    /// Alerts is copied into a new array, so adding to or removing from the entry's list later does
    /// not change the report's collection.
    /// </summary>
    public BroadcastSessionReport ToReport() => new()
    {
        StartedAt = StartedAt,
        EndedAt = EndedAt,
        ProfileName = ProfileName,
        Mode = Mode,
        RecommendationApplied = RecommendationApplied,
        BroadcastEnvironmentGroup = BroadcastEnvironmentGroup,
        BroadcastEnvironmentLabel = BroadcastEnvironmentLabel,
        MaxCpuPercent = MaxCpuPercent,
        MaxCpuTemperatureC = MaxCpuTemperatureC,
        MaxGpuPercent = MaxGpuPercent,
        MaxGpuTemperatureC = MaxGpuTemperatureC,
        MaxMemoryPercent = MaxMemoryPercent,
        MaxVramPercent = MaxVramPercent,
        MaxPingMs = MaxPingMs,
        MaxPacketLossPercent = MaxPacketLossPercent,
        MaxObsRenderingLagPercent = MaxObsRenderingLagPercent,
        MaxObsEncodingLagPercent = MaxObsEncodingLagPercent,
        MinObsFps = MinObsFps,
        SampleCount = SampleCount,
        Alerts = Alerts.ToArray()
    };

    /// <summary>
    /// Score and Grade come from the recommendation and everything else from the report. A blank
    /// label is rebuilt from the raw group: " VTuber " with no label becomes vtuber and gets the
    /// matching label.
    /// </summary>
    public static BroadcastHistoryEntry From(BroadcastSessionReport report, BroadcastRecommendation recommendation) => new()
    {
        StartedAt = report.StartedAt,
        EndedAt = report.EndedAt,
        ProfileName = report.ProfileName,
        Mode = report.Mode,
        RecommendationApplied = report.RecommendationApplied,
        BroadcastEnvironmentGroup = NormalizeEnvironmentGroup(report.BroadcastEnvironmentGroup),
        BroadcastEnvironmentLabel = string.IsNullOrWhiteSpace(report.BroadcastEnvironmentLabel) ? EnvironmentLabel(report.BroadcastEnvironmentGroup) : report.BroadcastEnvironmentLabel,
        StabilityScore = recommendation.Score,
        Grade = recommendation.Grade,
        MaxCpuPercent = report.MaxCpuPercent,
        MaxCpuTemperatureC = report.MaxCpuTemperatureC,
        MaxGpuPercent = report.MaxGpuPercent,
        MaxGpuTemperatureC = report.MaxGpuTemperatureC,
        MaxMemoryPercent = report.MaxMemoryPercent,
        MaxVramPercent = report.MaxVramPercent,
        MaxPingMs = report.MaxPingMs,
        MaxPacketLossPercent = report.MaxPacketLossPercent,
        MaxObsRenderingLagPercent = report.MaxObsRenderingLagPercent,
        MaxObsEncodingLagPercent = report.MaxObsEncodingLagPercent,
        MinObsFps = report.MinObsFps,
        SampleCount = report.SampleCount,
        Alerts = report.Alerts.ToList()
    };

    /// <summary>
    /// Trims the value and makes it lowercase. Null, blank or unrecognized values become unknown.
    /// </summary>
    private static string NormalizeEnvironmentGroup(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "game_vtuber" => "game_vtuber",
        "vtuber" => "vtuber",
        "game" => "game",
        "general" => "general",
        _ => "unknown"
    };

    /// <summary>
    /// Uses the same labels as BroadcastEnvironmentInsight.LearningGroupLabel, matched after
    /// normalization.
    /// </summary>
    private static string EnvironmentLabel(string? group) => NormalizeEnvironmentGroup(group) switch
    {
        "game_vtuber" => "게임 + 버츄얼",
        "vtuber" => "버츄얼 방송",
        "game" => "게임 방송",
        "general" => "일반 방송",
        _ => "미분류"
    };
}
