// Stands in for LibreHardwareMonitor.Hardware.Computer of the LibreHardwareMonitorLib package.
// A plain stand-in for the sensor devices: it finds no hardware, so Hardware stays empty.
namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// The sensor tree of this PC. The enabled flags choose which hardware groups Open looks for;
/// this stand-in has no device drivers, so Open finds none and Hardware stays empty.
/// </summary>
public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware.AsReadOnly();

    /// <summary>Starts reading the enabled hardware groups; no device is found here.</summary>
    public void Open()
    {
    }

    /// <summary>Releases the hardware found by Open; there is none to release here.</summary>
    public void Close()
    {
    }

    public void Accept(IVisitor visitor)
    {
        visitor.VisitComputer(this);
    }

    /// <summary>Hands every top-level hardware node to the visitor.</summary>
    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware)
            hardware.Accept(visitor);
    }
}
