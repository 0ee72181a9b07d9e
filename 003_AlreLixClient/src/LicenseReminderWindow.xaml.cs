/*
 * Shows a short license reminder in the bottom-right corner of the work area. The status string
 * chooses its icon, title colour and message. It closes after eight seconds or when the dismiss
 * button is clicked, whichever comes first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AlreLix.Shared.Models;

namespace AlreLix.Client;

public partial class LicenseReminderWindow : Window
{
    private readonly DispatcherTimer _autoCloseTimer;

    public LicenseReminderWindow(DeviceLicenseStatusDto status)
    {
        InitializeComponent();

        // 动态文案渲染
        if (status.Status == "Expired")
        {
            IconText.Text = "⚠️";
            TitleText.Text = "AlreLix 授权已到期";
            TitleText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            MessageText.Text = "当前设备授权状态异常，普通通知已暂停。请联系管理员检查教师账号权益或联网刷新授权状态。";
        }
        else if (status.Status == "OfflineRestricted")
        {
            IconText.Text = "⚠️";
            TitleText.Text = "AlreLix 离线宽限已结束";
            TitleText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            MessageText.Text = "设备离线容灾宽限已超时，普通通知已暂停接收，请接入校园网刷新授权。";
        }
        else if (status.Status == "TimeUntrusted")
        {
            IconText.Text = "🕒";
            TitleText.Text = "AlreLix 系统时间异常";
            TitleText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            MessageText.Text = "系统时间异常，授权状态暂时无法可信验证。请开启 Windows「自动设置时间」并完成联网校时。";
        }
        else
        {
            // Any status other than the three above, including null, gets this amber generic
            // reminder.
            IconText.Text = "🔔";
            TitleText.Text = "AlreLix 授权状态提醒";
            TitleText.Foreground = new SolidColorBrush(Color.FromRgb(217, 119, 6));
            MessageText.Text = "当前设备授权状态需要刷新，请联系管理员检查账号权益或网络状态。";
        }

        // 精准定位：右下角
        this.Loaded += (s, e) =>
        {
            // The work area excludes the taskbar, and ActualWidth and ActualHeight are only known
            // after layout, which is why this runs in Loaded. Example: a right edge of 1920 with a
            // width of 360 gives Left = 1920 - 360 - 20 = 1540.
            var desktopWorkingArea = SystemParameters.WorkArea;
            this.Left = desktopWorkingArea.Right - this.ActualWidth - 20;
            this.Top = desktopWorkingArea.Bottom - this.ActualHeight - 20;
        };

        // 设置 8秒 自动关闭
        _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _autoCloseTimer.Tick += (s, e) =>
        {
            // Stopping the timer first prevents a second tick from calling Close again.
            _autoCloseTimer.Stop();
            this.Close();
        };
        _autoCloseTimer.Start();
    }

    private void OnDismissClick(object sender, RoutedEventArgs e)
    {
        // Stopping the timer here keeps it from firing on the window after it has already been
        // dismissed.
        _autoCloseTimer.Stop();
        this.Close();
    }
}
