using Xunit;

namespace StreamBoost.Tests;

public class SystemMonitorServiceTests
{
    [Fact]
    public async Task Captures_in_a_row_give_ping_loss_and_traffic_and_no_sensor_figures_without_sensors()
    {
        using var monitor = new SystemMonitorService("127.0.0.1");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await monitor.CaptureAsync(timeout.Token);
        var second = await monitor.CaptureAsync(timeout.Token);

        Assert.NotNull(second.PingMs);
        Assert.True(second.UploadMbps >= 0);
        Assert.True(second.DownloadMbps >= 0);
        // The stand-in sensor library finds no hardware here.
        Assert.Null(second.CpuTemperatureC);
        Assert.Null(second.GpuTemperatureC);
        Assert.Null(second.GpuPercent);
        Assert.Null(second.VramUsedGb);
        Assert.Null(second.VramTotalGb);

        // Loss stays unknown until the window holds enough pings, then loopback loses none.
        var snapshot = second;
        for (int i = 0; i < 10 && snapshot.PacketLossPercent is null; i++)
            snapshot = await monitor.CaptureAsync(timeout.Token, includeExpensiveSensors: false);
        Assert.Equal(0, snapshot.PacketLossPercent);
    }

    [Fact]
    public async Task A_cancelled_token_throws()
    {
        using var monitor = new SystemMonitorService("127.0.0.1");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => monitor.CaptureAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task Without_expensive_sensors_gpu_and_temperatures_stay_null()
    {
        using var monitor = new SystemMonitorService("127.0.0.1");
        var snapshot = await monitor.CaptureAsync(CancellationToken.None, includeExpensiveSensors: false);

        Assert.Null(snapshot.GpuPercent);
        Assert.Null(snapshot.VramUsedGb);
        Assert.Null(snapshot.VramTotalGb);
        Assert.Null(snapshot.CpuTemperatureC);
        Assert.Null(snapshot.GpuTemperatureC);
    }
}
