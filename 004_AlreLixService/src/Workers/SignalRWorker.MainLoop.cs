/*
 * Runs the device service's main lifecycle: it starts the support-bundle queue and the local pipe
 * server, obtains device credentials (bootstrapping from the server and retrying until they
 * exist), then connects to the SignalR hub. After connecting it starts a 30-second health snapshot
 * task and enters a watchdog loop that, once per heartbeat interval, sends a heartbeat or
 * reconnects, pushes client state, schedules ack maintenance, launches a time sync probe and
 * checks the license against clock trust. Connection and license state live in shared fields that
 * this loop writes and that the state-push and pipe methods read.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlreLix.Shared.Models;
using AlreLix.Service.Services;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace AlreLix.Service.Workers;

public partial class SignalRWorker : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The linked source is cancelled when the host stops, and because it is kept in a field it
        // can also be cancelled on its own.
        _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        _logger.LogInformation("AlreLix.Service initializing security & credentials...");

        // Started without awaiting and before the credential check, so queued support bundles are
        // processed even while the device has no credentials.
        _ = ProcessSupportBundleQueueAsync(stoppingToken);

        // The pipe listens before credentials are loaded, so a local client can connect during
        // bootstrap.
        _pipeServer.StartListening(stoppingToken);

        // Load credentials; if missing, bootstrap from server
        _credentials = _credManager.LoadCredentials();
        if (_credentials == null)
        {
            _logger.LogInformation("No local credentials found. Attempting automatic device bootstrap from server...");
            try
            {
                // One immediate attempt; its failure is only logged so that the retry loop below
                // still runs.
                var bootstrapResult = await BootstrapDeviceFromServerAsync(stoppingToken);
                if (bootstrapResult.Success)
                {
                    _logger.LogInformation("Automatic device bootstrap succeeded on startup.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to bootstrap device on startup, will retry in background.");
            }

            // Still no credentials after first bootstrap attempt - keep retrying in background
            while (_credentials == null && !stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Device credentials not found. Waiting for server bootstrap or manual activation...");
                try
                {
                    // Each retry waits 5 s first; cancelling during the delay throws
                    // OperationCanceledException, which ends the loop.
                    await Task.Delay(5000, stoppingToken);
                    var bootstrapResult = await BootstrapDeviceFromServerAsync(stoppingToken);
                    if (bootstrapResult.Success)
                    {
                        // A successful bootstrap breaks out before the reload below, so the check
                        // after the loop sees _credentials as the bootstrap call left it.
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Kept at Debug because every iteration already logs the Warning above.
                    _logger.LogDebug(ex, "Bootstrap retry failed: {Message}", ex.Message);
                }

                // Credentials may also appear through manual activation, so the file is re-read
                // after every attempt that did not succeed.
                _credentials = _credManager.LoadCredentials();
            }
        }

        // Without credentials nothing below can run; the tasks started earlier keep running on
        // stoppingToken.
        if (stoppingToken.IsCancellationRequested || _credentials == null)
        {
            return;
        }

        _logger.LogInformation("Device Credentials Loaded: DeviceId={DeviceId}, Tenant={TenantId}, Class={ClassDisplayName} ({ClassId})", 
            _credentials.DeviceId, _credentials.TenantId, _credentials.ClassDisplayName, _credentials.ClassId);

        LoadLicenseLease();

        // Add a FileSystemWatcher to hot-reload device credentials when the file is updated
        try
        {
            // The watcher is only created if this CommonApplicationData subfolder already exists;
            // otherwise credentials are not hot-reloaded for this run. Any setup failure is logged
            // and does not stop the worker.
            string credDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix");
            if (Directory.Exists(credDir))
            {
                _credentialsWatcher = new FileSystemWatcher(credDir, "device_credentials.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                    EnableRaisingEvents = true
                };
                _credentialsWatcher.Changed += OnCredentialsFileChanged;
                _credentialsWatcher.Created += OnCredentialsFileChanged;
                // Renames get their own handler because they arrive with RenamedEventArgs, for
                // example when the file is replaced by renaming a temporary file.
                _credentialsWatcher.Renamed += OnCredentialsFileRenamed;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SignalR] Failed to initialize FileSystemWatcher for credentials file");
        }

        // The passport is refreshed before the first connection attempt; the string passed to
        // EnsureConnectedAsync labels the reason for connecting.
        await TryRefreshDevicePassportAsync(stoppingToken);
        await EnsureConnectedAsync("InitialServiceStart", stoppingToken);

        // Every 30 s, connected or not, the health check is written to health_status.json.
        ObserveBackgroundTask(Task.Run(async () =>
        {
            // The first tick comes 30 s after start; cancellation makes WaitForNextTickAsync
            // throw, which ends the task that ObserveBackgroundTask watches.
            using var snapshotTimer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            while (await snapshotTimer.WaitForNextTickAsync(stoppingToken)) await ExecuteSelfCheckSnapshotOnSchedule();
        }), "PeriodicSelfCheckSnapshot");

        // Watchdog Timers
        DateTimeOffset lastTimeSyncCheck = DateTimeOffset.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            // A heartbeat received more than 45 s before this moment counts as a dead link. For
            // example, an ack at 12:00:00 and a check at 12:00:46 gives 46 > 45 and forces a
            // reconnect. A value of MinValue means no heartbeat has succeeded yet, so the timeout
            // cannot fire before the first success.
            var now = DateTimeOffset.UtcNow;

            // Link reliability check: Send Heartbeat periodically or track lost signals
            if (_hubConnection != null && _hubConnection.State == HubConnectionState.Connected)
            {
                // Detect zombie TCP connections: send heartbeat periodically
                // If ack doesn't update in 45 seconds, reconnect
                if (_lastSuccessfulHeartbeatUtc != DateTimeOffset.MinValue && (now - _lastSuccessfulHeartbeatUtc).TotalSeconds > 45)
                {
                    _logger.LogWarning("[Watchdog] No successful heartbeat ACK for {Seconds}s (>45s). Forcing supervised reconnect...", (int)(now - _lastSuccessfulHeartbeatUtc).TotalSeconds);
                    _isRealtimeReady = false;
                    _realtimeChannelState = "Reconnecting";
                    _channelDetail = "心跳应答超时，自愈监督器介入重连...";
                    await PushClientStateSnapshotIfChangedAsync(force: false);
                    await EnsureConnectedAsync("HeartbeatTimeoutWatchdog", stoppingToken);
                }
                else
                {
                    try
                    {
                        // The service version is the assembly version cut to three parts, with the
                        // literal used when it is null. CorrelationId is "hb_" plus 32 hex digits,
                        // cut to 16 characters, leaving "hb_" followed by 13 hex digits.
                        var heartbeatReport = new AlreLix.Shared.Models.DeviceHeartbeatDto
                        {
                            ServiceVersion = typeof(SignalRWorker).Assembly.GetName().Version?.ToString(3) ?? "2.5.0",
                            ClientVersion = "2.5.0",
                            ProtocolVersion = 1,
                            OsVersion = Environment.OSVersion.VersionString,
                            Architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                            ClientProcessAvailable = _pipeServer.IsClientConnected,
                            CorrelationId = ("hb_" + Guid.NewGuid().ToString("N")).Substring(0, 16)
                        };
                        await _hubConnection.InvokeAsync("SendHeartbeatWithReport", heartbeatReport, stoppingToken);
                        // Only a confirmed invoke moves the heartbeat timestamp forward, and that
                        // timestamp drives the 45 s timeout check above.
                        _lastSuccessfulHeartbeatUtc = DateTimeOffset.UtcNow;
                        _isRealtimeReady = true;
                        _realtimeChannelState = "Connected";
                        // The shown time uses a fixed UTC+8 offset and is formatted as HH:mm:ss.
                        _channelDetail = $"实时通道畅通 · 最近心跳: {DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)):HH:mm:ss}";
                    }
                    catch (Exception rex)
                    {
                        _logger.LogWarning(rex, "Failed to send structured heartbeat report, falling back to legacy heartbeat.");
                        try
                        {
                            // The legacy method takes only the class id, with an empty string when
                            // credentials are null.
                            await _hubConnection.InvokeAsync("SendHeartbeat", _credentials?.ClassId ?? "", stoppingToken);
                            _lastSuccessfulHeartbeatUtc = DateTimeOffset.UtcNow;
                            _isRealtimeReady = true;
                            _realtimeChannelState = "Connected";
                            _channelDetail = $"实时通道畅通 · 最近心跳: {DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)):HH:mm:ss}";
                        }
                        catch (Exception hex)
                        {
                            // Both heartbeat methods failed, so the channel is marked as
                            // reconnecting and the state is pushed before the supervised
                            // reconnect.
                            _logger.LogWarning(hex, "[Watchdog] Both structured and legacy heartbeat failed. Triggering EnsureConnectedAsync...");
                            _isRealtimeReady = false;
                            _realtimeChannelState = "Reconnecting";
                            _channelDetail = "发送心跳失败，自愈监督器介入重连...";
                            await PushClientStateSnapshotIfChangedAsync(force: false);
                            await EnsureConnectedAsync("HeartbeatSendFailed", stoppingToken);
                        }
                    }
                }
            }
            else
            {
                // This branch covers a null hub as well as every state other than Connected, such
                // as Connecting or Reconnecting.
                _isRealtimeReady = false;
                _realtimeChannelState = "Disconnected";
                _channelDetail = "与云端未连接，自愈监督器持续重试中...";
                _logger.LogInformation("[Watchdog] Connection state is {State}. Invoking EnsureConnectedAsync...", _hubConnection?.State.ToString() ?? "Null");
                await PushClientStateSnapshotIfChangedAsync(force: false);
                await EnsureConnectedAsync("DisconnectedWatchdog", stoppingToken);
            }
            // Called again so that the state written on the heartbeat success path, which pushes
            // nothing itself, reaches the client.
            await PushClientStateSnapshotIfChangedAsync(force: false);

            // The state is read again because EnsureConnectedAsync may have changed it during this
            // iteration.
            bool isHubConnected = _hubConnection?.State == HubConnectionState.Connected;
            if (isHubConnected)
            {
                TryScheduleAckMaintenance(stoppingToken);
            }

            // lastTimeSyncCheck starts at MinValue, so the first iteration probes at once. Later
            // probes come at least 30 s apart, rounded up to whole loop intervals: with a 20 s
            // interval they run every 40 s. Each probe is started without awaiting.
            if ((DateTimeOffset.UtcNow - lastTimeSyncCheck) >= TimeSpan.FromSeconds(30))
            {
                lastTimeSyncCheck = DateTimeOffset.UtcNow;
                _ = Task.Run(ProbeAndSyncTimeToServerAsync, stoppingToken);
            }

            // License Local Enforcement (Local Watchdog Layer 2)
            if (_currentLicenseStatus != null)
            {
                // The untrusted switch happens only once, because the status check stops it from
                // repeating. The code here only mutes normal notifications and keeps emergency
                // ones; nothing in this loop restores the status.
                var (isUntrusted, untrustedReason) = _clockTrustEvaluator.Evaluate(_currentLicenseStatus);
                if (isUntrusted && _currentLicenseStatus.Status != "TimeUntrusted")
                {
                    _logger.LogWarning("Switching device license status to TimeUntrusted: {Reason}", untrustedReason);
                    _currentLicenseStatus.Status = "TimeUntrusted";
                    _currentLicenseStatus.CanReceiveNormalNotifications = false;
                    _currentLicenseStatus.CanReceiveEmergencyNotifications = true;
                    _currentLicenseStatus.Message = "系统时间异常，授权状态暂时无法可信验证。请开启 Windows「自动设置时间」并完成联网校时。";
                    await _pipeServer.SendLicenseStatusToClientAsync(_currentLicenseStatus);
                    await PushClientStateSnapshotIfChangedAsync(force: false);
                }
            }

            // _heartbeatInterval is in seconds. On shutdown the delay throws
            // OperationCanceledException, which ends ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(_heartbeatInterval), stoppingToken);
        }
    }
}
