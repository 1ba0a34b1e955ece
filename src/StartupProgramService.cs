/*
 * Records describing a startup program and its registry or file registration; StartupProgramInfo
 * derives Korean display text for the enabled state and the opposite toggle action.
 */
namespace StreamBoost;

public sealed record StartupProgramRegistration(
    string Kind,
    string RegistryHive,
    int RegistryView,
    string RegistryPath,
    string RegistryValueName,
    string FilePath,
    string DisabledFilePath,
    int RegistryValueKind);

public sealed record StartupProgramInfo(
    string Id,
    string Name,
    string Command,
    string Source,
    bool IsEnabled,
    bool CanToggle,
    StartupProgramRegistration Registration)
{
    public string StateText => IsEnabled ? "사용 중" : "사용 안 함";
    public string ToggleText => IsEnabled ? "끄기" : "켜기";
}
