/*
 * Reads CPU and GPU temperatures, GPU core load and GPU memory from LibreHardwareMonitor, and
 * returns null for any value it cannot get. Read opens the sensor Computer on its first call and
 * refreshes every hardware node. It then walks the hardware tree with Collect, which sorts
 * in-range temperatures into preferred and fallback lists that Pick reduces to one value each.
 * Read and Dispose share one lock, so the helpers touch _computer only while it is held. Failures
 * are logged once and become an all-null result instead of an exception.
 */
using System.Globalization;
using LibreHardwareMonitor.Hardware;

namespace StreamBoost;

/// <summary>
/// CPU/GPU temperature reader backed by LibreHardwareMonitor.
/// Also reports GPU core load and GPU memory usage when the sensors expose them.
/// </summary>
public sealed class HardwareTemperatureService : IDisposable
{
    /// <summary>
    /// Guards _computer and every flag below; Read and Dispose both take it, so the Computer cannot
    /// be closed in the middle of a read.
    /// </summary>
    private readonly object _sync = new();
    private Computer? _computer;
    /// <summary>
    /// Set before the first open attempt, so a failed Open is never retried and every later Read
    /// returns nulls.
    /// </summary>
    private bool _openAttempted;
    private bool _disposed;
    /// <summary>
    /// These two flags limit the failure warning and the sensor inventory to one log entry each per
    /// instance, so repeated polling does not flood the log.
    /// </summary>
    private bool _loggedFailure;
    private bool _loggedTemperatureInventory;

    public (double? cpu, double? gpu, double? gpuLoad, double? gpuMemoryUsedGb, double? gpuMemoryTotalGb) Read()
    {
        lock (_sync)
        {
            // After Dispose, Read returns all nulls instead of reopening the hardware.
            if (_disposed) return (null, null, null, null, null);
            try
            {
                EnsureOpen();
                if (_computer is null) return (null, null, null, null, null);

                // Every hardware node is updated before anything is collected, so Collect and the
                // GPU helpers below read values from this refresh.
                _computer.Accept(new UpdateVisitor());
                var cpuPreferred = new List<double>();
                var cpuFallback = new List<double>();
                var gpuPreferred = new List<double>();
                var gpuFallback = new List<double>();
                var temperatureInventory = new List<string>();

                foreach (var hardware in _computer.Hardware)
                    Collect(hardware, cpuPreferred, cpuFallback, gpuPreferred, gpuFallback, temperatureInventory);

                var cpu = Pick(cpuPreferred, cpuFallback);
                var gpu = Pick(gpuPreferred, gpuFallback);
                // ReadGpuLoad and ReadGpuMemory read the values refreshed above, so they must run
                // after the Accept call.
                var gpuLoad = ReadGpuLoad();
                var (gpuMemoryUsed, gpuMemoryTotal) = ReadGpuMemory();
                if (!_loggedTemperatureInventory)
                {
                    _loggedTemperatureInventory = true;
                    var inventory = temperatureInventory.Count == 0
                        ? "발견된 온도 센서 없음"
                        : string.Join(" | ", temperatureInventory);
                    // Logs the chosen CPU value together with every temperature sensor seen,
                    // including sensors without a value, which helps explain an unexpected pick.
                    LoggingService.Instance.Info($"온도 센서 진단: CPU={cpu?.ToString("F1", CultureInfo.InvariantCulture) ?? "없음"}°C; {inventory}");
                }
                return (cpu, gpu, gpuLoad, gpuMemoryUsed, gpuMemoryTotal);
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    LoggingService.Instance.Warn("하드웨어 온도 센서 초기화/읽기 실패. 보조 측정으로 계속합니다: " + ex.Message);
                }
                return (null, null, null, null, null);
            }
        }
    }

    /// <summary>
    /// Returns the first GPU load sensor whose name contains "Core", clamped to 0–100; with several
    /// GPUs, the first one in the hardware list wins.
    /// </summary>
    private double? ReadGpuLoad()
    {
        if (_computer is null) return null;
        foreach (var hardware in _computer.Hardware)
        {
            if (!IsGpu(hardware)) continue;
            foreach (var sensor in hardware.Sensors)
                if (sensor.SensorType == SensorType.Load && sensor.Name.Contains("Core", StringComparison.OrdinalIgnoreCase) && sensor.Value is { } value)
                    return Math.Clamp(value, 0f, 100f);
        }
        return null;
    }

    private (double? used, double? total) ReadGpuMemory()
    {
        if (_computer is null) return (null, null);
        foreach (var hardware in _computer.Hardware)
        {
            if (!IsGpu(hardware)) continue;
            double? used = null;
            double? total = null;
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType != SensorType.SmallData || sensor.Value is not { } value) continue;
                // Divided by 1024 for the Gb value returned to the caller; a reading of 8192
                // becomes 8.0.
                if (sensor.Name.Contains("Memory Used", StringComparison.OrdinalIgnoreCase)) used = value / 1024.0;
                else if (sensor.Name.Contains("Memory Total", StringComparison.OrdinalIgnoreCase)) total = value / 1024.0;
            }
            // Stops at the first GPU that reports either figure, and the other figure may still be
            // null.
            if (used.HasValue || total.HasValue) return (used, total);
        }
        return (null, null);
    }

    private static bool IsGpu(IHardware hardware) =>
        hardware.HardwareType is HardwareType.GpuAmd or HardwareType.GpuNvidia or HardwareType.GpuIntel;

    private void EnsureOpen()
    {
        if (_computer is not null || _openAttempted) return;
        _openAttempted = true;

        try
        {
            var computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true
            };
            computer.Open();
            _computer = computer;
            LoggingService.Instance.Info("LibreHardwareMonitor CPU/GPU 온도 센서를 활성화했습니다.");
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("LibreHardwareMonitor 센서를 열 수 없습니다: " + ex.Message);
        }
    }

    private static void Collect(
        IHardware hardware,
        List<double> cpuPreferred,
        List<double> cpuFallback,
        List<double> gpuPreferred,
        List<double> gpuFallback,
        List<string> temperatureInventory)
    {
        var hardwareType = hardware.HardwareType.ToString();
        foreach (var sensor in hardware.Sensors)
        {
            if (sensor.SensorType != SensorType.Temperature) continue;
            var sensorName = sensor.Name ?? "";
            if (sensor.Value is { } displayValue)
                temperatureInventory.Add($"{hardwareType}/{sensorName}={displayValue:F1}");
            else
                temperatureInventory.Add($"{hardwareType}/{sensorName}=값없음");
            if (sensor.Value is not { } raw) continue;
            var value = (double)raw;
            // Readings outside 10–120 are dropped before classification, so 5.0 or 128.0 never
            // reaches Pick, although both still appear in the inventory above.
            if (value < 10.0 || value > 120.0) continue;

            // hardwareType is the enum name as text, so "Cpu" matches HardwareType.Cpu and the
            // "Gpu" prefix covers GpuAmd, GpuNvidia and GpuIntel.
            if (hardwareType.Equals("Cpu", StringComparison.OrdinalIgnoreCase))
            {
                if (IsPreferredCpuSensor(sensorName)) cpuPreferred.Add(value);
                else cpuFallback.Add(value);
            }
            else if (IsMotherboardCpuSensor(hardwareType, sensorName))
            {
                // A CPU-like probe on any other non-GPU hardware, such as the motherboard, feeds
                // only the fallback list, so a preferred sensor on the Cpu node always wins over
                // it.
                cpuFallback.Add(value);
            }
            else if (hardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase))
            {
                if (IsPreferredGpuSensor(sensorName)) gpuPreferred.Add(value);
                else gpuFallback.Add(value);
            }
        }

        // Sub-hardware is walked with the same lists, and its sensors are classified by their own
        // HardwareType, not by the parent's.
        foreach (var sub in hardware.SubHardware)
            Collect(sub, cpuPreferred, cpuFallback, gpuPreferred, gpuFallback, temperatureInventory);
    }

    private static bool IsPreferredCpuSensor(string name) => name.Contains("Package", StringComparison.OrdinalIgnoreCase) ||
                                                              name.Contains("Tctl", StringComparison.OrdinalIgnoreCase) ||
                                                              name.Contains("Tdie", StringComparison.OrdinalIgnoreCase) ||
                                                              name.Contains("CPU Die", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The exclusion runs first, so "CPU (VRM)" returns false even though "CPU (" alone would
    /// match.
    /// </summary>
    private static bool IsMotherboardCpuSensor(string hardwareType, string name)
    {
        // Do not treat GPU or chipset/VRM/PCH probes as CPU temperature.
        if (hardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("VRM", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("PCH", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Chipset", StringComparison.OrdinalIgnoreCase))
            return false;

        return name.Equals("CPU", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("CPU Socket", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("CPU Package", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("CPU (", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("CPU Temp", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Tctl", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Tdie", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPreferredGpuSensor(string name) => name.Contains("Core", StringComparison.OrdinalIgnoreCase) ||
                                                              name.Equals("GPU", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-empty preferred list wins outright, and the maximum is taken within that list only:
    /// preferred {62} with fallback {70} gives 62; an empty preferred list with fallback {55, 70}
    /// gives 70; two empty lists give null.
    /// </summary>
    private static double? Pick(IReadOnlyCollection<double> preferred, IReadOnlyCollection<double> fallback)
    {
        var values = preferred.Count > 0 ? preferred : fallback;
        return values.Count == 0 ? null : values.Max();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            // A Close error is only logged; _computer is still cleared and _disposed stays set, so
            // this work runs once.
            try { _computer?.Close(); }
            catch (Exception ex) { LoggingService.Instance.Warn("하드웨어 온도 센서 종료 일부 실패: " + ex.Message); }
            _computer = null;
        }
    }

    /// <summary>
    /// Updates each hardware node and recurses into its sub-hardware; the sensor and parameter
    /// visits do nothing, because values are read from Sensors afterwards.
    /// </summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);
        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }
}
