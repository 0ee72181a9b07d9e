/*
 * Runs a Windows named-pipe server through which one verified interactive client process exchanges
 * newline-delimited JSON IpcMessage lines with the service. StartListening loops on a background
 * task. Each pass finds the active user and creates a pipe whose ACL admits only SYSTEM,
 * Administrators and that user. It then waits up to five seconds for a connection and requires a
 * handshake line, which ValidateHandshake checks against the OS-reported client PID, session and
 * process name and the launch token registered by SetAuthorizedClient. Each later line goes to
 * HandleClientMessage, which raises events or completes a pending TTS check. Sends go through
 * SendMessageInternalAsync under _writeLock, which the loop also takes before disposing the writer
 * and stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Shared.Ipc;
using AlreLix.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlreLix.Service.Ipc;

public class NamedPipeServer
{
    private readonly ILogger<NamedPipeServer> _logger;
    private readonly string _pipeName;
    /// <summary>
    /// _pipeStream and _writer are replaced on each loop pass and reset to null in the loop's
    /// finally block, under _writeLock.
    /// </summary>
    private NamedPipeServerStream? _pipeStream;
    private StreamWriter? _writer;
    /// <summary>
    /// Has one permit, so only one line is written at a time, and teardown in the loop waits for
    /// any write in progress before disposing the writer.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly object _stateLock = new();
    /// <summary>
    /// Volatile because the listener task sets it while sender and caller threads read it without a
    /// lock. It is true only between a passing handshake and the next teardown or
    /// InvalidateAuthorization.
    /// </summary>
    private volatile bool _isAuthenticated;

    public string ExpectedProcessName { get; set; } = "AlreLix.Client";
    /// <summary>
    /// Set at handshake and on every deserialized client message, so callers can compare it with
    /// now to judge liveness. MinValue means no client has connected yet.
    /// </summary>
    public DateTimeOffset LastClientHeartbeatUtc { get; private set; } = DateTimeOffset.MinValue;

    public event Action<AckReceiptDto>? OnAckReceived;
    public event Action<DeviceHealthReportDto>? OnHealthReportReceived;
    public event Action? OnClientConnected;

    /// <summary>
    /// Needs both a live pipe and a passed handshake; a connected but unverified client reports
    /// false.
    /// </summary>
    public bool IsClientConnected => _pipeStream?.IsConnected == true && _isAuthenticated;

    private readonly SemaphoreSlim _ttsCheckLock = new(1, 1);
    /// <summary>
    /// Completion source for the single TTS check in flight. SendTtsCheckAsync sets it,
    /// HandleClientMessage completes it, and it is null when no check is waiting.
    /// </summary>
    private TaskCompletionSource<TtsCheckResultDto>? _ttsCheckTcs;

    // --- Launch authorization & service boundaries ---
    private readonly object _authLock = new();
    /// <summary>
    /// The three authorization fields are read and written only under _authLock, so
    /// ValidateHandshake always sees a consistent triple from one SetAuthorizedClient or
    /// InvalidateAuthorization call.
    /// </summary>
    private string? _authorizedToken;
    private int? _authorizedPid;
    private uint? _authorizedSessionId;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WTSGetActiveConsoleSessionId();

    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint phToken);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint Pipe, out uint ClientProcessId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(nint Pipe, out uint ClientSessionId);

    /// <summary>
    /// Returns true if there is an active expected launch authorization pending or registered.
    /// </summary>
    public bool HasAuthorizedClient
    {
        get
        {
            lock (_authLock)
            {
                // The session ID is not part of this test; a token plus a PID counts as
                // authorized.
                return !string.IsNullOrEmpty(_authorizedToken) && _authorizedPid.HasValue;
            }
        }
    }

    /// <summary>
    /// Registers the launch authorization pair securely held by the service worker for verification.
    /// </summary>
    public void SetAuthorizedClient(string token, int pid, uint sessionId)
    {
        lock (_authLock)
        {
            // A later call overwrites the earlier triple, so only the most recently registered
            // token can pass a handshake.
            _authorizedToken = token;
            _authorizedPid = pid;
            _authorizedSessionId = sessionId;
            _logger.LogInformation("[NamedPipeServer] Registered authorized client: PID={Pid}, SessionId={SessionId}.", pid, sessionId);
        }
    }

    /// <summary>
    /// Clears the launch authorization state so stale clients after service restart cannot authenticate.
    /// </summary>
    public void InvalidateAuthorization()
    {
        lock (_authLock)
        {
            _authorizedToken = null;
            _authorizedPid = null;
            _authorizedSessionId = null;
            // Also drops the current connection's verified state. SendMessageInternalAsync then
            // refuses to send, and HandleClientMessage ignores lines until a new handshake passes.
            _isAuthenticated = false;
            _logger.LogInformation("[NamedPipeServer] Client authorization invalidated.");
        }
    }

    public NamedPipeServer(IConfiguration configuration, ILogger<NamedPipeServer> logger)
    {
        _logger = logger;
        // Falls back to a fixed pipe name when the configuration key is absent.
        _pipeName = configuration["AlreLix:PipeName"] ?? "AlreLix_Ipc_Pipe";
    }

    /// <summary>
    /// Starts the background listener loop for the Named Pipe Server.
    /// This loop accepts inbound connections from WinUI 3 client processes.
    /// </summary>
    public void StartListening(CancellationToken stoppingToken)
    {
        // The method returns at once while the loop runs on a thread-pool task. Each pass serves
        // at most one client connection. The loop ends when stoppingToken cancels an await or is
        // seen at the top of the loop.
        Task.Run(async () =>
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Looked up on every pass so the pipe ACL follows whoever is currently logged
                    // on.
                    var activeUser = TryGetActiveUserIdentity();
                    if (activeUser == null)
                    {
                        _logger.LogInformation("No active interactive user; delaying pipe creation.");
                        // Retries every three seconds until a user session appears, for example
                        // before anyone has logged on.
                        await Task.Delay(3000, stoppingToken);
                        continue;
                    }

                    _logger.LogInformation("Creating NamedPipeServerStream: {PipeName} for Active User SID: {Sid} (Session {SessionId})",
                        _pipeName, activeUser.Value.Sid.Value, activeUser.Value.SessionId);

                    var pipeSecurity = CreateHardenedPipeSecurity(activeUser.Value.Sid);

                    // Byte mode with 4096-byte buffers and a non-inheritable handle; this loop
                    // holds only one instance at a time.
                    _pipeStream = NamedPipeServerStreamAcl.Create(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        inBufferSize: 4096,
                        outBufferSize: 4096,
                        pipeSecurity: pipeSecurity,
                        inheritability: HandleInheritability.None,
                        additionalAccessRights: default);

                    _logger.LogInformation("Waiting for WinUI 3 client connection on named pipe (timeout 5s)...");
                    // Linked to stoppingToken, so either a service stop or the five-second timer
                    // ends the wait.
                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    connectCts.CancelAfter(TimeSpan.FromSeconds(5));

                    try
                    {
                        await _pipeStream.WaitForConnectionAsync(connectCts.Token);
                    }
                    catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                    {
                        // A timeout is the normal way to notice a logon change. The pipe is
                        // discarded either way, and the next pass rebuilds it with the current
                        // user's SID; the comparison only decides whether to log.
                        var latestUser = TryGetActiveUserIdentity();
                        if (latestUser == null || latestUser.Value.SessionId != activeUser.Value.SessionId || !latestUser.Value.Sid.Equals(activeUser.Value.Sid))
                        {
                            _logger.LogInformation("[NamedPipeServer] Active user session changed (old: Session {OldSess}, new: {NewUser}). Recreating pipe with new ACL.",
                                activeUser.Value.SessionId, latestUser != null ? $"Session {latestUser.Value.SessionId} ({latestUser.Value.Sid})" : "None");
                        }
                        _pipeStream.Dispose();
                        _pipeStream = null;
                        // continue still runs the outer finally, which finds _pipeStream already
                        // null.
                        continue;
                    }

                    // Reset before the handshake so a flag left from an earlier client cannot
                    // admit this connection.
                    _isAuthenticated = false;
                    // AutoFlush pushes each line out immediately. Disposing this writer in the
                    // finally block also closes the pipe stream under it.
                    _writer = new StreamWriter(_pipeStream, Encoding.UTF8) { AutoFlush = true };
                    var reader = new StreamReader(_pipeStream, Encoding.UTF8);

                    // The first line must be the handshake. A null or empty result means the
                    // client closed the pipe without sending one.
                    var firstLine = await reader.ReadLineAsync(stoppingToken);
                    if (string.IsNullOrEmpty(firstLine))
                    {
                        _logger.LogWarning("[NamedPipeServer] Client disconnected without sending handshake.");
                        // continue passes through the finally block, which disposes this pipe so a
                        // fresh instance is created on the next pass.
                        continue;
                    }

                    // The raw handle lets the Win32 calls ask the OS which process and session are
                    // on the other end, rather than relying on what the client writes.
                    if (!ValidateHandshake(firstLine, _pipeStream.SafePipeHandle.DangerousGetHandle()))
                    {
                        _logger.LogWarning("[NamedPipeServer] Invalid or unauthorized handshake received. Disconnecting client.");
                        continue;
                    }

                    _logger.LogInformation("[NamedPipeServer] client reconnected and authenticated via handshake");
                    // Seeds the heartbeat time at connect, so liveness checks start from the
                    // handshake rather than MinValue.
                    LastClientHeartbeatUtc = DateTimeOffset.UtcNow;
                    OnClientConnected?.Invoke();

                    // One line is one message. An empty line or end-of-stream ends this client's
                    // session and sends control to finally and then a new pipe.
                    while (_pipeStream.IsConnected && !stoppingToken.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync(stoppingToken);
                        if (string.IsNullOrEmpty(line)) break;

                        HandleClientMessage(line);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached when stoppingToken cancels a read or the connect wait; connect
                    // timeouts are taken by the filtered inner catch instead.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Named Pipe server encountered an error. Recreating pipe...");
                    // Back-off before recreating the pipe, so a repeating error does not spin the
                    // loop.
                    await Task.Delay(2000, stoppingToken);
                }
                finally
                {
                    // Waits for any send in progress before disposing. The flag is cleared inside
                    // the lock, and later senders stop at their early flag test.
                    await _writeLock.WaitAsync();
                    try
                    {
                        _isAuthenticated = false;
                        _writer?.Dispose();
                        _writer = null;
                        _pipeStream?.Dispose();
                        _pipeStream = null;
                    }
                    finally
                    {
                        _writeLock.Release();
                    }
                }
            }
        }, stoppingToken);
    }

    /// <summary>
    /// Creates a strictly hardened Pipe ACL allowing only:
    /// 1. SYSTEM (Local System)
    /// 2. BUILTIN\Administrators
    /// 3. The Active Interactive User SID
    /// Does NOT grant Authenticated Users or Everyone.
    /// </summary>
    private PipeSecurity CreateHardenedPipeSecurity(SecurityIdentifier userSid)
    {
        // Only allow rules are added. The user gets ReadWrite rather than FullControl, so it can
        // exchange data over the pipe but cannot change its ACL.
        var security = new PipeSecurity();

        // SYSTEM
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // BUILTIN\Administrators
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Active User SID
        security.AddAccessRule(new PipeAccessRule(
            userSid,
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));

        _logger.LogInformation("[NamedPipeServer] Pipe ACL configured for Active User SID: {Sid}", userSid.Value);

        return security;
    }

    /// <summary>
    /// Search order is the console session, then sessions 1 through 32, then the service's own
    /// identity and session. For example, with no console session but a user in session 2, the loop
    /// returns (2, that user's SID). Returns null only when all three steps fail.
    /// </summary>
    private (uint SessionId, SecurityIdentifier Sid)? TryGetActiveUserIdentity()
    {
        var activeSessionId = WTSGetActiveConsoleSessionId();
        // 0xFFFFFFFF is the value WTSGetActiveConsoleSessionId returns when no session is attached
        // to the console.
        if (activeSessionId != 0xFFFFFFFF)
        {
            // WTSQueryUserToken fails when the session has no logged-on user, and the step then
            // falls through to the scan.
            if (WTSQueryUserToken(activeSessionId, out var tokenHandle))
            {
                try
                {
                    using var windowsIdentity = new WindowsIdentity(tokenHandle);
                    if (windowsIdentity.User != null)
                    {
                        return (activeSessionId, windowsIdentity.User);
                    }
                }
                finally
                {
                    // The token handle is closed whether or not an identity was returned.
                    CloseHandle(tokenHandle);
                }
            }
        }

        // Returns the first session in 1 through 32 that yields a user token; session 0 is not
        // scanned.
        for (uint sessionId = 1; sessionId <= 32; sessionId++)
        {
            if (WTSQueryUserToken(sessionId, out var tokenHandle))
            {
                try
                {
                    using var windowsIdentity = new WindowsIdentity(tokenHandle);
                    if (windowsIdentity.User != null)
                    {
                        return (sessionId, windowsIdentity.User);
                    }
                }
                finally
                {
                    CloseHandle(tokenHandle);
                }
            }
        }

        try
        {
            // Last resort is the service's own account and session. Any exception here is
            // swallowed and the method returns null.
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (sid != null)
            {
                var currentSessionId = (uint)Process.GetCurrentProcess().SessionId;
                return (currentSessionId, sid);
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Runs its checks in a fixed order: OS-reported PID and session, the process name, the JSON
    /// payload, then the registered token, PID and session. Any failed check or exception returns
    /// false and leaves _isAuthenticated false, as the loop set it.
    /// </summary>
    private bool ValidateHandshake(string line, nint pipeHandle)
    {
        try
        {
            // A reported PID of 0 is rejected as well as a failed call.
            if (!GetNamedPipeClientProcessId(pipeHandle, out var actualClientPid) || actualClientPid == 0)
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Failed to obtain client PID from named pipe handle.");
                return false;
            }

            if (!GetNamedPipeClientSessionId(pipeHandle, out var actualClientSessionId))
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Failed to obtain client Session ID from named pipe handle.");
                return false;
            }

            string actualProcessName = string.Empty;
            try
            {
                // The process may exit between connect and this lookup. That throws and the client
                // is rejected.
                using var p = Process.GetProcessById((int)actualClientPid);
                actualProcessName = p.ProcessName;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[NamedPipeServer] SECURITY: Unable to inspect client process PID={Pid}.", actualClientPid);
                return false;
            }

            // Compared with ProcessName, which has no file extension, ignoring case.
            if (!actualProcessName.Equals(ExpectedProcessName, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Connecting process '{Name}' (PID={Pid}) is not {Expected}.", actualProcessName, actualClientPid, ExpectedProcessName);
                return false;
            }

            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            // The payload must be a JSON object with type "hello" and client "AlreLix.Client". A
            // non-string value makes GetString throw, which ends in the outer catch.
            if (!root.TryGetProperty("type", out var typeProp) || typeProp.GetString() != "hello" ||
                !root.TryGetProperty("client", out var clientProp) || clientProp.GetString() != "AlreLix.Client")
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Invalid handshake payload structure from PID={Pid}.", actualClientPid);
                return false;
            }

            // protocolVersion must be an integer of at least 2; for example, 1 is rejected. A
            // non-integer value makes GetInt32 throw.
            if (!root.TryGetProperty("protocolVersion", out var protocolProp) || protocolProp.GetInt32() < 2)
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Rejected handshake with protocolVersion < 2 from PID={Pid}.", actualClientPid);
                return false;
            }

            if (!root.TryGetProperty("token", out var tokenProp) || string.IsNullOrEmpty(tokenProp.GetString()))
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Missing launch token from PID={Pid}.", actualClientPid);
                return false;
            }

            var clientToken = tokenProp.GetString()!;

            // Token, PID and session are compared in one lock so all three come from the same
            // registration.
            lock (_authLock)
            {
                if (string.IsNullOrEmpty(_authorizedToken))
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: No active launch authorization registered on service. Rejecting PID={Pid}.", actualClientPid);
                    return false;
                }

                // Ordinal, case-sensitive comparison of the whole token.
                if (!string.Equals(_authorizedToken, clientToken, StringComparison.Ordinal))
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: Launch token mismatch from PID={Pid}.", actualClientPid);
                    return false;
                }

                // A registered PID of 0 or less skips this check. Otherwise it must equal the
                // OS-reported PID; for example, registered 4120 against actual 4121 is rejected.
                if (_authorizedPid.HasValue && _authorizedPid.Value > 0 && _authorizedPid.Value != (int)actualClientPid)
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: Connecting PID={ActualPid} does not match expected PID={ExpectedPid}.", actualClientPid, _authorizedPid.Value);
                    return false;
                }

                // A client holding the right token but connecting from another session is rejected
                // here.
                if (_authorizedSessionId.HasValue && _authorizedSessionId.Value != actualClientSessionId)
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: Connecting SessionId={ActualSession} does not match expected SessionId={ExpectedSession}.", actualClientSessionId, _authorizedSessionId.Value);
                    return false;
                }

                // Set under the lock, so an invalidation after these checks stands.
                _isAuthenticated = true;
            }

            _logger.LogInformation("[NamedPipeServer] Client verified successfully: PID={Pid}, Session={SessionId}.", actualClientPid, actualClientSessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NamedPipeServer] SECURITY: Handshake validation exception.");
            return false;
        }
    }

    /// <summary>
    /// The early flag test returns without waiting on the lock. The connection is rechecked inside
    /// the lock because the loop may have torn it down meanwhile. Every failure returns false
    /// instead of throwing, except cancellation of cancellationToken while waiting for the lock.
    /// </summary>
    private async Task<bool> SendMessageInternalAsync(IpcMessage message, CancellationToken cancellationToken = default)
    {
        if (!_isAuthenticated)
        {
            _logger.LogWarning("Cannot send message over Named Pipe: Client is not authenticated via handshake.");
            return false;
        }

        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            if (_writer == null || _pipeStream == null || !_pipeStream.IsConnected)
            {
                _logger.LogWarning("Cannot send message: Named Pipe is disconnected.");
                return false;
            }

            // The whole message becomes one JSON line, which the client reads with one line read.
            var payloadJson = System.Text.Json.JsonSerializer.Serialize(message);
            await _writer.WriteLineAsync(payloadJson);
            await _writer.FlushAsync();
            return true;
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "IOException while writing to Named Pipe. Client likely disconnected.");
            return false;
        }
        catch (ObjectDisposedException ex)
        {
            _logger.LogWarning(ex, "ObjectDisposedException while writing to Named Pipe.");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error writing to Named Pipe.");
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Relays a notification to the WinUI 3 Interactive Client via the active Named Pipe stream.
    /// </summary>
    public async Task<bool> SendNotificationToClientAsync(NotificationDto notification)
    {
        // The notification is serialized on its own and nested in PayloadJson, so the line carries
        // JSON inside a JSON string.
        var msg = new IpcMessage
        {
            Type = IpcCommandType.DisplayNotification,
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(notification)
        };
        var sent = await SendMessageInternalAsync(msg);
        if (sent)
        {
            _logger.LogInformation("Relayed notification {NotificationId} to WinUI 3 client via Named Pipe.", notification.Id);
        }
        return sent;
    }

    /// <summary>
    /// Sends a heartbeat Ping message to verify the WinUI 3 Client process is responsive.
    /// </summary>
    public async Task<bool> SendPingAsync()
    {
        // Payload is the current UTC time in round-trip ISO 8601 form. The client's Pong reply
        // updates LastClientHeartbeatUtc through HandleClientMessage.
        var msg = new IpcMessage
        {
            Type = IpcCommandType.Ping,
            PayloadJson = DateTimeOffset.UtcNow.ToString("O")
        };
        return await SendMessageInternalAsync(msg);
    }

    /// <summary>
    /// Sends a TTS environment check to the client and waits for its result until the timeout elapses.
    /// </summary>
    public async Task<TtsCheckResultDto?> SendTtsCheckAsync(TimeSpan timeout)
    {
        // The same timeout bounds waiting for an earlier check to finish and, later, waiting for
        // the reply, so one call can take about twice the timeout.
        if (!await _ttsCheckLock.WaitAsync(timeout))
        {
            _logger.LogWarning("[NamedPipeServer] Concurrent TtsCheck request timed out waiting for lock.");
            return null;
        }

        try
        {
            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the listener thread when HandleClientMessage completes the task.
            var tcs = new TaskCompletionSource<TtsCheckResultDto>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before sending, so a reply that arrives immediately still finds the
            // source.
            _ttsCheckTcs = tcs;

            var msg = new IpcMessage
            {
                Type = IpcCommandType.TtsCheck,
                PayloadJson = "{}"
            };

            var sent = await SendMessageInternalAsync(msg);
            if (!sent)
            {
                _ttsCheckTcs = null;
                return null;
            }

            // When the timer fires, the task is cancelled and the await below throws, which
            // returns null.
            using var cts = new CancellationTokenSource(timeout);
            var ct = cts.Token;
            ct.Register(() => {
                tcs.TrySetCanceled();
            });

            try
            {
                var result = await tcs.Task;
                return result;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Cleared so a reply arriving after a timeout finds no source and is dropped.
                _ttsCheckTcs = null;
            }
        }
        finally
        {
            _ttsCheckLock.Release();
        }
    }

    /// <summary>
    /// Runs on the listener task for each line after the handshake. Malformed JSON or payloads are
    /// logged and dropped, and the loop keeps reading.
    /// </summary>
    private void HandleClientMessage(string json)
    {
        if (!_isAuthenticated)
        {
            _logger.LogWarning("[NamedPipeServer] Ignoring message received before handshake completion.");
            return;
        }

        try
        {
            var msg = System.Text.Json.JsonSerializer.Deserialize<IpcMessage>(json);
            if (msg == null) return;

            // Every message that parses counts as a heartbeat, not only Pong.
            LastClientHeartbeatUtc = DateTimeOffset.UtcNow;

            switch (msg.Type)
            {
                case IpcCommandType.Pong:
                    _logger.LogDebug("Received Pong heartbeat from client.");
                    break;

                case IpcCommandType.Acknowledge:
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        var receipt = System.Text.Json.JsonSerializer.Deserialize<AckReceiptDto>(msg.PayloadJson);
                        if (receipt != null)
                        {
                            OnAckReceived?.Invoke(receipt);
                        }
                    }
                    break;

                case IpcCommandType.HealthReport:
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        var report = System.Text.Json.JsonSerializer.Deserialize<DeviceHealthReportDto>(msg.PayloadJson);
                        if (report != null)
                        {
                            OnHealthReportReceived?.Invoke(report);
                        }
                    }
                    break;

                case IpcCommandType.TtsCheckResult:
                    _logger.LogInformation("[NamedPipeServer] Received TtsCheckResult from client: {Payload}", msg.PayloadJson);
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        var result = System.Text.Json.JsonSerializer.Deserialize<TtsCheckResultDto>(msg.PayloadJson);
                        if (result != null)
                        {
                            // Completes the waiting SendTtsCheckAsync. TrySetResult does nothing
                            // after a timeout cancel, and the result is dropped when no check is
                            // pending.
                            _ttsCheckTcs?.TrySetResult(result);
                        }
                    }
                    break;

                // Server-to-client types and unknown types are ignored if the client sends them.
                case IpcCommandType.DisplayNotification:
                case IpcCommandType.ServiceCommand:
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing IPC message from client: {Json}", json);
        }
    }
}
