// Stands in for the enums HardwareType and SensorType of the LibreHardwareMonitorLib package, with
// only the values StreamBoost reads.
namespace LibreHardwareMonitor.Hardware;

/// <summary>The kind of a device in the sensor tree.</summary>
public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel
}

/// <summary>The kind of a reading: Temperature in °C, Load in %, SmallData in MB.</summary>
public enum SensorType
{
    Load,
    Temperature,
    SmallData
}
