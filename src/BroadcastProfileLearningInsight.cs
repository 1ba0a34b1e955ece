/*
 * Holds the profile-learning result for one broadcast environment group and derives display
 * strings from it. Empty is the not-ready placeholder with Auto mode and zero samples and scores.
 */
namespace StreamBoost;

public sealed record BroadcastProfileLearningInsight(
    bool IsReady,
    string Status,
    string Title,
    string Summary,
    string EnvironmentGroup,
    string EnvironmentLabel,
    string LearnedProfileName,
    OptimizationMode LearnedMode,
    int SampleCount,
    double WeightedScore,
    double ConfidencePercent)
{
    /// <summary>
    /// Confidence percent is shown only once IsReady is true; before that, only the sample count
    /// appears.
    /// </summary>
    public string ConfidenceText => IsReady
        ? $"신뢰도 {ConfidencePercent:F0}% · 표본 {SampleCount}회"
        : $"학습 중 · 표본 {SampleCount}회";

    public string LearnedModeText => LearnedMode switch
    {
        OptimizationMode.Minimum => "최소",
        OptimizationMode.Balanced => "중간",
        OptimizationMode.Maximum => "최대",
        _ => "자동"
    };

    /// <summary>
    /// Exactly "unknown" selects the unclassified text; any other group shows its label.
    /// </summary>
    public string ScopeText => EnvironmentGroup == "unknown"
        ? "환경 미분류"
        : EnvironmentLabel + " 전용 학습";

    public static BroadcastProfileLearningInsight Empty => new(
        false,
        "학습 중",
        "방송 환경별 기록을 학습하고 있습니다",
        "게임/버츄얼/일반 방송을 서로 섞지 않고 같은 환경의 기록이 3회 이상 쌓이면 다음 방송 추천을 보정합니다.",
        "unknown",
        "미분류",
        "자동 안정형",
        OptimizationMode.Auto,
        0,
        0,
        0);
}
