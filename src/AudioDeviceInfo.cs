/*
 * Immutable record holding an audio device's name, manufacturer and status text.
 */
namespace StreamBoost;

public sealed record AudioDeviceInfo(
    string Name,
    string Manufacturer,
    string Status);
