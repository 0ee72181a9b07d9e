using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using AlreLix.Client.Services;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;
using AlreLix.Shared.Utils;

namespace AlreLix.Client.ViewModels;

/// <summary>
/// State of DeviceStatusWindow and its views: the page from the binding state, the pairing code
/// with its countdown, and the service and cloud status lines. Created on the UI thread; the
/// countdown runs on its dispatcher, and when the code expires RefreshCodeHandler fetches a new one.
/// </summary>
public sealed class DeviceStatusViewModel : INotifyPropertyChanged
{
    private const string CodePlaceholder = "等待获取";
    private readonly DispatcherTimer _countdownTimer;
    private DateTimeOffset _codeExpiresAt = DateTimeOffset.MinValue;
    private ClientPage _page = ClientPage.Pairing;
    private bool _isRequestingCode;
    private string _pairingCode = CodePlaceholder;
    private string _countdownText = string.Empty;
    private string _statusMessage = string.Empty;
    private string _serviceStatusText = "○ 后台服务未连接";
    private string _cloudStatusText = string.Empty;
    private string _restrictionText = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Called when the shown code expires, to fetch a new one for the current page's purpose.</summary>
    public Func<Task>? RefreshCodeHandler { get; set; }

    public DeviceStatusViewModel()
    {
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += OnCountdownTick;
    }

    public ClientPage Page { get => _page; private set => Set(ref _page, value); }
    public bool IsRequestingCode { get => _isRequestingCode; private set => Set(ref _isRequestingCode, value); }
    public string PairingCode { get => _pairingCode; private set => Set(ref _pairingCode, value); }
    public string CountdownText { get => _countdownText; private set => Set(ref _countdownText, value); }
    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }
    public string ServiceStatusText { get => _serviceStatusText; private set => Set(ref _serviceStatusText, value); }
    public string CloudStatusText { get => _cloudStatusText; private set => Set(ref _cloudStatusText, value); }
    /// <summary>The restriction banner of the running page; empty when the licence restricts nothing.</summary>
    public string RestrictionText { get => _restrictionText; private set => Set(ref _restrictionText, value); }

    public void ApplySnapshot(ClientStateSnapshotDto snapshot)
    {
        Page = snapshot.BindingState == DeviceBindingState.Unbound ? ClientPage.Pairing : ClientPage.Running;
        string cloud = snapshot.CloudConnected ? "● 云端在线"
            : snapshot.RealtimeChannelState == "Reconnecting" ? "云端连接恢复中" : "○ 云端离线";
        CloudStatusText = string.IsNullOrEmpty(snapshot.ClassDisplayName) ? cloud : $"{snapshot.ClassDisplayName} · {cloud}";
        // The service names the restriction in LicenseStatus.
        RestrictionText = snapshot.LicenseStatus switch
        {
            "Expired" => "授权已到期 · 普通通知接收已暂停",
            "OfflineRestricted" => "离线宽限已结束 · 普通通知接收已暂停",
            "TimeUntrusted" => "系统时间状态校验中 · 后台正在同步",
            _ => string.Empty
        };
    }

    /// <param name="isManualRefresh">True when the user asked for the code; the result is then announced.</param>
    public void ApplyPairingSession(PairingSessionDto session, bool isManualRefresh)
    {
        if (session.State == PairingSessionState.Active && !string.IsNullOrEmpty(session.Code))
        {
            ShowCode(session.Code, session.ExpiresAt);
            StatusMessage = isManualRefresh ? "已获取新的配对码" : string.Empty;
            return;
        }
        StopCountdownTimer();
        PairingCode = CodePlaceholder;
        CountdownText = string.Empty;
        StatusMessage = session.ErrorMessage ?? "获取配对码失败，请重试";
    }

    /// <summary>A code pushed by the service (EnterPairingMode), valid for ttlSeconds from now.</summary>
    public void UpdatePairingCode(string code, int ttlSeconds)
    {
        ShowCode(code, DateTimeOffset.UtcNow.AddSeconds(ttlSeconds));
        StatusMessage = string.Empty;
    }

    public void UpdateIpcState(IpcConnectionState state)
    {
        ServiceStatusText = state switch
        {
            IpcConnectionState.Connected => "● 后台服务已连接",
            IpcConnectionState.Connecting => "正在连接后台服务…",
            _ => "○ 后台服务未连接"
        };
    }

    public void StopCountdownTimer()
    {
        _countdownTimer.Stop();
    }

    /// <summary>The refresh buttons: asks the service for a fresh code; overlapping requests are refused by the views through IsRequestingCode.</summary>
    public async Task ExecuteManualRefreshAsync(IpcClient ipcClient, PairingPurpose purpose)
    {
        IsRequestingCode = true;
        StatusMessage = "正在获取最新配对码…";
        try
        {
            var session = await ipcClient.RequestPairingSessionAsync(purpose, true);
            if (session != null)
            {
                ApplyPairingSession(session, true);
            }
            else
            {
                StatusMessage = "后台服务未响应，请稍后重试";
            }
        }
        finally
        {
            IsRequestingCode = false;
        }
    }

    private void ShowCode(string code, DateTimeOffset expiresAt)
    {
        PairingCode = PairingCodeFormatter.FormatEqualSpacing(code, CodePlaceholder);
        _codeExpiresAt = expiresAt;
        UpdateCountdown();
        _countdownTimer.Start();
    }

    private async void OnCountdownTick(object? sender, EventArgs e)
    {
        if (UpdateCountdown() || RefreshCodeHandler == null) return;
        try
        {
            await RefreshCodeHandler();
        }
        catch (Exception ex)
        {
            App.LogClient($"DeviceStatusViewModel auto refresh error: {ex.Message}");
        }
        if (_codeExpiresAt <= DateTimeOffset.UtcNow) CountdownText = "配对码已失效，请点击刷新配对码";
    }

    /// <summary>Shows the remaining time; at zero it stops the timer and returns false.</summary>
    private bool UpdateCountdown()
    {
        int totalSeconds = (int)(_codeExpiresAt - DateTimeOffset.UtcNow).TotalSeconds;
        if (totalSeconds <= 0)
        {
            StopCountdownTimer();
            CountdownText = "配对码已失效，正在刷新…";
            return false;
        }
        CountdownText = $"有效时间剩余：{totalSeconds / 60:D2}:{totalSeconds % 60:D2}";
        return true;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
