using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StreamBoost;

public sealed record ProcessRunResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool Started);

public static class HiddenProcessRunner
{
    // Distinct exit codes so callers can tell a cancelled step from one that timed out,
    // and so steps left running in the background are not mistaken for a failure.
    public const int ExitCodeCancelled = -2;
    public const int ExitCodeTimedOut = -3;

    public static async Task<ProcessRunResult> RunAsync(
        string fileName,
        string arguments,
        TimeSpan timeout,
        CancellationToken token = default,
        bool allowDuringLive = true)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // The output and error callbacks run on thread-pool threads, possibly at the same time as
        // each other and as the final read, so both builders are only touched under this lock.
        var outputLock = new object();

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                lock (outputLock) stdout.AppendLine(e.Data);
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                lock (outputLock) stderr.AppendLine(e.Data);
            }
        };

        try
        {
            if (!process.Start())
            {
                process.Dispose();
                return new ProcessRunResult(-1, "", "프로세스를 시작할 수 없습니다.", false);
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            Task waitTask = process.WaitForExitAsync();
            Task timeoutTask = Task.Delay(timeout);
            // A token that can never be cancelled still gets a task that never finishes, so
            // WhenAny always races exactly three tasks. The delay listens through a linked source
            // that is disposed when the run ends, so no registration stays on the caller's token.
            using var cancelSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            Task cancelTask = token.CanBeCanceled
                ? Task.Delay(Timeout.InfiniteTimeSpan, cancelSource.Token)
                : Task.Delay(Timeout.InfiniteTimeSpan);

            // Only one of the three outcomes is acted on; the timeout and cancellation delays are
            // left pending and simply never observed.
            Task completed = await Task.WhenAny(waitTask, timeoutTask, cancelTask);

            if (completed == waitTask)
            {
                await waitTask;
                // WaitForExitAsync can finish before the redirected streams have delivered their
                // last lines; the parameterless WaitForExit also waits for the end of both
                // streams, so the buffers are complete before they are read.
                try { process.WaitForExit(); } catch { }
                string output;
                string error;
                lock (outputLock)
                {
                    output = stdout.ToString();
                    error = stderr.ToString();
                }
                int exitCode = process.ExitCode;
                process.Dispose();
                return new ProcessRunResult(exitCode, output, error, true);
            }

            if (completed == cancelTask)
            {
                if (allowDuringLive)
                {
                    TryTerminate(process);
                    // Termination is best effort: waiting for the exit is capped at five seconds,
                    // and a failure or a timeout there is ignored so the cancellation is still
                    // rethrown.
                    try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
                    process.Dispose();
                    // Cancellation is never folded into "success"; the caller decides how to treat it.
                    throw new OperationCanceledException(token);
                }

                // Windows maintenance steps must not be treated as failures just because the
                // user cancelled the wrapper. The child keeps running detached so it can finish.
                DisposeWhenExitedAsync(process);
                return new ProcessRunResult(
                    ExitCodeCancelled,
                    "",
                    "사용자 중단 요청을 받았습니다. 현재 Windows 유지관리 단계는 백그라운드에서 마무리될 수 있습니다.",
                    Started: true);
            }

            // Reached only when the timeout task won the race.
            if (allowDuringLive)
            {
                TryTerminate(process);
                // The wait is capped at five seconds here too; the partial output is whatever
                // arrived by then.
                try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
                string partialOutput;
                string partialError;
                lock (outputLock)
                {
                    partialOutput = stdout.ToString();
                    partialError = stderr.ToString();
                }
                process.Dispose();
                return new ProcessRunResult(
                    ExitCodeTimedOut,
                    partialOutput,
                    partialError + "작업 제한 시간을 초과했습니다.",
                    Started: true);
            }

            // Without termination the child keeps running, so no partial output is returned, and
            // the process object is disposed only once it exits.
            DisposeWhenExitedAsync(process);
            return new ProcessRunResult(
                ExitCodeTimedOut,
                "",
                "작업 제한 시간을 초과했습니다. Windows 유지관리 작업이 백그라운드에서 마무리될 수 있습니다.",
                Started: true);
        }
        catch (OperationCanceledException)
        {
            try { process.Dispose(); } catch { }
            throw;
        }
        catch (Exception ex)
        {
            try { process.Dispose(); } catch { }
            LoggingService.Instance.Error("숨김 명령 실행 실패: " + fileName, ex);
            // Started is false so callers can tell this failure apart from a tool that ran and
            // returned -1 itself.
            return new ProcessRunResult(-1, "", ex.Message, false);
        }
    }

    private static void TryTerminate(Process process)
    {
        try
        {
            // Killing the entire tree also stops any helpers the tool started, which would
            // otherwise outlive it.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch { }
    }

    /// <summary>
    /// Keeps a detached child alive until it exits, then disposes it — used when we deliberately
    /// stop *waiting* for it but must not kill it.
    /// </summary>
    private static async Task DisposeWhenExitedAsync(Process process)
    {
        try
        {
            await process.WaitForExitAsync();
        }
        catch { }
        finally
        {
            try { process.Dispose(); } catch { }
        }
    }
}
