/*
 * Declares the app's state and classification enumerations: run states, repair risk levels,
 * startup incident kinds, protection levels, optimization actions and health grades. The generic
 * string converter makes System.Text.Json write each value as its member name instead of its
 * number.
 */
using System.Text.Json.Serialization;

namespace StreamBoost;

/// <summary>
/// Because values are written by name, renaming a member changes the JSON text, and JSON that still
/// holds the old name no longer deserializes. Reordering members is harmless.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AppRunState>))]
public enum AppRunState
{
    Idle,
    Analyzing,
    Protecting,
    Optimizing,
    Verifying,
    Active,
    Stopping,
    Recovering,
    ErrorSafe
}

[JsonConverter(typeof(JsonStringEnumConverter<RepairRiskLevel>))]
public enum RepairRiskLevel
{
    Safe,
    Low,
    SystemChange,
    RestartOrDriver
}

[JsonConverter(typeof(JsonStringEnumConverter<StartupIncidentKind>))]
public enum StartupIncidentKind
{
    None,
    AppError,
    SystemRestart,
    ForcedStop,
    ProgramCrash,
    ProgramHang,
    ProgramClosedDuringBroadcast
}

[JsonConverter(typeof(JsonStringEnumConverter<ProtectionLevel>))]
public enum ProtectionLevel
{
    SystemCritical,
    BroadcastCritical,
    GameProtected,
    UserProtected,
    Optimizable,
    Unknown
}

[JsonConverter(typeof(JsonStringEnumConverter<OptimizationAction>))]
public enum OptimizationAction
{
    RaiseBroadcastPriority,
    LowerKnownBackgroundPriority,
    StopProcess,
    RestartAudio,
    RestartNetwork,
    RestartGpuDriver,
    RestartUsbController,
    DeferredMemoryTrim,
    DeferredStandbyMemoryFlush,
    LowerIoPriority,
    LowerThreadPriority
}

[JsonConverter(typeof(JsonStringEnumConverter<HealthGrade>))]
public enum HealthGrade
{
    Good,
    Fair,
    Bad
}
