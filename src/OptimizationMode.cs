/*
 * Optimization modes, serialized by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace StreamBoost;

[JsonConverter(typeof(JsonStringEnumConverter<OptimizationMode>))]
public enum OptimizationMode
{
    Auto,
    Minimum,
    Balanced,
    Maximum
}
