/*
 * Shows the first-activation pairing code for a screen with no teacher yet, plus a QR code for
 * teacher registration. Loaded and Initialize call FetchPairingSessionAsync when no unexpired code
 * is held. It requests a FirstActivation session over IPC and passes the result to
 * ApplyPairingSession, which either stores the expiry and starts a one-second countdown or shows
 * an error. State snapshots trigger no fetch here, so after expiry a new code comes from the
 * refresh button or from the view loading again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using AlreLix.Client.Services;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;

namespace AlreLix.Client.Views
{
    public partial class UnboundDeviceView : UserControl
    {
        private IpcClient? _ipcClient;
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// MinValue means no code has been received yet; Loaded fetches when this is MinValue or in
        /// the past.
        /// </summary>
        private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Set before the first await and cleared in finally, so overlapping triggers on the same
        /// thread produce one request.
        /// </summary>
        private bool _isRequesting = false;

        /// <summary>
        /// Public so FirstPairingView can encode the same registration address in its QR code.
        /// </summary>
        public const string RegisterUrl = "https://portal.example/login?mode=register&returnTo=%2Fteacher%3Ftab%3Dscreens";

        public UnboundDeviceView()
        {
            InitializeComponent();
            RegisterQrImage.Source = QrCodeImageService.GenerateQrBitmap(RegisterUrl, 20);

            Loaded += (s, e) =>
            {
                // Fetches only when there is no live code, else resumes its countdown. Before
                // Initialize, the fetch returns at once on the null client.
                if (_expiresAt == DateTimeOffset.MinValue || DateTimeOffset.UtcNow >= _expiresAt)
                {
                    _ = FetchPairingSessionAsync(forceFresh: false);
                }
                else
                {
                    _countdownTimer?.Start();
                }
            };

            // Pauses the countdown, keeping the timer so Loaded can resume it.
            Unloaded += (s, e) => _countdownTimer?.Stop();
        }

        public void Initialize(IpcClient ipcClient)
        {
            _ipcClient = ipcClient;
            // If Loaded already fired, its fetch returned on the null client, so the first fetch
            // starts here.
            if (IsLoaded)
            {
                _ = FetchPairingSessionAsync(forceFresh: false);
            }
        }

        public void ApplyState(ClientStateSnapshotDto state)
        {
        }

        public void ApplyPairingSession(PairingSessionDto? session)
        {
            if (session == null)
            {
                // A null session leaves the current code and countdown untouched.
                return;
            }

            if (session.State == PairingSessionState.Active && !string.IsNullOrEmpty(session.Code))
            {
                string code = session.Code;
                // Eight-character codes split into two groups of four with two spaces, so ABCD1234
                // shows as "ABCD  1234"; any other length is shown unchanged.
                string formatted = code.Length == 8 ? $"{code.Substring(0, 4)}  {code.Substring(4, code.Length - 4)}" : code;
                PairingCodeText.Text = formatted;
                _expiresAt = session.ExpiresAt;

                ErrorMessageText.Visibility = Visibility.Collapsed;
                StartCountdownTimer();
            }
            else
            {
                // A non-active state or an empty code stops the countdown, shows a dashed
                // placeholder, and shows the session's error text or a generic one.
                StopTimer();
                PairingCodeText.Text = "--------";
                ErrorMessageText.Text = session.ErrorMessage ?? "获取配对码失败，请重试";
                ErrorMessageText.Visibility = Visibility.Visible;

                CountdownText.Text = "等待重新获取";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            }
        }

        private async Task FetchPairingSessionAsync(bool forceFresh)
        {
            if (_isRequesting || _ipcClient == null) return;

            _isRequesting = true;
            // The button is disabled for the whole request and re-enabled in finally, whether the
            // call succeeds, returns null or throws.
            RefreshCodeButton.IsEnabled = false;

            try
            {
                CountdownText.Text = "正在获取最新配对码…";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
                ErrorMessageText.Visibility = Visibility.Collapsed;

                var session = await _ipcClient.RequestPairingSessionAsync(PairingPurpose.FirstActivation, forceFresh);
                ApplyPairingSession(session);
            }
            catch (Exception ex)
            {
                StopTimer();
                PairingCodeText.Text = "--------";
                ErrorMessageText.Text = $"获取配对码异常: {ex.Message}";
                ErrorMessageText.Visibility = Visibility.Visible;

                CountdownText.Text = "请求异常，请点击重试";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            }
            finally
            {
                _isRequesting = false;
                RefreshCodeButton.IsEnabled = true;
            }
        }

        private async void OnRefreshCodeClick(object sender, RoutedEventArgs e)
        {
            // Only this path forces a new session; the automatic fetches pass false.
            await FetchPairingSessionAsync(forceFresh: true);
        }

        private void StartCountdownTimer()
        {
            // Dropping the old timer keeps a single ticker, and the immediate redraw avoids a
            // stale display before the first tick.
            StopTimer();
            UpdateCountdownDisplay();

            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += (s, e) => UpdateCountdownDisplay();
            _countdownTimer.Start();
        }

        private void UpdateCountdownDisplay()
        {
            TimeSpan remaining = _expiresAt - DateTimeOffset.UtcNow;
            // The cast truncates: 299.4 s gives 299, shown as 04:59, and anything under one second
            // counts as expired.
            int totalSeconds = (int)remaining.TotalSeconds;

            if (totalSeconds <= 0)
            {
                // The expired timer is released and no new code is requested automatically; the
                // user must refresh or the view must load again.
                StopTimer();
                CountdownText.Text = "配对码已失效，请点击重新获取";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                return;
            }

            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;

            CountdownText.Text = $"有效时间剩余：{minutes:D2}:{seconds:D2}";
            CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
        }

        public void StopTimer()
        {
            // Nulling the field leaves the Loaded handler nothing to restart.
            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                _countdownTimer = null;
            }
        }
    }
}
