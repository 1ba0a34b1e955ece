/*
 * Checks SafetyManager.IsAllowed across protection levels, the live flag and the knownSafe flag,
 * and RepairSafetyManager.CanRun for repair risk levels live and offline, with one rule per test.
 */
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

public class SafetyRulesTests
{
    private readonly SafetyManager _safety = new();

    [Fact]
    public void StopProcessIsAlwaysRefused()
    {
        // StopProcess is refused even in the most permissive case: optimizable, offline and known
        // safe.
        Assert.False(_safety.IsAllowed(OptimizationAction.StopProcess, ProtectionLevel.Optimizable, live: false, knownSafe: true));
    }

    [Theory]
    [InlineData(OptimizationAction.DeferredMemoryTrim)]
    [InlineData(OptimizationAction.DeferredStandbyMemoryFlush)]
    [InlineData(OptimizationAction.LowerIoPriority)]
    [InlineData(OptimizationAction.LowerThreadPriority)]
    public void TrimsAndPriorityLoweringAreBannedOnlyWhileLive(OptimizationAction action)
    {
        // The level and knownSafe are the same on both calls, so only the live flag decides.
        Assert.False(_safety.IsAllowed(action, ProtectionLevel.Optimizable, live: true, knownSafe: true));
        Assert.True(_safety.IsAllowed(action, ProtectionLevel.Optimizable, live: false, knownSafe: true));
    }

    [Theory]
    [InlineData(ProtectionLevel.SystemCritical)]
    [InlineData(ProtectionLevel.BroadcastCritical)]
    [InlineData(ProtectionLevel.GameProtected)]
    [InlineData(ProtectionLevel.UserProtected)]
    public void ProtectedLevelsMayOnlyBeRaised(ProtectionLevel level)
    {
        // Raising priority is allowed at protected levels even while live and not known safe.
        // Lowering priority is refused even offline and known safe.
        Assert.True(_safety.IsAllowed(OptimizationAction.RaiseBroadcastPriority, level, live: true, knownSafe: false));
        Assert.False(_safety.IsAllowed(OptimizationAction.LowerKnownBackgroundPriority, level, live: false, knownSafe: true));
    }

    [Fact]
    public void UnknownLevelIsRefusedAndOptimizableFollowsKnownSafe()
    {
        // Unknown is refused even for raising priority, offline and known safe.
        Assert.False(_safety.IsAllowed(OptimizationAction.RaiseBroadcastPriority, ProtectionLevel.Unknown, live: false, knownSafe: true));
        Assert.True(_safety.IsAllowed(OptimizationAction.LowerKnownBackgroundPriority, ProtectionLevel.Optimizable, live: true, knownSafe: true));
        Assert.False(_safety.IsAllowed(OptimizationAction.LowerKnownBackgroundPriority, ProtectionLevel.Optimizable, live: true, knownSafe: false));
    }

    [Fact]
    public void RepairsRunOfflineAndOnlySafeOnesWhileLive()
    {
        var repairs = new RepairSafetyManager();
        // Offline, even the restart-or-driver risk may run. While live only Safe passes, and Low
        // already fails.
        Assert.True(repairs.CanRun(RepairRiskLevel.RestartOrDriver, live: false));
        Assert.True(repairs.CanRun(RepairRiskLevel.Safe, live: true));
        Assert.False(repairs.CanRun(RepairRiskLevel.Low, live: true));
    }
}
