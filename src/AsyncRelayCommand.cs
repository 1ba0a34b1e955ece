/*
 * Runs an asynchronous delegate as an ICommand and blocks a second start while a run is in
 * progress. Execute sets the running flag and raises CanExecuteChanged before awaiting, then
 * clears the flag and raises it again in finally, so bound controls disable and re-enable.
 */
using System.Windows.Input;

namespace StreamBoost;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // With no predicate, the command counts as executable.
        return !_running && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        catch (OperationCanceledException)
        {
            // 사용자가 취소했거나 앱이 종료되는 정상 흐름입니다.
        }
        catch (ObjectDisposedException) when (App.IsShuttingDown)
        {
            // 창/백그라운드 서비스가 정리되는 도중 발생한 종료 레이스입니다.
        }
        catch (Exception ex)
        {
            // Other failures are logged and not rethrown, since nothing awaits this async void
            // method.
            LoggingService.Instance.Error("비동기 명령 처리 중 오류가 발생했습니다.", ex);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
