/*
 * Shows one notification as a full-screen, always-on-top window and reports how it ended through
 * the callback passed to the constructor. The constructor fills in the text, colours and
 * background from the notice and wires up the window events. On Loaded it sizes the typography,
 * pulls the window to the front and starts a one-second guard that keeps it on top. It also starts
 * the optional shake and speech, then the countdown. Typography is recomputed on size and DPI
 * changes: it picks a font size for the body area and then either shrinks the text until it fits
 * or switches to a looping auto-scroll. The window ends through the acknowledge button
 * (Acknowledged) or when the countdown reaches zero (CountdownExpired); closing stops every timer,
 * the shake, and this window's own speech generation.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using AlreLix.Shared.Models;
using AlreLix.Shared.Enums;
using AlreLix.Client.Services;

namespace AlreLix.Client
{
    public partial class MainWindow : Window
    {
        private readonly NotificationDto _notification;
        private readonly Action<AckStatus> _onAckCompleted;
        /// <summary>
        /// Created only in StartCountdown when the duration is positive, so it stays null for
        /// notices that must be acknowledged by hand.
        /// </summary>
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Always overwritten with the notice's DurationSeconds in ApplyData, which the constructor
        /// runs before Loaded, so this initial value is never shown.
        /// </summary>
        private int _remainingSeconds = 15;
        private DispatcherTimer? _topmostGuardTimer;
        /// <summary>
        /// Rebuilt on every typography pass that needs scrolling; the fields below hold its state:
        /// a hold at the top, scrolling one pixel per tick, then a hold at the bottom before
        /// jumping back.
        /// </summary>
        private DispatcherTimer? _autoScrollTimer;
        private double _autoScrollOffset = 0;
        private bool _isAutoScrollInitialTopHold = true;
        private bool _isAutoScrollHolding = false;
        private int _autoScrollHoldTicks = 0;
        /// <summary>
        /// Blocks re-entry into ApplyAdaptiveTypography while a pass is running; it is cleared in
        /// that method's finally block.
        /// </summary>
        private bool _isApplyingTypography;
        /// <summary>
        /// Area and text of the last computed pass. A later pass with no explicit target returns
        /// early if both sizes moved by less than 1 px and the text is identical; -1 makes sure the
        /// first pass never matches.
        /// </summary>
        private double _lastTypoAvailW = -1;
        private double _lastTypoAvailH = -1;
        private string _lastTypoMessage = string.Empty;
        /// <summary>
        /// Per-window clone of the shared storyboard resource, kept so StopShake can stop and
        /// remove exactly this instance.
        /// </summary>
        private Storyboard? _activeShakeStoryboard;
        /// <summary>
        /// Stays -1 until speech synthesis reports its generation through the callback; OnClosed
        /// stops speech only when this is above zero, so closing before the callback arrives stops
        /// nothing.
        /// </summary>
        private long _voiceGeneration = -1;

        /// <summary>
        /// Generation id recorded from AudioTtsService for this window's speech, or -1 while none
        /// has been reported.
        /// </summary>
        public long VoiceGeneration => _voiceGeneration;
        /// <summary>The notice shown, so a withdrawal can find its window.</summary>
        public NotificationDto Notification => _notification;

        /// <summary>
        /// Win32 interop used only by ForceTopmost to push the window above others and take the
        /// foreground.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Passing IntPtr.Zero as the process-id pointer returns only the id of the thread that
        /// owns the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Standard Win32 values: HWND_TOPMOST puts the window in the topmost band, and the flags
        /// keep its position and size and show it.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Outcome of the last pass that was not skipped, including the font size and line metrics
        /// left by any shrink-to-fit.
        /// </summary>
        public TypographyResult? LastTypographyResult { get; private set; }

        public MainWindow(NotificationDto notification, Action<AckStatus> onAckCompleted)
        {
            InitializeComponent();
            _notification = notification;
            _onAckCompleted = onAckCompleted;

            // Bounds are applied again at SourceInitialized, Loaded and DpiChanged, so the window
            // is re-fitted once a handle exists, once layout has run, and whenever DPI changes.
            DisplayBoundsService.ApplyFullscreenBounds(this);
            Topmost = true;

            // Must run before Loaded so that _remainingSeconds holds the notice's duration when
            // StartCountdown reads it.
            ApplyData();

            SourceInitialized += (s, e) =>
            {
                DisplayBoundsService.ApplyFullscreenBounds(this);
            };

            Loaded += MainWindow_Loaded;

            SizeChanged += (s, e) =>
            {
                ApplyAdaptiveTypography();
            };

            DpiChanged += (s, e) =>
            {
                DisplayBoundsService.ApplyFullscreenBounds(this);
                ApplyAdaptiveTypography();
            };

            // Losing activation re-asserts topmost and foreground at once, in addition to the
            // one-second guard timer.
            Deactivated += (s, e) =>
            {
                ForceTopmost();
            };

            // base.OnClosed raises Closed, so these stops run before the rest of OnClosed.
            // Repeating them there does nothing more, because a stopped timer stays stopped and
            // StopShake has already cleared its storyboard.
            Closed += (s, e) =>
            {
                StopShake();
                _autoScrollTimer?.Stop();
                _countdownTimer?.Stop();
                _topmostGuardTimer?.Stop();
            };
        }

        /// <summary>
        /// Only Urgent gets the red scheme and the urgent background; every other NotificationType
        /// falls through to the blue scheme.
        /// </summary>
        private void ApplyData()
        {
            TxtMessage.Text = _notification.Message;
            _remainingSeconds = _notification.DurationSeconds;

            if (_notification.Type == NotificationType.Urgent)
            {
                TxtTitle.Text = "紧急通知";
                TxtTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                BadgeCategory.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2"));
                BtnAcknowledge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                TxtMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7F1D1D"));
                // A failed background load is swallowed, so the window opens without a background
                // image instead of failing to open.
                try
                {
                    ImgBackground.Source = new BitmapImage(new Uri("pack://application:,,,/AlreLix.Client;component/assets/display_urgent_bg.png", UriKind.RelativeOrAbsolute));
                }
                catch
                {
                }
            }
            else
            {
                TxtTitle.Text = "通知";
                TxtTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1677FF"));
                BadgeCategory.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6F4FF"));
                BtnAcknowledge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1677FF"));
                TxtMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                try
                {
                    ImgBackground.Source = new BitmapImage(new Uri("pack://application:,,,/AlreLix.Client;component/assets/display_normal_bg.png", UriKind.RelativeOrAbsolute));
                }
                catch
                {
                }
            }

            BtnAcknowledge.Content = "确认收到";
        }

        /// <summary>
        /// Order matters: bounds and UpdateLayout come first so typography measures real sizes,
        /// then topmost and the guard, then the effects, with the countdown last.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DisplayBoundsService.ApplyFullscreenBounds(this);
            UpdateLayout();
            ApplyAdaptiveTypography();
            ForceTopmost();
            StartTopmostGuard();

            if (_notification.Shake)
            {
                StartStrongShake();
            }

            if (_notification.Voice)
            {
                // The shake sound plays whenever Voice is set, whatever the Shake flag says, and
                // before speech synthesis is requested.
                AudioTtsService.PlayShakeSound();
                ClientFileLogger.Log("MainWindow", $"TTS Voice is ENABLED for message {_notification.Id}. Requesting audio synthesis...");
                // The callback records the generation id so OnClosed can stop this window's speech
                // without touching speech from other windows.
                AudioTtsService.PlayMessageAsync(_notification.Message, "zh-CN-XiaoxiaoNeural", gen =>
                {
                    _voiceGeneration = gen;
                });
            }
            else
            {
                ClientFileLogger.Log("MainWindow", $"TTS Voice is DISABLED for message {_notification.Id}. No audio will be played.");
            }

            StartCountdown();
        }

        private void StartCountdown()
        {
            // A duration of zero or less starts no timer; the window then stays until someone
            // presses acknowledge.
            if (_remainingSeconds <= 0)
            {
                TxtCountdown.Text = "📌 请大屏前师生点击【确认收到】消除通知";
                TxtCountdown.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                TxtCountdown.FontWeight = FontWeights.Bold;
                return;
            }

            TxtCountdown.Text = $"将在 {_remainingSeconds} 秒后自动关闭";

            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Example: with 15 seconds the text starts at 15, tick 1 shows 14, and tick 14 shows
            // 1. Tick 15 reaches 0, so it stops the timer, reports CountdownExpired and closes.
            _countdownTimer.Tick += (s, e) =>
            {
                _remainingSeconds--;
                if (_remainingSeconds <= 0)
                {
                    // The timer is stopped first so that no later tick can report a second result.
                    _countdownTimer!.Stop();
                    // 因超时倒数到 0 结束展示生命周期的，确认结果标记为「倒计时结束关闭」(3)，而非手工点击确认
                    _onAckCompleted(AckStatus.CountdownExpired);
                    Close();
                }
                else
                {
                    TxtCountdown.Text = $"将在 {_remainingSeconds} 秒后自动关闭";
                }
            };
            _countdownTimer.Start();
        }

        private void StartStrongShake()
        {
            try
            {
                // If the resource is missing there is no shake, and the rest of the window works
                // as normal.
                if (TryFindResource("StrongShakeStoryboard") is not Storyboard template)
                {
                    return;
                }

                // Any earlier instance is removed and the template is cloned, so each window
                // animates its own copy; the transforms are zeroed so the animation starts from
                // rest.
                _activeShakeStoryboard?.Remove(this);
                _activeShakeStoryboard = template.Clone();
                NotificationTranslate.X = 0;
                NotificationTranslate.Y = 0;
                NotificationRotate.Angle = 0;

                // Puts the card back in its resting position once the animation finishes.
                _activeShakeStoryboard.Completed += (_, _) =>
                {
                    NotificationTranslate.X = 0;
                    NotificationTranslate.Y = 0;
                    NotificationRotate.Angle = 0;
                };
                // Starting it with isControllable set to true is what lets StopShake later call
                // Stop and Remove through this window.
                _activeShakeStoryboard.Begin(this, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A second call finds the field null and only zeroes the transforms again.
        /// </summary>
        private void StopShake()
        {
            try
            {
                _activeShakeStoryboard?.Stop(this);
                _activeShakeStoryboard?.Remove(this);
                _activeShakeStoryboard = null;
                NotificationTranslate.X = 0;
                NotificationTranslate.Y = 0;
                NotificationRotate.Angle = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the effects and the countdown before reporting Acknowledged, so the countdown
        /// cannot also report. Close then stops the topmost guard and this window's speech.
        /// </summary>
        private void BtnAcknowledge_Click(object sender, RoutedEventArgs e)
        {
            StopShake();
            _autoScrollTimer?.Stop();
            _countdownTimer?.Stop();
            _onAckCompleted(AckStatus.Acknowledged);
            Close();
        }

        /// <summary>
        /// Goes through the same click path, so the callback fires and the window closes.
        /// </summary>
        public void SimulateAcknowledgeClick()
        {
            BtnAcknowledge_Click(BtnAcknowledge, new RoutedEventArgs());
        }

        internal void SimulateLoadedForTest()
        {
            MainWindow_Loaded(this, new RoutedEventArgs());
        }

        /// <summary>
        /// With an explicit target size, the profile and text area are computed from that size and
        /// the cache check is skipped. Without one, the live window is measured.
        /// </summary>
        public void ApplyAdaptiveTypography(double? targetWidth = null, double? targetHeight = null)
        {
            if (_isApplyingTypography || string.IsNullOrWhiteSpace(TxtMessage.Text))
            {
                return;
            }

            _isApplyingTypography = true;
            try
            {
                // Fallback chain, for example: with no target, ActualWidth is 0 before the first
                // layout and Width is NaN, so the primary screen width is used.
                double monitorWidth = targetWidth.HasValue && targetWidth.Value > 0
                    ? targetWidth.Value
                    : (!double.IsNaN(ActualWidth) && ActualWidth > 0
                        ? ActualWidth
                        : (!double.IsNaN(Width) && Width > 0 ? Width : SystemParameters.PrimaryScreenWidth));

                double monitorHeight = targetHeight.HasValue && targetHeight.Value > 0
                    ? targetHeight.Value
                    : (!double.IsNaN(ActualHeight) && ActualHeight > 0
                        ? ActualHeight
                        : (!double.IsNaN(Height) && Height > 0 ? Height : SystemParameters.PrimaryScreenHeight));

                // A size of 50 or less, or NaN, falls back to 1280×800 so the profile lookup
                // always gets a usable size.
                if (double.IsNaN(monitorWidth) || monitorWidth <= 50)
                {
                    monitorWidth = 1280;
                }
                if (double.IsNaN(monitorHeight) || monitorHeight <= 50)
                {
                    monitorHeight = 800;
                }

                var profile = DisplayProfile.GetProfile(monitorWidth, monitorHeight);

                RowHeader.Height = new GridLength(profile.HeaderHeight);
                RowFooter.Height = new GridLength(profile.FooterHeight);
                BtnAcknowledge.Height = profile.ButtonHeight;
                BtnAcknowledge.Width = profile.ButtonWidth;
                BtnAcknowledge.FontSize = profile.ButtonFontSize;
                TxtIcon.FontSize = profile.IconFontSize;
                TxtTitle.FontSize = profile.TitleFontSize;
                TxtCountdown.FontSize = profile.CountdownFontSize;
                BodyGrid.Margin = profile.BodyMargin;
                TxtMessage.Margin = profile.MessageMargin;

                // Refreshes layout only for the live, loaded window, so that BodyGrid's size
                // reflects the profile margins just set.
                if (!targetWidth.HasValue && IsLoaded)
                {
                    UpdateLayout();
                }

                // The values 88 and 40 are used only when OuterGrid is null.
                double outerHorizontalMargin = OuterGrid != null ? (OuterGrid.Margin.Left + OuterGrid.Margin.Right) : 88;
                double outerVerticalMargin = OuterGrid != null ? (OuterGrid.Margin.Top + OuterGrid.Margin.Bottom) : 40;

                double availableTextWidth;
                double availableTextHeight;

                // Example for the computed branch: width 1920, outer margin 88, body margins 40+40
                // and message margins 20+20 give 1920−88−80−40 = 1712. Both results are floored at
                // 240 wide and 120 high.
                if (!targetWidth.HasValue && !double.IsNaN(BodyGrid.ActualWidth) && BodyGrid.ActualWidth > 0 && !double.IsNaN(BodyGrid.ActualHeight) && BodyGrid.ActualHeight > 0)
                {
                    availableTextWidth = Math.Max(240, BodyGrid.ActualWidth - TxtMessage.Margin.Left - TxtMessage.Margin.Right);
                    availableTextHeight = Math.Max(120, BodyGrid.ActualHeight - TxtMessage.Margin.Top - TxtMessage.Margin.Bottom);
                }
                else
                {
                    availableTextWidth = Math.Max(240, monitorWidth - outerHorizontalMargin - profile.BodyMargin.Left - profile.BodyMargin.Right - profile.MessageMargin.Left - profile.MessageMargin.Right);
                    availableTextHeight = Math.Max(120, monitorHeight - outerVerticalMargin - profile.HeaderHeight - profile.FooterHeight - profile.BodyMargin.Top - profile.BodyMargin.Bottom - profile.MessageMargin.Top - profile.MessageMargin.Bottom);
                }

                // Calls with an explicit target never skip, but they still overwrite the cache
                // below.
                if (!targetWidth.HasValue &&
                    Math.Abs(availableTextWidth - _lastTypoAvailW) < 1.0 &&
                    Math.Abs(availableTextHeight - _lastTypoAvailH) < 1.0 &&
                    string.Equals(_lastTypoMessage, TxtMessage.Text, StringComparison.Ordinal))
                {
                    return;
                }

                _lastTypoAvailW = availableTextWidth;
                _lastTypoAvailH = availableTextHeight;
                _lastTypoMessage = TxtMessage.Text;

                var result = NotificationLayoutEngine.CalculateOptimalTypography(
                    TxtMessage.Text,
                    availableTextWidth,
                    availableTextHeight,
                    TxtMessage.FontFamily,
                    TxtMessage.FontWeight,
                    monitorHeight);

                // If the engine reports no viewport width, the text keeps 8 px of slack inside the
                // available width, never going below 240.
                double safeMaxWidth = result.ViewportWidth > 0 ? result.ViewportWidth : Math.Max(240, availableTextWidth - 8);
                TxtMessage.MaxWidth = safeMaxWidth;
                TxtMessage.FontSize = result.FontSize;
                TxtMessage.LineHeight = result.LineHeight;
                TxtMessage.TextAlignment = result.RecommendedAlignment;

                if (result.NeedsAutoScroll)
                {
                    // Example: an available height of 600 and a line height of 56 give
                    // floor(596/56) = 10 lines, so the viewer is capped at 560 px, a whole number
                    // of lines, with at least 3. Top-aligning the text makes scrolling start on
                    // the first line.
                    int visibleLines = Math.Max(3, (int)Math.Floor((availableTextHeight - 4.0) / result.LineHeight));
                    MessageScrollViewer.MaxHeight = visibleLines * result.LineHeight;
                    MessageScrollViewer.VerticalAlignment = VerticalAlignment.Center;
                    TxtMessage.VerticalAlignment = VerticalAlignment.Top;
                }
                else
                {
                    MessageScrollViewer.MaxHeight = double.PositiveInfinity;
                    MessageScrollViewer.VerticalAlignment = VerticalAlignment.Center;
                    TxtMessage.VerticalAlignment = VerticalAlignment.Center;

                    // Measures at the fixed width with unlimited height, then lowers the font 0.5
                    // at a time and recomputes the line height from the ratio. It stops once the
                    // text fits 2 px inside the available height or reaches the minimum font for
                    // this monitor height.
                    double minFontBoundary = NotificationLayoutEngine.GetMinFontSize(monitorHeight);

                    TxtMessage.Measure(new Size(safeMaxWidth, double.PositiveInfinity));
                    while (TxtMessage.DesiredSize.Height > (availableTextHeight - 2) && TxtMessage.FontSize > minFontBoundary)
                    {
                        TxtMessage.FontSize = Math.Max(minFontBoundary, TxtMessage.FontSize - 0.5);
                        TxtMessage.LineHeight = Math.Round(TxtMessage.FontSize * NotificationLayoutEngine.LineHeightRatio);
                        TxtMessage.Measure(new Size(safeMaxWidth, double.PositiveInfinity));
                    }

                    // Copies the measured values back so that LastTypographyResult matches what is
                    // shown. Line count is estimated from height; for example, 290 px at 58 px per
                    // line rounds to 5, which switches alignment to left.
                    result.FontSize = TxtMessage.FontSize;
                    result.LineHeight = TxtMessage.LineHeight;
                    result.ContentWidth = TxtMessage.DesiredSize.Width;
                    result.ContentHeight = TxtMessage.DesiredSize.Height;
                    result.LineCount = Math.Max(1, (int)Math.Round(result.ContentHeight / result.LineHeight));
                    result.RecommendedAlignment = result.LineCount >= 5 ? TextAlignment.Left : TextAlignment.Center;
                    TxtMessage.TextAlignment = result.RecommendedAlignment;
                }

                LastTypographyResult = result;

                // Every pass discards the previous scroll timer and returns to the top, so any
                // resize restarts scrolling from the beginning.
                _autoScrollTimer?.Stop();
                _autoScrollTimer = null;
                MessageScrollViewer.ScrollToTop();

                if (result.NeedsAutoScroll)
                {
                    _autoScrollOffset = 0;
                    _isAutoScrollInitialTopHold = true;
                    _isAutoScrollHolding = false;
                    _autoScrollHoldTicks = 0;

                    _autoScrollTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(40)
                    };
                    // At 40 ms per tick, the text holds at the top for 50 ticks (2 s) and then
                    // scrolls 1 px per tick (25 px per second). Once the offset reaches a positive
                    // ScrollableHeight it holds for 75 ticks (3 s), jumps back to the top and
                    // repeats until the timer is stopped.
                    _autoScrollTimer.Tick += (s, e) =>
                    {
                        if (_isAutoScrollInitialTopHold)
                        {
                            _autoScrollHoldTicks++;
                            if (_autoScrollHoldTicks >= 50)
                            {
                                _isAutoScrollInitialTopHold = false;
                                _autoScrollHoldTicks = 0;
                            }
                            return;
                        }

                        if (_isAutoScrollHolding)
                        {
                            _autoScrollHoldTicks++;
                            if (_autoScrollHoldTicks >= 75)
                            {
                                _isAutoScrollHolding = false;
                                _isAutoScrollInitialTopHold = true;
                                _autoScrollHoldTicks = 0;
                                _autoScrollOffset = 0;
                                MessageScrollViewer.ScrollToTop();
                            }
                            return;
                        }

                        _autoScrollOffset += 1.0;
                        MessageScrollViewer.ScrollToVerticalOffset(_autoScrollOffset);

                        if (_autoScrollOffset >= MessageScrollViewer.ScrollableHeight && MessageScrollViewer.ScrollableHeight > 0)
                        {
                            _isAutoScrollHolding = true;
                            _autoScrollHoldTicks = 0;
                        }
                    };
                    _autoScrollTimer.Start();
                }
            }
            finally
            {
                _isApplyingTypography = false;
            }
        }

        /// <summary>
        /// Returns quietly while there is no window handle yet, and swallows any interop failure,
        /// so repeated calls from the guard and Deactivated never throw.
        /// </summary>
        public void ForceTopmost()
        {
            try
            {
                Topmost = true;
                var hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hWnd == IntPtr.Zero) return;

                // Moves the window into the topmost band without moving or resizing it.
                SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
                BringWindowToTop(hWnd);

                var foregroundHwnd = GetForegroundWindow();
                if (foregroundHwnd != IntPtr.Zero && foregroundHwnd != hWnd)
                {
                    uint foregroundThreadId = GetWindowThreadProcessId(foregroundHwnd, IntPtr.Zero);
                    uint currentThreadId = GetCurrentThreadId();

                    // SetForegroundWindow called from a thread that does not own the foreground is
                    // commonly refused. Attaching this thread's input to the foreground thread
                    // just for the call lets it take effect, and the attachment is undone straight
                    // after.
                    if (foregroundThreadId != currentThreadId)
                    {
                        AttachThreadInput(currentThreadId, foregroundThreadId, true);
                        SetForegroundWindow(hWnd);
                        AttachThreadInput(currentThreadId, foregroundThreadId, false);
                    }
                    else
                    {
                        SetForegroundWindow(hWnd);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-asserts topmost and foreground every second for as long as the window lives; both
        /// close paths stop it.
        /// </summary>
        private void StartTopmostGuard()
        {
            _topmostGuardTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _topmostGuardTimer.Tick += (s, e) =>
            {
                ForceTopmost();
            };
            _topmostGuardTimer.Start();
        }

        /// <summary>
        /// base.OnClosed raises Closed first; after that, only this window's speech generation is
        /// stopped, and only once one has been recorded.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            StopShake();
            _countdownTimer?.Stop();
            _topmostGuardTimer?.Stop();
            // 跨弹窗 TTS 生命周期：只打断本弹窗这一代 TTS 生成/播放的语音，不影响独立的 Shake.wav 等通知音频
            if (_voiceGeneration > 0)
            {
                AudioTtsService.Stop(_voiceGeneration);
            }
        }
    }
}
