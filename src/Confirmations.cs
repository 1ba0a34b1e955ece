/*
 * Gates optimization and repair actions: process stops are always refused, live mode blocks
 * deferred memory and priority-lowering actions, and protected processes only get a broadcast
 * priority raise. AdminService reports whether the current Windows user is an administrator.
 */
namespace StreamBoost;

public sealed class SafetyManager
{
    public bool IsAllowed(OptimizationAction action, ProtectionLevel level, bool live, bool knownSafe)
    {
        if (action == OptimizationAction.StopProcess)
            return false;

        if (live && action is OptimizationAction.DeferredMemoryTrim or OptimizationAction.DeferredStandbyMemoryFlush or OptimizationAction.LowerIoPriority or OptimizationAction.LowerThreadPriority)
            return false;

        if (level == ProtectionLevel.Unknown)
            return false;

        // These levels admit only RaiseBroadcastPriority, and knownSafe is never consulted for
        // them.
        if (level is ProtectionLevel.SystemCritical or ProtectionLevel.BroadcastCritical or ProtectionLevel.GameProtected or ProtectionLevel.UserProtected)
            return action == OptimizationAction.RaiseBroadcastPriority;

        return knownSafe;
    }
}

public sealed class RepairSafetyManager
{
    /// <summary>
    /// Outside live mode any risk runs; while live only Safe repairs do.
    /// </summary>
    public bool CanRun(RepairRiskLevel risk, bool live) => !live || risk == RepairRiskLevel.Safe;
}

public static class AdminService
{
    public static bool IsAdministrator()
    {
        // Any failure reading the Windows identity reports not administrator.
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
