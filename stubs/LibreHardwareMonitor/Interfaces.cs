// Stands in for the interfaces IComputer, IHardware, ISensor, IVisitor and IParameter of the
// LibreHardwareMonitorLib package, with only the members StreamBoost calls.
namespace LibreHardwareMonitor.Hardware;

/// <summary>The root of the sensor tree.</summary>
public interface IComputer
{
    IList<IHardware> Hardware { get; }
    void Accept(IVisitor visitor);
    void Traverse(IVisitor visitor);
}

/// <summary>One device (CPU, GPU, mainboard…) with its sensors and nested devices.</summary>
public interface IHardware
{
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    /// <summary>Reads the device again, so its sensor values change.</summary>
    void Update();
    void Accept(IVisitor visitor);
}

/// <summary>One reading of a device; Value is null when the device gives none.</summary>
public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

/// <summary>A setting of a sensor; passed to visitors only.</summary>
public interface IParameter
{
}

/// <summary>Walks the sensor tree.</summary>
public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}
