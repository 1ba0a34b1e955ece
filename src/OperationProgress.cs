/*
 * Holds one progress report; SafePercent clamps the percent, so 130 becomes 100.
 */
namespace StreamBoost;

public sealed record OperationProgress(int Percent, string Stage, string Detail)
{
    public int SafePercent => Math.Clamp(Percent, 0, 100);
}
