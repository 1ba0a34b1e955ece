/*
 * Judges whether the machine and network are ready before a broadcast starts. Analyze starts at
 * 100 and subtracts penalties for high CPU, GPU, RAM and VRAM load, high temperatures, weak
 * upload, high ping and jitter, and a poor previous session. It then clamps the score and derives
 * a level, message, mode and profile from it. BroadcastStartAdvice carries that result and formats
 * it for display.
 */
namespace StreamBoost;

public sealed record BroadcastStartAdvice(
    string Level,
    string Title,
    string Detail,
    string RecommendedProfile,
    OptimizationMode RecommendedMode,
    string NetworkSummary)
{
    /// <summary>
    /// Modes other than the three named ones fall to the automatic text.
    /// </summary>
    public string ModeText => RecommendedMode switch
    {
        OptimizationMode.Minimum => "최소",
        OptimizationMode.Balanced => "중간",
        OptimizationMode.Maximum => "최대",
        _ => "자동"
    };

    public string RecommendationText => $"권장: {RecommendedProfile} · {ModeText} 모드 · {NetworkSummary}";
}

public sealed class BroadcastStartAdvisorService
{
    public BroadcastStartAdvice Analyze(SystemSnapshot snapshot, InternetSpeedTestResult speed, BroadcastHistoryEntry? latestHistory)
    {
        var score = 100;
        var reasons = new List<string>();

        // The else-if pairs apply only the worse tier of each check, and reasons are collected in
        // check order.
        if (snapshot.CpuPercent >= 92) { score -= 18; reasons.Add("CPU 사용률이 높음"); }
        else if (snapshot.CpuPercent >= 80) { score -= 8; reasons.Add("CPU 여유가 적음"); }

        // On a nullable reading, "is >= 96" is false when the GPU value is missing, so no penalty
        // applies.
        if (snapshot.GpuPercent is >= 96) { score -= 18; reasons.Add("GPU 사용률이 높음"); }
        else if (snapshot.GpuPercent is >= 88) { score -= 8; reasons.Add("GPU 여유가 적음"); }

        if (snapshot.MemoryPercent >= 90) { score -= 15; reasons.Add("RAM 여유가 적음"); }

        // VRAM percent is 0 when either reading is missing or the total is not positive. Unlike
        // the session tracker, it is not clamped here; for example, 7.6 of 8 GB gives 95, which
        // costs 15.
        var vramPercent = snapshot.VramUsedGb is { } used && snapshot.VramTotalGb is > 0 && snapshot.VramTotalGb.Value > 0
            ? used / snapshot.VramTotalGb.Value * 100d
            : 0d;
        if (vramPercent >= 94) { score -= 15; reasons.Add("VRAM 여유가 적음"); }

        if (snapshot.CpuTemperatureC is >= 88) { score -= 15; reasons.Add("CPU 온도가 높음"); }
        if (snapshot.GpuTemperatureC is >= 86) { score -= 15; reasons.Add("GPU 온도가 높음"); }

        // Speed-test values are used only when the test succeeded. Otherwise the snapshot values
        // are used and jitter is null, and comparisons against null are false, so the jitter
        // checks are skipped.
        var upload = speed.Success ? speed.UploadMbps : snapshot.UploadMbps;
        var ping = speed.Success ? speed.PingMs : snapshot.PingMs;
        var jitter = speed.Success ? speed.JitterMs : null;
        // An upload of 0 is treated as unknown and costs nothing; 6 Mbps costs 10.
        if (upload > 0 && upload < 5) { score -= 22; reasons.Add("업로드 속도가 낮음"); }
        else if (upload > 0 && upload < 8) { score -= 10; reasons.Add("업로드 여유가 적음"); }
        if (ping >= 150) { score -= 18; reasons.Add("핑이 높음"); }
        else if (ping >= 100) { score -= 8; reasons.Add("핑 변동 주의"); }
        if (jitter >= 30) { score -= 15; reasons.Add("지터가 높음"); }
        else if (jitter >= 15) { score -= 7; reasons.Add("지터 변동 있음"); }

        if (latestHistory is not null && latestHistory.StabilityScore < 65)
        {
            score -= 8;
            reasons.Add("최근 방송 안정도가 낮았음");
        }

        // Combined penalties can exceed 100. For example, CPU at 93 (−18), upload at 4.5 (−22) and
        // ping at 120 (−8) give 52.
        score = Math.Clamp(score, 0, 100);

        // lowEnd takes priority over lightLoad. A score of 52 picks Maximum mode, and an upload
        // under 4 forces lowEnd whatever the score.
        var lowEnd = score < 60 || snapshot.MemoryPercent >= 93 || vramPercent >= 96 || upload is > 0 and < 4;
        // A missing GPU reading counts as not busy here.
        var lightLoad = score >= 82 && snapshot.CpuPercent < 85 && snapshot.GpuPercent is not >= 90;
        var recommendedMode = lowEnd ? OptimizationMode.Maximum : lightLoad ? OptimizationMode.Minimum : OptimizationMode.Balanced;
        // A previous profile is reused only when that session scored at least 85 and neither the
        // low-end nor the heavy-GPU/VRAM case applies.
        var recommendedProfile = lowEnd
            ? "저사양 안정형"
            : snapshot.GpuPercent is >= 90 || vramPercent >= 90
                ? "게임 방송"
                : latestHistory?.StabilityScore is >= 85 ? latestHistory.ProfileName : "자동 안정형";

        var level = score >= 85 ? "좋음" : score >= 65 ? "확인" : "주의";
        var title = score >= 85
            ? "현재 상태로 방송 준비를 시작해도 좋습니다"
            : score >= 65
                ? "방송 전 몇 가지 상태를 확인하는 것이 좋습니다"
                : "방송 시작 전 안정화 작업을 먼저 권장합니다";

        // Only the first four reasons, in check order, appear in the detail text.
        var detail = reasons.Count == 0
            ? "현재 CPU/GPU/메모리와 네트워크 상태에서 큰 위험 신호가 감지되지 않았습니다."
            : "확인 항목: " + string.Join(", ", reasons.Take(4)) + ".";

        // The network summary shows upload with one decimal when it is known, and otherwise the
        // automatic-check text.
        return new BroadcastStartAdvice(
            level,
            title,
            detail,
            recommendedProfile,
            recommendedMode,
            upload > 0 ? $"업로드 {upload:F1}Mbps" : "네트워크 자동 확인");
    }
}
