using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using MessageBox = System.Windows.MessageBox;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace StreamBoost;

/// <summary>
/// Owns the view model for the whole run: starts it, turns its events into windows, the tray
/// balloon and the live widget, holds the global hotkey and the tray menu, and on exit restores
/// everything before the app shuts down.
/// </summary>
public partial class MainWindow : Window
{
    private const int WmHotkey = 0x0312;
    private const int LiveWidgetHotkeyId = 0x5342;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;

    private readonly MainViewModel _vm;
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    private readonly WinFormsToolStripMenuItem _trayPrimaryItem;
    private readonly WinFormsToolStripMenuItem _trayLiveItem;
    private BroadcastProgressWindow? _progressWindow;
    private LiveWidgetWindow? _liveWidget;
    private HwndSource? _hwndSource;
    private bool _hotkeyRegistered;
    private bool _exitStarted;
    private bool _exitFinished;

    public MainWindow()
    {
        InitializeComponent();
        // Created here, on the UI thread, so its Progress<T> callbacks and awaits come back to it.
        _vm = new MainViewModel();
        DataContext = _vm;
        _vm.BroadcastPreparationStarted += OnBroadcastPreparationStarted;
        _vm.BroadcastPreparationFinished += OnBroadcastPreparationFinished;
        _vm.BroadcastAlertRaised += OnBroadcastAlertRaised;
        _vm.PropertyChanged += OnViewModelPropertyChanged;

        _trayPrimaryItem = new WinFormsToolStripMenuItem(_vm.MainButtonText, null, (_, _) => ExecuteCommand(_vm.PrimaryCommand));
        _trayLiveItem = new WinFormsToolStripMenuItem(_vm.LiveDashboardButtonText, null, (_, _) => ExecuteCommand(_vm.ToggleLiveDashboardCommand));
        var menu = new WinFormsContextMenuStrip();
        menu.Items.Add(new WinFormsToolStripMenuItem("열기", null, (_, _) => ShowMainWindow()));
        menu.Items.Add(_trayPrimaryItem);
        menu.Items.Add(_trayLiveItem);
        menu.Items.Add(new WinFormsToolStripMenuItem("문제 기록", null, (_, _) => OpenIncidentHistory()));
        menu.Items.Add(new WinFormsToolStripMenuItem("로그 폴더", null, (_, _) => ExecuteCommand(_vm.OpenLogsCommand)));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(new WinFormsToolStripMenuItem("종료", null, (_, _) => Close()));
        // The texts and the live item's state are read when the menu opens, so they always match
        // the view model.
        menu.Opening += (_, _) =>
        {
            _trayPrimaryItem.Text = _vm.MainButtonText;
            _trayLiveItem.Text = _vm.LiveDashboardButtonText;
            _trayLiveItem.Enabled = _vm.ToggleLiveDashboardCommand.CanExecute(null);
        };
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Text = "StreamBoost",
            Icon = LoadTrayIcon(),
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        try
        {
            await _vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("시작 준비 중 오류가 발생했습니다.", ex);
        }

        // A crash or hang of the previous run is shown once, after the first screen is ready.
        if (App.PendingIncident is { } incident && !App.IsShuttingDown)
        {
            App.ShowIncident(incident);
        }
    }

    private void OnBroadcastPreparationStarted(object? sender, EventArgs e)
    {
        RunOnUi(() =>
        {
            if (_exitStarted) return;
            // The preparation raises this event outside its try block: a window that fails to
            // open is logged, and the preparation goes on without it.
            try
            {
                _progressWindow?.CloseFromOwner();
                var window = new BroadcastProgressWindow(_vm);
                if (CanOwnWindows) window.Owner = this;
                window.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_progressWindow, window)) _progressWindow = null;
                };
                _progressWindow = window;
                window.Show();
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("방송 준비 진행 창을 열지 못했습니다.", ex);
                _progressWindow = null;
            }
        });
    }

    private void OnBroadcastPreparationFinished(object? sender, BroadcastPreparationFinishedEventArgs e)
    {
        RunOnUi(() =>
        {
            if (_progressWindow is not { } window) return;
            try
            {
                // On success the window stays open with its completion view until the user
                // confirms.
                if (e.Succeeded)
                {
                    window.ShowCompletion();
                }
                else
                {
                    _progressWindow = null;
                    window.CloseFromOwner();
                }
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("방송 준비 진행 창을 정리하지 못했습니다.", ex);
            }
        });
    }

    /// <summary>
    /// Program watchdog alerts arrive from a thread-pool thread, so the balloon is shown through
    /// the Dispatcher.
    /// </summary>
    private void OnBroadcastAlertRaised(object? sender, BroadcastAlertEventArgs e)
    {
        RunOnUi(() =>
        {
            if (_exitStarted) return;
            var icon = e.Signal.Level == "critical"
                ? System.Windows.Forms.ToolTipIcon.Error
                : System.Windows.Forms.ToolTipIcon.Warning;
            // ShowBalloonTip refuses an empty text, so a blank detail falls back to the title.
            var title = string.IsNullOrWhiteSpace(e.Signal.Title) ? "StreamBoost" : e.Signal.Title;
            var text = string.IsNullOrWhiteSpace(e.Signal.Detail) ? title : e.Signal.Detail;
            _trayIcon.ShowBalloonTip(5000, title, text, icon);
        });
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsLiveDashboardMode))
        {
            RunOnUi(UpdateLiveWidget);
        }
        else if (e.PropertyName == nameof(MainViewModel.LiveWidgetSettingsRevision))
        {
            RunOnUi(ApplyLiveWidgetSettings);
        }
    }

    /// <summary>
    /// Live mode swaps the main window for the widget; leaving it closes the widget and brings the
    /// main window back. A failure returns the view model to the normal screen.
    /// </summary>
    private void UpdateLiveWidget()
    {
        if (_exitStarted) return;
        try
        {
            if (_vm.IsLiveDashboardMode)
            {
                if (_liveWidget is null)
                {
                    var widget = new LiveWidgetWindow(_vm);
                    widget.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_liveWidget, widget)) _liveWidget = null;
                    };
                    _liveWidget = widget;
                    widget.Show();
                }
                WindowState = WindowState.Minimized;
            }
            else
            {
                CloseLiveWidget();
                ShowMainWindow();
            }
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("라이브 위젯 전환 오류", ex);
            CloseLiveWidget();
            ShowMainWindow();
            _vm.RecoverLiveWidgetFailure(ex.Message);
        }
    }

    private void ApplyLiveWidgetSettings()
    {
        try
        {
            _liveWidget?.ApplySettings();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("라이브 위젯 설정 적용 오류", ex);
            CloseLiveWidget();
            _vm.RecoverLiveWidgetFailure(ex.Message);
        }
        RegisterLiveWidgetHotkey();
    }

    private void CloseLiveWidget()
    {
        var widget = _liveWidget;
        _liveWidget = null;
        try
        {
            widget?.CloseFromOwner();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("라이브 위젯 닫기 실패: " + ex.Message);
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _hwndSource?.AddHook(WndProc);
        RegisterLiveWidgetHotkey();
    }

    /// <summary>
    /// Registers the widget hotkey from the saved modifiers and key, replacing an earlier
    /// registration. A key taken by another program is only logged.
    /// </summary>
    private void RegisterLiveWidgetHotkey()
    {
        UnregisterLiveWidgetHotkey();
        if (_hwndSource is null || _exitStarted) return;
        var modifiers = _vm.LiveWidgetHotkeyModifiers;
        var keyName = _vm.LiveWidgetHotkeyKey;
        if (!Enum.TryParse<Key>(keyName, true, out var key)) return;
        var flags = ModNoRepeat;
        foreach (var part in modifiers.Split('+'))
        {
            flags |= part switch { "Ctrl" => ModControl, "Alt" => ModAlt, "Shift" => ModShift, _ => 0u };
        }

        _hotkeyRegistered = RegisterHotKey(_hwndSource.Handle, LiveWidgetHotkeyId, flags, (uint)KeyInterop.VirtualKeyFromKey(key));
        if (!_hotkeyRegistered)
        {
            LoggingService.Instance.Warn($"라이브 위젯 단축키 {modifiers}+{keyName}를 등록하지 못했습니다. 다른 프로그램이 사용 중일 수 있습니다.");
        }
    }

    private void UnregisterLiveWidgetHotkey()
    {
        if (!_hotkeyRegistered || _hwndSource is null) return;
        UnregisterHotKey(_hwndSource.Handle, LiveWidgetHotkeyId);
        _hotkeyRegistered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == LiveWidgetHotkeyId)
        {
            handled = true;
            ExecuteCommand(_vm.ToggleLiveDashboardCommand);
        }
        return IntPtr.Zero;
    }

    private static void ExecuteCommand(ICommand command)
    {
        if (command.CanExecute(null)) command.Execute(null);
    }

    /// <summary>
    /// A hidden or minimized main window would hide the windows it owns, so they open on their own.
    /// </summary>
    private bool CanOwnWindows => IsVisible && WindowState != WindowState.Minimized;

    private void ShowMainWindow()
    {
        if (_exitFinished) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
    {
        ShowChild(() => new StreamBoostSettingsWindow(_vm), "설정 창", dialog: true);
    }

    private void OnOpenGuideClick(object sender, RoutedEventArgs e)
    {
        ShowChild(() => new UserGuideWindow(), "사용법 창", dialog: false);
    }

    private void OnOpenIncidentHistoryClick(object sender, RoutedEventArgs e)
    {
        OpenIncidentHistory();
    }

    private void OpenIncidentHistory()
    {
        ShowChild(() => new IncidentHistoryWindow(), "문제 기록 창", dialog: true);
    }

    private void OnOpenBroadcastHistoryClick(object sender, RoutedEventArgs e)
    {
        ShowChild(() => new BroadcastHistoryWindow(_vm.BroadcastHistory.ToArray(), _vm.BroadcastHistoryTrend), "방송 기록 창", dialog: true);
    }

    private void OnOpenReportClick(object sender, RoutedEventArgs e)
    {
        if (_vm.LastBroadcastReport is not { } report) return;
        ShowChild(() => new BroadcastReportWindow(report), "방송 리포트 창", dialog: true);
    }

    /// <summary>
    /// Opens a window over the main window (or centred on screen when the main window is hidden,
    /// e.g. when called from the tray). A failure is logged and told to the user.
    /// </summary>
    private void ShowChild(Func<Window> create, string name, bool dialog)
    {
        if (_exitStarted) return;
        try
        {
            var window = create();
            if (CanOwnWindows)
            {
                window.Owner = this;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            if (dialog) window.ShowDialog();
            else window.Show();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error(name + "을 열지 못했습니다.", ex);
            MessageBox.Show(name + "을 열지 못했습니다.", "StreamBoost", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Closing the main window (its close button or the tray's 종료) ends the app. The first close
    /// is cancelled and the exit runs asynchronously: StreamBoost's temporary changes are restored
    /// by DisposeAsync, which is awaited and never blocked on, and only then does the app shut down.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_exitFinished) return;
        e.Cancel = true;
        _ = ExitAsync();
    }

    private async Task ExitAsync()
    {
        if (_exitStarted) return;
        _exitStarted = true;
        App.BeginShutdown();
        IsEnabled = false;
        Title = "StreamBoost - 원래 상태로 복원 후 종료하는 중...";
        try
        {
            _progressWindow?.CloseFromOwner();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("진행 창 닫기 실패: " + ex.Message);
        }
        _progressWindow = null;
        CloseLiveWidget();
        UnregisterLiveWidgetHotkey();
        _hwndSource?.RemoveHook(WndProc);

        try
        {
            await _vm.DisposeAsync();
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("종료 정리 중 오류가 발생했습니다.", ex);
        }
        finally
        {
            _vm.BroadcastPreparationStarted -= OnBroadcastPreparationStarted;
            _vm.BroadcastPreparationFinished -= OnBroadcastPreparationFinished;
            _vm.BroadcastAlertRaised -= OnBroadcastAlertRaised;
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _exitFinished = true;
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Runs on the UI thread: at once when already there, otherwise queued on the Dispatcher.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// The program's own icon for the tray, or the system application icon when it has none.
    /// </summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon is not null) return icon;
            }
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warn("트레이 아이콘을 읽지 못했습니다: " + ex.Message);
        }
        return System.Drawing.SystemIcons.Application;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
