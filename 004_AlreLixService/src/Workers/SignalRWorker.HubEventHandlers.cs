/*
 * Handles the events pushed by the SignalR hub. Most handlers forward the command straight to the
 * worker's own processing methods. A closed connection marks the realtime state as disconnected,
 * tells the client, and starts a reconnect in the background. License and binding pushes update
 * the worker's cached state and pass it on to the local client.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using AlreLix.Service.Services;
using AlreLix.Shared.Models;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Extensions.Configuration;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Text.Json.Nodes;
using LicenseStatus = AlreLix.Shared.Models.DeviceLicenseStatusDto;

namespace AlreLix.Service.Workers
{
    public partial class SignalRWorker : BackgroundService
    {
        private async Task OnStartDeviceUpdateAsync(StartDeviceUpdateCommand cmd)
        {
            await HandleDeviceUpdateAsync(cmd);
        }

        private async Task OnDeviceCommandAsync(DeviceCommandDto cmd)
        {
            await HandleRemoteCommandAsync(cmd);
        }

        private async Task OnVideoCommandAsync(VideoCommandDto cmd)
        {
            await ProcessVideoCommandAsync(cmd);
        }

        private async Task OnStopVideoCommandAsync(string commandId)
        {
            await ProcessStopVideoCommandAsync(commandId);
        }

        private async Task OnConnectionClosedAsync(Exception error)
        {
            // A close during service shutdown is expected, so it must not update the state or
            // start a reconnect.
            if (_isStopping || (_stoppingCts?.IsCancellationRequested ?? false))
            {
                return;
            }

            _logger.LogWarning(error, "SignalR connection closed. Triggering ConnectionSupervisor...");
            _isRealtimeReady = false;
            _realtimeChannelState = "Disconnected";
            _channelDetail = "连接已关闭，自愈监督器正在重连...";
            await PushClientStateSnapshotIfChangedAsync(false);

            // The reconnect is not awaited, so this handler returns at once while
            // EnsureConnectedAsync keeps retrying under the stopping token, or with no token if
            // none exists.
            ObserveBackgroundTask(
                EnsureConnectedAsync("ConnectionClosed", _stoppingCts?.Token ?? CancellationToken.None),
                "ConnectionClosedReconnect");
            await Task.CompletedTask;
        }

        private async Task OnLicenseStatusReceivedAsync(LicenseStatus licStatus)
        {
            // A null push is dropped, which keeps the last known license status in place.
            if (licStatus == null)
            {
                return;
            }

            _logger.LogInformation(
                "Received ReceiveLicenseStatus: Status={Status}, Tier={Tier}, RemainingDays={Days}, LicensedUntil={Until:u}",
                licStatus.Status, licStatus.Tier, licStatus.RemainingDays, licStatus.LicensedUntilUtc);
            // The status is cached first, then saved as a lease, and only then sent to the client
            // over the pipe server.
            _currentLicenseStatus = licStatus;
            SaveLicenseLease(licStatus);
            await _pipeServer.SendLicenseStatusToClientAsync(licStatus);
        }

        private async Task OnDeviceBindingStateChangedAsync(bool hasActive)
        {
            _logger.LogInformation("[SignalR] Received DeviceBindingStateChanged push: HasActive={HasActive}", hasActive);
            await ApplyAuthoritativeBindingStateAsync(hasActive);
        }

        private async Task OnDeviceBindingUpdatedAsync(string newClassName, int teacherCount)
        {
            _logger.LogInformation("[SignalR] Received legacy DeviceBindingUpdated push: Name={Name}, Teachers={Teachers}", newClassName, teacherCount);
            // The legacy push carries only a teacher count, so the binding is taken as active when
            // at least one teacher is bound: 3 gives true and 0 gives false.
            await ApplyAuthoritativeBindingStateAsync(teacherCount > 0);
        }
    }
}
