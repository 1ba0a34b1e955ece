/*
 * Tracks one broadcast session from start to finish. Begin resets every counter, stores the
 * starting configuration and takes a first sample. Sample folds each later snapshot into running
 * peaks and the lowest OBS frame rate, and RecordAlert keeps each distinct alert once. Complete
 * turns the gathered values into a BroadcastSessionReport and ends the session, while Cancel ends
 * it without a report. Sample and RecordAlert are ignored while no session is active.
 */
namespace StreamBoost;

public sealed class BroadcastSessionTracker
{
    private readonly List<BroadcastReportAlertItem> _alerts = new();
    /// <summary>
    /// Case-insensitive, so two alerts whose Code|Title keys differ only in letter case count as
    /// one.
    /// </summary>
    private readonly HashSet<string> _alertKeys = new(StringComparer.OrdinalIgnoreCase);

    private DateTimeOffset _startedAt;
    private string _profileName = "자동 안정형";
    private OptimizationMode _mode;
    private bool _recommendationApplied;
    private bool _active;

    private int _sampleCount;
    private double _maxCpu;
    /// <summary>
    /// Nullable peaks stay null until a sample carries that reading, so the report can show the
    /// value as missing rather than zero.
    /// </summary>
    private double? _maxCpuTemp;
    private double? _maxGpu;
    private double? _maxGpuTemp;
    private double _maxMemory;
    private double _maxVram;
    private long? _maxPing;
    private double? _maxPacketLoss;
    private double _maxRenderLag;
    private double _maxEncodeLag;
    /// <summary>
    /// Lowest positive OBS frame rate seen; it stays null if no sample reported one.
    /// </summary>
    private double? _minObsFps;
    private string _environmentGroup = "unknown";
    private string _environmentLabel = "미분류";

    public bool IsActive => _active;

    public void Begin(string profileName, OptimizationMode mode, bool recommendationApplied, string environmentGroup, string environmentLabel, SystemSnapshot snapshot, ObsStatus obs)
    {
        _alerts.Clear();
        _alertKeys.Clear();
        _startedAt = DateTimeOffset.Now;
        // A blank or whitespace-only profile name falls back to the default profile name.
        _profileName = string.IsNullOrWhiteSpace(profileName) ? "자동 안정형" : profileName;
        _mode = mode;
        _recommendationApplied = recommendationApplied;
        _environmentGroup = NormalizeEnvironmentGroup(environmentGroup);
        // A blank label is derived from the normalized group, so " Game " becomes "game" and gets
        // that group's label. A given label is kept trimmed, even when the group normalized to
        // "unknown".
        _environmentLabel = string.IsNullOrWhiteSpace(environmentLabel) ? EnvironmentLabel(_environmentGroup) : environmentLabel.Trim();
        _active = true;
        _sampleCount = 0;
        _maxCpu = 0d;
        _maxCpuTemp = null;
        _maxGpu = null;
        _maxGpuTemp = null;
        _maxMemory = 0d;
        _maxVram = 0d;
        _maxPing = null;
        _maxPacketLoss = null;
        _maxRenderLag = 0d;
        _maxEncodeLag = 0d;
        _minObsFps = null;
        // Feeding the starting snapshot makes SampleCount at least 1 for any session that later
        // completes.
        Sample(snapshot, obs);
    }

    public void Sample(SystemSnapshot snapshot, ObsStatus obs)
    {
        if (!_active) return;
        _sampleCount++;
        _maxCpu = Math.Max(_maxCpu, snapshot.CpuPercent);
        _maxMemory = Math.Max(_maxMemory, snapshot.MemoryPercent);
        // The ?? seeds the first reading against itself. For example, readings of 70 and then 65
        // give 70, then still 70.
        if (snapshot.CpuTemperatureC is { } cpuTemp) _maxCpuTemp = Math.Max(_maxCpuTemp ?? cpuTemp, cpuTemp);
        if (snapshot.GpuPercent is { } gpu) _maxGpu = Math.Max(_maxGpu ?? gpu, gpu);
        if (snapshot.GpuTemperatureC is { } gpuTemp) _maxGpuTemp = Math.Max(_maxGpuTemp ?? gpuTemp, gpuTemp);
        // VRAM percent is computed only when both readings exist and the total is positive, which
        // avoids dividing by zero. The result is clamped to 0–100, so 7 of 8 GB gives 87.5.
        if (snapshot.VramUsedGb is { } vramUsed && snapshot.VramTotalGb is { } vramTotal && vramTotal > 0d)
        {
            _maxVram = Math.Max(_maxVram, Math.Clamp(vramUsed / vramTotal * 100d, 0d, 100d));
        }
        if (snapshot.PingMs is { } ping) _maxPing = Math.Max(_maxPing ?? ping, ping);
        if (snapshot.PacketLossPercent is { } loss) _maxPacketLoss = Math.Max(_maxPacketLoss ?? loss, loss);
        _maxRenderLag = Math.Max(_maxRenderLag, obs.RenderingLagPercent);
        _maxEncodeLag = Math.Max(_maxEncodeLag, obs.EncodingLagPercent);
        // Zero or negative frame rates are skipped, so an idle reading never becomes the minimum.
        if (obs.ActiveFps is { } fps && fps > 0) _minObsFps = Math.Min(_minObsFps ?? fps, fps);
    }

    public void RecordAlert(BroadcastAnomalySignal signal)
    {
        if (!_active) return;
        // The first alert for a Code|Title key is kept with its time, and repeats are dropped
        // until Begin or Cancel clears the set.
        var key = signal.Code + "|" + signal.Title;
        if (!_alertKeys.Add(key)) return;
        _alerts.Add(new BroadcastReportAlertItem(DateTimeOffset.Now, signal.Title, signal.Detail, signal.Level));
    }

    public BroadcastSessionReport? Complete()
    {
        // Returns null if no session was begun, or if it was already completed or cancelled, so a
        // second Complete yields nothing.
        if (!_active) return null;
        _active = false;
        // Alerts is a ToArray copy, so clearing the list later in Cancel or Begin does not change
        // a returned report.
        return new BroadcastSessionReport
        {
            StartedAt = _startedAt,
            EndedAt = DateTimeOffset.Now,
            ProfileName = _profileName,
            Mode = _mode,
            RecommendationApplied = _recommendationApplied,
            BroadcastEnvironmentGroup = _environmentGroup,
            BroadcastEnvironmentLabel = _environmentLabel,
            MaxCpuPercent = _maxCpu,
            MaxCpuTemperatureC = _maxCpuTemp,
            MaxGpuPercent = _maxGpu,
            MaxGpuTemperatureC = _maxGpuTemp,
            MaxMemoryPercent = _maxMemory,
            MaxVramPercent = _maxVram,
            MaxPingMs = _maxPing,
            MaxPacketLossPercent = _maxPacketLoss,
            MaxObsRenderingLagPercent = _maxRenderLag,
            MaxObsEncodingLagPercent = _maxEncodeLag,
            MinObsFps = _minObsFps,
            SampleCount = _sampleCount,
            Alerts = _alerts.ToArray()
        };
    }

    /// <summary>
    /// Only the alerts and environment are reset here; the next Begin resets the peaks and
    /// counters.
    /// </summary>
    public void Cancel()
    {
        _active = false;
        _alerts.Clear();
        _alertKeys.Clear();
        _environmentGroup = "unknown";
        _environmentLabel = "미분류";
    }

    /// <summary>
    /// Trims and lowercases the input, then keeps one of four known groups. Null, empty or any
    /// other value becomes "unknown"; for example, " VTuber " becomes "vtuber".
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
    /// Any group outside the four known ones gets the same unclassified label the field starts
    /// with.
    /// </summary>
    private static string EnvironmentLabel(string group) => group switch
    {
        "game_vtuber" => "게임 + 버츄얼",
        "vtuber" => "버츄얼 방송",
        "game" => "게임 방송",
        "general" => "일반 방송",
        _ => "미분류"
    };
}
