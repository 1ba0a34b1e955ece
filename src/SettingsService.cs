/*
 * Reads and writes StreamBoostSettings as indented JSON in a StreamBoost folder under local
 * application data, which the constructor creates. Any load error or null result returns default
 * settings, and save errors are only logged.
 */
using System.IO;
using System.Text;
using System.Text.Json;
namespace StreamBoost;
public sealed class SettingsService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };
    public SettingsService() { string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamBoost"); Directory.CreateDirectory(dir); _path = Path.Combine(dir, "settings.json"); }
    public StreamBoostSettings Load()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<StreamBoostSettings>(File.ReadAllText(_path), _options) ?? new() : new(); }
        catch (Exception ex) { LoggingService.Instance.Error("설정 읽기 실패. 안전한 기본값을 사용합니다.", ex); return new(); }
    }
    public void Save(StreamBoostSettings settings)
    {
        // Written as UTF-8 without a byte-order mark.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(settings, _options), new UTF8Encoding(false)); }
        catch (Exception ex) { LoggingService.Instance.Error("설정 저장 실패", ex); }
    }
}
