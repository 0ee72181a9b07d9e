/*
 * Shows one notification as a window. The constructor fills the title, message, icon and colors
 * from the DTO. Once loaded, the window may shake and may speak the message, then starts a
 * one-second countdown. It ends in one of two ways, each reporting a status through the callback
 * it was given before closing: the button reports Read, and the countdown reaching zero reports
 * AutoClosed.
 */
using System;
using System.Windows;
using System.Speech.Synthesis;
using System.Threading;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;

namespace AlreLix.Client;

public partial class MainWindow : Window
{
    private readonly NotificationDto _notification;
    private readonly Action<AckStatus> _onAckCompleted;
    private System.Windows.Threading.DispatcherTimer? _countdownTimer;
    /// <summary>
    /// The initial 15 is overwritten in ApplyData before the countdown reads it.
    /// </summary>
    private int _remainingSeconds = 15;

    public MainWindow(NotificationDto notification, Action<AckStatus> onAckCompleted)
    {
        InitializeComponent();
        _notification = notification;
        _onAckCompleted = onAckCompleted;

        ApplyData();
        Loaded += MainWindow_Loaded;
    }

    private void ApplyData()
    {
        TxtTitle.Text = _notification.Title;
        TxtMessage.Text = _notification.Message;
        // A zero or negative DurationSeconds falls back to 15 seconds.
        _remainingSeconds = _notification.DurationSeconds > 0 ? _notification.DurationSeconds : 15;

        // Color and icon by NotificationType
        switch (_notification.Type)
        {
            // Each known type sets an icon and the same color on header and button; any other type
            // keeps what the markup defines.
            case NotificationType.SoftReminder:
                TxtIcon.Text = "🔔";
                HeaderBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2563EB"));
                BtnAcknowledge.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2563EB"));
                break;
            case NotificationType.Announcement:
                TxtIcon.Text = "📢";
                HeaderBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669"));
                BtnAcknowledge.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669"));
                break;
            case NotificationType.Alert:
                TxtIcon.Text = "⚠️";
                HeaderBorder.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
                BtnAcknowledge.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#DC2626"));
                break;
        }
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Play shake storyboard if true
        if (_notification.Shake)
        {
            // The cast yields null if the resource is missing or not a Storyboard, and the shake
            // is then skipped.
            var sb = Resources["ShakeStoryboard"] as System.Windows.Media.Animation.Storyboard;
            sb?.Begin();
        }

        // Play voice if true
        if (_notification.Voice)
        {
            // Speak blocks until the message has been read out, so it runs on a pool thread to
            // keep the window responsive; speech errors are swallowed.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using var synth = new SpeechSynthesizer();
                    synth.SetOutputToDefaultAudioDevice();
                    synth.Rate = 0;
                    synth.Volume = 100;
                    synth.Speak(_notification.Message);
                }
                catch { }
            });
        }

        // Starting at Loaded rather than in the constructor counts the time from when the window
        // appears.
        StartCountdown();
    }

    private void StartCountdown()
    {
        TxtCountdown.Text = $"将在 {_remainingSeconds} 秒后自动关闭";

        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _countdownTimer.Tick += (s, e) =>
        {
            // With DurationSeconds 3 the text shows 3, then 2 and 1; the third tick reaches 0,
            // reports AutoClosed and closes, about 3 s after load.
            _remainingSeconds--;
            if (_remainingSeconds <= 0)
            {
                _countdownTimer.Stop();
                _onAckCompleted(AckStatus.AutoClosed);
                Close();
            }
            else
            {
                TxtCountdown.Text = $"将在 {_remainingSeconds} 秒后自动关闭";
            }
        };

        _countdownTimer.Start();
    }

    private void BtnAcknowledge_Click(object sender, RoutedEventArgs e)
    {
        // Null-conditional because the timer exists only after Loaded; stopping it keeps the
        // countdown from also reporting AutoClosed.
        _countdownTimer?.Stop();
        _onAckCompleted(AckStatus.Read);
        Close();
    }
}
