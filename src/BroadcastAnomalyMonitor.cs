/*
 * Evaluate takes one sample of system, OBS and audio readings and runs each check through Track,
 * which counts consecutive positive samples per code in _streaks and adds a candidate signal once
 * the count reaches that check's threshold. The candidate with the highest Priority becomes the
 * current anomaly. A current anomaly is cleared only after five samples in a row produce no
 * candidate. ShouldNotify is set when the current code changes or two minutes have passed since
 * that code last notified. Reset empties the streaks, notification times and current signal.
 */
namespace StreamBoost;

/// <summary>
/// Priority decides which of several simultaneous signals wins; Level is either "critical" or
/// "warning" in this monitor.
/// </summary>
public sealed record BroadcastAnomalySignal(
    string Code,
    string Title,
    string Detail,
    string Level,
    int Priority);

/// <summary>
/// Current can stay set on a sample with no candidates, but ShouldNotify is then false.
/// </summary>
public sealed record BroadcastAnomalyEvaluation(
    BroadcastAnomalySignal? Current,
    bool ShouldNotify);

public sealed class BroadcastAlertEventArgs : EventArgs
{
    public BroadcastAlertEventArgs(BroadcastAnomalySignal signal)
    {
        Signal = signal;
    }

    public BroadcastAnomalySignal Signal { get; }
}

/// <summary>
/// 방송 중 발생한 이상을 하나의 현재 상태로 정리하는 엔진이다.
/// 실제 관측값을 바탕으로 판단하며, 프로세스 종료나 OBS 종료와 같은
/// 변경 작업은 수행하지 않고 사용자에게 알릴 내용을 표시만 한다.
/// </summary>
public sealed class BroadcastAnomalyMonitor
{
    /// <summary>
    /// Consecutive positive sample count per code, compared case-insensitively; a fresh negative
    /// sample sets it back to 0.
    /// </summary>
    private readonly Dictionary<string, int> _streaks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last notification time per code. Entries survive after a signal clears, but a returning code
    /// still notifies at once because it counts as a change of the current code.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastNotifications = new(StringComparer.OrdinalIgnoreCase);
    private BroadcastAnomalySignal? _current;
    /// <summary>
    /// Number of consecutive samples with no candidate at all, used to delay clearing _current.
    /// </summary>
    private int _goodSamples;

    public void Reset()
    {
        _streaks.Clear();
        _lastNotifications.Clear();
        _current = null;
        _goodSamples = 0;
    }

    public BroadcastAnomalyEvaluation Evaluate(
        SystemSnapshot snapshot,
        ObsStatus obs,
        bool obsExpected,
        bool obsFresh,
        bool audioProcessLost,
        bool audioFresh)
    {
        var candidates = new List<BroadcastAnomalySignal>();

        // Three consecutive samples at or above 90°C are needed; one cooler sample resets the
        // count.
        Track(
            candidates,
            "CPU_TEMP",
            snapshot.CpuTemperatureC is >= 90,
            sampleNow: true,
            requiredSamples: 3,
            new BroadcastAnomalySignal(
                "CPU_TEMP",
                "CPU 온도가 높습니다",
                $"CPU 온도가 {snapshot.CpuTemperatureC:F0}°C 부근에서 지속되고 있습니다. " +
                "방송 프로그램은 그대로 유지하고 냉각 상태를 확인하세요.",
                "critical",
                100));

        Track(
            candidates,
            "GPU_TEMP",
            snapshot.GpuTemperatureC is >= 88,
            sampleNow: true,
            requiredSamples: 3,
            new BroadcastAnomalySignal(
                "GPU_TEMP",
                "GPU 온도가 높습니다",
                $"GPU 온도가 {snapshot.GpuTemperatureC:F0}°C 부근에서 지속되고 있습니다. " +
                "게임과 OBS는 종료하지 않고 계속 감시합니다.",
                "critical",
                98));

        Track(
            candidates,
            "PACKET_LOSS",
            snapshot.PacketLossPercent is >= 3.0,
            sampleNow: true,
            requiredSamples: 5,
            new BroadcastAnomalySignal(
                "PACKET_LOSS",
                "네트워크 손실이 감지됩니다",
                $"패킷 손실이 약 {snapshot.PacketLossPercent:F1}%로 지속되고 있습니다. " +
                "공유기·회선 상태를 확인하세요.",
                "critical",
                96));

        // audioFresh acts as sampleNow: a stale audio reading neither extends nor resets the
        // streak, and the signal is still reported if the streak already reached 2 and the
        // condition holds.
        Track(
            candidates,
            "AUDIO_PROCESS",
            audioProcessLost,
            audioFresh,
            requiredSamples: 2,
            new BroadcastAnomalySignal(
                "AUDIO_PROCESS",
                "오디오 관련 프로그램을 확인하세요",
                "방송 준비 때 실행 중이던 오디오/오디오 인터페이스 관련 프로그램이 " +
                "더 이상 감지되지 않습니다. StreamBoost가 해당 프로그램을 종료한 것은 아닙니다.",
                "critical",
                94));

        // A threshold of 1 raises the signal on the first fresh sample in which OBS is expected
        // but not running.
        Track(
            candidates,
            "OBS_EXITED",
            obsExpected && !obs.Running,
            obsFresh,
            requiredSamples: 1,
            new BroadcastAnomalySignal(
                "OBS_EXITED",
                "OBS 실행 상태를 확인하세요",
                "방송 보호 시작 후 감지되던 OBS가 더 이상 실행 중으로 확인되지 않습니다. " +
                "StreamBoost는 OBS를 강제 종료하지 않습니다.",
                "critical",
                92));

        // Level and priority are picked per sample under one code, so severity changes without
        // resetting the streak: 3% lag gives warning at 80, 6% gives critical at 90.
        Track(
            candidates,
            "OBS_RENDER",
            obs.Streaming && obs.RenderingLagPercent >= 2,
            obsFresh,
            requiredSamples: 2,
            new BroadcastAnomalySignal(
                "OBS_RENDER",
                "OBS 렌더링 지연이 증가했습니다",
                $"OBS 렌더링 지연이 약 {obs.RenderingLagPercent:F1}%입니다. " +
                "GPU 사용량과 게임 그래픽 옵션을 확인하세요.",
                obs.RenderingLagPercent >= 5 ? "critical" : "warning",
                obs.RenderingLagPercent >= 5 ? 90 : 80));

        Track(
            candidates,
            "OBS_ENCODE",
            obs.Streaming && obs.EncodingLagPercent >= 2,
            obsFresh,
            requiredSamples: 2,
            new BroadcastAnomalySignal(
                "OBS_ENCODE",
                "OBS 인코딩 지연이 증가했습니다",
                $"OBS 인코딩 지연이 약 {obs.EncodingLagPercent:F1}%입니다. " +
                "CPU/GPU 인코더 여유를 확인하세요.",
                obs.EncodingLagPercent >= 5 ? "critical" : "warning",
                obs.EncodingLagPercent >= 5 ? 89 : 79));

        // A zero FPS reading does not count toward this streak.
        Track(
            candidates,
            "OBS_FPS",
            obs.Streaming && obs.ActiveFps is > 0 and < 20,
            obsFresh,
            requiredSamples: 2,
            new BroadcastAnomalySignal(
                "OBS_FPS",
                "OBS FPS가 크게 떨어졌습니다",
                $"현재 OBS FPS가 약 {obs.ActiveFps:F1}입니다. 일시적인 변동인지 계속 감시합니다.",
                "warning",
                76));

        // The load checks need eight consecutive samples, so short spikes never reach the
        // candidate list.
        Track(
            candidates,
            "CPU_LOAD",
            snapshot.CpuPercent >= 96,
            sampleNow: true,
            requiredSamples: 8,
            new BroadcastAnomalySignal(
                "CPU_LOAD",
                "CPU 여유가 부족합니다",
                $"CPU 사용률이 약 {snapshot.CpuPercent:F0}%로 계속 높습니다. " +
                "방송 필수 프로그램은 종료하지 않습니다.",
                "warning",
                72));

        Track(
            candidates,
            "GPU_LOAD",
            snapshot.GpuPercent is >= 98,
            sampleNow: true,
            requiredSamples: 8,
            new BroadcastAnomalySignal(
                "GPU_LOAD",
                "GPU 여유가 부족합니다",
                $"GPU 사용률이 약 {snapshot.GpuPercent:F0}%로 계속 높습니다. " +
                "OBS와 게임은 그대로 보호합니다.",
                "warning",
                71));

        Track(
            candidates,
            "RAM_PRESSURE",
            snapshot.MemoryPercent >= 93,
            sampleNow: true,
            requiredSamples: 8,
            new BroadcastAnomalySignal(
                "RAM_PRESSURE",
                "RAM 여유가 부족합니다",
                $"메모리 사용률이 약 {snapshot.MemoryPercent:F0}%입니다. " +
                "자동으로 방송 프로그램을 종료하지 않습니다.",
                "warning",
                70));

        // Computed only when both values are present and total is positive; otherwise 0, which
        // resets the VRAM streak. Example: 7.8 of 8 GB gives 97.5%, which counts.
        double vramPercent = snapshot.VramUsedGb is { } used &&
                             snapshot.VramTotalGb is { } total && total > 0
            ? used / total * 100.0
            : 0.0;

        Track(
            candidates,
            "VRAM_PRESSURE",
            vramPercent >= 96,
            sampleNow: true,
            requiredSamples: 8,
            new BroadcastAnomalySignal(
                "VRAM_PRESSURE",
                "VRAM 여유가 부족합니다",
                $"그래픽 메모리 사용률이 약 {vramPercent:F0}%입니다. " +
                "게임·버츄얼·OBS를 종료하지 않고 감시합니다.",
                "warning",
                69));

        Track(
            candidates,
            "HIGH_PING",
            snapshot.PingMs is { } ping && ping >= 160,
            sampleNow: true,
            requiredSamples: 6,
            new BroadcastAnomalySignal(
                "HIGH_PING",
                "인터넷 응답속도가 느립니다",
                $"핑이 약 {snapshot.PingMs}ms로 지속되고 있습니다. " +
                "방송 연결은 끊지 않고 계속 감시합니다.",
                "warning",
                65));

        // The highest Priority wins; lower-priority candidates in the same sample are dropped from
        // the result.
        var current = candidates
            .OrderByDescending(x => x.Priority)
            .FirstOrDefault();

        // With no candidate, the previous anomaly is kept until five clean samples accumulate, and
        // it is returned without a notification.
        if (current is null)
        {
            _goodSamples++;
            if (_goodSamples >= 5)
            {
                _current = null;
            }

            return new BroadcastAnomalyEvaluation(_current, false);
        }

        // Any candidate breaks the clean run, so clearing needs five new clean samples in a row.
        _goodSamples = 0;
        // Only a different code counts as a change; the same code moving from warning to critical
        // does not.
        bool changed = _current is null ||
                       !_current.Code.Equals(current.Code, StringComparison.OrdinalIgnoreCase);

        _current = current;

        var now = DateTimeOffset.Now;
        // Example for one code staying current: notified at 0:00, silent at 1:00, notified again
        // at 2:00.
        bool repeatDue = !_lastNotifications.TryGetValue(current.Code, out var previous) ||
                         now - previous >= TimeSpan.FromMinutes(2);

        var notify = changed || repeatDue;
        if (notify)
        {
            // The time is recorded only when notifying, so the two-minute interval runs from the
            // last actual notification.
            _lastNotifications[current.Code] = now;
        }

        return new BroadcastAnomalyEvaluation(_current, notify);
    }

    private void Track(
        List<BroadcastAnomalySignal> candidates,
        string code,
        bool condition,
        bool sampleNow,
        int requiredSamples,
        BroadcastAnomalySignal signal)
    {
        // On a stale sample the streak is left untouched, and the signal is re-added only if the
        // streak already qualifies and the condition still holds.
        if (!sampleNow)
        {
            if (_streaks.TryGetValue(code, out var retained) && retained >= requiredSamples && condition)
            {
                candidates.Add(signal);
            }
            return;
        }

        if (!condition)
        {
            _streaks[code] = 0;
            return;
        }

        // A missing entry starts the count at 1 on the first positive sample.
        var next = _streaks.TryGetValue(code, out var current) ? current + 1 : 1;
        _streaks[code] = next;

        // Example with threshold 3: the first two positive samples add nothing, and the third and
        // every later consecutive one add the signal.
        if (next >= requiredSamples)
        {
            candidates.Add(signal);
        }
    }
}
