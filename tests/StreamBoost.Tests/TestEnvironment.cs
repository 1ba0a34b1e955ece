using System.Runtime.CompilerServices;
using Xunit;

// Every test shares the one process environment below (stored files, OBS's files, the temp folder),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamBoost.Tests;

/// <summary>
/// Points LocalApplicationData ($XDG_DATA_HOME), ApplicationData ($XDG_CONFIG_HOME) and the temp
/// folder ($TMPDIR) at a fresh folder before any test runs, so no test touches the user's files.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "streamboost-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("TMPDIR", "tmp") })
        {
            string path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(variable, path);
        }
    }

    public static string DataFolder => Path.Combine(Root, "data", "StreamBoost");
}
