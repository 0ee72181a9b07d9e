/*
 * Works out the client-facing binding, cloud-connection, realtime-channel and license state under
 * a lock and compares it with what was last delivered. A state snapshot and/or the license status
 * is then sent over the pipe server, or through test override delegates, only when something
 * changed or a push is forced. The remembered "last pushed" values are updated only after a send
 * reports success, so a failed or skipped delivery leaves the change detectable on the next call.
 * StopAsync shuts down in this order: cancel the stopping token, tear down the credentials
 * debounce and file watcher, let the base host stop, stop and dispose the hub connection, then
 * dispose the token source.
 */
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlreLix.Service.Services;
using AlreLix.Shared;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;
using System.IO.Compression;
using System.Security.Cryptography;
using PipeModels = AlreLix.Shared.Ipc;

namespace AlreLix.Service.Workers;

public partial class SignalRWorker : BackgroundService
{
    private async Task PushClientStateSnapshotIfChangedAsync(bool force = false)
    {
        ClientStateSnapshotDto snapshot;
        DeviceLicenseStatusDto? licenseToSend = null;
        var shouldPushState = false;
        var shouldPushLicense = false;
        DeviceBindingState bindingState;
        bool cloudConnected;
        string channelState;
        string licenseStatus;
        bool canReceiveNormal;

        // All inputs are read under _statePushLock so they form one consistent view; the same lock
        // guards the last-pushed fields written at the end.
        lock (_statePushLock)
        {
            var hasBinding = _credentials != null && _hasActiveTeacherBinding;
            bindingState = hasBinding ? DeviceBindingState.Bound : DeviceBindingState.Unbound;

            // With no credentials, reachability alone decides. With a binding, or with the server
            // unreachable, the realtime link must be ready and the hub Connected. Credentials
            // without a binding and a reachable server count as connected.
            if (_credentials == null)
            {
                cloudConnected = _isServerReachable;
            }
            else if (hasBinding || !_isServerReachable)
            {
                cloudConnected = _isRealtimeReady && _hubConnection?.State == HubConnectionState.Connected;
            }
            else
            {
                cloudConnected = true;
            }

            // Only a bound device reports the realtime channel state; otherwise it is reduced to
            // "Ready" or "Disconnected" from reachability.
            channelState = _credentials != null && hasBinding
                ? _realtimeChannelState
                : (_isServerReachable ? "Ready" : "Disconnected");

            // Expiry is either the status text or a LicensedUntilUtc already passed. For example,
            // status "Valid" with an until-time one hour ago gives licenseStatus "Expired" and
            // canReceiveNormal false. With no license status at all, the result is "Valid" and
            // true.
            var licenseExpired = _currentLicenseStatus?.Status == "Expired"
                || (_currentLicenseStatus?.LicensedUntilUtc != null
                    && DateTimeOffset.UtcNow > _currentLicenseStatus.LicensedUntilUtc.Value);
            licenseStatus = licenseExpired ? "Expired" : _currentLicenseStatus?.Status ?? "Valid";
            canReceiveNormal = !licenseExpired && (_currentLicenseStatus?.CanReceiveNormalNotifications ?? true);

            // Channel and license strings are compared case-insensitively, so a change in casing
            // alone does not trigger a push.
            var stateChanged = _lastPushedBindingState != bindingState
                || _lastPushedCloudConnected != cloudConnected
                || !string.Equals(_lastPushedRealtimeChannelState, channelState, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_lastPushedLicenseStatus, licenseStatus, StringComparison.OrdinalIgnoreCase)
                || _lastPushedCanReceiveNormal != canReceiveNormal;

            // The raw license DTO fields are tracked separately from the derived licenseStatus;
            // with no license this stays false and no license push happens.
            var licenseChanged = false;
            if (_currentLicenseStatus != null)
            {
                licenseChanged = _lastPushedLicenseDtoStatus != _currentLicenseStatus.Status
                    || _lastPushedLicenseRemainingDays != _currentLicenseStatus.RemainingDays
                    || _lastPushedLicenseRemainingHours != _currentLicenseStatus.RemainingHours
                    || _lastPushedLicenseUntilUtc != _currentLicenseStatus.LicensedUntilUtc
                    || _lastPushedLicenseCanReceiveNormal != _currentLicenseStatus.CanReceiveNormalNotifications
                    || _lastPushedLicenseMessage != _currentLicenseStatus.Message;
            }

            if (force || stateChanged)
            {
                // The revision only advances on a real change, so a forced push with nothing new
                // resends the same revision.
                if (stateChanged)
                {
                    _stateRevision++;
                }
                shouldPushState = true;
            }

            if ((force || licenseChanged) && _currentLicenseStatus != null)
            {
                shouldPushLicense = true;
                licenseToSend = _currentLicenseStatus;
            }

            // The snapshot is built while the lock is still held, after any revision increment.
            snapshot = BuildClientStateSnapshot();
        }

        // Returning here leaves the last-pushed values untouched, so the same difference is found
        // again on a later call.
        var canDeliver = _pipeServer.IsClientConnected
            || SendClientStateOverrideForTest != null
            || SendLicenseStatusOverrideForTest != null;
        if (!canDeliver)
        {
            return;
        }

        var licenseDelivered = false;
        if (shouldPushLicense && licenseToSend != null)
        {
            try
            {
                // A test override, when set, replaces the pipe send entirely.
                if (SendLicenseStatusOverrideForTest != null)
                {
                    licenseDelivered = await SendLicenseStatusOverrideForTest(licenseToSend).ConfigureAwait(false);
                }
                else
                {
                    licenseDelivered = await _pipeServer.SendLicenseStatusToClientAsync(licenseToSend).ConfigureAwait(false);
                }

                // A false result is handled like an exception: the license is not recorded as
                // delivered.
                if (!licenseDelivered)
                {
                    _logger.LogWarning("[SignalRWorker] SendLicenseStatusToClientAsync returned false; will retry delivery on next cycle");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SignalRWorker] Failed to send LicenseStatus to client; will retry on next cycle");
                licenseDelivered = false;
            }
        }

        var stateDelivered = false;
        if (shouldPushState)
        {
            try
            {
                _logger.LogInformation(
                    "[SignalRWorker] Authoritative state changed or force push: InstanceId={InstanceId}, Epoch={Epoch}, CloudConnected={CloudConnected}, ChannelState={ChannelState}, Binding={Binding}, Revision={Revision}. Dispatching to client...",
                    snapshot.ServiceInstanceId,
                    snapshot.ServiceEpoch,
                    snapshot.CloudConnected,
                    snapshot.RealtimeChannelState,
                    snapshot.BindingState,
                    snapshot.StateRevision);

                if (SendClientStateOverrideForTest != null)
                {
                    stateDelivered = await SendClientStateOverrideForTest(snapshot).ConfigureAwait(false);
                }
                else
                {
                    stateDelivered = await _pipeServer.SendClientStateChangedAsync(snapshot).ConfigureAwait(false);
                }

                // A false result leaves stateDelivered false, so the last-pushed state is not
                // advanced.
                if (!stateDelivered)
                {
                    _logger.LogWarning("[SignalRWorker] SendClientStateChangedAsync returned false; will retry delivery on next cycle");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SignalRWorker] Failed to push ClientStateChanged to client; will retry on next cycle");
                stateDelivered = false;
            }
        }

        // The recorded values are the locals captured before the sends, not the current fields, so
        // a change made during the awaits is still detected next time.
        lock (_statePushLock)
        {
            if (stateDelivered)
            {
                _lastPushedBindingState = bindingState;
                _lastPushedCloudConnected = cloudConnected;
                _lastPushedRealtimeChannelState = channelState;
                _lastPushedLicenseStatus = licenseStatus;
                _lastPushedCanReceiveNormal = canReceiveNormal;
            }

            if (licenseDelivered && licenseToSend != null)
            {
                _lastPushedLicenseDtoStatus = licenseToSend.Status;
                _lastPushedLicenseRemainingDays = licenseToSend.RemainingDays;
                _lastPushedLicenseRemainingHours = licenseToSend.RemainingHours;
                _lastPushedLicenseUntilUtc = licenseToSend.LicensedUntilUtc;
                _lastPushedLicenseCanReceiveNormal = licenseToSend.CanReceiveNormalNotifications;
                _lastPushedLicenseMessage = licenseToSend.Message;
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping SignalRWorker...");
        // _isStopping is set before cancelling, so code observing the cancellation can already see
        // that shutdown is under way.
        _isStopping = true;
        try { _stoppingCts?.Cancel(); } catch { /* already cancelled */ }

        // Stop watching credentials file to avoid spurious events during shutdown
        lock (_credentialsDebounceLock)
        {
            // Cancelling the debounce source stops any pending credentials reload from running
            // once shutdown has begun.
            try { _credentialsDebounceCts?.Cancel(); _credentialsDebounceCts?.Dispose(); _credentialsDebounceCts = null; } catch { }
        }
        try
        {
            if (_credentialsWatcher != null)
            {
                _credentialsWatcher.EnableRaisingEvents = false;
                _credentialsWatcher.Dispose();
                _credentialsWatcher = null;
            }
        }
        catch
        {
            // Ignore dispose errors during shutdown.
        }

        // The hub connection is stopped only after the base BackgroundService stop has returned,
        // so ExecuteAsync is not left holding a disposed connection.
        await base.StopAsync(cancellationToken);

        if (_hubConnection != null)
        {
            try
            {
                // CancellationToken.None keeps the hub stop from being cut short by the host's
                // shutdown token.
                await _hubConnection.StopAsync(CancellationToken.None);
                await _hubConnection.DisposeAsync();
            }
            catch
            {
                // Ignore connection shutdown errors.
            }
            // The field is cleared even when stop or dispose threw.
            _hubConnection = null;
        }

        // The token source is disposed last, after both base.StopAsync and the hub shutdown have
        // returned.
        try { _stoppingCts?.Dispose(); _stoppingCts = null; } catch { /* already disposed */ }
    }
}
