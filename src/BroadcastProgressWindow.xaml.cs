/*
 * Shows broadcast optimization steps bound to the main view model, can switch to a completion
 * view, and cancels every close attempt until CloseFromOwner or the confirm button allows it.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace StreamBoost;

public partial class BroadcastProgressWindow : Window
{
    private const double StepRowHeight = 34;
    private const int StepColumns = 2;
    private readonly MainViewModel _vm;
    private bool _allowClose;

    public BroadcastProgressWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    /// <summary>
    /// Example: 5 steps in two columns need ceil(2.5)=3 rows, or 102 units of height; zero steps
    /// still reserve one row.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 필요한 행 수로 높이를 계산해 항목이 잘리지 않게 합니다.
        var rows = Math.Max(1, (int)Math.Ceiling(_vm.Steps.Count / (double)StepColumns));
        StepsHost.Height = rows * StepRowHeight;
    }

    public void ShowCompletion()
    {
        ProgressView.Visibility = Visibility.Collapsed;
        CompletionView.Visibility = Visibility.Visible;
    }

    public void CloseFromOwner()
    {
        // The flag is set before Close so OnClosing lets this close through; later calls do
        // nothing.
        if (_allowClose) return;
        _allowClose = true;
        Close();
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        CloseFromOwner();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // 방송 중에는 사용자가 실수로 최적화 창을 닫지 못하게 막습니다.
        if (!_allowClose)
            e.Cancel = true;
    }
}
