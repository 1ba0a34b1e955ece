/*
 * Loads process-name lists per category from an embedded JSON resource, normalized to lowercase
 * names without extension; Matches tests a name against such a list. A missing resource, property
 * or parse failure leaves lists empty instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace StreamBoost;

public sealed class DetectionCatalog
{
    public IReadOnlyList<string> Streaming { get; private set; } = [];
    public IReadOnlyList<string> Vtuber { get; private set; } = [];
    public IReadOnlyList<string> Audio { get; private set; } = [];
    public IReadOnlyList<string> Helpers { get; private set; } = [];
    public IReadOnlyList<string> Sync { get; private set; } = [];
    public IReadOnlyList<string> Launchers { get; private set; } = [];
    public IReadOnlyList<string> Critical { get; private set; } = [];

    public DetectionCatalog()
    {
        try
        {
            var asm = typeof(DetectionCatalog).Assembly;
            // Matched by suffix because manifest resource names carry a namespace prefix.
            var name = asm.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("Resources.detection-catalog.json", StringComparison.OrdinalIgnoreCase));
            if (name is null)
                return;

            using var stream = asm.GetManifestResourceStream(name);
            if (stream is null)
                return;

            using var doc = JsonDocument.Parse(stream);
            Streaming = Read(doc.RootElement, "streaming");
            Vtuber = Read(doc.RootElement, "vtuber");
            Audio = Read(doc.RootElement, "audio");
            Helpers = Read(doc.RootElement, "helpers");
            Sync = Read(doc.RootElement, "sync");
            Launchers = Read(doc.RootElement, "launchers");
            Critical = Read(doc.RootElement, "critical");
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("탐지 목록 읽기 실패", ex);
        }
    }

    private static string[] Read(JsonElement root, string property)
    {
        // Absent or non-array properties give an empty list; null entries normalize to empty and
        // are dropped, and duplicates collapse, e.g. "OBS64.exe" and "obs64" become one "obs64".
        return root.TryGetProperty(property, out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Select(x => Normalize(x.GetString() ?? "")).Where(x => x.Length > 0).Distinct().ToArray()
            : [];
    }

    public static string Normalize(string value) => Path.GetFileNameWithoutExtension(value).Trim().ToLowerInvariant();
    /// <summary>
    /// Only patterns are normalized; the name is used as given, case-insensitively, and a pattern
    /// found anywhere inside it matches, so "obs" matches "obs64".
    /// </summary>
    public static bool Matches(string name, IEnumerable<string> patterns) => patterns.Any(x => name.Equals(Normalize(x), StringComparison.OrdinalIgnoreCase) || name.Contains(Normalize(x), StringComparison.OrdinalIgnoreCase));
}
