using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace StreamBoost;

/// <summary>
/// Takes live snapshots of the PC: CPU and memory load (kernel32), GPU, VRAM and temperatures
/// (HardwareTemperatureService), network throughput, ping and packet loss, and free space on the
/// system drive. A failing source leaves its field null or 0 and never throws; only cancellation
/// throws. The CPU and network figures are deltas since the previous capture.
/// </summary>
public sealed class SystemMonitorService : IDisposable
{
    private const double BytesPerGb = 1024.0 * 1024 * 1024;
    /// <summary>Length of the first CPU sample, when there is no earlier capture to compare with.</summary>
    private static readonly TimeSpan FirstCpuSample = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan PingTimeout = TimeSpan.FromMilliseconds(1000);
    /// <summary>Packet loss is the share of lost pings among the most recent PingWindow pings.</summary>
    private const int PingWindow = 20;
    /// <summary>Below this many pings the loss is not reported (null).</summary>
    private const int MinPingSamples = 5;

    private readonly string _pingHost;
    private readonly HardwareTemperatureService _hardware = new();
    /// <summary>Guards the delta state below, since captures may overlap.</summary>
    private readonly object _sync = new();
    private (long idle, long total)? _lastCpuTimes;
    private double _lastCpuPercent;
    private (long sent, long received, long timestamp)? _lastNetwork;
    private readonly Queue<bool> _pingResults = new();

    /// <param name="pingHost">Host pinged for PingMs and PacketLossPercent.</param>
    public SystemMonitorService(string pingHost = "1.1.1.1")
    {
        _pingHost = pingHost;
    }

    public async Task<SystemSnapshot> CaptureAsync(CancellationToken token, bool includeExpensiveSensors = true)
    {
        token.ThrowIfCancellationRequested();
        var sensorsTask = includeExpensiveSensors
            ? Task.Run(() => _hardware.Read(), token)
            : Task.FromResult<(double? cpu, double? gpu, double? gpuLoad, double? gpuMemoryUsedGb, double? gpuMemoryTotalGb)>((null, null, null, null, null));
        var pingTask = PingAsync(token);

        var cpuPercent = await ReadCpuPercentAsync(token);
        var (memoryPercent, usedGb, totalGb, availableGb) = ReadMemory();
        var (uploadMbps, downloadMbps) = ReadNetwork();
        var driveFree = ReadSystemDriveFreeBytes();
        var (pingMs, lossPercent) = await pingTask;
        var sensors = await sensorsTask.WaitAsync(token);

        return new SystemSnapshot(
            DateTimeOffset.Now,
            cpuPercent,
            memoryPercent,
            usedGb,
            totalGb,
            availableGb,
            sensors.gpuLoad,
            sensors.gpuMemoryUsedGb,
            sensors.gpuMemoryTotalGb,
            uploadMbps,
            downloadMbps,
            pingMs,
            lossPercent,
            driveFree)
        {
            CpuTemperatureC = sensors.cpu,
            GpuTemperatureC = sensors.gpu
        };
    }

    /// <summary>
    /// Busy share of all cores since the previous capture; the first capture compares two
    /// readings taken FirstCpuSample apart. 0 when GetSystemTimes is unavailable.
    /// </summary>
    private async Task<double> ReadCpuPercentAsync(CancellationToken token)
    {
        if (ReadCpuTimes() is not { } now) return 0;
        bool first;
        lock (_sync)
        {
            first = _lastCpuTimes is null;
            if (first) _lastCpuTimes = now;
        }
        if (first)
        {
            await Task.Delay(FirstCpuSample, token);
            if (ReadCpuTimes() is not { } later) return 0;
            now = later;
        }

        lock (_sync)
        {
            var previous = _lastCpuTimes!.Value;
            long total = now.total - previous.total;
            long idle = now.idle - previous.idle;
            _lastCpuTimes = now;
            // No time passed between two captures: the last figure still holds.
            if (total <= 0) return _lastCpuPercent;
            _lastCpuPercent = Math.Clamp((total - idle) * 100.0 / total, 0, 100);
            return _lastCpuPercent;
        }
    }

    /// <summary>Idle and total (kernel, which includes idle, plus user) time of all cores.</summary>
    private static (long idle, long total)? ReadCpuTimes()
    {
        try
        {
            return GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel + user) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static (double percent, double usedGb, double totalGb, double availableGb) ReadMemory()
    {
        try
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0) return (0, 0, 0, 0);
            double total = status.TotalPhys / BytesPerGb;
            double available = status.AvailPhys / BytesPerGb;
            double used = total - available;
            return (Math.Clamp(used / total * 100, 0, 100), used, total, available);
        }
        catch (Exception)
        {
            return (0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Mbit/s sent and received over the interfaces that are up, loopback left out, since the
    /// previous capture; 0 on the first capture or when the counters cannot be read.
    /// </summary>
    private (double uploadMbps, double downloadMbps) ReadNetwork()
    {
        long sent = 0, received = 0;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var statistics = adapter.GetIPStatistics();
                sent += statistics.BytesSent;
                received += statistics.BytesReceived;
            }
        }
        catch (Exception)
        {
            return (0, 0);
        }

        long timestamp = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            var previous = _lastNetwork;
            _lastNetwork = (sent, received, timestamp);
            if (previous is not { } last) return (0, 0);
            double seconds = Stopwatch.GetElapsedTime(last.timestamp, timestamp).TotalSeconds;
            if (seconds <= 0) return (0, 0);
            // An adapter going down makes the sum shrink; that counts as no traffic.
            return (Math.Max(0, sent - last.sent) * 8 / seconds / 1e6,
                    Math.Max(0, received - last.received) * 8 / seconds / 1e6);
        }
    }

    /// <summary>
    /// One ping to the host. A reply gives PingMs; a missing reply counts as lost. A ping that
    /// cannot be sent at all adds nothing to the loss window.
    /// </summary>
    private async Task<(long? pingMs, double? lossPercent)> PingAsync(CancellationToken token)
    {
        long? pingMs = null;
        bool? answered = null;
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(_pingHost, PingTimeout, cancellationToken: token);
            answered = reply.Status == IPStatus.Success;
            if (answered == true) pingMs = reply.RoundtripTime;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
        token.ThrowIfCancellationRequested();

        lock (_sync)
        {
            if (answered is { } success)
            {
                _pingResults.Enqueue(success);
                while (_pingResults.Count > PingWindow) _pingResults.Dequeue();
            }
            double? loss = _pingResults.Count < MinPingSamples
                ? null
                : _pingResults.Count(result => !result) * 100.0 / _pingResults.Count;
            return (pingMs, loss);
        }
    }

    private static long ReadSystemDriveFreeBytes()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            return string.IsNullOrEmpty(root) ? 0 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public void Dispose() => _hardware.Dispose();

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
