/*
 * Checks that WindowsStartupService can turn off a startup-folder program, list it as off, and
 * turn it back on.
 */
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

public sealed class StartupProgramTests
{
    [Fact]
    public void StartupFolderProgramTurnedOffIsListedAndTurnsBackOn()
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "startup-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(folder, "clip.exe");
        File.WriteAllBytes(file, new byte[1]);
        // The registration holds the file's path and the .streamboost-disabled path. Disabling
        // must remove the file from its original path.
        var registration = new StartupProgramRegistration("StartupFolder", "", 0, "", "", file, file + ".streamboost-disabled", 0);
        var program = new StartupProgramInfo("Folder|" + file, "clip", $"\"{file}\"", "폴더", true, true, registration);
        var service = new WindowsStartupService();

        Assert.True(service.TryDisable(program, out var disabled, out _));
        Assert.False(File.Exists(file));
        // GetPrograms is given the disabled registration, so the turned-off program still appears
        // under its Id, shown as off.
        var listed = Assert.Single(service.GetPrograms(new[] { disabled }), x => x.Id == program.Id);
        Assert.False(listed.IsEnabled);
        Assert.Equal("켜기", listed.ToggleText);

        Assert.True(service.TryEnable(disabled, out _));
        Assert.True(File.Exists(file));
    }
}
