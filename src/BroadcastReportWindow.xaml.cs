/*
 * Code-behind for a window that shows one session report through data binding and saves it as a
 * plain-text file at a path the user picks.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace StreamBoost
{
    public partial class BroadcastReportWindow : Window
    {
        private readonly BroadcastSessionReport _report;

        public BroadcastReportWindow(BroadcastSessionReport report)
        {
            InitializeComponent();
            _report = report;
            // Setting the report as DataContext lets the window's bindings read its text
            // properties directly.
            DataContext = report;
        }

        private void OnSaveText(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SaveFileDialog
                {
                    Title = "StreamBoost 방송 리포트 저장",
                    Filter = "텍스트 파일 (*.txt)|*.txt",
                    FileName = $"StreamBoost_Report_{_report.EndedAt:yyyyMMdd_HHmm}.txt",
                    AddExtension = true,
                    DefaultExt = ".txt"
                };

                // Cancelling the dialog returns silently; only a confirmed path is written.
                if (dialog.ShowDialog() != true) return;

                // UTF8Encoding(false) writes no byte-order mark; any failure here or in the dialog
                // is logged and shown as a warning instead of propagating.
                File.WriteAllText(dialog.FileName, _report.ToPlainText(), new UTF8Encoding(false));
                MessageBox.Show("방송 리포트를 저장했습니다.", "StreamBoost",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Error("방송 리포트 저장 오류", exception);
                MessageBox.Show("방송 리포트를 저장하지 못했습니다.", "StreamBoost",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
