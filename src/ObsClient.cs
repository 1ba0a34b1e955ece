/*
 * Reports OBS Studio's live state and its saved output settings to the rest of the program.
 * GetStatusAsync goes through the local OBS WebSocket 5 server, logging in with the Hello/Identify
 * handshake and then sending four requests one after another on the same socket. When OBS is not
 * reachable, it falls back to a reduced status that guesses streaming from the newest OBS log.
 * GetConfigurationAsync and GetRecordingDirectoryAsync never open a socket; they read profile INI
 * and JSON files under the user's roaming AppData obs-studio folder. Only the bitrate baseline
 * fields carry state from one status call to the next, so the first call on a new instance reports
 * no bitrate.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StreamBoost;

/// <summary>OBS WebSocket 5.x 에서 방송·녹화·렌더링 상태를 읽습니다.</summary>
public sealed class ObsClient
{
    /// <summary>
    /// Output byte count from the previous GetStatusAsync call; Bitrate uses it and _lastAt as the
    /// baseline for the next rate, and nothing locks these fields.
    /// </summary>
    private long? _lastBytes;
    private DateTimeOffset? _lastAt;

    /// <summary>
    /// Runs the steps in a fixed order: process check, server config, connect, Hello (op 0),
    /// optional auth, Identify (op 1), Identified (op 2), then GetStats, GetStreamStatus,
    /// GetRecordStatus and GetVersion. Cancellation is rethrown, and any other failure is logged
    /// and turned into the fallback status.
    /// </summary>
    public async Task<ObsStatus> GetStatusAsync(CancellationToken token)
    {
        if (!IsRunning()) return ObsStatus.NotFound;
        var cfg = ReadConfig();
        // A missing or unreadable config.json gives null, so it takes the same fallback path as a
        // server that is switched off.
        if (cfg == null || !cfg.Enabled) return Fallback("OBS가 실행 중입니다. 기본 보호 모드로 동작합니다.");
        try
        {
            using var ws = new ClientWebSocket();
            // Always connects to loopback, using the port from config.json (4455 when that key is
            // absent).
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{cfg.Port}"), token);
            using var hello = await Receive(ws, token);
            if (hello == null || Op(hello.RootElement) != 0) return Fallback("OBS 상태 연결을 확인하지 못했습니다.");
            string? auth = null;
            // The authentication object is only present when the server has a password set;
            // without it, Identify goes out with no authentication field.
            if (hello.RootElement.TryGetProperty("d", out var d) && d.TryGetProperty("authentication", out var a))
            {
                var challenge = a.TryGetProperty("challenge", out var c) ? c.GetString() : null;
                var salt = a.TryGetProperty("salt", out var s) ? s.GetString() : null;
                // When the server asks for a password but config.json has none, this returns the
                // fallback instead of sending an Identify that would be rejected.
                if (string.IsNullOrWhiteSpace(cfg.Password) || string.IsNullOrWhiteSpace(challenge) || string.IsNullOrWhiteSpace(salt))
                    return Fallback("OBS WebSocket 인증이 필요합니다. 기본 보호는 계속됩니다.");
                auth = Authentication(cfg.Password, salt, challenge);
            }
            var identify = auth == null
                ? JsonSerializer.Serialize(new { op = 1, d = new { rpcVersion = 1 } })
                : JsonSerializer.Serialize(new { op = 1, d = new { rpcVersion = 1, authentication = auth } });
            await Send(ws, identify, token);
            using var identified = await Receive(ws, token);
            // Anything other than an Identified reply (op 2) is treated as a failed login, and
            // includes a Close frame, which Receive returns as null.
            if (identified == null || Op(identified.RootElement) != 2) return Fallback("OBS 상태 인증을 확인하지 못했습니다.");
            // The requests run one at a time because Request reads replies off the shared socket
            // until its own requestId appears.
            using var stats = await Request(ws, "GetStats", token);
            using var stream = await Request(ws, "GetStreamStatus", token);
            using var record = await Request(ws, "GetRecordStatus", token);
            using var version = await Request(ws, "GetVersion", token);
            // Data yields null for a failed or unmatched request, and the helpers below turn null
            // into false or null fields, so one failed request blanks only its own values.
            var perf = Data(stats); var st = Data(stream); var rec = Data(record); var ver = Data(version);
            var streamLive = Bool(st, "outputActive");
            var recLive = Bool(rec, "outputActive");
            var reconnecting = Bool(st, "outputReconnecting");
            var bytes = Long(st, "outputBytes");
            // Status text precedence is reconnecting, then streaming, then recording, then merely
            // running; for example, streaming plus recording reads as streaming.
            return new ObsStatus(true, true, streamLive, recLive,
                Double(perf, "activeFps"), Double(perf, "cpuUsage"), Double(perf, "memoryUsage"), Double(perf, "averageFrameRenderTime"),
                Long(perf, "renderSkippedFrames"), Long(perf, "renderTotalFrames"), Long(perf, "outputSkippedFrames"), Long(perf, "outputTotalFrames"), Bitrate(bytes),
                reconnecting ? "OBS 송출 재연결 중" : streamLive ? "OBS 방송 중" : recLive ? "OBS 녹화 중" : "OBS 실행 중")
            { OutputReconnecting = reconnecting, OutputCongestion = Double(st, "outputCongestion"), StreamSkippedFrames = Long(st, "outputSkippedFrames"), StreamTotalFrames = Long(st, "outputTotalFrames"), OutputDurationMs = Long(st, "outputDuration"), OutputTimecode = String(st, "outputTimecode"), ObsVersion = String(ver, "obsVersion"), ObsWebSocketVersion = String(ver, "obsWebSocketVersion") };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("OBS 상태 확인 실패: " + ex.Message);
            return Fallback("OBS가 실행 중이며 기본 보호 모드로 동작합니다.");
        }
    }

    /// <summary>OBS WebSocket을 켜지 않아도 활성 프로필 INI와 streamEncoder.json에서 송출 설정을 읽습니다.</summary>
    public Task<ObsConfiguration> GetConfigurationAsync(CancellationToken token)
    {
        // Despite returning a Task, all file reading here happens synchronously on the caller's
        // thread.
        token.ThrowIfCancellationRequested();
        try
        {
            var ini = FindActiveProfileIni(token);
            if (ini == null)
            {
                return Task.FromResult(ObsConfiguration.NotFound("활성 OBS 프로필을 찾지 못했습니다. OBS를 한 번 실행한 뒤 다시 측정하세요."));
            }

            var values = ReadIni(ini, token);
            var profileDirectory = Path.GetDirectoryName(ini);
            var encoderFile = ReadStreamEncoderSettings(profileDirectory!);
            // A missing Output/Mode counts as Simple, and the chosen section (AdvOut or
            // SimpleOutput) is searched first for each setting.
            var advanced = (Value(values, "Output", "Mode") ?? "Simple").Equals("Advanced", StringComparison.OrdinalIgnoreCase);
            var section = advanced ? "AdvOut" : "SimpleOutput";

            // streamEncoder.json takes priority over INI values; for example, a bitrate of 6000 in
            // the JSON wins over any VBitrate and ends up as "6000 Kbps".
            var bitrate = First(encoderFile.Bitrate, Value(values, section, "VBitrate"), Value(values, section, "Bitrate"),
                Value(values, "AdvOut", "VBitrate"), Value(values, "SimpleOutput", "VBitrate"));
            var width = First(Value(values, "Video", "OutputCX"), Value(values, "Video", "RescaleCX"));
            var height = First(Value(values, "Video", "OutputCY"), Value(values, "Video", "RescaleCY"));
            // A RescaleRes string is used as it is written; only without one is the resolution
            // built from OutputCX/CY, e.g. 1920 and 1080 give "1920 × 1080".
            var outputScale = Value(values, section, "RescaleRes");
            if (string.IsNullOrWhiteSpace(outputScale)) outputScale = Value(values, "AdvOut", "RescaleRes");
            var resolution = !string.IsNullOrWhiteSpace(outputScale) ? outputScale : FormatResolution(width, height);
            var profileName = new DirectoryInfo(Path.GetDirectoryName(ini)!).Name;
            // First already returns the not-found text when nothing matches, so this check keeps "
            // Kbps" from being appended to that message.
            var measuredValue = string.IsNullOrWhiteSpace(bitrate) || bitrate == "OBS 설정에서 찾지 못함" ? "OBS 설정에서 찾지 못함" : $"{bitrate} Kbps";
            var configuration = new ObsConfiguration(
                true,
                ProfileName: profileName,
                OutputMode: advanced ? "고급" : "간단",
                MeasuredBitrate: measuredValue,
                OutputResolution: resolution,
                Encoder: First(Value(values, section, "StreamEncoder"), Value(values, section, "Encoder"), Value(values, "AdvOut", "StreamEncoder"), Value(values, "SimpleOutput", "StreamEncoder")),
                Preset: First(encoderFile.Preset, Value(values, section, "Preset"), Value(values, "AdvOut", "Preset")),
                Multipass: First(encoderFile.Multipass, Value(values, section, "Multipass"), Value(values, "AdvOut", "Multipass")),
                Profile: First(encoderFile.Profile, Value(values, section, "Profile"), Value(values, "AdvOut", "Profile")),
                Detail: "활성 OBS 프로필에서 송출 설정을 읽었습니다.");
            return Task.FromResult(configuration);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("OBS 설정 측정을 건너뜁니다: " + ex.Message);
            return Task.FromResult(ObsConfiguration.NotFound("OBS 설정을 읽지 못했습니다. OBS 프로필 파일을 확인하세요."));
        }
    }

    /// <summary>OBS가 실제 저장하는 녹화 폴더를 활성 프로필에서 읽습니다.</summary>
    public Task<string?> GetRecordingDirectoryAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            // Profile discovery repeats FindActiveProfileIni, except that every profile is kept as
            // a candidate instead of stopping at one.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
            var profilesRoot = Path.Combine(root, "basic", "profiles");
            if (!Directory.Exists(profilesRoot)) return Task.FromResult<string?>(null);
            string? activeProfile = null;
            var global = Path.Combine(root, "global.ini");
            if (File.Exists(global))
            {
                foreach (var line in File.ReadLines(global))
                {
                    token.ThrowIfCancellationRequested();
                    var clean = line.Trim();
                    if (clean.StartsWith("ProfileDir=", StringComparison.OrdinalIgnoreCase))
                    {
                        activeProfile = clean["ProfileDir=".Length..].Trim().Trim('"');
                        break;
                    }
                }
            }
            // The active profile comes first, and the rest follow newest-written first; the Where
            // clause keeps the active file from appearing twice.
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(activeProfile))
            {
                var activeIni = Path.Combine(profilesRoot, activeProfile, "basic.ini");
                if (File.Exists(activeIni)) candidates.Add(activeIni);
            }
            candidates.AddRange(Directory.EnumerateFiles(profilesRoot, "basic.ini", SearchOption.AllDirectories)
                .Where(x => !candidates.Contains(x, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(x => File.GetLastWriteTimeUtc(x)));
            foreach (var ini in candidates)
            {
                token.ThrowIfCancellationRequested();
                // Each candidate file starts with fresh values, so a path found in one profile
                // never carries over into the next.
                string? simple = null, advanced = null, mode = null;
                var current = "";
                foreach (var raw in File.ReadLines(ini))
                {
                    token.ThrowIfCancellationRequested();
                    var line = raw.Trim();
                    // This inline INI parse mirrors ReadIni, but it only keeps three keys and
                    // skips keys whose values are blank.
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { current = line[1..^1].Trim(); continue; }
                    var separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    var key = line[..separator].Trim();
                    var value = line[(separator + 1)..].Trim().Trim('"');
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    if (current.Equals("Output", StringComparison.OrdinalIgnoreCase) && key.Equals("Mode", StringComparison.OrdinalIgnoreCase)) mode = value;
                    if (current.Equals("SimpleOutput", StringComparison.OrdinalIgnoreCase) && key.Equals("FilePath", StringComparison.OrdinalIgnoreCase)) simple = value;
                    if (current.Equals("AdvOut", StringComparison.OrdinalIgnoreCase) && key.Equals("RecFilePath", StringComparison.OrdinalIgnoreCase)) advanced = value;
                }
                // The recording path of the profile's output mode is taken, Simple when no mode
                // is set, as GetConfigurationAsync reads it.
                var selected = (mode ?? "Simple").Equals("Advanced", StringComparison.OrdinalIgnoreCase) ? advanced : simple;
                // The first candidate with a non-blank path for its mode wins, and %VAR%
                // references in it are expanded before it is returned.
                if (!string.IsNullOrWhiteSpace(selected)) return Task.FromResult<string?>(Environment.ExpandEnvironmentVariables(selected));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { LoggingService.Instance.Warn("OBS 녹화 경로 확인 생략: " + ex.Message); }
        // Reached when no profiles folder exists, when no candidate has a path, or after a logged
        // error.
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// ProfileDir is taken from its first occurrence anywhere in global.ini, whatever section it is
    /// in, and is joined under basic/profiles.
    /// </summary>
    private static string? FindActiveProfileIni(CancellationToken token)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
        var profilesRoot = Path.Combine(root, "basic", "profiles");
        if (!Directory.Exists(profilesRoot)) return null;

        string? activeProfile = null;
        var global = Path.Combine(root, "global.ini");
        if (File.Exists(global))
        {
            foreach (var line in File.ReadLines(global))
            {
                token.ThrowIfCancellationRequested();
                var clean = line.Trim();
                if (clean.StartsWith("ProfileDir=", StringComparison.OrdinalIgnoreCase))
                {
                    activeProfile = clean["ProfileDir=".Length..].Trim().Trim('"');
                    break;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(activeProfile))
        {
            var path = Path.Combine(profilesRoot, activeProfile, "basic.ini");
            if (File.Exists(path)) return path;
        }

        // 활성 프로필을 찾지 못하면 마지막으로 저장된 프로필을 선택합니다.
        return Directory.EnumerateFiles(profilesRoot, "basic.ini", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds a case-insensitive section-to-key map in which keys before any section header go
    /// under the "" section and a later duplicate key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ReadIni(string path, CancellationToken token)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var current = "";
        foreach (var raw in File.ReadLines(path))
        {
            token.ThrowIfCancellationRequested();
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1].Trim();
                continue;
            }
            var separator = line.IndexOf('=');
            // A line with no '=' or starting with '=' has no key and is skipped.
            if (separator <= 0) continue;
            if (!result.TryGetValue(current, out var section)) result[current] = section = new(StringComparer.OrdinalIgnoreCase);
            var key = line[..separator].Trim();
            // Surrounding whitespace and quote characters are stripped, so the stored value for
            // Key="C:\x" is C:\x.
            var value = line[(separator + 1)..].Trim().Trim('"');
            section[key] = value;
        }
        return result;
    }

    /// <summary>
    /// A missing or unparsable file gives all-null settings, so callers fall through to the INI
    /// values.
    /// </summary>
    private static StreamEncoderSettings ReadStreamEncoderSettings(string profileDirectory)
    {
        var path = Path.Combine(profileDirectory, "streamEncoder.json");
        if (!File.Exists(path)) return StreamEncoderSettings.Empty;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            return new StreamEncoderSettings(
                JsonValue(root, "bitrate"),
                JsonValue(root, "preset"),
                JsonValue(root, "multipass"),
                JsonValue(root, "profile"));
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("OBS streamEncoder 설정을 읽지 못했습니다: " + ex.Message);
            return StreamEncoderSettings.Empty;
        }
    }

    private static string? JsonValue(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var node)) return null;
        // Integers are written in invariant culture; other numbers keep their raw JSON text
        // (6000.5 stays "6000.5"), and objects, arrays and null give null.
        return node.ValueKind switch
        {
            JsonValueKind.String => node.GetString(),
            JsonValueKind.Number => node.TryGetInt64(out var number) ? number.ToString(CultureInfo.InvariantCulture) : node.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// Returns "" rather than null when the section or key is missing, which First then skips as
    /// blank.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, Dictionary<string, string>> ini, string section, string key)
        => ini.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : "";
    private static string First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "OBS 설정에서 찾지 못함";
    private static string FormatResolution(string width, string height)
        => int.TryParse(width, out var w) && int.TryParse(height, out var h) && w > 0 && h > 0 ? $"{w} × {h}" : "OBS 설정에서 찾지 못함";

    /// <summary>
    /// Sends one request (op 6) with a fresh requestId and reads at most four messages looking for
    /// the matching RequestResponse (op 7). Events or other replies that arrive in between are
    /// disposed and dropped, and if no match is found within four messages the result is null.
    /// </summary>
    private async Task<JsonDocument?> Request(ClientWebSocket ws, string type, CancellationToken token)
    {
        const int attemptLimit = 4;
        var id = Guid.NewGuid().ToString("N");
        await Send(ws, JsonSerializer.Serialize(new { op = 6, d = new { requestType = type, requestId = id } }), token);
        for (var i = 0; i < attemptLimit; i++)
        {
            var response = await Receive(ws, token);
            if (response == null) return null;
            if (Op(response.RootElement) == 7 && response.RootElement.TryGetProperty("d", out var d)
                && d.TryGetProperty("requestId", out var rid) && rid.GetString() == id) return response;
            response.Dispose();
        }
        return null;
    }

    private static JsonElement? Data(JsonDocument? doc)
    {
        if (doc == null || !doc.RootElement.TryGetProperty("d", out var d)) return null;
        // Only a requestStatus.result of true exposes responseData, so a request OBS rejected
        // reads as absent.
        if (!d.TryGetProperty("requestStatus", out var requestStatus) || !requestStatus.TryGetProperty("result", out var ok) || !ok.GetBoolean()) return null;
        return d.TryGetProperty("responseData", out var data) ? data : null;
    }

    /// <summary>
    /// Works out kilobits per second from the change in outputBytes since the previous call. For
    /// example, 1,000,000 then 1,250,000 bytes two seconds apart gives 250,000 × 8 / 2 / 1000 =
    /// 1000 kbps.
    /// </summary>
    private double? Bitrate(long? bytes)
    {
        // A missing or zero byte count leaves the baseline as it is, so a stopped stream does not
        // reset it.
        if (bytes is null or <= 0) return null;
        var now = DateTimeOffset.Now; double? bitrate = null;
        if (_lastBytes is { } prev && _lastAt is { } prevAt)
        {
            var seconds = (now - prevAt).TotalSeconds;
            var delta = bytes.Value - prev;
            // Gaps of 0.2 s or less, and a counter that went backwards, give null, but the
            // baseline below is still moved to the current reading.
            if (seconds > .2 && delta >= 0) bitrate = delta * 8d / seconds / 1000d;
        }
        _lastBytes = bytes; _lastAt = now; return bitrate;
    }

    /// <summary>
    /// These readers return false or null for a missing element, a missing property or a wrong JSON
    /// kind, instead of throwing.
    /// </summary>
    private static bool Bool(JsonElement? e, string n) => e != null && e.Value.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    private static double? Double(JsonElement? e, string n) => e != null && e.Value.TryGetProperty(n, out var v) && v.TryGetDouble(out var x) ? x : null;
    private static long? Long(JsonElement? e, string n) => e != null && e.Value.TryGetProperty(n, out var v) && v.TryGetInt64(out var x) ? x : null;
    private static string? String(JsonElement? e, string n) => e != null && e.Value.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns -1 when op is missing or not an int, which matches none of the opcodes checked by
    /// callers.
    /// </summary>
    private static int Op(JsonElement e) => e.TryGetProperty("op", out var op) && op.TryGetInt32(out var v) ? v : -1;
    private static async Task Send(ClientWebSocket ws, string text, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
    }
    /// <summary>
    /// Puts fragments together in 16 KiB chunks until EndOfMessage. A Close frame gives null, and
    /// an unfinished message that has grown beyond 2 MiB throws.
    /// </summary>
    private static async Task<JsonDocument?> Receive(ClientWebSocket ws, CancellationToken token)
    {
        var buffer = new byte[16 * 1024]; using var ms = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) break;
            if (ms.Length > 2 * 1024 * 1024) throw new InvalidDataException("OBS 응답이 비정상적으로 큽니다.");
        }
        return JsonDocument.Parse(ms.ToArray());
    }
    /// <summary>
    /// OBS WebSocket 5 auth: base64(SHA-256(password + salt)) is hashed again with the challenge
    /// and base64-encoded.
    /// </summary>
    private static string Authentication(string password, string salt, string challenge)
    {
        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }
    private static bool IsRunning()
    {
        var p64 = Array.Empty<Process>(); var p32 = Array.Empty<Process>();
        // Looks for processes named obs64 or obs32; if the lookup itself fails, OBS is counted as
        // not running, and the finally block disposes every Process it got.
        try { p64 = Process.GetProcessesByName("obs64"); p32 = Process.GetProcessesByName("obs32"); return p64.Length + p32.Length > 0; }
        catch { return false; }
        finally { foreach (var p in p64) p.Dispose(); foreach (var p in p32) p.Dispose(); }
    }
    /// <summary>
    /// Passes true then false where the connected path passes true, true; the stream flag comes
    /// from the log and every metric is null.
    /// </summary>
    private static ObsStatus Fallback(string text) => new(true, false, LiveFromLog(), false, null, null, null, null, null, null, null, null, null, text);
    private static bool LiveFromLog()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio", "logs");
            if (!Directory.Exists(dir)) return false;
            var file = new DirectoryInfo(dir).GetFiles("*.txt").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
            if (file == null) return false;
            using var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads only the last 256 KiB (or the whole file if it is smaller), with ReadWrite
            // sharing so the file can still be opened while OBS has it open for writing.
            var len = Math.Min(fs.Length, 256 * 1024); fs.Seek(-len, SeekOrigin.End);
            using var reader = new StreamReader(fs, Encoding.UTF8, true);
            var text = reader.ReadToEnd();
            var start = text.LastIndexOf("==== Streaming Start", StringComparison.OrdinalIgnoreCase);
            var stop = text.LastIndexOf("==== Streaming Stop", StringComparison.OrdinalIgnoreCase);
            // Streaming counts as live only when the last start marker comes after the last stop
            // marker; for example, a start and no stop gives start ≥ 0 > -1, which is true.
            return start >= 0 && start > stop;
        }
        catch { return false; }
    }
    private static Config? ReadConfig()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio", "plugin_config", "obs-websocket", "config.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            // A missing server_enabled key counts as enabled.
            bool enabled = !r.TryGetProperty("server_enabled", out var e) || e.GetBoolean();
            int port = r.TryGetProperty("server_port", out var p) && p.TryGetInt32(out var value) ? value : 4455;
            string? pw = r.TryGetProperty("server_password", out var wsPass) ? wsPass.GetString() : null;
            return new Config(enabled, port, pw);
        }
        catch { return null; }
    }
    /// <summary>
    /// Values read from streamEncoder.json, each of which may be null; Empty stands for a file that
    /// is missing or unreadable.
    /// </summary>
    private sealed record StreamEncoderSettings(
        string? Bitrate, string? Preset, string? Multipass, string? Profile)
    {
        public static StreamEncoderSettings Empty => new(null, null, null, null);
    }

    private sealed record Config(bool Enabled, int Port, string? Password);
}
