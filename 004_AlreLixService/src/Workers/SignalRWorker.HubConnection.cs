/*
 * Requests pairing codes from the cloud server over HTTP, builds the state snapshot pushed to the
 * local desktop client, and keeps a license lease on disk. It also wires the SignalR hub handlers
 * that relay server pushes to the named-pipe server: notifications, cancellations, license
 * updates, binding changes, pairing mode and video commands. The methods share the worker's
 * fields: `_credentials`, `_currentLicenseStatus`, the binding flags and the reachability flag.
 * `_activePairingSession` is guarded by `_pairingLock` for reads and writes, and by
 * `_pairingRequestGate` across whole requests. Hub handlers write the same fields that
 * `BuildClientStateSnapshot` reads, and each change ends with a snapshot push or a pipe message to
 * the client.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlreLix.Shared.Constants;
using AlreLix.Shared.Models;
using AlreLix.Service.Ipc;
using Microsoft.Extensions.Configuration;

namespace AlreLix.Service.Workers;

public partial class SignalRWorker : BackgroundService
{
    /// <summary>
    /// Returns a tuple of success flag, pairing code, TTL in seconds and error text. When
    /// credentials are missing it bootstraps the device first. Otherwise it POSTs to the
    /// request-pairing endpoint with the device id and token as headers. On a 401 or 404 reply it
    /// bootstraps again. Any failure yields a code of null and a TTL of 0.
    /// </summary>
    private async Task<(bool Success, string? PairingCode, int TtlSeconds, string? ErrorMessage)> ExecuteRequestPairingModeAsync()
    {
        // A bootstrap that already returns a pairing code ends the method, and no pairing request
        // is sent.
        if (_credentials == null || string.IsNullOrEmpty(_credentials.DeviceId) || string.IsNullOrEmpty(_credentials.DeviceToken))
        {
            var bootstrapResult = await BootstrapDeviceFromServerAsync();
            if (bootstrapResult.Success && !string.IsNullOrEmpty(bootstrapResult.PairingCode))
            {
                return bootstrapResult;
            }

            // The check runs again because bootstrap may have stored credentials without returning
            // a code. In that case the normal request below proceeds. If credentials are still
            // missing, the bootstrap error is returned, or a default message if there is none.
            if (_credentials == null || string.IsNullOrEmpty(_credentials.DeviceId) || string.IsNullOrEmpty(_credentials.DeviceToken))
            {
                return (false, null, 0, bootstrapResult.ErrorMessage ?? "设备未能获取到云端凭据，请检查网络连接");
            }
        }

        try
        {
            // Each call creates its own client with a 15-second timeout. If the timeout fires, the
            // resulting exception lands in the outer catch.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.Add("X-Device-Id", _credentials!.DeviceId);
            client.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);

            var url = _serverBaseUrl + "/api/device/request-pairing";
            var response = await client.PostAsync(url, null);
            // Reachability here means a success status, not just any reply. A 401 sets the flag to
            // false even though the server answered. The snapshot builder reads this flag.
            _isServerReachable = response.IsSuccessStatusCode;
            var resStr = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(resStr);
                // A success reply with no pairingCode still returns success with a null code.
                // `ExecuteRequestPairingSessionAsync` treats an empty code as a failure.
                var code = doc.RootElement.TryGetProperty("pairingCode", out var c) ? c.GetString() : null;
                // TTL defaults to 600 seconds when the property is absent. A non-numeric value
                // makes `GetInt32` throw, and the outer catch reports it as a network exception.
                var ttl = doc.RootElement.TryGetProperty("ttlSeconds", out var t) ? t.GetInt32() : 600;
                _logger.LogInformation("[Pairing] Successfully requested pairing code {Code} for Device {DeviceId}",
                    code, _credentials.DeviceId);
                return (true, code, ttl, null);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                     response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // A 401 or 404 suggests the server no longer knows these credentials, so a fresh
                // bootstrap is tried. If it yields no code, the original response body is still
                // parsed below for its error.
                _logger.LogWarning("[Pairing] Received {StatusCode} requesting pairing code, attempting re-bootstrap...", response.StatusCode);
                var bootstrapResult = await BootstrapDeviceFromServerAsync();
                if (bootstrapResult.Success && !string.IsNullOrEmpty(bootstrapResult.PairingCode))
                {
                    return bootstrapResult;
                }
            }

            // The error text comes from a JSON "message" property when present. A non-JSON body
            // throws here and falls back to a message with only the status. For example, a 500
            // reply with an HTML body gives "(500)".
            try
            {
                using var errDoc = JsonDocument.Parse(resStr);
                var errMsg = errDoc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
                return (false, null, 0, errMsg ?? $"获取配对码失败 ({(int)response.StatusCode})");
            }
            catch
            {
                return (false, null, 0, $"获取配对码失败 ({(int)response.StatusCode})");
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a parse failure of a success body, marks the
            // server unreachable and returns the exception text.
            _isServerReachable = false;
            _logger.LogError(ex, "Error requesting pairing code via server API");
            return (false, null, 0, $"网络请求异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the active pairing session or requests a new one, one caller at a time. A cached
    /// session is reused only when refresh is not forced, its purpose matches, its code is
    /// non-empty, and it expires more than 15 seconds from now. For example, a session with 10
    /// seconds left is not reused, and a new code is requested.
    /// </summary>
    internal async Task<PairingSessionDto> ExecuteRequestPairingSessionAsync(PairingPurpose purpose, bool forceRefresh = false)
    {
        // The semaphore spans the whole HTTP round trip, which a `lock` block cannot do across
        // `await`. The lock below only guards the short reads and writes of
        // `_activePairingSession`.
        await _pairingRequestGate.WaitAsync().ConfigureAwait(false);
        try
        {
            string? previousCode;
            lock (_pairingLock)
            {
                if (!forceRefresh
                    && _activePairingSession != null
                    && _activePairingSession.Purpose == purpose
                    && _activePairingSession.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(15)
                    && !string.IsNullOrEmpty(_activePairingSession.Code))
                {
                    _logger.LogInformation("[Pairing] Reusing unexpired pairing session {Code} (Expires: {Exp})",
                        _activePairingSession.Code, _activePairingSession.ExpiresAt);
                    return _activePairingSession;
                }

                // The current code is captured so that a forced refresh can detect when the server
                // hands back the same code.
                previousCode = _activePairingSession?.Code;
            }

            if (forceRefresh)
            {
                _logger.LogInformation(
                    "[Pairing] Force-refreshing pairing session (Purpose={Purpose}, PreviousCode={Prev})",
                    purpose,
                    previousCode ?? "none");
            }

            // A test override, when set, replaces the network call. Both retry attempts below use
            // it.
            var requestFunc = RequestPairingModeOverrideForTest ?? ExecuteRequestPairingModeAsync;
            var (success, code, ttl, err) = await requestFunc().ConfigureAwait(false);

            // Server may legitimately return the same code if present in Redis; never use that as refresh success.
            if (forceRefresh && success && !string.IsNullOrEmpty(code)
                && !string.IsNullOrEmpty(previousCode)
                && string.Equals(code, previousCode, StringComparison.OrdinalIgnoreCase))
            {
                // Only one retry is made. If the retry fails or returns no code, the first result
                // stands, including its unchanged code, and it is still treated as success.
                var (retrySuccess, retryCode, retryTtl, retryErr) = await requestFunc().ConfigureAwait(false);
                if (retrySuccess && !string.IsNullOrEmpty(retryCode))
                {
                    success = retrySuccess;
                    code = retryCode;
                    ttl = retryTtl;
                    err = retryErr;
                }
            }

            lock (_pairingLock)
            {
                if (success && !string.IsNullOrEmpty(code))
                {
                    // Expiry is computed from the local clock when the reply arrives. A TTL of
                    // zero or less falls back to 600 seconds.
                    _activePairingSession = new PairingSessionDto
                    {
                        Code = code,
                        ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(ttl > 0 ? ttl : 600),
                        Purpose = purpose,
                        State = PairingSessionState.Active
                    };
                    return _activePairingSession;
                }

                // On failure, an existing session is dropped only once it has expired. A session
                // that has not expired stays stored, though it is reused only while more than 15
                // seconds remain.
                if (_activePairingSession != null && _activePairingSession.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    _activePairingSession = null;
                }

                // The failed result has an empty code and expires now. The error prefers the
                // server's text, then a default that depends on whether this was a forced refresh.
                return new PairingSessionDto
                {
                    Code = string.Empty,
                    ExpiresAt = DateTimeOffset.UtcNow,
                    Purpose = purpose,
                    State = PairingSessionState.Failed,
                    ErrorMessage = err ?? (forceRefresh ? "刷新失败，请检查网络后重试" : "获取配对码失败，请确认网络连接")
                };
            }
        }
        finally
        {
            // Releasing in `finally` keeps an exception, or an early reuse return, from blocking
            // later pairing requests.
            _pairingRequestGate.Release();
        }
    }

    // Build full authoritative client state snapshot.
    internal ClientStateSnapshotDto BuildClientStateSnapshot()
    {
        // Without credentials, the snapshot reports unactivated and takes the channel state from
        // reachability alone. Device and tenant ids are left unset.
        if (_credentials == null)
        {
            // Unactivated state
            return new ClientStateSnapshotDto
            {
                BindingState = AlreLix.Shared.Enums.DeviceBindingState.Unactivated,
                ProvisioningState = "Unactivated",
                LicenseStatus = "Unactivated",
                ClassId = null,
                ClassDisplayName = null,
                ClassroomId = null,
                ClassroomDisplayName = null,
                RemainingDays = 0,
                CanRenew = false,
                CanReceiveNormalNotifications = false,
                CloudConnected = _isServerReachable,
                RealtimeChannelState = _isServerReachable ? SignalRNotificationContract.Channel.Ready : SignalRNotificationContract.Channel.Disconnected,
                ChannelDetail = _isServerReachable ? "大屏已连接云端，等待绑定到工作台" : "正在尝试连接云端服务器...",
                BoundTeacherCount = 0,
                ServiceEpoch = _serviceEpoch,
                ServiceInstanceId = _serviceInstanceId,
                StateRevision = _stateRevision
            };
        }

        // Authoritative binding truth from the server (OnConnected / DeviceBindingStateChanged),
        // not from stale local DeviceCredentials.ClassId after Android unbind.
        var isBound = _hasActiveTeacherBinding;
        // Online means different things by binding. A bound device needs realtime ready and a
        // connected hub. An unbound device needs the server reachable, and a connected hub only if
        // realtime is ready. For example, unbound, reachable, realtime not ready and hub
        // disconnected counts as online.
        var isOnline = isBound
            ? _isRealtimeReady && _hubConnection?.State == HubConnectionState.Connected
            : _isServerReachable && (!_isRealtimeReady || _hubConnection?.State == HubConnectionState.Connected);

        // The license counts as expired if the server says so, or if the local clock is past
        // `LicensedUntilUtc` even while the status still reads Valid. With no license status at
        // all, it is not expired, reports "Valid", and normal notifications are allowed.
        var isLicenseExpired = _currentLicenseStatus?.Status == "Expired" ||
                               (_currentLicenseStatus?.LicensedUntilUtc.HasValue == true && DateTimeOffset.UtcNow > _currentLicenseStatus.LicensedUntilUtc.Value);
        var licenseStatusStr = !isLicenseExpired ? (_currentLicenseStatus?.Status ?? "Valid") : "Expired";
        var canNormal = !isLicenseExpired && (_currentLicenseStatus?.CanReceiveNormalNotifications ?? true);

        // Both the class fields and the classroom fields carry the same `ClassId` and display
        // name, and only when bound. When the license is expired, the remaining days and hours
        // read zero. A heartbeat time equal to `DateTimeOffset.MinValue` means none has happened
        // yet and is sent as null.
        return new ClientStateSnapshotDto
        {
            BindingState = isBound ? AlreLix.Shared.Enums.DeviceBindingState.Activated : AlreLix.Shared.Enums.DeviceBindingState.Unactivated,
            ProvisioningState = isBound ? "Activated" : "Unactivated",
            LicenseStatus = licenseStatusStr,
            DeviceId = _credentials.DeviceId,
            TenantId = _credentials.TenantId,
            ClassId = isBound ? _credentials.ClassId : null,
            ClassDisplayName = isBound ? _credentials.ClassDisplayName : null,
            ClassroomId = isBound ? _credentials.ClassId : null,
            ClassroomDisplayName = isBound ? _credentials.ClassDisplayName : null,
            RemainingDays = isLicenseExpired ? 0 : (_currentLicenseStatus?.RemainingDays ?? 0),
            RemainingHours = isLicenseExpired ? 0 : (_currentLicenseStatus?.RemainingHours ?? 0),
            LicensedUntilUtc = _currentLicenseStatus?.LicensedUntilUtc,
            CanRenew = true,
            CanReceiveNormalNotifications = canNormal,
            CloudConnected = isOnline,
            RealtimeChannelState = isBound ? _realtimeChannelState : (_isServerReachable ? AlreLix.Shared.Constants.SignalRNotificationContract.Channel.Ready : AlreLix.Shared.Constants.SignalRNotificationContract.Channel.Disconnected),
            LastSuccessfulHeartbeatUtc = _lastSuccessfulHeartbeatUtc == DateTimeOffset.MinValue ? (DateTimeOffset?)null : _lastSuccessfulHeartbeatUtc,
            ChannelDetail = isBound ? _channelDetail : (_isServerReachable ? "大屏已连接云端，等待绑定到工作台" : "正在尝试连接云端服务器..."),
            BoundTeacherCount = isBound ? _boundTeacherCount : 0,
            ServiceEpoch = _serviceEpoch,
            ServiceInstanceId = _serviceInstanceId,
            StateRevision = _stateRevision
        };
    }

    /// <summary>
    /// Fire-and-forget: the push task is discarded, so callers never wait for it and any exception
    /// it raises is not observed here.
    /// </summary>
    private void UpdateIpcClientSnapshot(bool force = false)
    {
        _ = PushClientStateSnapshotIfChangedAsync(force);
    }

    /// <summary>
    /// The push is forced when the binding state is learned for the first time or when it flips.
    /// Otherwise the change-only push decides. Binding keeps the teacher count at one or more: a
    /// count of 0 becomes 1 and a count of 3 stays 3. Unbinding sets it to 0.
    /// </summary>
    internal async Task ApplyAuthoritativeBindingStateAsync(bool hasActiveBinding)
    {
        var wasBindingOverride = !_bindingStateKnown || _hasActiveTeacherBinding != hasActiveBinding;
        _hasActiveTeacherBinding = hasActiveBinding;
        _bindingStateKnown = true;
        _boundTeacherCount = hasActiveBinding ? Math.Max(_boundTeacherCount, 1) : 0;
        await PushClientStateSnapshotIfChangedAsync(force: wasBindingOverride);
    }

    /// <summary>
    /// Records the server's time with the clock-trust evaluator, then writes the lease as indented
    /// JSON. It writes to a .tmp file first and then moves it over the real path, so readers never
    /// see a partly written lease. Failures are only logged.
    /// </summary>
    private void SaveLicenseLease(DeviceLicenseStatusDto lic)
    {
        try
        {
            var dir = Path.GetDirectoryName(_licenseLeaseFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            _clockTrustEvaluator.RecordServerTime(lic.ServerNowUtc);

            var json = JsonSerializer.Serialize(lic, new JsonSerializerOptions { WriteIndented = true });
            var tempPath = _licenseLeaseFilePath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _licenseLeaseFilePath, overwrite: true);
            _logger.LogInformation("Saved offline license lease to {Path}", _licenseLeaseFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save license lease file");
        }
    }

    /// <summary>
    /// Loads the cached lease and adjusts its status against the local clock. The checks run in
    /// this order: untrusted clock, past `LicensedUntilUtc`, past the offline grace end, then hub
    /// not connected, which marks OfflineGrace. With a connected hub and all dates valid, the
    /// stored status is kept. The adjusted status stays in memory and is not written back to the
    /// file.
    /// </summary>
    private void LoadLicenseLease()
    {
        try
        {
            if (File.Exists(_licenseLeaseFilePath))
            {
                var json = File.ReadAllText(_licenseLeaseFilePath);
                var lic = JsonSerializer.Deserialize<DeviceLicenseStatusDto>(json);
                if (lic != null)
                {
                    _currentLicenseStatus = lic;

                    // An untrusted clock takes precedence over every date check, because those
                    // comparisons rely on the local clock. Emergency notifications stay allowed
                    // while normal ones are blocked.
                    var (clockUntrusted, clockReason) = _clockTrustEvaluator.Evaluate(_currentLicenseStatus);
                    if (clockUntrusted)
                    {
                        _currentLicenseStatus.Status = "TimeUntrusted";
                        _currentLicenseStatus.CanReceiveNormalNotifications = false;
                        _currentLicenseStatus.CanReceiveEmergencyNotifications = true;
                        _currentLicenseStatus.Message = "系统时间异常，授权状态暂时无法可信验证。请开启 Windows「自动设置时间」并完成联网校时。";
                    }
                    else
                    {
                        var now = DateTimeOffset.UtcNow;
                        // authenticate cached lease on startup
                        if (lic.LicensedUntilUtc.HasValue && now > lic.LicensedUntilUtc.Value)
                        {
                            _currentLicenseStatus.Status = "Expired";
                            _currentLicenseStatus.CanReceiveNormalNotifications = false;
                            _currentLicenseStatus.Message = $"授权已于 {lic.LicensedUntilUtc.Value:yyyy-MM-dd} 到期";
                        }
                        else if (lic.OfflineGraceUntilUtc.HasValue && now > lic.OfflineGraceUntilUtc.Value)
                        {
                            // An example of this branch: the license runs until next month but the
                            // grace period ended yesterday, so the status becomes
                            // OfflineRestricted.
                            _currentLicenseStatus.Status = "OfflineRestricted";
                            _currentLicenseStatus.CanReceiveNormalNotifications = false;
                            _currentLicenseStatus.Message = "设备已超过离线容灾宽限期，请连接校园网刷新授权";
                        }
                        else if (_hubConnection?.State != HubConnectionState.Connected)
                        {
                            _currentLicenseStatus.Status = "OfflineGrace";
                            _currentLicenseStatus.CanReceiveNormalNotifications = true;
                            _currentLicenseStatus.Message = "离线容灾运行中";
                        }
                    }

                    _logger.LogInformation("Loaded cached license lease from disk: Status={Status}, OfflineGraceUntil={Grace:u}",
                        _currentLicenseStatus.Status, _currentLicenseStatus.OfflineGraceUntilUtc);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load cached license lease file");
        }
    }

    /// <summary>
    /// Does nothing without credentials. On a success reply with a body, the server's license
    /// replaces the current one, is saved as the lease and is pushed to the client. A non-success
    /// status or an exception leaves the current status, such as one loaded from disk, unchanged.
    /// </summary>
    public async Task RecoverLicenseFromServerAsync()
    {
        if (_credentials == null) return;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
            client.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);

            var url = _serverBaseUrl + "/api/device/license";
            var resp = await client.GetAsync(url);
            if (resp.IsSuccessStatusCode)
            {
                // A null body is skipped silently, with no warning logged.
                var lic = await resp.Content.ReadFromJsonAsync<DeviceLicenseStatusDto>();
                if (lic != null)
                {
                    _logger.LogInformation("GET /api/device/license recovered authoritative state: Status={Status}, Days={Days}, GraceUntil={Grace:u}",
                        lic.Status, lic.RemainingDays, lic.OfflineGraceUntilUtc);
                    _currentLicenseStatus = lic;
                    SaveLicenseLease(lic);
                    await _pipeServer.SendLicenseStatusToClientAsync(lic);
                }
            }
            else
            {
                _logger.LogWarning("GET /api/device/license returned HTTP {StatusCode}", resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to recover license status via GET /api/device/license, using local lease");
        }
    }

    /// <summary>
    /// Builds a hub connection that sends the device id and token as headers, then registers every
    /// server-push handler on it before returning. The `Closed` handler here only logs and reports
    /// authentication failures; it does not reconnect.
    /// </summary>
    private HubConnection CreateAndConfigureHubConnection(DeviceCredentials creds, string hubUrl)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                options.Headers.Add("X-Device-Id", creds.DeviceId);
                options.Headers.Add("X-Device-Token", creds.DeviceToken);
            })
            .Build();

        connection.On<NotificationDto>("ReceiveNotification", async (notification) =>
        {
            _logger.LogInformation("Received new notification {NotificationId} ({Title})", notification.Id, notification.Title);
            // An id already processed or cancelled is not shown twice. The spool takes it before
            // the pipe; an offline client gets it from the buffer when it connects.
            if (_processedNotificationIds.Contains(notification.Id) || _pendingClientCancellationStore.SnapshotIds().Contains(notification.Id, StringComparer.OrdinalIgnoreCase)) return;
            // The id is marked before spooling, so a repeat delivery arriving meanwhile is dropped
            // by the check above. The delivery call gets six attempts 500 ms apart, and a false
            // result means the notification was buffered.
            _processedNotificationIds.Mark(notification.Id);
            await _localNotificationSpool.EnqueueAsync(notification);
            if (!await _clientNotificationBuffer.DeliverOrBufferAsync(notification, () => _pipeServer.IsClientConnected, _pipeServer.SendNotificationToClientAsync, waitAttempts: 6, delayMsBetweenAttempts: 500))
                _logger.LogInformation("Client not connected; notification {NotificationId} buffered until it connects.", notification.Id);
        });

        connection.On<string>("CancelNotification", async (notificationId) =>
        {
            _logger.LogInformation("Received cancellation for notification {NotificationId}", notificationId);
            // The tombstone goes out again on every client reconnect until the Cancelled ack.
            await _pendingClientCancellationStore.AddAsync(notificationId);
            // Marking the id as processed also blocks a notification that arrives after its own
            // cancellation.
            _processedNotificationIds.Mark(notificationId);
            await _localNotificationSpool.RemoveAsync(notificationId);
            // The buffer is rebuilt without the cancelled id: take a snapshot, filter it
            // case-insensitively, clear the buffer, then re-enqueue in the original order.
            var kept = _clientNotificationBuffer.GetPendingSnapshot().Where(n => !string.Equals(n.Id, notificationId, StringComparison.OrdinalIgnoreCase)).ToList();
            _clientNotificationBuffer.Clear();
            kept.ForEach(_clientNotificationBuffer.Enqueue);
            // The close message goes to the client even if the notification was never shown there.
            await _pipeServer.SendCloseNotificationAsync(notificationId);
        });

        // Unlike the startup load, the pushed status is stored as received, with no local clock
        // adjustment. The snapshot builder still compares `LicensedUntilUtc` against the local
        // clock.
        connection.On<DeviceLicenseStatusDto>("ReceiveLicenseStatus", async (licenseStatus) =>
        {
            _logger.LogInformation("Received authenticated license status update: {Status}", licenseStatus.Status);
            _currentLicenseStatus = licenseStatus;
            SaveLicenseLease(licenseStatus);
            await _pipeServer.SendLicenseStatusToClientAsync(licenseStatus);
            UpdateIpcClientSnapshot();
        });

        // Ignored when there are no credentials or the name is empty. The in-memory name changes
        // before saving, so if the save fails, memory holds the new name while neither the
        // snapshot push nor the client message is sent.
        connection.On<string>("ClassDisplayNameChanged", async (displayName) =>
        {
            _logger.LogInformation("Class renamed → '{Name}' for device {DeviceId}", displayName, _credentials?.DeviceId);
            if (_credentials != null && !string.IsNullOrEmpty(displayName))
            {
                _credentials.ClassDisplayName = displayName;
                try
                {
                    _credManager.SaveCredentials(_credentials);

                    _logger.LogInformation("Updated device_credentials.json with new class display name '{Name}'", displayName);
                    UpdateIpcClientSnapshot(force: true);
                    // Notify local Client workbench UI to refresh partition caption
                    await _pipeServer.SendBindingStatusToClientAsync(
                        bound: true,
                        classId: _credentials.ClassId ?? string.Empty,
                        classDisplayName: displayName,
                        tenantId: _credentials.TenantId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to persist updated class display name to disk");
                }
            }
        });

        // Acts only when the pushed class id equals the stored `ClassId`. The duration in minutes
        // becomes seconds, capped by the session's remaining life. For example, 10 minutes is 600
        // seconds, and a session expiring in 420 seconds sends 420. A failed session forwards
        // nothing.
        connection.On<string, int>("ReceivePairingMode", async (classId, durationMins) =>
        {
            _logger.LogInformation("Received pairing mode request: classId={ClassId}, duration={Mins}", classId, durationMins);
            if (_credentials != null && classId == _credentials.ClassId)
            {
                // The client shows a pairing code with its life in seconds: the bound class's teacher pairing code.
                var session = await ExecuteRequestPairingSessionAsync(PairingPurpose.AddTeacher);
                if (session.State != PairingSessionState.Active) return;
                await _pipeServer.SendPairingModeToClientAsync(session.Code, Math.Min(durationMins * 60, (int)(session.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds));
                _logger.LogInformation("Forwarded pairing mode to client process.");
            }
        });

        connection.On<bool>("DeviceBindingStateChanged", async (hasActiveBinding) =>
        {
            _logger.LogInformation("[Binding] Server push → hasActiveBinding={HasActiveBinding}", hasActiveBinding);
            // The binding state is applied, and its snapshot pushed, before the class fields are
            // cleared. The snapshot already hides class data once the device is unbound.
            await ApplyAuthoritativeBindingStateAsync(hasActiveBinding);

            if (!hasActiveBinding)
            {
                _logger.LogInformation("[Binding] Server confirmed teacher unlink; clearing local student roster identity if any");
                // The cleared class is saved to disk, but the client is told it is unbound even if
                // the save fails.
                _credentials!.ClassId = null;
                _credentials.ClassDisplayName = null;
                try
                {
                    _credManager.SaveCredentials(_credentials);
                    _logger.LogInformation("[Binding] device_credentials.json updated: cleared ClassId/ClassDisplayName after server binding release");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Binding] Failed to persist cleared binding to device_credentials.json");
                }

                await _pipeServer.SendBindingStatusToClientAsync(bound: false);
            }
            else
            {
                _logger.LogInformation("[Binding] Server announced teacher bind; awaiting DeviceBindingUpdated classroom payload");
            }
        });

        // Handles a new or changed class binding. It stores the trimmed class id and teacher
        // count, marks the device bound and saves the credentials. It then resolves a display name
        // from the catalog endpoint, falling back to cached classes and then a placeholder. It
        // saves again and sends the binding status to the client.
        connection.On<string, int>("DeviceBindingUpdated", async (newClassId, boundTeacherCount) =>
        {
            _logger.LogInformation("[Binding] Server push DeviceBindingUpdated → ClassId={ClassId}, count={Count}",
                newClassId, boundTeacherCount);

            if (_credentials == null || string.IsNullOrWhiteSpace(newClassId))
            {
                _logger.LogWarning("[Binding] DeviceBindingUpdated ignored — no credentials or empty ClassId");
                return;
            }

            var classId = newClassId.Trim();
            // The count is set before the binding state is applied, so the `Math.Max` there keeps
            // the server's count. A pushed count of 0 becomes 1.
            _boundTeacherCount = boundTeacherCount;
            await ApplyAuthoritativeBindingStateAsync(hasActiveBinding: true);
            _logger.LogInformation("[Binding] Updated bound-teacher count → {Count}", boundTeacherCount);
            // `ModifiedAtUtc` is left untouched here; the time is written into `RegisteredAtUtc`.
            _credentials.ClassId = classId;
            _credentials.RegisteredAtUtc = DateTimeOffset.UtcNow;

            try
            {
                _credManager.SaveCredentials(_credentials);
                UpdateIpcClientSnapshot();
                _logger.LogInformation("[Binding] Saved new binding to: {Path}", _credManager.CredentialsPath);

                ClassItem? foundClass = null;
                string resolvedName = "(未命名班级)";

                if (_credentials != null)
                {
                    try
                    {
                        var url = _serverBaseUrl + AlreLixApiRoutes.DeviceCatalog;
                        // A short 4-second timeout bounds how long the handler waits before using
                        // the cached class list.
                        using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                        client.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
                        client.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);
                        var catResp = await client.GetAsync(url);
                        if (catResp.IsSuccessStatusCode)
                        {
                            var tenant = await catResp.Content.ReadFromJsonAsync<TenantCatalogDto>();
                            if (tenant != null && tenant.Classes != null)
                            {
                                // The match is an exact comparison against the trimmed id.
                                foundClass = tenant.Classes.FirstOrDefault(c => c.Id == classId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[Binding] Failed direct catalog fetch — trying cache fallback");
                    }

                    if (foundClass == null && _credentials.CachedClasses != null)
                    {
                        foundClass = _credentials.CachedClasses.FirstOrDefault(c => c.Id == classId);
                    }
                }

                // `DisplayName` is preferred over `Name`, and the placeholder is used when no
                // class was found or both are null.
                resolvedName = foundClass?.DisplayName ?? foundClass?.Name ?? resolvedName;

                if (_credentials != null)
                {
                    _credentials.ClassDisplayName = resolvedName;
                    _credentials.ModifiedAtUtc = DateTimeOffset.UtcNow;
                    try
                    {
                        // A failure in this second save is swallowed, so the name still goes to
                        // the client.
                        _credManager.SaveCredentials(_credentials);
                    }
                    catch { }
                }
                
                // `ClassDisplayName` was just set to `resolvedName`, so the first two arguments
                // are normally equal. The teacher name is passed as a further input to the
                // resolver.
                var forwardedDisplayName = NamedPipeServer.ResolveBindingDisplayName(
                    _credentials?.ClassDisplayName,
                    resolvedName,
                    _credentials?.TeacherName);

                await _pipeServer.SendBindingStatusToClientAsync(
                    bound: true,
                    classId: classId,
                    classDisplayName: forwardedDisplayName,
                    tenantId: _credentials?.TenantId);
                _logger.LogInformation("[Binding] Forwarded Bounded Status → {DisplayName} ({ClassId})", forwardedDisplayName, classId);
                UpdateIpcClientSnapshot(force: true);
            }
            catch (Exception ex)
            {
                // Any failure after the first save lands here and only logs, including a pipe send
                // failure. The snapshot push and the client binding message may then be skipped.
                _logger.LogWarning(ex, "[Binding] Failed to persist reconnected binding to device_credentials.json");
            }
        });

        connection.On<string>("DeviceSessionInvalidated", reason =>
        {
            _logger.LogWarning("[DeviceAuth] Server invalidated current device session: {Reason}", reason);
            // The handler hands the work to a discarded task and returns at once, so the hub
            // callback is not held up.
            _ = HandleDeviceSessionInvalidatedAsync(reason);
        });

        connection.On<GenerateSupportBundleCommand>("GenerateSupportBundle", command =>
        {
            _logger.LogInformation("[SupportBundle] Received remote diagnostic request: {BundleId}", command.SupportBundleId);
            // The command is queued for another consumer of the channel. The `TryWrite` result is
            // ignored, so a rejected write is dropped without a log.
            _supportBundleChannel.Writer.TryWrite(command);
        });

        connection.On<StartDeviceUpdateCommand>("StartDeviceUpdate", OnStartDeviceUpdateAsync);

        connection.On<AlreLix.Shared.Models.DeviceCommandDto>("ReceiveRemoteCommand", async cmd =>
        {
            _logger.LogInformation("[RemoteControl] Received remote command broadcast {CommandId} ({CommandType})", cmd.CommandId, cmd.CommandType);
            await OnDeviceCommandAsync(cmd);
        });

        connection.On<AlreLix.Shared.Models.VideoCommandDto>("ReceiveVideoCommand", async cmd => await ProcessVideoCommandAsync(cmd));
        connection.On<string>("StopVideoPlayback", async commandId => await ProcessStopVideoCommandAsync(commandId));

        connection.Closed += async (error) =>
        {
            _logger.LogWarning(error, "SignalR connection closed. Reconnecting...");
            // Only a `HubException` whose message contains DEVICE_AUTH_FAILED triggers the
            // credential-error message to the client. Other closes are just logged.
            if (error is HubException he && he.Message.Contains("DEVICE_AUTH_FAILED", StringComparison.OrdinalIgnoreCase))
            {
                if (_credentials != null)
                {
                    await _pipeServer.SendDeviceCredentialsStatusAsync(_credentials, hasError: true);
                    _logger.LogInformation("[Hub] Notified Client of failed authentication state");
                }
            }
        };

        return connection;
    }

    private async Task ForwardVideoStatusToServerAsync(VideoPlaybackStatusReportDto report)
    {
        // A thin pass-through to the shared status poster.
        await PostVideoStatusToServerAsync(report);
    }

    /// <summary>
    /// Steps run in order: validate, check expiry, skip duplicates, prune the cache, report
    /// Accepted, relay through the pipe, and report Failed if the relay fails.
    /// </summary>
    internal async Task ProcessVideoCommandAsync(VideoCommandDto? cmd)
    {
        if (cmd == null || string.IsNullOrWhiteSpace(cmd.CommandId))
        {
            _logger.LogWarning("Received null or invalid VideoCommandDto");
            return;
        }

        _logger.LogInformation("Received VideoCommand {CommandId} ({Title}) for Device {DeviceId}, ExpiresAt={ExpiresAt:u}",
            cmd.CommandId, cmd.Title, cmd.DeviceId, cmd.ExpiresAt);

        // 1. Expiry check
        if (DateTimeOffset.UtcNow > cmd.ExpiresAt)
        {
            // An expired command is reported Failed but never recorded as processed. A resend of
            // the same id is therefore reported expired again rather than treated as a duplicate.
            _logger.LogWarning("VideoCommand {CommandId} has already expired at {ExpiresAt:u}", cmd.CommandId, cmd.ExpiresAt);
            var expiredReport = new VideoPlaybackStatusReportDto
            {
                CommandId = cmd.CommandId,
                DeviceId = cmd.DeviceId,
                State = VideoPlaybackState.Failed,
                Message = $"视频播放指令已过期 (过期时间: {cmd.ExpiresAt:u})",
                Timestamp = DateTimeOffset.UtcNow
            };
            await PostVideoStatusToServerAsync(expiredReport);
            return;
        }

        // 2. Duplicate check
        if (!_processedVideoCommands.TryAdd(cmd.CommandId, DateTimeOffset.UtcNow))
        {
            _logger.LogInformation("VideoCommand {CommandId} has already been processed (duplicate). Ignoring.", cmd.CommandId);
            return;
        }

        // Once the cache exceeds 200 entries, drop records older than one hour
        if (_processedVideoCommands.Count > 200)
        {
            // Pruning starts only above 200 entries and removes those older than one hour. If all
            // 201 entries are recent, nothing is removed and the count stays above 200.
            var cutoff = DateTimeOffset.UtcNow.AddHours(-1);
            foreach (var kvp in _processedVideoCommands)
            {
                if (kvp.Value < cutoff)
                {
                    _processedVideoCommands.TryRemove(kvp.Key, out _);
                }
            }
        }

        // Report Accepted status to server
        var acceptedReport = new VideoPlaybackStatusReportDto
        {
            CommandId = cmd.CommandId,
            DeviceId = cmd.DeviceId,
            State = VideoPlaybackState.Accepted,
            Message = "教室端 Windows 服务已收到视频播放指令",
            Timestamp = DateTimeOffset.UtcNow
        };
        // Accepted is posted before the relay, so a pipe failure produces Accepted followed by
        // Failed for the same command.
        await PostVideoStatusToServerAsync(acceptedReport);

        // Relay to desktop Client via Named Pipe
        var pipeSent = await _pipeServer.SendPlayVideoAsync(cmd);
        if (!pipeSent)
        {
            _logger.LogWarning("Failed to relay PlayVideo command to Client process via IPC pipe");
            var pipeFailReport = new VideoPlaybackStatusReportDto
            {
                CommandId = cmd.CommandId,
                DeviceId = cmd.DeviceId,
                State = VideoPlaybackState.Failed,
                Message = "无法连接至桌面端前台交互进程 (Client IPC 未连接)",
                Timestamp = DateTimeOffset.UtcNow
            };
            await PostVideoStatusToServerAsync(pipeFailReport);
        }
    }

    internal async Task ProcessStopVideoCommandAsync(string commandId)
    {
        _logger.LogInformation("Processing StopVideo command for {CommandId}", commandId);
        // The stop is forwarded without validating the id or reporting a status, and the pipe
        // send's result is not checked.
        await _pipeServer.SendStopVideoAsync(commandId);
    }
}
