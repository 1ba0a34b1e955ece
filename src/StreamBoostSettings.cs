namespace StreamBoost;

public sealed class StreamBoostSettings
{
    public OptimizationMode Mode { get; set; }
    public bool StartWithWindows { get; set; }
    public bool ExpertMode { get; set; }
    /// <summary>
    /// Defaults to true when the key is absent from a stored settings file.
    /// </summary>
    public bool AutoStartWithObs { get; set; } = true;
    public bool RestoreAfterBroadcast { get; set; } = true;
    public List<string> UserProtectedProcesses { get; set; } = new();
    public List<string> MyBroadcastPrograms { get; set; } = new();
    public List<DisabledStartupProgramEntry> DisabledStartupPrograms { get; set; } = new();
    /// <summary>
    /// Used when no profile has been chosen yet.
    /// </summary>
    public string SelectedBroadcastProfileId { get; set; } = "builtin-auto";
    public List<BroadcastProfileDefinition> BroadcastProfiles { get; set; } = new();
    public string LiveWidgetPosition { get; set; } = "TopLeft";
    public string LiveWidgetSize { get; set; } = "Medium";
    /// <summary>
    /// Modifiers and key are kept as separate strings.
    /// </summary>
    public string LiveWidgetHotkeyModifiers { get; set; } = "Ctrl+Shift";
    public string LiveWidgetHotkeyKey { get; set; } = "L";
    /// <summary>
    /// The colour palette the user fixed, named by the grade ThemeService shows it for; null lets
    /// the palette follow the health grade.
    /// </summary>
    public HealthGrade? ThemePalette { get; set; }
}
