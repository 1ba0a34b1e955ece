// Stand-in for OBS Studio (obs64.exe): a console program named obs64 that serves obs-websocket 5
// on 127.0.0.1 from its own state, which changes by commands typed on standard input.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ObsStandIn;

/// <summary>
/// Runs as a console program named obs64 whose simulated stream and recording live in one
/// OutputState, changed by lines typed on standard input and read by obs-websocket clients. Main
/// loads or creates the websocket config, opens the session log, starts the accept loop on its own
/// task when the server is enabled, and then reads commands until quit or end of input. Each
/// connection is served on its own task: upgrade, Hello, Identify, then requests answered through
/// OutputState.Answer, which brings all counts up to date under one lock before replying.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1 || !TryPositive(args[0], out var bitrateKbps) || (args.Length > 1 && !TryPositive(args[1], out _)))
        {
            Console.Error.WriteLine("usage: obs64 <bitrate-kbps> [fps, default 60]");
            return 2;
        }
        var fps = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 60;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "obs-studio");
        var config = WebSocketConfig.Load(root);
        var state = new OutputState(bitrateKbps, fps);
        using var log = new ObsLog(root);
        log.Write($"OBS stand-in started ({bitrateKbps} Kbps, {fps} FPS)");

        TcpListener? listener = null;
        if (config.Enabled)
        {
            // Listens on the loopback address only, unlike obs-websocket, which by default listens
            // on all network interfaces.
            listener = new TcpListener(IPAddress.Loopback, config.Port);
            listener.Start();
            _ = WebSocketServer.AcceptAsync(listener, config.Password, state);
            Console.WriteLine($"listening on 127.0.0.1:{config.Port}" + (string.IsNullOrEmpty(config.Password) ? "" : " (password)"));
        }
        else
        {
            Console.WriteLine("websocket server disabled in config.json");
        }
        Console.WriteLine("commands: stream start|stop, record start|stop, drop <percent>, quit");

        // The program ends on "quit" or when its input closes (so it never outlives a parent that
        // started it with redirected input).
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var command = string.Join(' ', words);
            if (command == "quit") break;
            if (command == "stream start" && state.SetActive(stream: true, active: true))
            {
                log.Write("==== Streaming Start ===============================================");
                Console.WriteLine("streaming started");
            }
            else if (command == "stream stop" && state.SetActive(stream: true, active: false))
            {
                log.Write("==== Streaming Stop ================================================");
                Console.WriteLine("streaming stopped");
            }
            else if (command == "record start" && state.SetActive(stream: false, active: true))
                Console.WriteLine("recording started");
            else if (command == "record stop" && state.SetActive(stream: false, active: false))
                Console.WriteLine("recording stopped");
            else if (words.Length == 2 && words[0] == "drop" && double.TryParse(words[1].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) && percent is >= 0 and <= 100)
            {
                state.SetDropShare(percent / 100);
                Console.WriteLine($"dropping {percent}% of frames");
            }
            else
            {
                Console.WriteLine($"unchanged: {line.Trim()}");
            }
        }
        listener?.Stop();
        return 0;
    }

    private static bool TryPositive(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
}

/// <summary>obs-websocket's config.json under plugin_config, written with defaults when missing.</summary>
internal sealed record WebSocketConfig(bool Enabled, int Port, string Password)
{
    public static WebSocketConfig Load(string obsRoot)
    {
        var folder = Path.Combine(obsRoot, "plugin_config", "obs-websocket");
        var path = Path.Combine(folder, "config.json");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, new JsonObject { ["server_enabled"] = true, ["server_port"] = 4455, ["server_password"] = "" }.ToJsonString());
        }
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        return new WebSocketConfig(
            json["server_enabled"]?.GetValue<bool>() ?? true,
            json["server_port"]?.GetValue<int>() ?? 4455,
            json["server_password"]?.GetValue<string>() ?? "");
    }
}

/// <summary>OBS's session log in obs-studio/logs, one file a run, each line flushed at once.</summary>
internal sealed class ObsLog : IDisposable
{
    private readonly StreamWriter _writer;

    public ObsLog(string obsRoot)
    {
        var folder = Path.Combine(obsRoot, "logs");
        Directory.CreateDirectory(folder);
        var file = new FileStream(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + ".txt"),
            FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(file, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Write(string text)
    {
        lock (_writer) _writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + ": " + text);
    }

    public void Dispose() => _writer.Dispose();
}

/// <summary>
/// The program's video and outputs. Frames are made at the frame rate from the start, encoded while
/// an output is active, and the given share of them dropped; an active output writes bytes at the
/// bitrate. Counts are brought up to date whenever they are read or changed.
/// </summary>
internal sealed class OutputState(double bitrateKbps, double fps)
{
    private sealed class Output
    {
        public bool Active;
        public DateTime StartedUtc;
        public double Frames, Skipped, Bytes;
    }

    private readonly object _gate = new();
    private readonly Output _stream = new(), _record = new();
    private DateTime _lastUtc = DateTime.UtcNow;
    private double _dropShare, _renderFrames, _encodedFrames, _encoderSkipped;
    private TimeSpan _lastCpu = CpuTime();
    private DateTime _lastCpuUtc = DateTime.UtcNow;

    public bool SetActive(bool stream, bool active)
    {
        lock (_gate)
        {
            var output = stream ? _stream : _record;
            if (output.Active == active) return false;
            Advance();
            output.Active = active;
            if (active)
            {
                output.StartedUtc = DateTime.UtcNow;
                output.Frames = output.Skipped = output.Bytes = 0;
            }
            return true;
        }
    }

    public void SetDropShare(double share)
    {
        lock (_gate) { Advance(); _dropShare = share; }
    }

    /// <summary>The responseData of a request, or null for a request the stand-in does not serve.</summary>
    public JsonObject? Answer(string? requestType)
    {
        lock (_gate)
        {
            Advance();
            // Only these four request types are served, and GetVersion leaves out fields such as
            // availableRequests and platform; every other type gets code 204, while obs-websocket
            // serves many more requests.
            return requestType switch
            {
                "GetStats" => Stats(),
                "GetStreamStatus" => Status(_stream, withStreamFields: true),
                "GetRecordStatus" => Status(_record, withStreamFields: false),
                "GetVersion" => new JsonObject
                {
                    ["obsVersion"] = typeof(OutputState).Assembly.GetName().Version!.ToString(3) + "-standin",
                    ["obsWebSocketVersion"] = "5.0.0",
                },
                _ => null,
            };
        }
    }

    private void Advance()
    {
        var now = DateTime.UtcNow;
        var seconds = (now - _lastUtc).TotalSeconds;
        _lastUtc = now;
        var frames = seconds * fps;
        _renderFrames += frames;
        if (_stream.Active || _record.Active)
        {
            _encodedFrames += frames;
            _encoderSkipped += frames * _dropShare;
        }
        foreach (var output in new[] { _stream, _record })
        {
            if (!output.Active) continue;
            output.Frames += frames;
            output.Skipped += frames * _dropShare;
            output.Bytes += seconds * bitrateKbps * 1000 / 8;
        }
    }

    /// <summary>CPU and memory are the stand-in's own; the render time is its CPU time per frame.</summary>
    private JsonObject Stats()
    {
        var cpu = CpuTime();
        var now = DateTime.UtcNow;
        var wall = (now - _lastCpuUtc).TotalMilliseconds;
        var cpuPercent = wall > 0 ? (cpu - _lastCpu).TotalMilliseconds / wall / Environment.ProcessorCount * 100 : 0;
        _lastCpu = cpu;
        _lastCpuUtc = now;
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        // Unlike obs-websocket's GetStats, availableDiskSpace and the session message counts are
        // left out, renderSkippedFrames is always 0 and activeFps is the fixed rate given on the
        // command line.
        return new JsonObject
        {
            ["cpuUsage"] = cpuPercent,
            ["memoryUsage"] = self.WorkingSet64 / 1024d / 1024d,
            ["activeFps"] = fps,
            ["averageFrameRenderTime"] = _renderFrames >= 1 ? cpu.TotalMilliseconds / _renderFrames : 0,
            ["renderSkippedFrames"] = 0L,
            ["renderTotalFrames"] = (long)_renderFrames,
            ["outputSkippedFrames"] = (long)_encoderSkipped,
            ["outputTotalFrames"] = (long)_encodedFrames,
        };
    }

    private JsonObject Status(Output output, bool withStreamFields)
    {
        var duration = output.Active ? DateTime.UtcNow - output.StartedUtc : TimeSpan.Zero;
        // GetRecordStatus here has no outputPaused field, which obs-websocket includes.
        var status = new JsonObject
        {
            ["outputActive"] = output.Active,
            ["outputTimecode"] = duration.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture),
            ["outputDuration"] = (long)duration.TotalMilliseconds,
            ["outputBytes"] = output.Active ? (long)output.Bytes : 0L,
        };
        if (withStreamFields)
        {
            // Reconnecting is always false and congestion is simply the typed drop share, not a
            // measure of the network as in OBS.
            status["outputReconnecting"] = false;
            status["outputCongestion"] = output.Active ? _dropShare : 0d;
            status["outputSkippedFrames"] = output.Active ? (long)output.Skipped : 0L;
            status["outputTotalFrames"] = output.Active ? (long)output.Frames : 0L;
        }
        return status;
    }

    private static TimeSpan CpuTime()
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        return self.TotalProcessorTime;
    }
}

/// <summary>
/// obs-websocket 5 over a plain TCP listener: the HTTP upgrade, Hello, Identify (with the two-round
/// SHA-256 check when a password is set), Identified, then requests answered from the state.
/// </summary>
internal static class WebSocketServer
{
    public static async Task AcceptAsync(TcpListener listener, string password, OutputState state)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ServeAsync(client, password, state));
        }
    }

    private static async Task ServeAsync(TcpClient client, string password, OutputState state)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var key = await ReadUpgradeKeyAsync(stream);
            if (key == null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n"));
                return;
            }
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            using var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            await SessionAsync(ws, password, state);
        }
        catch (Exception ex) when (ex is IOException or WebSocketException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // The client went away or sent something that is not obs-websocket: the session ends.
        }
    }

    private static async Task SessionAsync(WebSocket ws, string password, OutputState state)
    {
        var hello = new JsonObject { ["obsWebSocketVersion"] = "5.0.0", ["rpcVersion"] = 1 };
        string? salt = null, challenge = null;
        if (!string.IsNullOrEmpty(password))
        {
            salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
        }
        await SendAsync(ws, 0, hello);

        var identify = await ReceiveAsync(ws);
        if (identify?["op"]?.GetValue<int>() != 1)
        {
            await ws.CloseOutputAsync((WebSocketCloseStatus)4007, "Not identified.", CancellationToken.None);
            return;
        }
        if (salt != null)
        {
            var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
            var expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
            if (identify["d"]?["authentication"]?.GetValue<string>() != expected)
            {
                Console.WriteLine("identify refused: wrong password");
                await ws.CloseOutputAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None);
                return;
            }
        }
        // The client's rpcVersion in Identify is never checked and version 1 is always answered;
        // obs-websocket closes with 4010 for a version it does not support.
        await SendAsync(ws, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });

        while (await ReceiveAsync(ws) is { } message)
        {
            // Messages with any op other than 6 are skipped without reply, so Reidentify and
            // request batches go unanswered, and no events are ever sent whatever the client
            // subscribed to, unlike obs-websocket.
            if (message["op"]?.GetValue<int>() != 6) continue;
            var type = message["d"]?["requestType"]?.GetValue<string>();
            var data = state.Answer(type);
            var response = new JsonObject
            {
                ["requestType"] = type,
                ["requestId"] = message["d"]?["requestId"]?.GetValue<string>(),
                ["requestStatus"] = data != null
                    ? new JsonObject { ["result"] = true, ["code"] = 100 }
                    : new JsonObject { ["result"] = false, ["code"] = 204, ["comment"] = "Unknown request type." },
            };
            if (data != null) response["responseData"] = data;
            await SendAsync(ws, 7, response);
        }
    }

    /// <summary>Reads the HTTP upgrade request byte by byte up to its blank line; its WebSocket key, or null.</summary>
    private static async Task<string?> ReadUpgradeKeyAsync(NetworkStream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (head.Length > 16 * 1024 || await stream.ReadAsync(one) == 0) return null;
            head.Append((char)one[0]);
        }
        foreach (var line in head.ToString().Split("\r\n"))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                return line[(colon + 1)..].Trim();
        }
        return null;
    }

    private static async Task SendAsync(WebSocket ws, int op, JsonObject d)
        => await ws.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString()).AsMemory(), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>One whole text message as JSON, or null when the client closes.</summary>
    private static async Task<JsonNode?> ReceiveAsync(WebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JsonNode.Parse(message.ToArray());
        }
    }
}
