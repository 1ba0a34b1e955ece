using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Win32;
using System.Net.Http;


namespace StreamBoost;

/// <summary>
/// Connected and DnsHealthy are reported separately, so a link can be up while name lookup fails.
/// </summary>
public sealed record NetworkOptimizationResult(bool Connected, bool DnsHealthy, string Message);
