/*
 * Builds a version string once from the assembly's major, minor and build numbers, with 0.0.0 as a
 * fallback, and adds the release channel for display.
 */
namespace StreamBoost;

public static class AppVersionInfo
{
    public const string Channel = "Beta";

    private static readonly string _version = Resolve();

    public static string Version => _version;
    public static string Display => "v" + _version + " " + Channel;

    private static string Resolve()
    {
        try
        {
            var version = typeof(AppVersionInfo).Assembly.GetName().Version;
            if (version is null)
            {
                return "0.0.0";
            }

            // A missing build number reads as -1, so Math.Max turns version 1.2 into 1.2.0.
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
        catch
        {
            return "0.0.0";
        }
    }
}
