/*
 * Keeps this device's SignalR hub connection alive and publishes its state, and also posts video
 * status and probes the server clock over HTTP. EnsureConnectedAsync is the single entry point:
 * the debounced credentials file watcher and the session invalidation handler both call it. It
 * takes a non-blocking gate, keeps a healthy connection unless the reason forces a rebuild, and
 * otherwise runs RebuildAndConnectWithSupervisionAsync. That method tears down the old connection,
 * loads or bootstraps credentials, and retries with capped backoff until hub start, license
 * recovery and a ready heartbeat all succeed. State lives in the shared fields _hubConnection,
 * _credentials, _isRealtimeReady, _realtimeChannelState and _channelDetail, which are pushed to
 * the client as snapshots.
 */
using Microsoft.AspNetCore.SignalR.Client;
using AlreLix.Shared.Models;
using AlreLix.Shared.Enums;
using AlreLix.Service.Ipc;
using AlreLix.Service.Services;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using AlreLix.Shared.Services;

namespace AlreLix.Service.Workers;

public partial class SignalRWorker : BackgroundService
{
    /// <summary>
    /// Builds a new HttpClient for each call with a 10 s timeout. Any status code, success or not,
    /// is only logged. Exceptions, including timeouts, become a warning and are never rethrown to
    /// the caller.
    /// </summary>
    private async Task PostVideoStatusToServerAsync(VideoPlaybackStatusReportDto report)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Without loaded credentials the request still goes out, just without the device
            // headers.
            if (_credentials != null)
            {
                client.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
                client.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);
            }
            string url = $"{_serverBaseUrl}/api/video/status";
            var res = await client.PostAsJsonAsync(url, report);
            _logger.LogInformation("Posted VideoStatus to server for {CommandId} (State={State}): StatusCode={Status}", report.CommandId, report.State, res.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to post VideoStatus for {CommandId} to server", report.CommandId);
        }
    }

    /// <summary>
    /// These reasons skip the health check in EnsureConnectedAsync. The StartsWith case matches the
    /// "ServerSessionInvalidated:&lt;reason&gt;" form built by HandleDeviceSessionInvalidatedAsync.
    /// The equality checks are case-sensitive. A null reason fails every equality and then throws
    /// at StartsWith.
    /// </summary>
    internal static bool IsForcedReconnectReason(string reason) =>
        reason == "ForceRebuild" ||
        reason == "LocalCredentialsFileUpdated" ||
        reason == "ClosedLoopCredentialMismatch" ||
        reason == "ServerSessionInvalidated" ||
        reason.StartsWith("ServerSessionInvalidated", StringComparison.OrdinalIgnoreCase) ||
        reason == "ClientReconnectedCatchup" ||
        reason == "InitialServiceStart";

    public async Task EnsureConnectedAsync(string reason, CancellationToken ct)
    {
        OnEnsureConnectedReasonForTest?.Invoke(reason);
        if (EnsureConnectedOverrideForTest != null)
        {
            await EnsureConnectedOverrideForTest(reason, ct);
            return;
        }

        // A zero timeout means the gate is only tried, never waited on.
        bool lockAcquired = await _connectionGate.WaitAsync(0, ct);
        // When another cycle holds the gate, this call returns at once and its reason is dropped,
        // even a forced one.
        if (!lockAcquired)
        {
            _logger.LogDebug("[Supervisor] Connection gate busy; another connection supervisor cycle is already active (Reason: {Reason})", reason);
            return;
        }

        try
        {
            bool isForcedReconnect = IsForcedReconnectReason(reason);

            // A forced reason rebuilds even a healthy connection. Any other reason only rebuilds
            // when the health check fails.
            if (!isForcedReconnect && IsCurrentConnectionHealthy())
            {
                return;
            }

            await RebuildAndConnectWithSupervisionAsync(reason, ct);
        }
        finally
        {
            // Released in finally, so an exception or cancellation during the rebuild cannot leave
            // the gate held and block every later cycle.
            _connectionGate.Release();
        }
    }

    /// <summary>
    /// Healthy means the ready flag is set, the connection exists and is Connected, and the last
    /// heartbeat is at most 45 s old. MinValue means no heartbeat has been recorded, and that
    /// counts as fresh. Example: heartbeat at 12:00:00, check at 12:00:50, 50 s &gt; 45 s, so
    /// unhealthy.
    /// </summary>
    private bool IsCurrentConnectionHealthy()
    {
        if (!_isRealtimeReady || _hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
        {
            return false;
        }
        if (_lastSuccessfulHeartbeatUtc != DateTimeOffset.MinValue && (DateTimeOffset.UtcNow - _lastSuccessfulHeartbeatUtc) > TimeSpan.FromSeconds(45))
        {
            return false;
        }
        return true;
    }

    private async Task RebuildAndConnectWithSupervisionAsync(string reason, CancellationToken ct)
    {
        _logger.LogInformation("[Supervisor] Beginning supervised connection rebuild (Reason: {Reason})...", reason);

        // Readiness is cleared and the new state published before teardown, so the client never
        // sees "ready" while the connection is being replaced.
        _isRealtimeReady = false;
        // Credential-file updates and session invalidations show as UpdatingBinding. ForceRebuild
        // and every other reason show as Reconnecting.
        _realtimeChannelState = (reason == "LocalCredentialsFileUpdated" || reason == "ServerSessionInvalidated" || reason.StartsWith("ServerSessionInvalidated", StringComparison.OrdinalIgnoreCase)) ? "UpdatingBinding" : "Reconnecting";
        _channelDetail = reason == "LocalCredentialsFileUpdated" ? "正在更新班级绑定凭据..." : "正在重新连接云端服务器...";
        await PushClientStateSnapshotIfChangedAsync(force: false);

        if (_hubConnection != null)
        {
            try
            {
                // CancellationToken.None lets the stop finish even if the caller's token is
                // cancelled. Errors are swallowed and the field is nulled regardless, so the
                // rebuild always proceeds.
                await _hubConnection.StopAsync(CancellationToken.None);
                await _hubConnection.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[Supervisor] Error disposing previous connection during rebuild");
            }
            _hubConnection = null;
        }

        DeviceCredentials? freshCreds = _credManager.LoadCredentials();
        if (freshCreds == null || string.IsNullOrEmpty(freshCreds.DeviceId) || string.IsNullOrEmpty(freshCreds.DeviceToken))
        {
            _logger.LogInformation("[Supervisor] Credentials not found on disk. Attempting auto-bootstrap from server...");
            // The bootstrap's returned values go unused. On success the credentials are read again
            // through the credential manager.
            var (ok, pairingCode, ttlSeconds, errorMessage) = await BootstrapDeviceFromServerAsync(ct);
            if (ok)
            {
                freshCreds = _credManager.LoadCredentials();
            }
        }

        // With still no usable credentials, the method returns without entering the retry loop.
        // Only a later EnsureConnectedAsync call tries again.
        if (freshCreds == null || string.IsNullOrEmpty(freshCreds.DeviceId) || string.IsNullOrEmpty(freshCreds.DeviceToken))
        {
            _logger.LogWarning("[Supervisor] Cannot connect: Credentials not found on disk and bootstrap unsuccessful.");
            _realtimeChannelState = "Disconnected";
            _channelDetail = "等待获取大屏凭据...";
            await PushClientStateSnapshotIfChangedAsync(force: false);
            return;
        }

        _credentials = freshCreds;

        int attempt = 0;
        // The index is min(attempt-1, 5): attempt 1 waits 1 s, attempt 3 waits 5 s, and attempt 7
        // onward waits 30 s.
        int[] backoffs = { 1, 2, 5, 10, 20, 30 };

        string hubUrl = $"{_serverBaseUrl}/hubs/device";

        // Leaves only by the break on success or by cancellation. A cancelled Task.Delay, or an
        // exception thrown after ct is cancelled (the catch filter lets it pass), propagates to
        // the caller.
        while (!ct.IsCancellationRequested)
        {
            attempt++;

            // Each attempt re-reads disk and hands that copy to CheckAndAdoptRefreshedCredentials
            // before _credentials is checked.
            var diskCreds = _credManager.LoadCredentials();
            CheckAndAdoptRefreshedCredentials(diskCreds, attempt);

            // This uses IsNullOrWhiteSpace where the earlier checks used IsNullOrEmpty, so a
            // whitespace-only id or token passes those but is caught here.
            if (_credentials == null || string.IsNullOrWhiteSpace(_credentials.DeviceId) || string.IsNullOrWhiteSpace(_credentials.DeviceToken))
            {
                _logger.LogWarning("[Supervisor] Cannot connect: Credentials missing or incomplete on attempt #{Attempt}.", attempt);
                var (ok, pairingCode, ttlSeconds, errorMessage) = await BootstrapDeviceFromServerAsync(ct);
                if (ok)
                {
                    _credentials = _credManager.LoadCredentials();
                }
            }

            if (_credentials == null || string.IsNullOrWhiteSpace(_credentials.DeviceId) || string.IsNullOrWhiteSpace(_credentials.DeviceToken))
            {
                _logger.LogWarning("[Supervisor] Still missing credentials on attempt #{Attempt}; waiting before next retry.", attempt);
                // Waiting for credentials uses the same backoff table but adds no jitter.
                int delaySec = backoffs[Math.Min(attempt - 1, backoffs.Length - 1)];
                await Task.Delay(TimeSpan.FromSeconds(delaySec), ct);
                continue;
            }

            try
            {
                _logger.LogInformation("[Supervisor] Establishing HubConnection attempt #{Attempt} to {Url}...", attempt, hubUrl);

                // Each attempt builds a fresh connection. Start, license recovery and the
                // heartbeat invoke must all succeed in order, and any throw lands in the catch.
                _hubConnection = CreateAndConfigureHubConnection(_credentials, hubUrl);
                await _hubConnection.StartAsync(ct);
                await RecoverLicenseFromServerAsync();

                var heartbeat = new DeviceHeartbeatDto
                {
                    ServiceVersion = typeof(SignalRWorker).Assembly.GetName().Version?.ToString(3) ?? "2.5.0",
                    ClientVersion = "2.5.0",
                    ProtocolVersion = 1,
                    OsVersion = Environment.OSVersion.VersionString,
                    Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    ClientProcessAvailable = _pipeServer.IsClientConnected,
                    CorrelationId = $"ready_{Guid.NewGuid():N}".Substring(0, 16)
                };

                await _hubConnection.InvokeAsync("SendHeartbeatWithReport", heartbeat, ct);

                // Recording the heartbeat time here starts the 45 s window that
                // IsCurrentConnectionHealthy checks.
                _lastSuccessfulHeartbeatUtc = DateTimeOffset.UtcNow;
                _isRealtimeReady = true;
                _realtimeChannelState = "Connected";
                // The timestamp in the detail text is shown at a fixed UTC+8 offset.
                _channelDetail = $"实时通道畅通 · 最近心跳: {DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)):HH:mm:ss}";

                _logger.LogInformation("[Supervisor] SignalR session established and fully authenticated (READY) on attempt #{Attempt} for Device={DeviceId}!", attempt, _credentials.DeviceId);
                await PushClientStateSnapshotIfChangedAsync(force: false);

                // Fired without awaiting, so the supervisor returns and the gate is released
                // without waiting for the outbox flush.
                ObserveBackgroundTask(FlushAckOutboxAsync(ct), "ReadyAckOutboxFlush");
                // 2 s after the link is ready a health snapshot goes to health_status.json; ExecuteAsync's timer repeats it every 30 s.
                ObserveBackgroundTask(Task.Run(async () => { await Task.Delay(2000, ct); await ExecuteSelfCheckSnapshotOnSchedule(); }), "InitialSelfCheckSnapshot");
                break;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The connection this attempt built, started or not, is disposed so the next
                // attempt does not leave it live beside the new one.
                if (_hubConnection != null)
                {
                    try { await _hubConnection.DisposeAsync(); } catch { }
                    _hubConnection = null;
                }
                _isRealtimeReady = false;
                _realtimeChannelState = "Reconnecting";
                // The failure delay adds 100–499 ms of jitter. For example, attempt 2 waits 2 s
                // plus the jitter.
                int delaySec = backoffs[Math.Min(attempt - 1, backoffs.Length - 1)];
                int jitterMs = System.Random.Shared.Next(100, 500);
                _channelDetail = $"连接重试中 ({attempt}次重试，{delaySec}秒后继续)...";

                _logger.LogWarning(ex, "[Supervisor] Connection attempt #{Attempt} failed: {Message}. Retrying in {Sec}s...", attempt, ex.Message, delaySec);
                await PushClientStateSnapshotIfChangedAsync(force: false);
                await Task.Delay(TimeSpan.FromSeconds(delaySec) + TimeSpan.FromMilliseconds(jitterMs), ct);
            }
        }
    }
    /// <summary>
    /// All three helpers write at Information level, including the Warn variant.
    /// </summary>
    private void LogOnlyNotify(string msg) => _logger.LogInformation("{Msg}", msg);
    private void LogOnlyInfoNotify(string msg) => _logger.LogInformation("{Msg}", msg);
    private void LogOnlyWarnNotify(string msg) => _logger.LogInformation("{Msg}", msg);
    private async Task<(bool ok, string msg)> RunUpdateClassNameNotifyWrapper(UpdateClassNameRequestDto dto) { return await ExecuteUpdateClassNameAsync(dto); }
    private async Task<(bool ok, string pairingCode, int expiresInSeconds, string errorMessage)> RunRequestPairingModeNotifyWrapper() { return await ExecuteRequestPairingModeAsync(); }
    /// <summary>
    /// The plain pairing-session request always passes forceRefresh false. The wrapper below passes
    /// the caller's flag through.
    /// </summary>
    private async Task<PairingSessionDto> RunRequestPairingSessionNotifyWrapper(PairingPurpose purpose) { return await ExecuteRequestPairingSessionAsync(purpose, forceRefresh: false); }
    private async Task<PairingSessionDto> RunRequestPairingSessionForceRefreshNotifyWrapper(PairingPurpose purpose, bool forceRefresh) { return await ExecuteRequestPairingSessionAsync(purpose, forceRefresh); }
    /// <summary>
    /// Wraps the synchronous BuildClientStateSnapshot in a completed task to fit the async
    /// signature.
    /// </summary>
    private async Task<ClientStateSnapshotDto> RunGetClientStateSnapshotNotifyWrapper() => await Task.FromResult(BuildClientStateSnapshot());

    private void OnCredentialsFileChanged(object sender, FileSystemEventArgs e)
    {
        // The lock serializes the swap of the debounce source, since watcher events can arrive on
        // different threads.
        lock (_credentialsDebounceLock)
        {
            // Cancelling the earlier source debounces bursts: writes at 0, 0.4 and 0.9 s give one
            // rebind at about 1.9 s. That token also reaches EnsureConnectedAsync, so a newer
            // event can cancel a rebuild the previous one started.
            _credentialsDebounceCts?.Cancel();
            _credentialsDebounceCts?.Dispose();
            _credentialsDebounceCts = new CancellationTokenSource();
            var token = _credentialsDebounceCts.Token;

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000, token);
                    if (!token.IsCancellationRequested)
                    {
                        _logger.LogInformation("[SignalR] Detected local device_credentials.json update. Invoking supervised rebind...");
                        await EnsureConnectedAsync("LocalCredentialsFileUpdated", token);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[SignalR] Error during file-watcher triggered reconnect");
                }
            });
        }
    }

    /// <summary>
    /// Renames are routed to the same debounce, so a file replaced by renaming also triggers a
    /// rebind.
    /// </summary>
    private void OnCredentialsFileRenamed(object s, RenamedEventArgs e) => OnCredentialsFileChanged(s, e);

    /// <summary>
    /// The server dropped this device's session. A forced rebuild (shown as UpdatingBinding)
    /// reloads the credentials, or bootstraps new ones, and reconnects.
    /// </summary>
    private async Task HandleDeviceSessionInvalidatedAsync(string reason)
    {
        try
        {
            // The "ServerSessionInvalidated:" prefix makes IsForcedReconnectReason force the
            // rebuild. Without _stoppingCts the rebuild cannot be cancelled.
            await EnsureConnectedAsync($"ServerSessionInvalidated:{reason}", _stoppingCts?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceAuth] Rebuild after session invalidation failed.");
        }
    }

    /// <summary>
    /// Reads the server clock from GET /api/device/ping ({"serverUtc": ...}) and records it for the
    /// clock trust check. Never throws.
    /// </summary>
    private async Task ProbeAndSyncTimeToServerAsync()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var creds = _credentials;
            if (creds != null)
            {
                client.DefaultRequestHeaders.Add("X-Device-Id", creds.DeviceId);
                client.DefaultRequestHeaders.Add("X-Device-Token", creds.DeviceToken);
            }
            using var response = await client.GetAsync($"{_serverBaseUrl}/api/device/ping");
            // A non-success status leaves the clock evaluator untouched, and nothing is logged.
            if (!response.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The time is recorded only when serverUtc exists and parses as a DateTimeOffset. A
            // null evaluator is skipped.
            if (doc.RootElement.TryGetProperty("serverUtc", out var serverUtcProp) && serverUtcProp.TryGetDateTimeOffset(out var serverUtc))
            {
                _clockTrustEvaluator?.RecordServerTime(serverUtc);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[TimeSync] Server time probe failed.");
        }
    }

    /// <summary>
    /// Catches every failure of RunHealthCheckAsync and logs it at Debug, so the scheduled and
    /// initial background runs never fault.
    /// </summary>
    private async Task ExecuteSelfCheckSnapshotOnSchedule()
    {
        try
        {
            await RunHealthCheckAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[SelfCheck] Periodic health check snapshot failed.");
        }
    }
}
