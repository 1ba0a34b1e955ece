/*
 * Managed memory in MB before and after, trim flag and message.
 */
namespace StreamBoost;

public sealed record SafeMemoryOptimizationResult(
    double ManagedMemoryBeforeMb,
    double ManagedMemoryAfterMb,
    bool WorkingSetTrimmed,
    string Message);
