/*
 * Runs the uninstall wizard. A confirm click hides the confirm panel, runs
 * UninstallManager.ExecuteUninstall on a worker thread with the keep-credentials choice, and shows
 * each status message it reports. After a short pause the complete panel appears, and the same
 * button then exits the application.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using AlreLix.Setup.Services;

namespace AlreLix.Setup
{
    /// <summary>
    /// 卸载向导窗口
    /// </summary>
    public partial class UninstallWindow : Window
    {
        /// <summary>
        /// Set once uninstall finishes, so the confirm button becomes an exit button.
        /// </summary>
        private bool _isComplete;

        public UninstallWindow()
        {
            InitializeComponent();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (_isComplete)
            {
                Application.Current.Shutdown();
                return;
            }

            // Read on the UI thread before the work starts, because the worker thread cannot
            // access the checkbox.
            bool keepCreds = ChkKeepCredentials.IsChecked == true;

            // 切换到进度
            PanelConfirm.Visibility = Visibility.Collapsed;
            PanelProgress.Visibility = Visibility.Visible;
            BtnCancel.Visibility = Visibility.Collapsed;
            BtnConfirm.IsEnabled = false;

            await Task.Run(() => UninstallManager.ExecuteUninstall(keepCreds, status =>
            {
                // Status callbacks arrive on the worker thread, so the text is set through the
                // dispatcher.
                Dispatcher.Invoke(() => TxtStatus.Text = status);
            }));

            await Task.Delay(1000);

            // 切到完成
            PanelProgress.Visibility = Visibility.Collapsed;
            PanelComplete.Visibility = Visibility.Visible;
            BtnConfirm.Content = "退出";
            BtnConfirm.Background = (System.Windows.Media.Brush)FindResource("AccentBrush");
            BtnConfirm.IsEnabled = true;
            _isComplete = true;
        }
    }
}
