/*
 * Goes through every running process on a worker thread, kills those whose name is in a
 * case-insensitive set of Game Bar process names, and returns a summary message that is also
 * logged. An error on one process is logged and skipped, while cancellation is checked for each
 * process and propagates to the caller.
 */
namespace StreamBoost;
using System.Diagnostics;

/// <summary>
/// 방송에 필요하지 않은 Xbox Game Bar/캡처 오버레이를 종료합니다.
/// Xbox 기능이 설치되어 있지 않으면 조용히 건너뜁니다.
/// </summary>
public sealed class GameBarOptimizationService
{
    private static readonly HashSet<string> GameBarProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "GameBar",
        "XboxGameBar",
        "GameBarFTServer"
    };

    public Task<string> StopRunningGameBarAsync(CancellationToken token) => Task.Run(() =>
    {
        var stopped = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // HasExited skips processes that ended after the snapshot was taken; an access
                // error it raises is logged by the catch below.
                if (!GameBarProcesses.Contains(process.ProcessName) || process.HasExited) continue;
                // Only the matched process is killed; its child processes are left running.
                process.Kill(entireProcessTree: false);
                stopped.Add(process.ProcessName);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { LoggingService.Instance.Warn("Game Bar 종료를 건너뜁니다: " + process.ProcessName + " - " + exception.Message); }
            finally { process.Dispose(); }
        }

        string message = stopped.Count == 0
            ? "Game Bar가 실행 중이 아니어서 종료할 항목이 없습니다."
            : $"방송 준비: Game Bar 오버레이·캡처 프로세스 {stopped.Count}개를 종료했습니다.";
        LoggingService.Instance.Info(message);
        return message;
    }, token);
}
