// Stand-in for the public speed-test endpoint that InternetSpeedTestService measures against:
// an HTTP server on 127.0.0.1:<port> that answers GET /__down?bytes=N with N bytes and
// POST /__up by reading the whole body. Usage: SpeedTestServer <port>
using System.Net;
using System.Text;

// Each accepted request runs on its own task, so transfers can overlap. A handler that fails is
// logged to stderr and its connection is aborted. The accept loop never ends on its own.
if (args.Length != 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SpeedTestServer <port>");
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

static async Task HandleAsync(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        string path = request.Url!.AbsolutePath;
        if (path == "/__down" && request.HttpMethod == "GET")
        {
            if (!long.TryParse(request.QueryString["bytes"], out long bytes) || bytes < 0)
            {
                await ReplyAsync(response, 400, "bytes must be a number of bytes");
                return;
            }
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes;
            var chunk = new byte[64 * 1024];
            Random.Shared.NextBytes(chunk);
            for (long left = bytes; left > 0; left -= chunk.Length)
                await response.OutputStream.WriteAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, left)));
            response.Close();
        }
        else if (path == "/__up" && request.HttpMethod == "POST")
        {
            var buffer = new byte[64 * 1024];
            long received = 0;
            int read;
            while ((read = await request.InputStream.ReadAsync(buffer)) > 0) received += read;
            await ReplyAsync(response, 200, $"received {received} bytes");
        }
        else
        {
            await ReplyAsync(response, 404, "not found");
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"{request.HttpMethod} {request.Url}: {ex.Message}");
        response.Abort();
    }
}

static async Task ReplyAsync(HttpListenerResponse response, int status, string text)
{
    var body = Encoding.UTF8.GetBytes(text);
    response.StatusCode = status;
    response.ContentType = "text/plain; charset=utf-8";
    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
}
