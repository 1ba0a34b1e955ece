/*
 * Turns a finished session's peak readings into a recommendation: a 0–100 stability score, a level
 * label, a suggested mode and built-in profile name, and three advice texts for OBS, system and
 * network. Analyze computes the score from fixed penalty thresholds, then calls the private
 * helpers, which each read the same report independently and share no state. Nullable readings
 * compared with `is >=` patterns are false when null, so a missing sensor never costs points or
 * triggers advice.
 */
namespace StreamBoost
{
    public sealed class BroadcastRecommendationService
    {
        public BroadcastRecommendation Analyze(BroadcastSessionReport report)
        {
            // Penalties only subtract, and the worst case sums past 200, which the clamp below
            // floors at 0. Example: CPU 85°C (−10), packet loss 2% (−10) and rendering lag 3%
            // (−10) give 70, the fair level.
            var score = 100;

            if (report.MaxCpuTemperatureC is >= 90) score -= 25;
            else if (report.MaxCpuTemperatureC is >= 82) score -= 10;

            if (report.MaxGpuTemperatureC is >= 88) score -= 25;
            else if (report.MaxGpuTemperatureC is >= 80) score -= 10;

            if (report.MaxCpuPercent >= 96) score -= 15;
            if (report.MaxGpuPercent is >= 98) score -= 15;
            if (report.MaxMemoryPercent >= 93) score -= 15;
            if (report.MaxVramPercent >= 96) score -= 15;

            if (report.MaxPacketLossPercent is >= 3) score -= 25;
            else if (report.MaxPacketLossPercent is >= 1) score -= 10;

            if (report.MaxPingMs is >= 160) score -= 20;
            else if (report.MaxPingMs is >= 100) score -= 8;

            if (report.MaxObsRenderingLagPercent >= 5) score -= 25;
            else if (report.MaxObsRenderingLagPercent >= 2) score -= 10;

            if (report.MaxObsEncodingLagPercent >= 5) score -= 25;
            else if (report.MaxObsEncodingLagPercent >= 2) score -= 10;

            // A minimum FPS of 0 is excluded, so it counts as no reading rather than as a
            // collapse.
            if (report.MinObsFps is > 0 and < 20) score -= 20;

            score = Math.Clamp(score, 0, 100);

            // Thresholds: 85 and above is good, 65–84 is fair, and below that is caution. The
            // title switch below matches on these same literal strings, so both places must be
            // edited together.
            var level = score >= 85 ? "좋음" : score >= 65 ? "보통" : "주의";
            var mode = RecommendMode(report);
            var profile = RecommendProfile(report, mode);
            var obsAdvice = BuildObsAdvice(report);
            var systemAdvice = BuildSystemAdvice(report);
            var networkAdvice = BuildNetworkAdvice(report);
            var title = level switch
            {
                "좋음" => "현재 설정을 유지해도 좋습니다",
                "보통" => "몇 가지 설정을 조정하면 더 안정적입니다",
                _ => "다음 방송 전 설정 조정을 권장합니다"
            };

            var summary = $"방송 기록을 기준으로 안정도는 {level}입니다. " +
                $"다음 방송에는 {profile} / {ModeText(mode)} 구성을 권장합니다.";

            return new BroadcastRecommendation(
                score,
                level,
                title,
                summary,
                profile,
                mode,
                obsAdvice,
                systemAdvice,
                networkAdvice);
        }

        /// <summary>
        /// Checked in order, the first tier reuses the heaviest penalty thresholds for CPU, memory,
        /// packet loss and encoding lag, so encoding lag of 5% or more returns Maximum before the
        /// 2% Balanced check is reached. Temperatures and ping never influence the mode.
        /// </summary>
        private static OptimizationMode RecommendMode(BroadcastSessionReport report)
        {
            if (report.MaxCpuPercent >= 96 ||
                report.MaxMemoryPercent >= 93 ||
                report.MaxPacketLossPercent is >= 3 ||
                report.MaxObsEncodingLagPercent >= 5)
            {
                return OptimizationMode.Maximum;
            }

            if (report.MaxCpuPercent >= 88 ||
                report.MaxGpuPercent is >= 94 ||
                report.MaxVramPercent >= 90 ||
                report.MaxObsRenderingLagPercent >= 2 ||
                report.MaxObsEncodingLagPercent >= 2)
            {
                return OptimizationMode.Balanced;
            }

            return OptimizationMode.Auto;
        }

        /// <summary>
        /// GPU or VRAM pressure wins over CPU pressure. Example: CPU 97% with memory 80% and no GPU
        /// reading gives mode Maximum, fails both checks and falls through to the low-spec name.
        /// The returned strings are built-in profile Names, not Ids.
        /// </summary>
        private static string RecommendProfile(BroadcastSessionReport report, OptimizationMode mode)
        {
            if (report.MaxVramPercent >= 90 || report.MaxGpuPercent is >= 94)
            {
                return "게임 방송";
            }

            if (report.MaxCpuPercent >= 90 && report.MaxMemoryPercent >= 85)
            {
                return "저사양 안정형";
            }

            return mode == OptimizationMode.Maximum ? "저사양 안정형" : "자동 안정형";
        }

        /// <summary>
        /// Each advice builder returns only the first matching message, so the order sets priority;
        /// here encoding lag outranks rendering lag, which uses a 5% cutoff even though the score
        /// already penalizes 2%.
        /// </summary>
        private static string BuildObsAdvice(BroadcastSessionReport report)
        {
            if (report.MaxObsEncodingLagPercent >= 5)
            {
                return "OBS 인코딩 지연이 높았습니다. 다음 방송에서는 출력 해상도·FPS·인코더 부하를 한 단계 낮추는 것을 권장합니다.";
            }

            if (report.MaxObsRenderingLagPercent >= 5)
            {
                return "OBS 렌더링 지연이 높았습니다. 게임 그래픽 옵션이나 GPU 사용량을 조금 낮추는 것이 좋습니다.";
            }

            if (report.MinObsFps is > 0 and < 20)
            {
                return "OBS FPS가 크게 떨어진 구간이 있었습니다. 게임 프레임 제한과 OBS 출력 FPS를 함께 확인하세요.";
            }

            return "OBS 렌더링과 인코딩 기록은 큰 문제 없이 유지되었습니다.";
        }

        /// <summary>
        /// Temperature is reported before memory, and memory before raw usage.
        /// </summary>
        private static string BuildSystemAdvice(BroadcastSessionReport report)
        {
            if (report.MaxCpuTemperatureC is >= 90 || report.MaxGpuTemperatureC is >= 88)
            {
                return "온도가 높게 기록되었습니다. 팬·흡배기·먼지 상태를 먼저 확인한 뒤 다음 방송을 시작하세요.";
            }

            if (report.MaxMemoryPercent >= 93 || report.MaxVramPercent >= 96)
            {
                return "메모리 여유가 적었습니다. 방송 전 불필요한 브라우저·런처를 정리하는 것이 좋습니다.";
            }

            if (report.MaxCpuPercent >= 96 || report.MaxGpuPercent is >= 98)
            {
                return "CPU/GPU 사용률이 한계에 가까웠습니다. 게임 프레임 제한이나 그래픽 옵션 조정을 권장합니다.";
            }

            return "CPU/GPU/메모리 사용 기록은 방송 가능한 범위였습니다.";
        }

        private static string BuildNetworkAdvice(BroadcastSessionReport report)
        {
            if (report.MaxPacketLossPercent is >= 3)
            {
                return "패킷 손실이 높았습니다. Wi-Fi라면 유선 연결을 우선하고 공유기·회선 상태를 확인하세요.";
            }

            if (report.MaxPingMs is >= 160)
            {
                return "핑이 높게 기록되었습니다. 방송 전 다른 다운로드·업로드 작업을 중지하는 것이 좋습니다.";
            }

            // Reached only below the severe loss and ping limits, so this covers the mild bands of
            // 1% up to 3% loss or 100–159 ms ping.
            if (report.MaxPacketLossPercent is >= 1 || report.MaxPingMs is >= 100)
            {
                return "네트워크 변동이 있었습니다. 방송 시작 전 인터넷 속도 측정을 한 번 더 권장합니다.";
            }

            return "네트워크 기록은 큰 이상 없이 유지되었습니다.";
        }

        /// <summary>
        /// Same labels as BroadcastSessionReport.ModeText; any value other than the three named
        /// modes, including Auto, reads as automatic.
        /// </summary>
        private static string ModeText(OptimizationMode mode)
        {
            return mode switch
            {
                OptimizationMode.Minimum => "최소 모드",
                OptimizationMode.Balanced => "중간 모드",
                OptimizationMode.Maximum => "최대 모드",
                _ => "자동 모드"
            };
        }
    }
}
