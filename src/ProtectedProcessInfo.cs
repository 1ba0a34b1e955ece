/*
 * Immutable record pairing a process id and names with its protection level and reason.
 */
namespace StreamBoost;

public sealed record ProtectedProcessInfo(
    int ProcessId,
    string Name,
    string DisplayName,
    ProtectionLevel Level,
    string Reason);
