/*
 * A fixed-size live widget bound to MainViewModel. It is sized and placed in a corner of the
 * screen work area from the view model's size and position settings. Its settings button opens
 * LiveWidgetSettingsWindow and passes the chosen values to the view model. A user close is
 * cancelled and becomes a toggle out of live dashboard mode. Only CloseFromOwner or app shutdown
 * really closes it.
 */
using System;
using System.Windows;

namespace StreamBoost;

public partial class LiveWidgetWindow : Window {
    private readonly MainViewModel _vm;
    private bool _allowClose;

    public LiveWidgetWindow(MainViewModel vm) {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    /// <summary>
    /// A layout failure on load is logged and handed to the view model's recovery method instead of
    /// crashing the window.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) {
        try {
            ApplySettings();
        } catch (Exception ex) {
            LoggingService.Instance.Error("라이브 위젯 초기 배치 오류", ex);
            _vm.RecoverLiveWidgetFailure(ex.Message);
        }
    }

    public void ApplySettings() {
        var area = SystemParameters.WorkArea;
        var size = GetWidgetSize(_vm.LiveWidgetSize);
        // Clamps to the work area: Large (1320 wide) on a 1280-wide work area gives 1280.
        var width = Math.Min(size.Width, Math.Max(1, area.Width));
        var height = Math.Min(size.Height, Math.Max(1, area.Height));
        // The old limits are cleared first so the new Width and Height aren't clamped by the
        // previous lock, then Min and Max are set equal to fix the size.
        MinWidth = 0;
        MinHeight = 0;
        MaxWidth = double.PositiveInfinity;
        MaxHeight = double.PositiveInfinity;
        Width = width;
        Height = height;
        MinWidth = width;
        MaxWidth = width;
        MinHeight = height;
        MaxHeight = height;
        Position(area, width, height, _vm.LiveWidgetPosition);
    }

    /// <summary>
    /// Any unrecognised size string gets the Medium dimensions.
    /// </summary>
    private static (double Width, double Height) GetWidgetSize(string size)
        => size switch {
            "Small" => (660, 62),
            "Large" => (1320, 104),
            _ => (1000, 74)
        };

    private void Position(Rect area, double width, double height, string position) {
        // An unrecognised position places the widget at the top right.
        var (left, top) = position switch {
            "TopLeft" => (area.Left, area.Top),
            "BottomLeft" => (area.Left, area.Bottom - height),
            "BottomRight" => (area.Right - width, area.Bottom - height),
            _ => (area.Right - width, area.Top)
        };

        // Keeps the window inside the work area on both axes.
        Left = Math.Max(area.Left, Math.Min(left, area.Right - width));
        Top = Math.Max(area.Top, Math.Min(top, area.Bottom - height));
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) {
        try {
            var window = new LiveWidgetSettingsWindow(_vm.LiveWidgetPosition, _vm.LiveWidgetSize,
                _vm.LiveWidgetHotkeyModifiers, _vm.LiveWidgetHotkeyKey) {
                Owner = this
            };
            // A null or false dialog result leaves the settings unchanged.
            if (!window.ShowDialog().GetValueOrDefault()) {
                return;
            }

            _vm.UpdateLiveWidgetSettings(window.SelectedPosition, window.SelectedSize, window.SelectedModifiers, window.SelectedKey);
        } catch (Exception ex) {
            LoggingService.Instance.Error("라이브 위젯 설정 창 오류", ex);
        }
    }

    public void CloseFromOwner() {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Runs on every close attempt; the _allowClose flag set by CloseFromOwner or app shutdown lets
    /// the close go ahead.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
        if (_allowClose || App.IsShuttingDown) {
            return;
        }

        e.Cancel = true;
        // Leaves dashboard mode only if the command can run and that mode is on.
        if (_vm.ToggleLiveDashboardCommand.CanExecute(null) && _vm.IsLiveDashboardMode) {
            _vm.ToggleLiveDashboardCommand.Execute(null);
        }
    }
}
