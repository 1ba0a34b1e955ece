/*
 * Reports connectivity, DNS health and a status message together.
 */
namespace StreamBoost;

public sealed record NetworkOptimizationResult(bool Connected, bool DnsHealthy, string Message);
