using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WpfSurface = System.Windows.Media.Brushes;

namespace StreamBoost;

/// <summary>
/// A startup entry currently turned off; Registration records where it lives so it can be
/// re-enabled.
/// </summary>
public sealed record DisabledStartupProgramEntry(
    string Id,
    string Name,
    string Command,
    string Source,
    StartupProgramRegistration Registration);
