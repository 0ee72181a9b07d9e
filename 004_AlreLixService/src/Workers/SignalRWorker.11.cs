/*
 * Runs a hosted background worker that links this device to a SignalR device hub and to a local
 * client reached over a named pipe. At start it begins pipe listening, waits for stored device
 * credentials, connects with the device id and token as request headers, then loops sending
 * heartbeats and triggering health self-checks. Cloud notifications go to the pipe client or into
 * a buffer that is flushed when a client connects. Remote commands are validated, claimed in a
 * durable ledger so a repeated id is not run again, executed and reported back. Acks and health
 * reports arriving over the pipe are forwarded up the hub, and every self-check saves a JSON
 * snapshot to local storage.
 */
using System;
using System.Diagnostics;
using System.Net;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AlreLix.Shared.Models;
using AlreLix.Shared.Services;
using AlreLix.Service.Ipc;
using AlreLix.Service.Services;

namespace AlreLix.Service.Workers;

/// <summary>
/// A hosted BackgroundService: the host calls ExecuteAsync once at startup and the overridden
/// StopAsync at shutdown.
/// </summary>
public class SignalRWorker : BackgroundService
{
    private readonly ILogger<SignalRWorker> _logger;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly NamedPipeServer _pipeServer;
    private readonly DeviceCredentialsManager _credManager;

    /// <summary>
    /// Null until ExecuteAsync builds it after credentials load, so every forwarding method checks
    /// it with ?. before use.
    /// </summary>
    private HubConnection? _hubConnection;

    /// <summary>
    /// Holds notifications the pipe client could not take yet; it is filled by the
    /// ReceiveNotification handler and drained by FlushPendingNotificationsToClientAsync.
    /// </summary>
    private readonly ClientNotificationBuffer _clientNotificationBuffer;
    /// <summary>
    /// Decides whether a remote command id may run, and keeps results so that repeated ids can be
    /// answered without running again.
    /// </summary>
    private readonly DeviceCommandDeduplicator _commandDeduplicator;

    /// <summary>
    /// Only scheme and host:port of the configured URL; the hub path and /api/health are appended
    /// to it later.
    /// </summary>
    private readonly string _serverBaseUrl;
    private readonly int _heartbeatInterval;
    
    /// <summary>
    /// Null until activation has stored credentials; the refreshconfig command reassigns it,
    /// possibly back to null.
    /// </summary>
    private DeviceCredentials? _credentials;

    public SignalRWorker(
        ILogger<SignalRWorker> logger,
        Microsoft.Extensions.Configuration.IConfiguration config,
        NamedPipeServer pipeServer,
        DeviceCredentialsManager credManager)
    {
        _clientNotificationBuffer = new ClientNotificationBuffer();
        // The ledger file lives in the shared CommonApplicationData\AlreLix folder, which the
        // self-check probe and the health snapshot also use.
        var ledgerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "command_ledger.json");
        _commandDeduplicator = new DeviceCommandDeduplicator(default, 1000, ledgerPath);
        _logger = logger;
        _config = config;
        _pipeServer = pipeServer;
        _credManager = credManager;

        // When the key is missing this default is used; either way the value must be an absolute
        // URI or the Uri constructor throws and the worker cannot be created.
        var serverUrl = _config["AlreLix:ServerUrl"] ?? "https://notify-hub.example/hubs/device";
        var uri = new Uri(serverUrl);
        _serverBaseUrl = $"{uri.Scheme}://{uri.Authority}";

        // A missing or non-numeric setting falls back to 15 seconds; any value that parses is used
        // as it stands.
        _heartbeatInterval = int.TryParse(_config["AlreLix:HeartbeatIntervalSeconds"], out var hb) ? hb : 15;

        // These subscriptions exist before the hub connection does; the forwarding methods send
        // only while the hub is Connected and catch their own exceptions, so nothing thrown while
        // sending reaches the pipe server's event raise.
        _pipeServer.OnAckReceived += async (ack) => await ForwardAckToServerAsync(ack);
        _pipeServer.OnHealthReportReceived += async (report) => await ForwardHealthReportAsync(report);
        // Each time a pipe client connects, anything buffered while it was away is pushed to it.
        _pipeServer.OnClientConnected += async () => await FlushPendingNotificationsToClientAsync();
    }

    /// <summary>
    /// Steps run in order: pipe listening, credential wait, connection build and handler
    /// registration, first connect, then the heartbeat loop that runs until the stopping token is
    /// cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("AlreLix.Service initializing security & credentials...");

        // 1. Start Named Pipe server immediately (to listen for WPF Client Ack/connections and Pairing requests)
        _pipeServer.StartListening(stoppingToken);

        // 2. Load local credentials
        _credentials = _credManager.LoadCredentials();
        // Polls every 10 seconds, so a device activated after the service starts begins connecting
        // within about 10 seconds, without a restart.
        while (_credentials == null && !stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning("Device credentials not found. Waiting for AlreLix Setup activation.");
            await Task.Delay(10000, stoppingToken);
            _credentials = _credManager.LoadCredentials();
        }

        // Returning here leaves _hubConnection null, which the forwarding methods and StopAsync
        // allow for.
        if (stoppingToken.IsCancellationRequested || _credentials == null)
        {
            return;
        }

        _logger.LogInformation("Device Credentials Loaded: DeviceId={DeviceId}, Tenant={TenantId}, Class={ClassDisplayName} ({ClassId})",
            _credentials.DeviceId, _credentials.TenantId, _credentials.ClassDisplayName, _credentials.ClassId);

        // 3. Build SignalR connection to DeviceHub
        var hubUrl = $"{_serverBaseUrl}/hubs/device";

        // Handlers and lifecycle events are attached below before the first StartAsync, so no
        // message arriving right after connecting is missed.
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // The hub authenticates the device from these two headers, taken from the
                // credentials loaded above.
                options.Headers.Add("X-Device-Id", _credentials.DeviceId);
                options.Headers.Add("X-Device-Token", _credentials.DeviceToken);
            })
            .WithAutomaticReconnect(new InfiniteRetryPolicy())
            .Build();

        // Register handlers
        _hubConnection.On<NotificationDto>("ReceiveNotification", async (notification) =>
        {
            _logger.LogInformation("Received notification from cloud: {Id} (Tenant: {Tenant}) - {Message}",
                notification.Id, notification.TenantId, notification.Message);

            // Deliver or enqueue notification with retry loop (6 retries, 500ms delay)
            bool delivered = await _clientNotificationBuffer.DeliverOrBufferAsync(
                notification,
                () => _pipeServer.IsClientConnected,
                async (notif) => await _pipeServer.SendNotificationToClientAsync(notif),
                maxRetries: 6,
                retryDelayMs: 500);

            // Per the log text the notification stays in the buffer; the OnClientConnected
            // subscription in the constructor later flushes it.
            if (!delivered)
            {
                _logger.LogInformation("WPF Client is not yet connected or send failed. Enqueued notification {Id} into local pending buffer (ExpiresAt: {ExpiresAt}). Retriable until client launch or TTL expiration.",
                    notification.Id, notification.ExpiresAt);
            }
        });

        // Checks run in a fixed order (target device, expiry, supported type, ledger claim), and
        // every failure reports a distinct ResultCode: -1, -2, -3, -5. Rejections before the claim
        // are never written to the ledger, so a later resend of the same id is judged afresh.
        _hubConnection.On<DeviceCommandDto>("ReceiveRemoteCommand", async (cmd) =>
        {
            // With no CommandId there is nothing to report a result against, so the command is
            // dropped after a warning.
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.CommandId))
            {
                _logger.LogWarning("Received null or invalid remote command DTO");
                return;
            }

            _logger.LogInformation("Received remote command: Id={CommandId}, Type={Type}, TargetDevice={Device}, Param={Param}, ExpiresAt={ExpiresAt:u}",
                cmd.CommandId, cmd.CommandType, cmd.DeviceId, cmd.Parameters, cmd.ExpiresAt);

            // 1. Verify target device ID (reject if targeted to another device)
            if (!string.IsNullOrEmpty(cmd.DeviceId) && _credentials != null &&
                !string.Equals(cmd.DeviceId, _credentials.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Rejecting remote command {CommandId}: targeted for {TargetDeviceId}, but this device is {CurrentDeviceId}",
                    cmd.CommandId, cmd.DeviceId, _credentials.DeviceId);
                
                var rejectResult = new DeviceCommandResultDto
                {
                    CommandId = cmd.CommandId,
                    DeviceId = _credentials.DeviceId,
                    Status = "Failed",
                    ResultCode = -1,
                    ResultMessage = "Target device mismatch (wrong device ID)",
                    Timestamp = DateTimeOffset.UtcNow
                };
                await ForwardCommandResultToServerAsync(rejectResult);
                return;
            }

            // 2. Verify non-expired TTL
            if (cmd.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                _logger.LogWarning("Rejecting remote command {CommandId} ({Type}): expired at {ExpiresAt:u} (now is {Now:u})",
                    cmd.CommandId, cmd.CommandType, cmd.ExpiresAt, DateTimeOffset.UtcNow);
                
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

            // 3. Verify supported command type (fail-closed default case)
            if (!DeviceCommandTypes.IsSupported(cmd.CommandType))
            {
                _logger.LogWarning("Rejecting remote command {CommandId}: unsupported/forbidden command type '{Type}'",
                    cmd.CommandId, cmd.CommandType);
                
                var rejectResult = new DeviceCommandResultDto
                {
                    CommandId = cmd.CommandId,
                    DeviceId = _credentials?.DeviceId ?? cmd.DeviceId,
                    Status = "Failed",
                    ResultCode = -3,
                    ResultMessage = $"Command type '{cmd.CommandType}' not supported or forbidden",
                    Timestamp = DateTimeOffset.UtcNow
                };
                await ForwardCommandResultToServerAsync(rejectResult);
                return;
            }

            // 3.5 Durable command ledger enforcement and fail-closed conditions
            var claim = _commandDeduplicator.TryDurablyClaim(cmd.CommandId);
            // Storage failure rejects the command rather than running it without a ledger record.
            if (claim == CommandClaimResult.StorageFailure)
            {
                _logger.LogError("Rejecting remote command {CommandId} ({CommandType}): Durable ledger storage failure or corrupted ledger file (fail-closed).",
                    cmd.CommandId, cmd.CommandType);

                var failResult = new DeviceCommandResultDto
                {
                    CommandId = cmd.CommandId,
                    DeviceId = _credentials?.DeviceId ?? cmd.DeviceId,
                    Status = "Failed",
                    ResultCode = -5,
                    ResultMessage = "Command rejected: Durable ledger storage failure or corrupted ledger file (fail-closed).",
                    Timestamp = DateTimeOffset.UtcNow
                };
                await ForwardCommandResultToServerAsync(failResult);
                return;
            }

            // Any result other than Claimed means the id was seen before: a cached result is
            // resent if one exists, otherwise the earlier run is taken to be still in progress and
            // nothing is sent.
            if (claim != CommandClaimResult.Claimed)
            {
                if (_commandDeduplicator.TryGetCachedResult(cmd.CommandId, out var cachedResult) && cachedResult != null)
                {
                    _logger.LogInformation("Duplicate remote command {CommandId} received. Returning cached result without re-executing.", cmd.CommandId);
                    await ForwardCommandResultToServerAsync(cachedResult);
                }
                else
                {
                    _logger.LogInformation("Remote command {CommandId} is already in-flight. Ignoring duplicate dispatch.", cmd.CommandId);
                }
                return;
            }

            // Execute command securely within timeout boundaries
            var execStopwatch = Stopwatch.StartNew();
            // Defaults mean success; each case overwrites them only on failure or with its own
            // message.
            int resultCode = 0;
            string resultMessage = "Execution succeeded";
            string status = "Succeeded";

            try
            {
                // Lower-casing lets SelfCheck, SELFCHECK and self_check all reach the same case.
                switch (cmd.CommandType.ToLowerInvariant())
                {
                    case "selfcheck":
                    case "self_check":
                        // This run also saves the local snapshot, and its report is both sent to
                        // the hub and summed up in the result message.
                        var selfCheckReport = await ExecuteSelfCheckAsync();
                        await ForwardHealthReportAsync(selfCheckReport);
                        resultMessage = $"Self-check completed: overall={selfCheckReport.OverallStatus}, diagnostic={selfCheckReport.DiagnosticMessage}";
                        _logger.LogInformation("Responded to remote SelfCheck: {Message}", resultMessage);
                        break;

                    case "restartclient":
                    case "restart_client":
                        _logger.LogInformation("Executing remote restart_client command...");
                        // Kill existing client instances
                        foreach (var proc in Process.GetProcessesByName("AlreLix.Client"))
                        {
                            // Kill errors are swallowed so one process that has already exited or
                            // is denied does not stop the rest; each handle is disposed either
                            // way.
                            try { proc.Kill(); } catch { }
                            proc.Dispose();
                        }

                        // Start a fresh client instance using SessionLauncher in active session
                        string clientExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlreLix.Client.exe");
                        // Tried in order: next to the service binary, then two fixed install
                        // folders; the last path checked decides between launching and result -11.
                        if (!File.Exists(clientExePath))
                        {
                            // Fallback path, check standard install folders
                            clientExePath = @"C:\Program Files\AlreLix\Client\AlreLix.Client.exe";
                        }
                        if (!File.Exists(clientExePath))
                        {
                            clientExePath = @"C:\Program Files\AlreLix\AlreLix.Client.exe";
                        }

                        if (File.Exists(clientExePath))
                        {
                            // Prior pipe authorization is dropped before the launch, so it stays
                            // dropped even if the launch then fails with -10.
                            _pipeServer.InvalidateAuthorization(); // invalidate previous pairs
                            var newToken = Guid.NewGuid().ToString("N");
                            // The fresh token is handed to the launcher, and on success the
                            // launcher's returned values are registered as the only authorized
                            // pipe client.
                            var launchResult = SessionLauncher.LaunchProcessInActiveUserSession(clientExePath, newToken, _logger);
                            if (launchResult.Success)
                            {
                                _pipeServer.SetAuthorizedClient(launchResult.Item4, launchResult.ProcessId, launchResult.SessionId);
                                resultMessage = $"Client successfully launched in session {launchResult.SessionId} (PID: {launchResult.ProcessId})";
                            }
                            else
                            {
                                status = "Failed";
                                resultCode = -10;
                                resultMessage = "Session launch failed (active console session not found or access denied)";
                            }
                        }
                        else
                        {
                            status = "Failed";
                            resultCode = -11;
                            resultMessage = "AlreLix.Client.exe binary not found on target machine";
                        }
                        break;

                    case "reconnect":
                        _logger.LogInformation("Executing remote Reconnect command...");
                        if (_hubConnection != null)
                        {
                            // This stop and start runs on the hub connection that delivered this
                            // command. StopAsync waits for the receive loop running this handler,
                            // so it runs in the background, a second later, once the result below
                            // has gone out. StopAsync does not raise the automatic-reconnect path,
                            // but it does fire Closed, whose handler also tries StartAsync.
                            var connection = _hubConnection;
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await Task.Delay(1000);
                                    await connection.StopAsync();
                                    await Task.Delay(1000);
                                    await connection.StartAsync();
                                    _logger.LogInformation("SignalR connection successfully re-established by remote Reconnect command");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Failed to re-establish SignalR connection during Reconnect command");
                                }
                            });
                            // Success here means only that the restart was scheduled; the
                            // background stop and start report their outcome in the log alone.
                            status = "Succeeded";
                            resultCode = 0;
                            resultMessage = "SignalR reconnect scheduled";
                        }
                        else
                        {
                            status = "Failed";
                            resultCode = -21;
                            resultMessage = "Hub connection instance is null";
                        }
                        break;

                    case "refreshconfig":
                    case "refresh_config":
                        // Re-reads stored credentials; if none are found _credentials becomes null
                        // and later results fall back to the command's DeviceId.
                        _credentials = _credManager.LoadCredentials();
                        if (_credentials != null && _hubConnection?.State == HubConnectionState.Connected)
                        {
                            // Sends one heartbeat at once so the hub sees the reloaded ClassId
                            // without waiting for the next loop tick.
                            await _hubConnection.InvokeAsync("SendHeartbeat", _credentials.ClassId);
                        }
                        resultMessage = $"Refreshed credentials configuration for Tenant {_credentials?.TenantId}, Class {_credentials?.ClassId}";
                        _logger.LogInformation("{Message}", resultMessage);
                        break;

                    // Reached when IsSupported accepts a type that no case above handles; unlike
                    // the earlier -3 rejection, this result goes through CompleteExecution.
                    default:
                        status = "Failed";
                        resultCode = -3;
                        resultMessage = $"Unsupported command type '{cmd.CommandType}'";
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing remote command: {CommandId} ({Type})", cmd.CommandId, cmd.CommandType);
                // Any exception thrown by a case, including one from a self-check or a hub call,
                // becomes result -99 carrying the exception message.
                status = "Failed";
                resultCode = -99;
                resultMessage = $"Internal execution error: {ex.Message}";
            }
            finally
            {
                execStopwatch.Stop();
            }

            // 5. Report detailed outcome to server
            var result = new DeviceCommandResultDto
            {
                CommandId = cmd.CommandId,
                DeviceId = _credentials?.DeviceId ?? cmd.DeviceId,
                Status = status,
                ResultCode = resultCode,
                ResultMessage = resultMessage,
                ExecutionDurationMs = execStopwatch.ElapsedMilliseconds,
                Timestamp = DateTimeOffset.UtcNow
            };

            // Mark execution completed in deduplicator
            _commandDeduplicator.CompleteExecution(cmd.CommandId, result);

            await ForwardCommandResultToServerAsync(result);
        });

        // Raised by the automatic-reconnect path driven by InfiniteRetryPolicy; nothing is done
        // here beyond logging.
        _hubConnection.Reconnecting += (error) =>
        {
            _logger.LogWarning(error, "SignalR connection lost. Reconnecting to {Url}...", hubUrl);
            return Task.CompletedTask;
        };

        _hubConnection.Reconnected += (connectionId) =>
        {
            _logger.LogInformation("SignalR reconnected successfully! ConnectionId: {ConnectionId}", connectionId);
            return Task.CompletedTask;
        };

        // Runs once the connection has closed. Each try waits 5 seconds and calls StartAsync; a
        // failed try adds a further 10 seconds, so attempts are 15 seconds apart. Cancelling the
        // stopping token ends the loop.
        _hubConnection.Closed += async (error) =>
        {
            _logger.LogWarning(error, "SignalR connection closed permanently. Attempting background re-connection...");
            // Testing the state also stops the loop if another path, such as the Reconnect
            // command's background start, has already reconnected.
            while (!stoppingToken.IsCancellationRequested && _hubConnection.State != HubConnectionState.Connected)
            {
                try
                {
                    await Task.Delay(5000, stoppingToken);
                    await _hubConnection.StartAsync(stoppingToken);
                    _logger.LogInformation("SignalR reconnected after connection was closed!");
                    break;
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Reconnection attempt failed: {Message}. Retrying in 10s...", ex.Message);
                    await Task.Delay(10000, stoppingToken);
                }
            }
        };

        // Start connection and then start heartbeats
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Connecting to SignalR DeviceHub: {Url}...", hubUrl);
                await _hubConnection.StartAsync(stoppingToken);
                _logger.LogInformation("SignalR connected and device authenticated successfully!");

                // Run initial health check and record snapshot (delayed by 2s to let all subsystems stabilize)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(2000, stoppingToken);
                        var initialReport = await ExecuteSelfCheckAsync();
                        _logger.LogInformation("[SelfCheck] Initial health status recorded: Overall={Status}", initialReport.OverallStatus);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[SelfCheck] Initial health check failed.");
                    }
                }, stoppingToken);

                // Leaves the connect loop after the first success; later drops are handled by
                // automatic reconnect and the Closed handler.
                break;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Failed to connect to DeviceHub. Retrying in 5 seconds...");
                await Task.Delay(5000, stoppingToken);
            }
        }

        // Main heartbeat loop
        var lastHealthSnapshotUtc = DateTimeOffset.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            // Heartbeats are skipped while disconnected, and a failed send is only logged, so the
            // loop keeps its cadence.
            if (_hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    await _hubConnection.InvokeAsync("SendHeartbeat", _credentials.ClassId, stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to send heartbeat to server.");
                }
            }

            // Periodic health check (every 30 seconds)
            if (DateTimeOffset.UtcNow - lastHealthSnapshotUtc >= TimeSpan.FromSeconds(30))
            {
                lastHealthSnapshotUtc = DateTimeOffset.UtcNow;
                // Started in the background so a slow DNS, HTTPS or TTS probe does not hold up the
                // heartbeat; failures are logged at debug level only.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ExecuteSelfCheckAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "[SelfCheck] Periodic health check snapshot failed.");
                    }
                }, stoppingToken);
            }

            await Task.Delay(TimeSpan.FromSeconds(_heartbeatInterval), stoppingToken);
        }
    }

    /// <summary>
    /// An ack that arrives while the hub is disconnected is not queued; it is simply not sent.
    /// </summary>
    private async Task ForwardAckToServerAsync(AckReceiptDto ack)
    {
        try
        {
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                await _hubConnection.InvokeAsync("SendAckReceipt", ack);
                _logger.LogInformation("Forwarded ACK to server: {MsgId} -> {Status}", ack.MessageId, ack.Status);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to forward ACK to server: {MsgId}", ack.MessageId);
        }
    }

    /// <summary>
    /// Unlike ack and health forwarding, a disconnected hub is logged as a warning here, since the
    /// server then never learns the command outcome.
    /// </summary>
    private async Task ForwardCommandResultToServerAsync(DeviceCommandResultDto result)
    {
        try
        {
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                await _hubConnection.InvokeAsync("ReportCommandResult", result);
                _logger.LogInformation("Forwarded command result to server: {CmdId} -> {Status} (Code: {Code}, {Duration}ms)", 
                    result.CommandId, result.Status, result.ResultCode, result.ExecutionDurationMs);
            }
            else
            {
                _logger.LogWarning("Cannot forward command result for {CmdId}: SignalR connection is not connected.", result.CommandId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to forward command result to server: {CmdId}", result.CommandId);
        }
    }

    /// <summary>
    /// Execute a comprehensive health self-check and return the report.
    /// </summary>
    private async Task<DeviceHealthReportDto> ExecuteSelfCheckAsync()
    {
        var now = DateTimeOffset.UtcNow;
        var report = new DeviceHealthReportDto
        {
            ClassId = _credentials?.ClassId ?? "unknown",
            Timestamp = now,
            CheckedAtUtc = now,
            ServiceRunning = true
        };

        // 1. DNS resolution check
        try
        {
            var uri = new Uri(_serverBaseUrl);
            var hostAddresses = await Dns.GetHostAddressesAsync(uri.Host);
            // An empty address list counts as failure just like a thrown resolution error.
            report.DnsOk = hostAddresses.Length > 0;
        }
        catch (Exception ex)
        {
            report.DnsOk = false;
            _logger.LogWarning(ex, "[SelfCheck] DNS resolution failed for {Url}", _serverBaseUrl);
        }

        // 2. HTTPS basic /api/health connectivity check
        try
        {
            // A new client per check with a 5 second timeout; only a 2xx status counts as success.
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(5);
            var response = await httpClient.GetAsync($"{_serverBaseUrl}/api/health");
            report.HttpsOk = response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            report.HttpsOk = false;
            _logger.LogWarning(ex, "[SelfCheck] HTTPS health check failed for {Url}/api/health", _serverBaseUrl);
        }

        // 3. SignalR connection status
        report.SignalROk = _hubConnection?.State == HubConnectionState.Connected;

        // 4. Local credential storage status
        try
        {
            // Reads storage again instead of using _credentials, so this catches credentials that
            // were removed or damaged after startup.
            var creds = _credManager.LoadCredentials();
            report.CredentialsOk = creds != null && 
                                   !string.IsNullOrWhiteSpace(creds.DeviceId) && 
                                   !string.IsNullOrWhiteSpace(creds.DeviceToken);
        }
        catch (Exception ex)
        {
            report.CredentialsOk = false;
            _logger.LogWarning(ex, "[SelfCheck] Credentials check failed.");
        }

        // 5. Local data directory write test (atomic temp file write & delete)
        string? probePath = null;
        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            // Atomic write test
            probePath = Path.Combine(dataDir, $".selfcheck-{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(probePath, "selfcheck_write_probe");
            File.Delete(probePath);
            probePath = null;

            report.DataDirectoryWritable = true;
        }
        catch (Exception ex)
        {
            report.DataDirectoryWritable = false;
            _logger.LogWarning(ex, "[SelfCheck] Data directory write test failed.");
        }

        // 6. Named pipe connection status
        report.PipeOk = _pipeServer.IsClientConnected;

        // Dynamic client heartbeat status check
        if (_pipeServer.LastClientHeartbeatUtc != DateTimeOffset.MinValue)
        {
            var age = now - _pipeServer.LastClientHeartbeatUtc;
            // The age is truncated: 20.7 seconds is reported as 20, and since that is not under 15
            // seconds the client counts as not connected even though the pipe is.
            report.ClientHeartbeatAgeSeconds = (int)age.TotalSeconds;
            report.ClientConnected = report.PipeOk && age < TimeSpan.FromSeconds(15);
        }
        else
        {
            report.ClientHeartbeatAgeSeconds = -1;
            report.ClientConnected = false;
        }

        // 7. TTS status check
        if (report.PipeOk)
        {
            // Asked only while the pipe is connected, with a 3 second limit; a null reply counts
            // as TTS unavailable.
            var ttsCheck = await _pipeServer.SendTtsCheckAsync(TimeSpan.FromSeconds(3));
            report.TtsOk = ttsCheck != null && ttsCheck.Available;
        }
        else
        {
            report.TtsOk = false;
        }

        // Calculate Overall Status
        if (!report.CredentialsOk || !report.SignalROk)
        {
            report.OverallStatus = "Offline";
        }
        else if (!report.TtsOk || !report.ClientConnected || !report.DataDirectoryWritable || !report.DnsOk || !report.HttpsOk)
        {
            report.OverallStatus = "Degraded";
        }
        else
        {
            report.OverallStatus = "Healthy";
        }

        report.DiagnosticMessage = $"Overall={report.OverallStatus}, DNS={report.DnsOk}, HTTPS={report.HttpsOk}, SignalR={report.SignalROk}, Creds={report.CredentialsOk}, Storage={report.DataDirectoryWritable}, Pipe={report.PipeOk}, Client={report.ClientConnected} (age={report.ClientHeartbeatAgeSeconds}s), TTS={report.TtsOk}";

        // Save snapshot to atomic local file
        await SaveHealthStatusAsync(report);

        return report;
    }

    /// <summary>
    /// Failures are logged and swallowed, so a snapshot that cannot be saved never fails the
    /// self-check that produced it.
    /// </summary>
    private async Task SaveHealthStatusAsync(DeviceHealthReportDto report)
    {
        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            var targetFile = Path.Combine(dataDir, "health_status.json");
            // The temporary name is unique per call, so overlapping self-checks do not write into
            // the same temp file.
            var tmpFile = Path.Combine(dataDir, $"health_status_{Guid.NewGuid():N}.tmp");

            var json = System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(tmpFile, json);
            // Writing the full JSON first and then renaming over the target means a reader finds
            // either the old snapshot or the new one, not a partly written file.
            File.Move(tmpFile, targetFile, overwrite: true);

            _logger.LogDebug("[HealthStatus] Saved local health status snapshot: Overall={Status}", report.OverallStatus);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[HealthStatus] Failed to save local health status snapshot.");
        }
    }

    /// <summary>
    /// Used for pipe-reported health and for the self-check command; the periodic snapshots are not
    /// sent through it.
    /// </summary>
    private async Task ForwardHealthReportAsync(DeviceHealthReportDto report)
    {
        try
        {
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                await _hubConnection.InvokeAsync("SendHealthReport", report);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to forward health report to server.");
        }
    }

    private async Task FlushPendingNotificationsToClientAsync()
    {
        // Passes the same connection test and send path as live delivery; only a non-zero count is
        // logged.
        int flushedCount = await _clientNotificationBuffer.FlushAsync(
            () => _pipeServer.IsClientConnected,
            async (notif) => await _pipeServer.SendNotificationToClientAsync(notif),
            flushAgeThreshold: null);

        if (flushedCount > 0)
        {
            _logger.LogInformation("Successfully flushed {Count} pending notification(s) to connected WPF client.", flushedCount);
        }
    }

    /// <summary>
    /// The hub connection is disposed before the base method cancels the stopping token and waits
    /// for ExecuteAsync to finish.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping SignalRWorker...");
        if (_hubConnection != null)
        {
            await _hubConnection.DisposeAsync();
        }
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// NextRetryDelay never returns null, so automatic reconnect keeps retrying for as long as the
    /// connection exists.
    /// </summary>
    private class InfiniteRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // Backoff: 0s, 2s, 5s, 10s, then 30s
            if (retryContext.PreviousRetryCount == 0) return TimeSpan.Zero;
            // PreviousRetryCount counts failed attempts so far: attempt 1 is immediate, then 2, 5
            // and 10 seconds, and from the fifth attempt on 30 seconds every time.
            if (retryContext.PreviousRetryCount == 1) return TimeSpan.FromSeconds(2);
            if (retryContext.PreviousRetryCount == 2) return TimeSpan.FromSeconds(5);
            if (retryContext.PreviousRetryCount == 3) return TimeSpan.FromSeconds(10);
            return TimeSpan.FromSeconds(30);
        }
    }
}
