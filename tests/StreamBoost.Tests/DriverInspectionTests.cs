/*
 * Runs DriverInspectionService against a fake powershell.exe placed first on PATH, and checks how
 * the JSON it prints becomes sorted driver rows.
 */
using StreamBoost;
using Xunit;

namespace StreamBoost.Tests;

public sealed class DriverInspectionTests
{
    /// <summary>
    /// A powershell.exe on PATH stands in for PowerShell: it prints the script's JSON only when the
    /// script reaches it as the one argument after -Command, as PowerShell needs to parse it.
    /// </summary>
    [Fact]
    public async Task DriversComeBackBrokenFirstWithDateAndUpdate()
    {
        var bin = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "bin-" + Guid.NewGuid().ToString("N"))).FullName;
        var shell = Path.Combine(bin, "powershell.exe");
        // The script exits 1 unless it gets exactly four arguments with -Command as the third, so
        // a command line split any other way yields no JSON.
        File.WriteAllText(shell, "#!/bin/sh\n[ $# -eq 4 ] && [ \"$3\" = -Command ] || exit 1\necho '" +
            "{\"Drivers\":[{\"Name\":\"NVIDIA GeForce RTX 4070\",\"Manufacturer\":\"NVIDIA\",\"Version\":\"32.0.15.6094\",\"Date\":\"2024-08-14\",\"Class\":\"DISPLAY\",\"Status\":\"OK\",\"Problem\":0}," +
            "{\"Name\":\"Realtek Audio\",\"Manufacturer\":\"Realtek\",\"Version\":\"6.0\",\"Date\":null,\"Class\":\"MEDIA\",\"Status\":\"Error\",\"Problem\":28}]," +
            "\"Updates\":{\"Title\":\"NVIDIA - Display\",\"Model\":\"NVIDIA GeForce RTX 4070\",\"Manufacturer\":\"NVIDIA\"}}'\n");
        // Without the owner execute bit, the script could not be started through the PATH lookup.
        File.SetUnixFileMode(shell, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var drivers = await new DriverInspectionService().GetAsync(CancellationToken.None);
            // The Realtek entry comes second in the JSON but has problem code 28, and it is
            // expected first. Its null Date gives the no-date text. Only the display driver, whose
            // Name the Updates Model repeats, is marked as having an update.
            Assert.Equal(new[] { ("오디오", "장치 문제 코드 28", "날짜 정보 없음", false), ("그래픽", "정상 인식", "2024-08-14", true) },
                drivers.Select(x => (x.Category, x.DetectionText, x.Date, x.UpdateAvailable)));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
