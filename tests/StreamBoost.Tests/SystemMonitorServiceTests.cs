/*
 * Runs SystemMonitorService against loopback, checking that repeated captures yield a ping and
 * eventually zero packet loss, and that an already-cancelled token throws.
 */
using Xunit;

namespace StreamBoost.Tests;

public class SystemMonitorServiceTests
{
    [Fact]
    public async Task Captures_in_a_row_give_ping_and_packet_loss()
    {
        using var monitor = new SystemMonitorService("127.0.0.1");
        // One shared deadline bounds every capture in the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await monitor.CaptureAsync(timeout.Token);
        var second = await monitor.CaptureAsync(timeout.Token);

        Assert.NotNull(second.PingMs);

        // Loss stays unknown until the window holds enough pings, then loopback loses none.
        var snapshot = second;
        // Caps the extra captures at ten, with expensive sensors off.
        for (int i = 0; i < 10 && snapshot.PacketLossPercent is null; i++)
            snapshot = await monitor.CaptureAsync(timeout.Token, includeExpensiveSensors: false);
        Assert.Equal(0, snapshot.PacketLossPercent);
    }

    [Fact]
    public async Task A_cancelled_token_throws()
    {
        using var monitor = new SystemMonitorService("127.0.0.1");
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => monitor.CaptureAsync(new CancellationToken(true)));
    }
}
