/*
 * Display texts that compare the latest broadcast with the one before it; Empty holds placeholder
 * text and dashes.
 */
namespace StreamBoost;

public sealed record BroadcastHistoryTrend(
    string Title,
    string Detail,
    string ScoreChangeText,
    string ThermalChangeText,
    string ObsChangeText,
    string NetworkChangeText)
{
    public static BroadcastHistoryTrend Empty => new(
        "비교할 방송 기록이 아직 부족합니다",
        "방송을 두 번 이상 완료하면 직전 방송과 비교해 변화 추이를 보여줍니다.",
        "-",
        "-",
        "-",
        "-");
}
