/*
 * Bundles a preparation verdict with its effective mode and extra checks. The Level strings
 * "ready", "attention" and "not_recommended" drive the three flags.
 */
namespace StreamBoost;
public sealed record BroadcastPreparationAssessment(string Level,string Title,string Summary,OptimizationMode EffectiveMode,string EffectiveModeText,string RecommendedProfile,IReadOnlyList<PreflightCheckItem> ExtraChecks)
{
    public bool IsReady => Level=="ready";
    public bool NeedsAttention => Level=="attention";
    public bool IsNotRecommended => Level=="not_recommended";
}
