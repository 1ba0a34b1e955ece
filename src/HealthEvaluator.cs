/*
 * Grades a system snapshot, the render and encode lag figures, and a count of Windows issues as
 * Bad, Fair or Good: any Bad threshold wins, otherwise any Fair threshold, otherwise Good.
 */
namespace StreamBoost;

public static class HealthEvaluator
{
    public static HealthGrade Evaluate(SystemSnapshot snapshot, ObsStatus obs, int windowsIssues)
    {
        // A snapshot with no memory total is treated as incomplete and graded Fair without any
        // further checks.
        if (snapshot.TotalMemoryGb <= 0) return HealthGrade.Fair;
        // VRAM counts only when both values are known and positive; for example, 7.9 of 8 GB gives
        // 0.9875, which is Bad.
        double vramRatio = snapshot.VramUsedGb is > 0 && snapshot.VramTotalGb is > 0 ? snapshot.VramUsedGb.Value / snapshot.VramTotalGb.Value : 0;
        // A free-space value of 0 means unknown and is ignored; below 2,147,483,648 bytes (2 GiB)
        // is Bad, and below 10 GiB is Fair.
        bool bad = (snapshot.PacketLossPercent is >= 5)
                   || snapshot.CpuPercent >= 98 || snapshot.MemoryPercent >= 97 || snapshot.AvailableMemoryGb < 0.75
                   || vramRatio >= 0.98 || (snapshot.SystemDriveFreeBytes > 0 && snapshot.SystemDriveFreeBytes < 2147483648)
                   || obs.RenderingLagPercent >= 5 || obs.EncodingLagPercent >= 5 || windowsIssues >= 3;
        if (bad) return HealthGrade.Bad;
        bool fair = (snapshot.PacketLossPercent is > 1)
                    || snapshot.CpuPercent >= 85 || snapshot.MemoryPercent >= 85 || snapshot.AvailableMemoryGb < 2
                    || vramRatio >= 0.90 || (snapshot.SystemDriveFreeBytes > 0 && snapshot.SystemDriveFreeBytes < 10737418240)
                    || obs.RenderingLagPercent >= 1 || obs.EncodingLagPercent >= 1 || windowsIssues > 0;
        return fair ? HealthGrade.Fair : HealthGrade.Good;
    }
}
