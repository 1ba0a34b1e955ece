/*
 * Settings window bound to the shared MainViewModel. The live widget choices are copied into the
 * combo boxes once at construction and sent back only when the save button is clicked.
 */
using System.Windows;

namespace StreamBoost
{
    // StreamBoostSettingsWindow - 색 조합 + 실시간 모니터 설정
    public partial class StreamBoostSettingsWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public StreamBoostSettingsWindow(MainViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            DataContext = viewModel;

            // 현재 값으로 콤보박스 초기화
            LivePositionCombo.SelectedValue = viewModel.LiveWidgetPosition;
            // Set by hand rather than bound, so these combos change the view model only through
            // the save handler.
            LiveSizeCombo.SelectedValue = viewModel.LiveWidgetSize;
            LiveModifierCombo.SelectedValue = viewModel.LiveWidgetHotkeyModifiers;
            LiveKeyCombo.SelectedValue = viewModel.LiveWidgetHotkeyKey;
        }

        private void OnSaveLiveWidgetSettingsClick(object sender, RoutedEventArgs e)
        {
            // An empty selection falls back to fixed defaults (TopRight, Medium, Ctrl+Shift, L)
            // instead of passing null. Saving leaves the window open.
            var position = LivePositionCombo.SelectedValue?.ToString() ?? "TopRight";
            var size = LiveSizeCombo.SelectedValue?.ToString() ?? "Medium";
            var modifiers = LiveModifierCombo.SelectedValue?.ToString() ?? "Ctrl+Shift";
            var key = LiveKeyCombo.SelectedValue?.ToString() ?? "L";

            _viewModel.UpdateLiveWidgetSettings(position, size, modifiers, key);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
