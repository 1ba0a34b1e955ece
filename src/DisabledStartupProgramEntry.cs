/*
 * Disabled startup program, with the registration details describing where it lived.
 */
namespace StreamBoost;

public sealed record DisabledStartupProgramEntry(
    string Id,
    string Name,
    string Command,
    string Source,
    StartupProgramRegistration Registration);
