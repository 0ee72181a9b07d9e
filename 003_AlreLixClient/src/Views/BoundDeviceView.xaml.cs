/*
 * Shows the pairing code that lets another teacher join an already bound screen, along with a
 * restriction banner, cloud status and bound-teacher count. ApplyState draws a state snapshot.
 * ApplyState, the Loaded handler and Initialize all call FetchPairingCodeAsync when no unexpired
 * code is held. The fetch asks the IPC client for an AddTeacher session and passes the result to
 * ApplyPairingSession. A valid session stores its expiry and starts a one-second DispatcherTimer
 * that redraws the countdown until it reaches zero. Initialize must supply the client first; until
 * then every fetch returns at once.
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
using AlreLix.Shared.Utils;

namespace AlreLix.Client.Views
{
    public partial class BoundDeviceView : UserControl
    {
        /// <summary>
        /// Set by Initialize; while it is null, FetchPairingCodeAsync returns without doing
        /// anything.
        /// </summary>
        private IpcClient? _ipcClient;
        private ClientStateSnapshotDto? _currentState;

        private DispatcherTimer? _pairingTimer;
        /// <summary>
        /// Expiry of the code on screen. MinValue means no code has been received yet, and the
        /// Loaded handler and ApplyState treat MinValue or a past time as the cue to fetch.
        /// </summary>
        private DateTimeOffset _pairingExpiresAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Single-flight guard, set before the first await and cleared in finally. Overlapping
        /// triggers from Loaded, Initialize, ApplyState and the refresh button on the same thread
        /// therefore collapse into one IPC request.
        /// </summary>
        private bool _isRequestingPairing = false;

        public const string LoginScreensUrl = "https://portal.example/login?returnTo=%2Fteacher%3Ftab%3Dscreens";

        /// <summary>
        /// These properties start as standalone elements, so ApplyState can write to them even if
        /// no caller has assigned a displayed element.
        /// </summary>
        public TextBlock CloudStatusHeadline { get; set; } = new TextBlock();
        public TextBlock BoundTeacherSummaryText { get; set; } = new TextBlock();
        public FrameworkElement AddTeacherDrawer { get; set; } = new Border();
        public TextBlock AddTeacherCodeText { get; set; } = new TextBlock();
        public TextBlock AddTeacherCountdownText { get; set; } = new TextBlock();

        public BoundDeviceView()
        {
            InitializeComponent();

            // Fetches only when there is no live code, so reloading the view keeps an unexpired
            // code and resumes its countdown. If Initialize has not run yet, the fetch returns at
            // once because the client is null.
            Loaded += (s, e) =>
            {
                if (_pairingExpiresAt == DateTimeOffset.MinValue || DateTimeOffset.UtcNow >= _pairingExpiresAt)
                {
                    _ = FetchPairingCodeAsync();
                }
                else
                {
                    _pairingTimer?.Start();
                }
            };

            // Pauses the countdown, keeping the timer so Loaded can resume it.
            Unloaded += (s, e) => _pairingTimer?.Stop();
        }

        public void Initialize(IpcClient ipcClient)
        {
            _ipcClient = ipcClient;
            // If the view is already loaded, its Loaded handler has fired and its fetch returned
            // on the null client, so the first fetch has to start here; otherwise Loaded starts
            // it.
            if (IsLoaded)
            {
                _ = FetchPairingCodeAsync();
            }
        }

        public void ApplyState(ClientStateSnapshotDto state)
        {
            // The restriction banner below comes from the first matching branch: expiry beats
            // revocation, revocation beats reprovisioning, and reprovisioning beats untrusted
            // time. Each branch matches either the enum or the matching status string, and
            // anything else hides the banner.
            _currentState = state;

            // 1. 处理受限/异常横幅展示
            if (state.RestrictionState == OperationalRestrictionState.ExpiredRestricted || state.RestrictionState == OperationalRestrictionState.ExpiredGracePeriod || state.LicenseStatus == "ExpiredRestricted")
            {
                RestrictionBanner.Visibility = Visibility.Visible;
                RestrictionTitleText.Text = "授权已到期 · 普通通知接收已暂停";
                RestrictionDetailText.Text = "请任课教师登录教师 Web 工作台办理续期或更新授权。";
            }
            else if (state.RestrictionState == OperationalRestrictionState.RevokedRestricted || state.LicenseStatus == "RevokedRestricted")
            {
                RestrictionBanner.Visibility = Visibility.Visible;
                RestrictionTitleText.Text = "授权已被管理员撤回 · 通知服务已暂停";
                RestrictionDetailText.Text = "请联系学校管理员或在 Web 工作台重新分配授权。";
            }
            else if (state.RestrictionState == OperationalRestrictionState.ReprovisionRequired || state.ProvisioningState == "ReprovisionRequired")
            {
                RestrictionBanner.Visibility = Visibility.Visible;
                RestrictionTitleText.Text = "设备配置需重新验证 · 请在教师工作台重新关联";
                RestrictionDetailText.Text = "大屏安全凭据已重置，请任课教师在 Web 工作台操作。";
            }
            else if (state.RestrictionState == OperationalRestrictionState.TimeUntrusted || state.LicenseStatus == "TimeUntrusted")
            {
                RestrictionBanner.Visibility = Visibility.Visible;
                RestrictionTitleText.Text = "系统时间状态校验中 · 后台正在同步";
                RestrictionDetailText.Text = "请检查大屏系统时间是否准确，后台服务正在尝试自动校准。";
            }
            else
            {
                RestrictionBanner.Visibility = Visibility.Collapsed;
            }

            // 2. 更新云端状态徽章
            if (state.CloudConnected)
            {
                CloudDotText.Text = "● 云端在线";
                CloudDotText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A"));
                CloudDotBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCFCE7"));
                CloudDotBadge.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#86EFAC"));
            }
            else
            {
                CloudDotText.Text = "○ 云端离线";
                CloudDotText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                CloudDotBadge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2"));
                CloudDotBadge.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5"));
            }

            // 3. 更新内部视图云端状态文本
            if (state.CloudConnected)
            {
                CloudStatusHeadline.Text = "● 云端在线";
            }
            else if (state.RealtimeChannelState == "Reconnecting")
            {
                // This text appears only when the cloud is not connected, because the connected
                // branch is checked first.
                CloudStatusHeadline.Text = "云端连接恢复中";
            }
            else
            {
                CloudStatusHeadline.Text = "云端离线";
            }

            // 4. 显示已绑定的教师摘要
            BoundTeacherSummaryText.Text = $"已绑定 {state.BoundTeacherCount} 位任课教师";

            // 5. 如果过期或未请求过，刷新配对码
            if (_pairingExpiresAt == DateTimeOffset.MinValue || DateTimeOffset.UtcNow >= _pairingExpiresAt)
            {
                // Each snapshot re-checks expiry, so an expired code is replaced when the next
                // state arrives, even though the countdown itself never fetches.
                _ = FetchPairingCodeAsync();
            }
        }

        public void ApplyPairingSession(PairingSessionDto? session)
        {
            if (session == null)
            {
                // A null session changes nothing: the current code, expiry and countdown stay as
                // they were.
                return;
            }

            if (session.State == PairingSessionState.Active && !string.IsNullOrEmpty(session.Code))
            {
                string code = session.Code;
                // The expiry is stored before StartPairingTimer runs, so its first redraw already
                // uses the new value.
                PairingCodeText.Text = PairingCodeFormatter.FormatEqualSpacing(code, "等待获取");
                _pairingExpiresAt = session.ExpiresAt;

                ErrorMessageText.Visibility = Visibility.Collapsed;
                StartPairingTimer();
            }
            else
            {
                // A non-active state or an empty code stops the countdown and shows the session's
                // error, or a generic retry message when there is none.
                StopTimer();
                PairingCodeText.Text = "等待获取";
                ErrorMessageText.Text = session.ErrorMessage ?? "获取配对码失败，请重试";
                ErrorMessageText.Visibility = Visibility.Visible;

                CountdownText.Text = "请求失败";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            }
        }

        private async void OnRefreshPairingCodeClick(object sender, RoutedEventArgs e)
        {
            // Only this path sets forceFresh; the automatic fetches pass false.
            await FetchPairingCodeAsync(forceFresh: true);
        }

        private async Task FetchPairingCodeAsync(bool forceFresh = false)
        {
            if (_isRequestingPairing || _ipcClient == null)
            {
                return;
            }

            _isRequestingPairing = true;
            // The button stays disabled for the whole request and is re-enabled in finally,
            // whether the call succeeds, returns null or throws.
            RefreshCodeButton.IsEnabled = false;

            try
            {
                CountdownText.Text = "正在获取最新配对码…";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
                ErrorMessageText.Visibility = Visibility.Collapsed;

                var session = await _ipcClient.RequestPairingSessionAsync(PairingPurpose.AddTeacher, forceFresh);
                ApplyPairingSession(session);
            }
            catch (Exception ex)
            {
                // An exception from the IPC call gets the same reset as a failed session, but
                // shows the exception message and a retry prompt.
                StopTimer();
                PairingCodeText.Text = "等待获取";
                ErrorMessageText.Text = $"获取配对码异常: {ex.Message}";
                ErrorMessageText.Visibility = Visibility.Visible;

                CountdownText.Text = "请求异常，请点击重试";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            }
            finally
            {
                _isRequestingPairing = false;
                RefreshCodeButton.IsEnabled = true;
            }
        }

        private void StartPairingTimer()
        {
            // Discarding the old timer first keeps only one timer ticking. The immediate redraw
            // shows the time left without waiting a second for the first tick.
            StopTimer();
            UpdateCountdownDisplay();

            _pairingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _pairingTimer.Tick += (s, e) => UpdateCountdownDisplay();
            _pairingTimer.Start();
        }

        private void UpdateCountdownDisplay()
        {
            TimeSpan remaining = _pairingExpiresAt - DateTimeOffset.UtcNow;
            // The cast truncates: 125.7 s left gives 125, shown as 02:05, while 0.9 s gives 0 and
            // counts as expired. Minutes are not capped, so 6000 s shows as 100:00.
            int totalSeconds = (int)remaining.TotalSeconds;

            if (totalSeconds <= 0)
            {
                // On expiry the timer is stopped and released, and no code is requested here; the
                // next Loaded, ApplyState or refresh click fetches one.
                StopTimer();
                CountdownText.Text = "配对码已失效，请点击刷新";
                CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                return;
            }

            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;

            CountdownText.Text = $"有效时间剩余：{minutes:D2}:{seconds:D2}";
            CountdownText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
        }

        /// <summary>
        /// Does nothing when no timer is running.
        /// </summary>
        public void StopTimer()
        {
            // Nulling the field leaves the Loaded handler nothing to resume after expiry or
            // failure.
            if (_pairingTimer != null)
            {
                _pairingTimer.Stop();
                _pairingTimer = null;
            }
        }
    }
}
