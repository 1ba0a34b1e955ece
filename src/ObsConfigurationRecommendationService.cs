/*
 * Turns measured hardware, live load, upload speed and OBS lag figures into one set of recommended
 * OBS output settings. Create works out the GPU vendor from the uppercased GPU name and derives
 * load flags. It passes those flags to ChooseOutput for resolution, frame rate and bitrate, and to
 * ChooseEncoder for encoder, preset and multipass. It then builds the display text. Rate control,
 * profile and keyframe interval are fixed values. Empty supplies placeholder text for use before
 * any measurement exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamBoost;

public sealed record ObsConfigurationRecommendation(
    string CurrentPc,
    string BroadcastPrograms,
    string Summary,
    string Encoder,
    string RateControl,
    string Bitrate,
    string ResolutionAndFps,
    string Preset,
    string MultipassMode,
    string Profile,
    string KeyframeInterval)
{
    /// <summary>
    /// Expression-bodied, so each access builds a new instance; it carries the same fixed CBR, high
    /// and 2-second values that Create always returns.
    /// </summary>
    public static ObsConfigurationRecommendation Empty => new(
        "PC 상태를 측정하면 이 컴퓨터에 맞는 값을 제안합니다.",
        "등록된 방송 프로그램을 확인 중입니다.",
        "방송 측정을 실행해 주세요.",
        "-",
        "CBR",
        "-",
        "-",
        "-",
        "-",
        "high",
        "2초");
}

public sealed class ObsConfigurationRecommendationService
{
    public ObsConfigurationRecommendation Create(
        PcHardwareInfo pc,
        SystemSnapshot snapshot,
        InternetSpeedTestResult speed,
        ObsStatus obs,
        IReadOnlyCollection<string> broadcastPrograms)
    {
        string gpu = (pc.Gpu ?? "").ToUpperInvariant();
        // Vendor detection is by substring only, so a name can set more than one flag;
        // ChooseEncoder then picks by checking NVIDIA, then AMD, then Intel.
        bool nvidia = gpu.Contains("NVIDIA") || gpu.Contains("GEFORCE") || gpu.Contains("RTX") || gpu.Contains("GTX");
        bool amd = gpu.Contains("AMD") || gpu.Contains("RADEON");
        bool intel = gpu.Contains("INTEL") || gpu.Contains("ARC") || gpu.Contains("UHD");
        bool hasHwEncoder = nvidia || amd || intel;
        // An unknown VRAM size becomes 0, which switches off the VRAM clause in resourcePressure
        // because that clause requires vram > 0.
        double vram = snapshot.VramTotalGb ?? 0;
        bool busyPrograms = broadcastPrograms.Count >= 4;

        // Any one of the four signals is enough. The severe thresholds are each higher than their
        // normal ones, so severePressure always implies pressure, and pressure always implies
        // resourcePressure.
        bool pressure = snapshot.CpuPercent >= 88 || obs.EncodingLagPercent >= 3 ||
                        (snapshot.GpuPercent ?? 0) >= 92 || obs.RenderingLagPercent >= 3;
        bool severePressure = snapshot.CpuPercent >= 94 || obs.EncodingLagPercent >= 5 ||
                              (snapshot.GpuPercent ?? 0) >= 97 || obs.RenderingLagPercent >= 5;
        // Applies only without a recognised hardware encoder; an unknown memory size of 0 does not
        // count as low, but fewer than 8 logical processors on this machine does.
        bool softwareEncoderLowSpec = !hasHwEncoder && ((snapshot.TotalMemoryGb > 0 && snapshot.TotalMemoryGb <= 8) || Environment.ProcessorCount < 8);
        // Adds load from many programs even without lag; for example 4 registered programs, 4 GB
        // VRAM and GPU at 85% give resourcePressure.
        bool resourcePressure = pressure || (busyPrograms && vram > 0 && vram <= 4 && (snapshot.GpuPercent ?? 0) >= 80);

        (string resolution, string fps, string bitrate) = ChooseOutput(speed, softwareEncoderLowSpec, resourcePressure, severePressure);
        (string encoder, string preset, string multipass) = ChooseEncoder(nvidia, amd, intel, resourcePressure, severePressure);

        // Lists at most three program names and appends a trailing marker when there are more than
        // three.
        string programText = broadcastPrograms.Count == 0
            ? "등록된 방송 프로그램 없음 · OBS와 게임 실행 상태를 함께 고려"
            : $"등록 방송 프로그램 {broadcastPrograms.Count}개: {string.Join(", ", broadcastPrograms.Take(3))}{(broadcastPrograms.Count > 3 ? " 외" : "")}";

        string pcText = $"CPU: {Short(pc.Cpu)} · GPU: {Short(pc.Gpu)} · RAM: {(snapshot.TotalMemoryGb > 0 ? $"{snapshot.TotalMemoryGb:F0}GB" : "확인 중")}";
        string uploadText = speed.Success ? $"업로드 {speed.UploadMbps:F1} Mbps 기준" : "인터넷 속도 미측정 기준";
        string reason = severePressure
            ? "실제 인코딩 또는 렌더링 지연이 확인되어, 끊김 방지를 위해 일시적으로 낮췄습니다."
            : resourcePressure || softwareEncoderLowSpec
                ? "부하를 확인해 품질은 유지하면서 인코더 부담만 조절했습니다."
                : "품질을 우선하되 방송 중 안정적으로 유지할 수 있는 값으로 계산했습니다.";

        return new ObsConfigurationRecommendation(
            pcText,
            programText,
            $"{uploadText} {resolution} {fps} FPS / {bitrate}을 권장합니다. {reason}",
            encoder,
            "CBR",
            bitrate,
            $"{resolution} · {fps} FPS",
            preset,
            multipass,
            "high",
            "2초");
    }

    private static (string resolution, string fps, string bitrate) ChooseOutput(
        InternetSpeedTestResult speed, bool softwareEncoderLowSpec, bool resourcePressure, bool severePressure)
    {
        // A failed speed test is treated as 0, meaning unknown; every upload check below requires
        // > 0, so an unknown speed falls through to the load rules and, with no load, to the top
        // tier.
        double upload = speed.Success ? speed.UploadMbps : 0;
        // The first matching branch wins. Upload 4 Mbps gives 720p60 at 3,500–5,000, and upload 10
        // gives 1080p60 at 6,000–8,000. Upload 6 with resourcePressure reaches the third branch
        // first and gives 1080p60.
        if (upload > 0 && upload < 3.5)
        {
            return ("1280x720", "30", "2,000~3,000 Kbps");
        }

        if (severePressure || softwareEncoderLowSpec || (upload > 0 && upload < 5))
        {
            return ("1280x720", "60", "3,500~5,000 Kbps");
        }

        if (resourcePressure)
        {
            return ("1920x1080", "60", "6,000~8,000 Kbps");
        }

        if (upload > 0 && upload < 8)
        {
            return ("1280x720", "60", "4,500~6,000 Kbps");
        }

        if (upload > 0 && upload < 12)
        {
            return ("1920x1080", "60", "6,000~8,000 Kbps");
        }

        return ("1920x1080", "60", "8,000~12,000 Kbps");
    }

    /// <summary>
    /// Here pressure receives resourcePressure. Any pressure switches multipass to a single pass,
    /// but the preset drops only under severe pressure; x264 is used when no vendor was detected.
    /// </summary>
    private static (string encoder, string preset, string multipass) ChooseEncoder(
        bool hasNvidia, bool hasAmd, bool hasIntel, bool pressure, bool severePressure)
    {
        if (hasNvidia)
        {
            return ("NVIDIA NVENC H.264 (새 NVENC)",
                severePressure ? "P4 · 성능" : "P5 · 품질",
                pressure ? "한 번" : "2패스 · 1/4 해상도");
        }

        if (hasAmd)
        {
            return ("AMD HW H.264 (AMF)", severePressure ? "Balanced" : "Quality",
                pressure ? "한 번" : "품질 우선");
        }

        if (hasIntel)
        {
            return ("Intel Quick Sync H.264 (QSV)", severePressure ? "Balanced" : "Quality",
                pressure ? "한 번" : "품질 우선");
        }

        return ("x264", severePressure ? "veryfast" : "faster", "해당 없음");
    }

    /// <summary>
    /// Null or blank text gives a placeholder; anything longer than 54 characters is cut to 54
    /// characters plus an ellipsis.
    /// </summary>
    private static string Short(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "확인 중";
        }

        return value.Length <= 54 ? value : value[..54] + "…";
    }
}
