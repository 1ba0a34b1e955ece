/*
 * Carries a scored broadcast recommendation with profile, mode and OBS, system and network advice.
 */
namespace StreamBoost;

public sealed record BroadcastRecommendation(
    int Score,
    string Grade,
    string Title,
    string Summary,
    string RecommendedProfileName,
    OptimizationMode RecommendedMode,
    string ObsAdvice,
    string SystemAdvice,
    string NetworkAdvice);
