/*
 * Shows one incident in a window bound to StartupIncidentView, with buttons that copy the share
 * text to the clipboard or open the log folder. Failures in either button are logged and never
 * escape the click handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace StreamBoost
{
    // 상태 알림창 - 기록 복사와 로그 폴더 열기를 제공한다.
    public partial class StartupIncidentWindow : Window
    {
        readonly StartupIncidentView _view;

        public StartupIncidentWindow(StartupIncident incident)
        {
            InitializeComponent();
            _view = new StartupIncidentView(incident);
            DataContext = _view;
        }

        void OnCopyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw while another process holds the clipboard; the user
                // is then pointed to the log folder button.
                Clipboard.SetText(_view.ShareText);
                MessageBox.Show(this, "기록을 복사했습니다. 필요한 곳에 붙여넣기 하세요.", "StreamBoost",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("기록 복사 실패: " + ex.Message);
                MessageBox.Show(this, "기록을 복사하지 못했습니다. 아래 [로그 폴더 열기]를 이용해주세요.", "StreamBoost",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        void OnOpenLogFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = _view.RawLogDirectory;
                // Only a missing folder gets a message; any other failure is logged with nothing
                // shown to the user.
                if (!Directory.Exists(folder))
                {
                    MessageBox.Show(this, "로그 폴더를 찾지 못했습니다.", "StreamBoost", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // UseShellExecute lets the shell open the folder in the file browser instead of
                // treating the path as a program to run.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("로그 폴더 열기 실패: " + ex.Message);
            }
        }

        void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
