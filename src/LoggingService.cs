using System.IO;
using System.Text;

namespace StreamBoost;

/// <summary>
/// Writes one UTF-8 log file a day under LocalApplicationData/StreamBoost/logs. It never throws:
/// callers include catch blocks, the global exception handlers and static constructors.
/// </summary>
public sealed class LoggingService
{
    private static readonly Lazy<LoggingService> LazyInstance = new(() => new LoggingService());
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private readonly object _writeLock = new();

    private LoggingService()
    {
        LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamBoost",
            "logs");
        try
        {
            Directory.CreateDirectory(LogDirectory);
        }
        catch
        {
            // Logging must never stop the program; Write tries again on each entry.
        }
    }

    public static LoggingService Instance => LazyInstance.Value;

    public string LogDirectory { get; }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null)
    {
        Write("ERROR", exception is null ? message : message + Environment.NewLine + exception);
    }

    private void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine;
            string path = Path.Combine(LogDirectory, "streamboost-" + now.ToString("yyyyMMdd") + ".log");
            lock (_writeLock)
            {
                Directory.CreateDirectory(LogDirectory);
                // AppendAllText opens, writes and closes the file, so the line is on disk when
                // the call returns even if the process dies right after.
                File.AppendAllText(path, line, Utf8NoBom);
            }
        }
        catch
        {
            // A full disk or a locked file loses this entry only.
        }
    }
}
