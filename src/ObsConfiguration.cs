namespace StreamBoost;

/// <summary>
/// OBS's streaming settings as read from the active profile. Every display field holds text ready
/// to show; Found is false when no profile could be read.
/// </summary>
public sealed record ObsConfiguration(
    bool Found,
    string ProfileName,
    string OutputMode,
    string MeasuredBitrate,
    string OutputResolution,
    string Encoder,
    string Preset,
    string Multipass,
    string Profile,
    string Detail)
{
    public string Bitrate => MeasuredBitrate;
    public string Resolution => OutputResolution;
    public string MultipassMode => Multipass;
    public string Message => Detail;

    /// <summary>A configuration that was not read: "-" in every display field and the reason.</summary>
    public static ObsConfiguration NotFound(string message) => new(false, "-", "-", "-", "-", "-", "-", "-", "-", message);
}
