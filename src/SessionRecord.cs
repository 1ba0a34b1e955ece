namespace StreamBoost;

/// <summary>
/// The state of one run, written by SessionSentinel to last-session.json so the next start can
/// tell how it ended. Readings are null until the first heartbeat measured them.
/// </summary>
public sealed class SessionRecord
{
    public string Version { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime HeartbeatUtc { get; set; }
    public DateTime BootUtc { get; set; }
    public bool CleanExit { get; set; }
    public double? CpuPercent { get; set; }
    public double? CpuTemperatureC { get; set; }
    public double? GpuPercent { get; set; }
    public double? GpuTemperatureC { get; set; }
    public double? MemoryPercent { get; set; }
    public bool BroadcastActive { get; set; }
    public List<string> RunningPrograms { get; set; } = new();
    public DateTime? ErrorUtc { get; set; }
    public string ErrorSummary { get; set; } = "";
    public string ErrorDetail { get; set; } = "";
}
