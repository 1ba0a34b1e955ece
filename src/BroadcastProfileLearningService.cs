/*
 * Learns which profile and optimization mode have been most stable for one broadcast environment
 * and feeds that into a recommendation. Analyze filters the history to one normalized environment
 * group and scores each profile/mode combination with a recency-weighted average. It returns an
 * insight that is ready only when the leading combination clears the score and confidence gates.
 * Apply takes that insight and adjusts a recommendation's profile, mode and summary. No state is
 * shared between the two calls, so Apply acts only on the insight passed to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamBoost;

public sealed class BroadcastProfileLearningService
{
    /// <summary>
    /// MinimumSamples is applied three ways: as the least SampleCount per history entry, as the
    /// least number of valid entries, and as the least number of entries per profile/mode group.
    /// </summary>
    private const int MinimumSamples = 3;
    private const int MaximumHistory = 30;
    private const int MaximumSamplesPerGroup = 8;

    public BroadcastProfileLearningInsight Analyze(IReadOnlyList<BroadcastHistoryEntry> history, string environmentGroup)
    {
        var targetGroup = NormalizeEnvironmentGroup(environmentGroup);
        var targetLabel = EnvironmentLabel(targetGroup);

        // An unknown environment returns before history is read, so unclassified entries are never
        // guessed into a known group.
        if (targetGroup == "unknown")
        {
            return new BroadcastProfileLearningInsight(
                false,
                "환경 확인 중",
                "현재 방송 종류를 먼저 확인하고 있습니다",
                "게임/버츄얼/일반 방송 유형이 확인되면 해당 환경의 기록만 따로 사용해 학습합니다. 미분류 과거 기록은 자동으로 추정해 섞지 않습니다.",
                targetGroup,
                targetLabel,
                "자동 안정형",
                OptimizationMode.Auto,
                0,
                0,
                0);
        }

        // Only entries in the same normalized group with enough samples and a 0–100 score are
        // kept, newest first, capped at 30; unknown-group entries can never match here because the
        // target is known.
        var valid = history
            .Where(x => x is not null)
            .Where(x => NormalizeEnvironmentGroup(x.BroadcastEnvironmentGroup) == targetGroup)
            .Where(x => x.SampleCount >= MinimumSamples)
            .Where(x => x.StabilityScore is >= 0 and <= 100)
            .OrderByDescending(x => x.EndedAt)
            .Take(MaximumHistory)
            .ToArray();

        if (valid.Length < MinimumSamples)
        {
            return new BroadcastProfileLearningInsight(
                false,
                "학습 중",
                targetLabel + " 기록을 더 모으고 있습니다",
                $"{targetLabel}의 유효 기록은 {valid.Length}회입니다. 같은 방송 종류의 기록이 최소 {MinimumSamples}회 쌓이면 다른 환경과 섞지 않고 최적 조합 비교를 시작합니다.",
                targetGroup,
                targetLabel,
                "자동 안정형",
                OptimizationMode.Auto,
                valid.Length,
                0,
                0);
        }

        // Grouping uses the normalized profile name, so blank names merge with the default
        // profile; each group keeps its 8 newest entries and groups under three are dropped, then
        // the highest weighted score wins, with ties going to the larger group.
        var candidates = valid
            .GroupBy(x => new { Profile = NormalizeProfile(x.ProfileName), x.Mode })
            .Select(group =>
            {
                var samples = group.OrderByDescending(x => x.EndedAt).Take(MaximumSamplesPerGroup).ToArray();
                return BuildCandidate(group.Key.Profile, group.Key.Mode, samples);
            })
            .Where(x => x.SampleCount >= MinimumSamples)
            .OrderByDescending(x => x.WeightedScore)
            .ThenByDescending(x => x.SampleCount)
            .ToArray();

        if (candidates.Length == 0)
        {
            // Reports the largest profile/mode group so the user sees progress toward three; this
            // count goes into the sample-count slot of the insight.
            var maxGroupCount = valid
                .GroupBy(x => new { Profile = NormalizeProfile(x.ProfileName), x.Mode })
                .Select(x => x.Count())
                .DefaultIfEmpty(0)
                .Max();

            return new BroadcastProfileLearningInsight(
                false,
                "학습 중",
                targetLabel + "의 같은 설정 표본을 더 모으고 있습니다",
                $"{targetLabel} 기록은 {valid.Length}회지만 동일한 프로필/모드 조합의 최대 표본은 {maxGroupCount}회입니다. 같은 조합으로 {MinimumSamples}회 이상 방송하면 비교를 시작합니다.",
                targetGroup,
                targetLabel,
                "자동 안정형",
                OptimizationMode.Auto,
                maxGroupCount,
                0,
                0);
        }

        var best = candidates[0];
        var second = candidates.Skip(1).FirstOrDefault();
        // Without a runner-up, the margin is measured against the 72-point readiness bar instead;
        // with best 80 and second 77 the separation is 3.
        var separation = second is null
            ? Math.Max(0, best.WeightedScore - 72d)
            : Math.Max(0, best.WeightedScore - second.WeightedScore);

        // Example: 6 samples and separation 3 give sampleQuality min(35, 3×8)=24,
        // separationQuality 6, confidence 85; both terms are non-negative, so confidence is at
        // least 55 and the readiness gate effectively turns on WeightedScore ≥ 72.
        var sampleQuality = Math.Min(35, Math.Max(0, best.SampleCount - MinimumSamples) * 8);
        var separationQuality = Math.Min(20, separation * 2d);
        var confidence = Math.Clamp(55 + sampleQuality + separationQuality, 0, 95);
        var ready = best.SampleCount >= MinimumSamples && best.WeightedScore >= 72 && confidence >= 55;

        // A not-ready result still carries the best combination, its score and the confidence so
        // the user can see how close it is.
        if (!ready)
        {
            return new BroadcastProfileLearningInsight(
                false,
                "학습 중",
                targetLabel + "의 안정적인 결과를 확인하고 있습니다",
                $"{best.ProfileName} / {ModeText(best.Mode)} 조합의 {targetLabel} 가중 안정도는 {best.WeightedScore:F0}점입니다. 아직 자동 추천을 바꿀 만큼 안정적인 결과가 아닙니다.",
                targetGroup,
                targetLabel,
                best.ProfileName,
                best.Mode,
                best.SampleCount,
                best.WeightedScore,
                confidence);
        }

        var reason = $"{targetLabel}에서 {best.ProfileName} / {ModeText(best.Mode)} 조합이 가장 안정적이었습니다. " +
                     $"가중 안정도 {best.WeightedScore:F0}점 · 단순 평균 {best.AverageScore:F0}점입니다.";

        return new BroadcastProfileLearningInsight(
            true,
            "학습 완료",
            targetLabel + " 전용 학습 결과를 다음 추천에 반영합니다",
            reason,
            targetGroup,
            targetLabel,
            best.ProfileName,
            best.Mode,
            best.SampleCount,
            best.WeightedScore,
            confidence);
    }

    public BroadcastRecommendation Apply(
        BroadcastRecommendation recommendation,
        BroadcastProfileLearningInsight insight)
    {
        // The recommendation passes through untouched unless the insight is ready and tied to a
        // known environment.
        if (!insight.IsReady || insight.EnvironmentGroup == "unknown")
            return recommendation;

        // Below 65, the current profile and mode are kept and only a note is appended, so warning
        // signs from this broadcast win over history.
        if (recommendation.Score < 65)
        {
            return recommendation with
            {
                Summary = recommendation.Summary +
                          $" {insight.EnvironmentLabel} 누적 학습은 {insight.LearnedProfileName} / {ModeText(insight.LearnedMode)} 조합을 선호하지만 이번 방송의 주의 신호를 우선했습니다."
            };
        }

        // At 85 or more the learned mode is adopted outright; from 65 to 84 the higher-ranked of
        // current and learned is used, so Balanced current with Minimum learned stays Balanced.
        var mode = recommendation.Score >= 85
            ? insight.LearnedMode
            : StrongerMode(recommendation.RecommendedMode, insight.LearnedMode);

        var summary =
            $"방송 기록 기준 안정도는 {recommendation.Grade}입니다. " +
            $"{insight.EnvironmentLabel} 전용 누적 학습 {insight.SampleCount}회와 현재 방송 결과를 함께 반영해 " +
            $"{insight.LearnedProfileName} / {ModeText(mode)} 구성을 권장합니다.";

        // In both bands the learned profile replaces the recommended one and the summary is
        // rewritten rather than appended.
        return recommendation with
        {
            RecommendedProfileName = insight.LearnedProfileName,
            RecommendedMode = mode,
            Summary = summary
        };
    }

    /// <summary>
    /// Samples must be newest first: weights fall from 1.0 by 0.10 per step to a floor of 0.45, so
    /// scores 90, 80, 70 give 218/2.7 ≈ 80.7 against a plain average of 80.
    /// </summary>
    private static Candidate BuildCandidate(
        string profile,
        OptimizationMode mode,
        IReadOnlyList<BroadcastHistoryEntry> samples)
    {
        double weightedSum = 0;
        double totalWeight = 0;

        for (var i = 0; i < samples.Count; i++)
        {
            var weight = Math.Max(0.45, 1 - (i * 0.10));
            weightedSum += samples[i].StabilityScore * weight;
            totalWeight += weight;
        }

        // An empty sample list yields 0 for both scores instead of dividing by zero.
        var weighted = totalWeight <= 0 ? 0 : weightedSum / totalWeight;
        var average = samples.Count == 0 ? 0 : samples.Average(x => x.StabilityScore);

        return new Candidate(profile, mode, samples.Count, weighted, average);
    }

    private static string NormalizeProfile(string profile)
    {
        return string.IsNullOrWhiteSpace(profile) ? "자동 안정형" : profile.Trim();
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; null or any unlisted value becomes unknown.
    /// </summary>
    private static string NormalizeEnvironmentGroup(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "game_vtuber" => "game_vtuber",
            "vtuber" => "vtuber",
            "game" => "game",
            "general" => "general",
            _ => "unknown"
        };
    }

    private static string EnvironmentLabel(string group)
    {
        return group switch
        {
            "game_vtuber" => "게임 + 버츄얼",
            "vtuber" => "버츄얼 방송",
            "game" => "게임 방송",
            "general" => "일반 방송",
            _ => "미분류"
        };
    }

    /// <summary>
    /// Ties keep the current mode; Auto and unlisted modes rank 0, so any listed mode outranks
    /// them.
    /// </summary>
    private static OptimizationMode StrongerMode(OptimizationMode current, OptimizationMode learned)
    {
        return Rank(learned) > Rank(current) ? learned : current;
    }

    private static int Rank(OptimizationMode mode)
    {
        return mode switch
        {
            OptimizationMode.Maximum => 3,
            OptimizationMode.Balanced => 2,
            OptimizationMode.Minimum => 1,
            _ => 0
        };
    }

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

    /// <summary>
    /// Holds one profile/mode group's sample count, recency-weighted score and plain average.
    /// </summary>
    private sealed record Candidate(
        string ProfileName,
        OptimizationMode Mode,
        int SampleCount,
        double WeightedScore,
        double AverageScore);
}
