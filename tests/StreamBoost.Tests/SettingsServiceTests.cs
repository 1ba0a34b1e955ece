/*
 * Checks that SettingsService saves settings to its file and reloads them, and that a file that is
 * not valid JSON loads as defaults instead of failing.
 */
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void KeepsWhatItSaved()
    {
        var service = new SettingsService();
        var settings = new StreamBoostSettings { Mode = OptimizationMode.Maximum, AutoStartWithObs = false, LiveWidgetHotkeyKey = "K" };
        settings.UserProtectedProcesses.Add("vseeface");

        service.Save(settings);
        // A fresh SettingsService does the loading, so the values must come from the saved file,
        // not from the saving instance.
        var loaded = new SettingsService().Load();

        Assert.Equal(OptimizationMode.Maximum, loaded.Mode);
        Assert.False(loaded.AutoStartWithObs);
        Assert.Equal("K", loaded.LiveWidgetHotkeyKey);
        Assert.Equal(new[] { "vseeface" }, loaded.UserProtectedProcesses);
    }

    [Fact]
    public void FallsBackToDefaultsOnABrokenFile()
    {
        var service = new SettingsService();
        // This overwrites settings.json in TestEnvironment.DataFolder, the file that Load reads in
        // these tests, with broken JSON.
        File.WriteAllText(Path.Combine(TestEnvironment.DataFolder, "settings.json"), "{ not json");

        var loaded = service.Load();

        Assert.True(loaded.AutoStartWithObs);
        Assert.Equal("builtin-auto", loaded.SelectedBroadcastProfileId);
        Assert.Empty(loaded.UserProtectedProcesses);
    }
}
