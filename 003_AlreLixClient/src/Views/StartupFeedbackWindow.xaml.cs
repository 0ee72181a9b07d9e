/*
 * Shows either a loading message or an error panel during startup. Both public methods run their
 * UI work through Dispatcher.Invoke, so they can be called from any thread.
 * ShowErrorAndAwaitDismissAsync returns a task that completes when the user presses OK or
 * CloseSafe runs, which lets startup code wait for the user before going on.
 */
using System.Threading.Tasks;
using System.Windows;

namespace AlreLix.Client.Views
{
    public partial class StartupFeedbackWindow : Window
    {
        private TaskCompletionSource<bool>? _dismissTcs;

        public StartupFeedbackWindow()
        {
            InitializeComponent();
        }

        public void SetLoadingMessage(string message)
        {
            Dispatcher.Invoke(() =>
            {
                TxtLoadingMessage.Text = message;
                LoadingPanel.Visibility = Visibility.Visible;
                ErrorPanel.Visibility = Visibility.Collapsed;
            });
        }

        public Task ShowErrorAndAwaitDismissAsync(string errorMessage)
        {
            // RunContinuationsAsynchronously stops the awaiting code from running inline inside
            // the OK click handler or the Invoke call that completes the task.
            _dismissTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.Invoke(() =>
            {
                TxtErrorMessage.Text = errorMessage;
                LoadingPanel.Visibility = Visibility.Collapsed;
                ErrorPanel.Visibility = Visibility.Visible;
                if (!this.IsVisible)
                {
                    Show();
                }
                Activate();
            });
            return _dismissTcs.Task;
        }

        public void CloseSafe()
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // The task completes before Close, so a waiter is released even if Close
                    // throws. TrySetResult makes a later completion from OnOkClick harmless.
                    _dismissTcs?.TrySetResult(true);
                    Close();
                }
                catch
                {
                }
            });
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            _dismissTcs?.TrySetResult(true);
            try
            {
                Close();
            }
            catch
            {
            }
        }
    }
}
