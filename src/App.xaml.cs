// 앱 시작/종료 라이프사이클.
// 예기치 않은 예외가 나도 앱이 통째로 죽지 않고 로그만 남기도록 방어.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace StreamBoost;

public partial class App : Application
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide kernel namespace, so instances in
    /// other Windows sessions also see it.
    /// </summary>
    public const string SingleInstanceMutexName = "Global\\StreamBoost.App.Singleton";
    private static int _shutdownStarted;
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex and holds it; OnExit releases it only in that
    /// case.
    /// </summary>
    private bool _ownsSingleInstanceMutex;

    public static StartupIncident? PendingIncident { get; private set; }

    public static bool IsShuttingDown => Volatile.Read(ref _shutdownStarted) == 1;

    public static void BeginShutdown()
    {
        // Exchange returns the prior value, so only the first caller logs, and OnExit calling
        // again after an earlier call adds nothing.
        if (Interlocked.Exchange(ref _shutdownStarted, 1) == 0)
        {
            LoggingService.Instance.Info("StreamBoost 정상 종료를 시작합니다.");
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // With initiallyOwned true, the out flag is true only if the mutex did not exist yet;
            // a second instance gets false and no ownership.
            _singleInstanceMutex = new Mutex(
                true,
                SingleInstanceMutexName,
                out _ownsSingleInstanceMutex);

            if (!_ownsSingleInstanceMutex)
            {
                MessageBox.Show(
                    "StreamBoost가 이미 실행 중입니다.\n기존 창을 확인해주세요.",
                    "StreamBoost",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Returns before the exception handlers and the session sentinel are set up.
                Shutdown();
                return;
            }
        }
        catch (Exception ex)
        {
            // If the mutex cannot be created, startup continues without the single-instance check
            // instead of failing.
            LoggingService.Instance.Warn("단일 실행 확인을 건너뜁니다: " + ex.Message);
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        LoggingService.Instance.Info("StreamBoost " + AppVersionInfo.Display + " 시작");

        // 이전 실행이 비정상 종료됐는지 확인
        PendingIncident = SessionSentinel.Instance.Begin();
        // A non-null result means the previous run did not end cleanly; it is kept in
        // PendingIncident for other code to read and appended to the incident history.
        if (PendingIncident is not null)
        {
            LoggingService.Instance.Warn(
                $"이전 실행이 정상 종료되지 않았습니다: {PendingIncident.Kind}");
            IncidentHistoryService.Instance.Append(PendingIncident);
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Setting the flag first makes any exception handler still running during teardown treat
        // its exception as benign.
        BeginShutdown();

        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;

        try
        {
            // ReleaseMutex throws when the calling thread does not own the mutex, so a non-owning
            // instance skips it.
            if (_ownsSingleInstanceMutex)
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
        }
        catch
        {
            // 운영체제가 종료 중일 수 있으므로 무시한다.
        }
        finally
        {
            try { _singleInstanceMutex?.Dispose(); } catch { }
            _singleInstanceMutex = null;
            _ownsSingleInstanceMutex = false;
        }

        SessionSentinel.Instance.MarkCleanExit();
        LoggingService.Instance.Info("StreamBoost 정상 종료가 완료되었습니다.");
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Benign or shutdown-time exceptions are logged as warnings and marked handled, so the
        // dispatcher keeps running without showing an incident.
        if (IsShuttingDown || IsBenignCancellation(e.Exception))
        {
            LoggingService.Instance.Warn(
                "종료/취소 과정의 정상 예외를 무시했습니다: " +
                e.Exception.GetType().Name + " - " + e.Exception.Message);
            e.Handled = true;
            return;
        }

        LoggingService.Instance.Error(
            "UI 처리 중 예기치 않은 오류가 발생했습니다.",
            e.Exception);
        // Marked handled before the incident is built, so the UI keeps running after the incident
        // dialog closes.
        e.Handled = true;

        var incident = SessionSentinel.Instance.BuildLiveIncident(
            "화면 동작 처리",
            e.Exception);
        IncidentHistoryService.Instance.Append(incident);
        ShowIncident(incident);
    }

    public static void ShowIncident(StartupIncident incident)
    {
        try
        {
            // ShowDialog 내부에서 이벤트를 다시 펌프하므로 재진입 가드는 걸지 않는다.
            var window = new StartupIncidentWindow(incident);
            var owner = Application.Current?.MainWindow;
            // WPF rejects an owner window that has not been shown, and a window cannot own itself.
            if (owner is not null && owner.IsLoaded && !ReferenceEquals(owner, window))
            {
                window.Owner = owner;
            }

            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // Falls back to a plain message box showing the incident headline and summary.
            LoggingService.Instance.Error("문제 기록 창을 열지 못했습니다.", ex);

            try
            {
                MessageBox.Show(
                    incident.Headline + Environment.NewLine + Environment.NewLine + incident.Summary,
                    "StreamBoost",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
                // 이 시점에는 UI를 띄울 수 없을 수 있으므로 로그만 남긴다.
            }
        }
    }

    private static void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // Thrown objects that are not Exception instances are ignored.
        if (e.ExceptionObject is not Exception ex)
        {
            return;
        }

        // These event args offer no way to mark the exception handled, so this handler only
        // chooses between a warning and an error log.
        if (IsShuttingDown || IsBenignCancellation(ex))
        {
            LoggingService.Instance.Warn(
                "종료 과정의 시스템 예외를 무시했습니다: " +
                ex.GetType().Name + " - " + ex.Message);
            return;
        }

        LoggingService.Instance.Error("처리되지 않은 시스템 오류가 발생했습니다.", ex);
    }

    private static void OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        if (IsShuttingDown || IsBenignCancellation(e.Exception))
        {
            LoggingService.Instance.Warn(
                "종료/취소 과정의 백그라운드 예외를 정리했습니다: " +
                e.Exception.GetType().Name);
            e.SetObserved();
            return;
        }

        LoggingService.Instance.Error("백그라운드 작업 오류가 발생했습니다.", e.Exception);
        e.SetObserved();
    }

    /// <summary>
    /// Recursive: an AggregateException counts only when every inner exception is benign, and any
    /// other exception counts when its inner chain reaches a benign one.
    /// </summary>
    private static bool IsBenignCancellation(Exception ex)
    {
        if (ex is OperationCanceledException or
            TaskCanceledException or
            ObjectDisposedException)
        {
            return true;
        }

        if (ex is AggregateException aggregate)
        {
            // Example: a TaskCanceledException plus an IOException gives false, while an
            // AggregateException with no inner exceptions gives true, since All is true on an
            // empty list.
            return aggregate.InnerExceptions.All(IsBenignCancellation);
        }

        return ex.InnerException is not null && IsBenignCancellation(ex.InnerException);
    }
}
