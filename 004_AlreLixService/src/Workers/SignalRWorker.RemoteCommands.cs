/*
 * Receives remote commands pushed over the SignalR hub connection, screens them, runs the accepted
 * ones on this machine and reports each outcome back over the same hub. HandleRemoteCommandAsync
 * rejects commands aimed at another device, expired commands and unsupported types. It then asks
 * the shared deduplicator to durably claim the command id, so a redelivered command is either
 * answered from its cached result or ignored while still running. A claimed command is run, timed,
 * stored with the deduplicator and forwarded through ForwardCommandResultToServerAsync. The
 * worker's shared fields are read throughout, and refresh_config replaces _credentials.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using AlreLix.Service.Services;
using AlreLix.Shared.Models;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Services;
using System.Diagnostics;

namespace AlreLix.Service.Workers;

public partial class SignalRWorker : BackgroundService
{
    /// <summary>
    /// Win32 call that returns the id of the session attached to the physical console; it is used
    /// as the target session when the client is relaunched.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Sends a result to the hub method ReportCommandResult only while connected; otherwise it logs
    /// a warning and the result is dropped, not queued. Send failures are logged and swallowed, so
    /// callers never see an exception from reporting.
    /// </summary>
    private async Task ForwardCommandResultToServerAsync(DeviceCommandResultDto result)
    {
        // The property pattern is false both when _hubConnection is null and when it is in any
        // state other than Connected, such as Reconnecting.
        if (_hubConnection is { State: HubConnectionState.Connected })
        {
            try
            {
                await _hubConnection.InvokeAsync("ReportCommandResult", result);
                _logger.LogInformation("Forwarded command result to server: {CmdId} -> {Status} (Code: {Code}, {Duration}ms)",
                    result.CommandId, result.Status, result.ResultCode, result.ExecutionDurationMs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to forward command result to server: {CmdId}", result.CommandId);
            }
        }
        else
        {
            _logger.LogWarning("Cannot forward command result for {CmdId}: SignalR connection is not connected.", result.CommandId);
        }
    }

    /// <summary>
    /// Same guard as result forwarding, but silent when not connected: a skipped health report
    /// leaves no log entry.
    /// </summary>
    private async Task ForwardHealthReportAsync(DeviceHealthReportDto report)
    {
        if (_hubConnection is { State: HubConnectionState.Connected })
        {
            try
            {
                await _hubConnection.InvokeAsync("SendHealthReport", report);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to forward health report to server.");
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and each rejection reports its own code: -1 wrong device, -2
    /// expired, -3 unsupported type, -5 ledger failure. Rejections made before the claim never
    /// touch the deduplicator.
    /// </summary>
    private async Task HandleRemoteCommandAsync(DeviceCommandDto cmd)
    {
        // Without a command id no result could be matched on the server, so nothing is reported
        // back.
        if (cmd is null || string.IsNullOrWhiteSpace(cmd.CommandId))
        {
            _logger.LogWarning("Received null or invalid remote command DTO");
            return;
        }

        _logger.LogInformation(
            "Received remote command: Id={CommandId}, Type={Type}, TargetDevice={Device}, Param={Param}, ExpiresAt={ExpiresAt:u}",
            cmd.CommandId, cmd.CommandType, cmd.DeviceId, cmd.Parameters, cmd.ExpiresAt);

        // 权限：deviceId 非空 + 与本机不符 -> 拒绝
        if (!string.IsNullOrEmpty(cmd.DeviceId) &&
            _credentials is not null &&
            !string.Equals(cmd.DeviceId, _credentials.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            // The device check passes when the command's DeviceId is empty or when no credentials
            // are loaded, and the comparison ignores case. Reaching this point means credentials
            // exist, so the result carries this device's id.
            _logger.LogWarning(
                "Rejecting remote command {CommandId}: targeted for {TargetDeviceId}, but this device is {CurrentDeviceId}",
                cmd.CommandId, cmd.DeviceId, _credentials.DeviceId);

            var mismatchResult = new DeviceCommandResultDto
            {
                CommandId = cmd.CommandId,
                DeviceId = _credentials.DeviceId,
                Status = "Failed",
                ResultCode = -1,
                ResultMessage = "Target device mismatch (wrong device ID)",
                Timestamp = DateTimeOffset.UtcNow
            };
            await ForwardCommandResultToServerAsync(mismatchResult);
            return;
        }

        // A command whose ExpiresAt equals the current UTC time already counts as expired.
        if (cmd.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _logger.LogWarning(
                "Rejecting remote command {CommandId} ({Type}): expired at {ExpiresAt:u} (now is {Now:u})",
                cmd.CommandId, cmd.CommandType, cmd.ExpiresAt, DateTimeOffset.UtcNow);

            // Credentials may be null here, because the device check is skipped without them, so
            // the id falls back to the one sent in the command.
            var expiredResult = new DeviceCommandResultDto
            {
                CommandId = cmd.CommandId,
                DeviceId = _credentials?.DeviceId ?? cmd.DeviceId,
                Status = "Expired",
                ResultCode = -2,
                ResultMessage = "Command expired before device execution",
                Timestamp = DateTimeOffset.UtcNow
            };
            await ForwardCommandResultToServerAsync(expiredResult);
            return;
        }

        // Checking the type before claiming means an unsupported command never takes a ledger
        // entry.
        if (!DeviceCommandTypes.IsSupported(cmd.CommandType))
        {
            _logger.LogWarning(
                "Rejecting remote command {CommandId}: unsupported/forbidden command type '{Type}'",
                cmd.CommandId, cmd.CommandType);

            var unsupportedResult = new DeviceCommandResultDto
            {
                CommandId = cmd.CommandId,
                DeviceId = _credentials?.DeviceId ?? cmd.DeviceId,
                Status = "Failed",
                ResultCode = -3,
                ResultMessage = $"Command type '{cmd.CommandType}' not supported or forbidden",
                Timestamp = DateTimeOffset.UtcNow
            };
            await ForwardCommandResultToServerAsync(unsupportedResult);
            return;
        }

        // The claim is the gate against running one command twice. StorageError fails closed: the
        // command is rejected rather than run without a durable record.
        var claimResult = _commandDeduplicator.TryDurablyClaim(cmd.CommandId);
        if (claimResult == CommandClaimResult.StorageError)
        {
            _logger.LogError(
                "Rejecting remote command {CommandId} ({CommandType}): Durable ledger storage failure or corrupted ledger file (fail-closed).",
                cmd.CommandId, cmd.CommandType);

            var storageFailureResult = new DeviceCommandResultDto
            {
                CommandId = cmd.CommandId,
                DeviceId = _credentials?.DeviceId ?? cmd.DeviceId,
                Status = "Failed",
                ResultCode = -5,
                ResultMessage = "Command rejected: Durable ledger storage failure or corrupted ledger file (fail-closed).",
                Timestamp = DateTimeOffset.UtcNow
            };
            await ForwardCommandResultToServerAsync(storageFailureResult);
            return;
        }

        // Any other non-Claimed result means the id was seen before. If a cached result exists it
        // is sent again, so a redelivered command gets an answer without being run again.
        if (claimResult != CommandClaimResult.Claimed && _commandDeduplicator.TryGetCachedResult(cmd.CommandId, out var cachedResult) && cachedResult is not null)
        {
            _logger.LogInformation(
                "Duplicate remote command {CommandId} received. Returning cached result without re-executing.",
                cmd.CommandId);
            await ForwardCommandResultToServerAsync(cachedResult);
            return;
        }

        // The id was seen before but has no cached result yet, so it is treated as still running.
        // Nothing is sent; the first run reports when it finishes.
        if (claimResult != CommandClaimResult.Claimed)
        {
            _logger.LogInformation(
                "Remote command {CommandId} is already in-flight. Ignoring duplicate dispatch.",
                cmd.CommandId);
            return;
        }

        // These defaults mean a branch that leaves them alone reports success with code 0.
        var sw = Stopwatch.StartNew();
        var resultCode = 0;
        var resultMessage = "Execution succeeded";
        var status = "Succeeded";
        var isReconnectCommand = false;

        try
        {
            // Lowercasing lets both the underscore and the joined spelling, in any casing, reach
            // the same branch. The default branch catches types that IsSupported accepted but that
            // have no branch here.
            switch (cmd.CommandType.ToLowerInvariant())
            {
                case "restart_client":
                case "restartclient":
                    _logger.LogInformation("Executing remote restart_client command...");
                    // Every process with that name is killed. Kill failures are ignored, and each
                    // process handle is disposed either way.
                    var procs = Process.GetProcessesByName("AlreLix.Client");
                    foreach (var p in procs)
                    {
                        try { p.Kill(); } catch { }
                        p.Dispose();
                    }

                    // The executable is looked for first beside this service's own binaries, then
                    // in two fixed install folders; the first path that exists is used.
                    var clientPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlreLix.Client.exe");
                    if (!File.Exists(clientPath))
                    {
                        clientPath = @"C:\Program Files\AlreLix\Client\AlreLix.Client.exe";
                    }

                    if (!File.Exists(clientPath))
                    {
                        clientPath = @"C:\Program Files\AlreLix\AlreLix.Client.exe";
                    }

                    if (File.Exists(clientPath))
                    {
                        // The pipe authorization is cleared before launch and is set again from
                        // the new process's token, pid and session only when the start succeeds. A
                        // failed start re-authorizes no client here.
                        _pipeServer.InvalidateAuthorization();
                        // A fresh random nonce for each launch, written as 32 hex digits by the
                        // "N" format.
                        var authNonce = Guid.NewGuid().ToString("N");
                        var (started, pid, sessionId, launchToken) = Services.SessionLauncher.LaunchProcessInUserSession(clientPath, WTSGetActiveConsoleSessionId(), authNonce, ClientLaunchIntent.BackgroundRecovery, _logger);
                        if (started)
                        {
                            _pipeServer.SetAuthorizedClient(launchToken, pid, sessionId);
                            resultMessage = $"Client successfully launched in session {sessionId} (PID: {pid})";
                        }
                        else
                        {
                            // -10 means the launch itself failed; -11 below means no executable
                            // was found at any of the three paths.
                            status = "Failed";
                            resultCode = -10;
                            resultMessage = "Session launch failed (active console session not found or access denied)";
                        }
                    }
                    else
                    {
                        status = "Failed";
                        resultCode = -11;
                        resultMessage = $"AlreLix.Client.exe binary not found on target machine";
                    }
                    break;

                // This branch only sets a flag. The rebuild starts after the result is forwarded,
                // so the success report goes out over the current connection before that
                // connection is rebuilt.
                case "reconnect":
                    _logger.LogInformation("Executing remote Reconnect command via supervisor...");
                    status = "Succeeded";
                    resultCode = 0;
                    resultMessage = "Supervised SignalR reconnect scheduled";
                    isReconnectCommand = true;
                    break;

                case "refresh_config":
                case "refreshconfig":
                    // Replaces the shared credentials. If the load yields null, later results fall
                    // back to the command's DeviceId, and the message shows an empty tenant and
                    // class. The heartbeat uses CancellationToken.None, so service shutdown does
                    // not cancel it.
                    _credentials = _credManager.LoadCredentials();
                    if (_credentials is not null && _hubConnection?.State == HubConnectionState.Connected)
                    {
                        await _hubConnection.InvokeAsync("SendHeartbeat", _credentials.ClassId, cancellationToken: CancellationToken.None);
                    }
                    resultMessage = $"Refreshed credentials configuration for Tenant {_credentials?.TenantId}, Class {_credentials?.ClassId}";
                    _logger.LogInformation("{Message}", resultMessage);
                    break;

                case "selfcheck":
                case "self_check":
                    // Stays null when Parameters is blank or is not valid JSON, and
                    // RunSelfCheckAsync then receives null.
                    DeviceSelfCheckRequestDto? selfCheckRequest = null;
                    if (!string.IsNullOrWhiteSpace(cmd.Parameters))
                    {
                        try
                        {
                            selfCheckRequest = System.Text.Json.JsonSerializer.Deserialize<DeviceSelfCheckRequestDto>(cmd.Parameters);
                        }
                        catch
                        {
                            // 忽略解析失败，按默认请求执行
                        }
                    }
                    var selfCheckResult = await RunSelfCheckAsync(selfCheckRequest);
                    // The self-check result is stored for the bundle collector. A separate health
                    // check then runs and is pushed to the server, and that push is silently
                    // skipped when the connection is down.
                    _bundleCollector.SetLatestSelfCheck(selfCheckResult);

                    var healthReport = await RunHealthCheckAsync();
                    await ForwardHealthReportAsync(healthReport);

                    resultMessage = $"Self-check completed: overall={selfCheckResult.OverallStatus}, checks={selfCheckResult.Checks.Count}";
                    // The reported status is Failed only when the overall status is Fail.
                    status = selfCheckResult.OverallStatus == AlreLix.Shared.Models.SelfCheckStatus.Fail 
                             ? "Failed" 
                             : "Succeeded";
                    // Only an overall Fail gives code 1. Any other overall status counts as
                    // success with code 0.
                    resultCode = selfCheckResult.OverallStatus == AlreLix.Shared.Models.SelfCheckStatus.Fail ? 1 : 0;
                    _logger.LogInformation("Responded to remote SelfCheck: {Message}", resultMessage);
                    break;

                default:
                    status = "Failed";
                    resultCode = -3;
                    resultMessage = $"Unsupported command type '{cmd.CommandType}'";
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a branch becomes code -99 with the exception message. The result
            // is still stored and forwarded below, even though a restart may already have killed
            // the client.
            _logger.LogError(ex, "Error processing remote command: {CommandId} ({Type})", cmd.CommandId, cmd.CommandType);
            status = "Failed";
            resultCode = -99;
            resultMessage = $"Internal execution error: {ex.Message}";
        }
        finally
        {
            // Stopping in finally makes the duration cover the whole switch, including runs that
            // failed.
            sw.Stop();
        }

        var finalResult = new DeviceCommandResultDto
        {
            CommandId = cmd.CommandId,
            DeviceId = _credentials?.DeviceId ?? cmd.DeviceId,
            Status = status,
            ResultCode = resultCode,
            ResultMessage = resultMessage,
            ExecutionDurationMs = sw.ElapsedMilliseconds,
            Timestamp = DateTimeOffset.UtcNow
        };

        // The result is stored before forwarding, so it is cached even when forwarding fails or
        // the hub is down, and a later redelivery receives it.
        _commandDeduplicator.CompleteExecution(cmd.CommandId, finalResult);
        await ForwardCommandResultToServerAsync(finalResult);

        if (isReconnectCommand)
        {
            // The rebuild runs as an observed background task and is not awaited, so this handler
            // returns at once. It uses the stopping token when one exists, and otherwise no token.
            ObserveBackgroundTask(EnsureConnectedAsync("ForceRebuild", _stoppingCts?.Token ?? CancellationToken.None), "RemoteReconnect");
        }
    }
}
