/*
 * Runs the service side of a local named-pipe link to one desktop client process, plus per-session
 * bootstrap pipes. StartListening loops in the background: it finds the active console user,
 * starts that session's bootstrap listener, creates a pipe whose ACL admits SYSTEM, Administrators
 * and that user, and waits for a connection. The client's first line must be a JSON hello, which
 * is checked against the kernel-reported PID, session and process name and against a launch token
 * registered through SetAuthorizedClient. After that, HandleClientMessage reads newline-delimited
 * IpcMessage JSON and routes it to events, while the Send methods write replies and commands under
 * a shared write lock. Ping and TTS-check replies are matched to waiting callers by nonce or
 * correlation id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using AlreLix.Shared.Ipc;
using AlreLix.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlreLix.Service.Ipc;

/// <summary>
/// One instance serves one pipe connection at a time. _pipeStream and _writer hold the current
/// connection and are replaced on each pass of the listen loop, so every Send method writes to
/// whichever client is connected at that moment.
/// </summary>
public class NamedPipeServer
{
    private readonly ILogger<NamedPipeServer> _logger;
    private readonly string _pipeName;

    /// <summary>
    /// Set by the listen loop while a connection is pending or open, and nulled in its finally
    /// block, so readers outside the loop must tolerate null.
    /// </summary>
    private NamedPipeServerStream? _pipeStream;
    /// <summary>
    /// Created only after a client connects. SendMessageInternalAsync checks it for null under
    /// _writeLock because the loop may dispose it at any time.
    /// </summary>
    private StreamWriter? _writer;

    /// <summary>
    /// Serializes every write to the pipe and also guards teardown in the listen loop's finally, so
    /// a send never writes into a writer that is being disposed.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly object _stateLock = new();
    /// <summary>
    /// True only between a passing ValidateHandshake and the end of that connection or an
    /// InvalidateAuthorization. Sends and incoming message handling both refuse to work while it is
    /// false. It is volatile because the loop writes it and callers on other threads read it.
    /// </summary>
    private volatile bool _isAuthenticated;

    // State isolation for TTS checks (simple single TCS for now as SendTtsCheckAsync is sequential)
    private TaskCompletionSource<TtsCheckResultDto>? _ttsCheckTcs;
    /// <summary>
    /// Correlation id of the TTS check that is currently awaiting a reply. A TtsCheckResult with
    /// any other id is logged and dropped.
    /// </summary>
    private string? _activeTtsCorrelationId;
    /// <summary>
    /// Admits one SendTtsCheckAsync at a time, which is why a single TCS field and a single id
    /// field are enough.
    /// </summary>
    private readonly SemaphoreSlim _ttsCheckLock = new(1, 1);

    // State isolation for SendPingAndWaitForPongAsync
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pendingPings = new();

    /// <summary>
    /// Compared case-insensitively with Process.ProcessName, which carries no .exe extension, of
    /// the process the kernel reports as the pipe client.
    /// </summary>
    public string ExpectedProcessName { get; set; } = "AlreLix.Client";
    /// <summary>
    /// Guards the three authorized-client fields below and the moment _isAuthenticated is set, so a
    /// handshake and an invalidation cannot interleave.
    /// </summary>
    private readonly object _authLock = new();
    /// <summary>
    /// Set by SetAuthorizedClient. A handshake must present exactly this token, compared ordinally.
    /// </summary>
    private string? _authorizedToken;
    /// <summary>
    /// When set and greater than zero, the connecting process must have this PID. Null, zero or a
    /// negative value skips the PID check.
    /// </summary>
    private int? _authorizedPid;
    /// <summary>
    /// When set, the session id reported by the pipe for the client must equal it.
    /// </summary>
    private uint? _authorizedSessionId;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Returns a token handle for the user logged on to a session. Every caller here closes the
    /// handle with CloseHandle in a finally block.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint phToken);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// These two ask the kernel which process and session sit at the other end of a connected pipe,
    /// so the client's identity does not rest on anything it writes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint Pipe, out uint ClientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(nint Pipe, out uint ClientSessionId);

    /// <summary>
    /// True when both a token and a PID are registered. The session id is not required for this
    /// check.
    /// </summary>
    public bool HasAuthorizedClient
    {
        get
        {
            lock (_authLock)
            {
                return !string.IsNullOrEmpty(_authorizedToken) && _authorizedPid.HasValue;
            }
        }
    }

    /// <summary>
    /// Replaces any earlier registration. It leaves _isAuthenticated alone, so a client that is
    /// already connected stays connected, and only the next handshake is judged against the new
    /// values.
    /// </summary>
    public void SetAuthorizedClient(string token, int pid, uint sessionId)
    {
        lock (_authLock)
        {
            _authorizedToken = token;
            _authorizedPid = pid;
            _authorizedSessionId = sessionId;
            _logger.LogInformation("[NamedPipeServer] Registered authorized client: PID={Pid}, SessionId={SessionId}.", pid, sessionId);
        }
    }

    /// <summary>
    /// Clears the registration and the current connection's authenticated flag together under
    /// _authLock. The pipe stays open, but sends return false and incoming lines are ignored. A new
    /// handshake needs a fresh SetAuthorizedClient first, because ValidateHandshake rejects an
    /// empty token.
    /// </summary>
    public void InvalidateAuthorization()
    {
        lock (_authLock)
        {
            _authorizedToken = null;
            _authorizedPid = null;
            _authorizedSessionId = null;
            _isAuthenticated = false;
            _logger.LogInformation("[NamedPipeServer] Client authorization invalidated.");
        }
    }

    /// <summary>
    /// Refreshed at handshake and on every incoming message that deserializes. MinValue means no
    /// client has been seen yet.
    /// </summary>
    public DateTimeOffset LastClientHeartbeatUtc { get; private set; } = DateTimeOffset.MinValue;
    /// <summary>
    /// Refreshed only by Pong messages, including Pongs that match no pending nonce.
    /// </summary>
    public DateTimeOffset LastClientPongUtc { get; private set; } = DateTimeOffset.MinValue;
    /// <summary>
    /// The four message events are raised through DispatchObservedAsync, so each handler runs on
    /// the thread pool and the read loop does not wait for it.
    /// </summary>
    public event Func<AckReceiptDto, Task>? OnAckReceived;
    public event Func<DeviceHealthReportDto, Task>? OnHealthReportReceived;
    public event Func<VisualReceiptIpcDto, Task>? OnVisualReceiptReceived;
    public event Func<VideoPlaybackStatusReportDto, Task>? OnVideoStatusReceived;

    // --- Bootstrap handshake ---
    public event Func<Task>? OnClientConnected;
    /// <summary>
    /// The request/reply events below are awaited inside background tasks, and their result is sent
    /// back with the request's CorrelationId. When a request has no subscriber, the client gets no
    /// reply.
    /// </summary>
    public event Func<UpdateClassNameRequestDto, Task<(bool Success, string ErrorMessage)>>? OnUpdateClassNameRequested;
    public event Func<Task<(bool Success, string PairingCode, int TtlSeconds, string Message)>>? OnRequestPairingMode;
    public event Func<PairingPurpose, Task<PairingSessionDto?>>? OnRequestPairingSession;
    /// <summary>
    /// Preferred over OnRequestPairingSession when both have subscribers, because it also carries
    /// the forceRefresh flag.
    /// </summary>
    public event Func<PairingPurpose, bool, Task<PairingSessionDto?>>? OnRequestPairingSessionEx;
    /// <summary>
    /// Invoked by the bootstrap pipes with the session id and whether the command asked to show UI.
    /// Its result decides between the OK and FAILED replies.
    /// </summary>
    public event Func<uint, bool, Task<bool>>? OnBootstrapRequested;
    public event Func<Task<ClientStateSnapshotDto?>>? OnGetClientStateRequested;
    /// <summary>
    /// Keys are a prefix plus a session id. A key is present while a bootstrap listener for it is
    /// running or starting, and it is removed only when the SID lookup fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _activeBootstrapSessions = new();

    public NamedPipeServer(IConfiguration configuration, ILogger<NamedPipeServer> logger)
    {
        _logger = logger;
        // The pipe name comes from the configuration key AlreLix:PipeName, with a fixed default
        // when that key is absent.
        _pipeName = configuration["AlreLix:PipeName"] ?? "AlreLix_Ipc_Pipe"; 
    }

    /// <summary>
    /// Returns true if the named pipe is currently connected and authenticated.
    /// </summary>
    public bool IsClientConnected => _pipeStream is { IsConnected: true } && _isAuthenticated;

    /// <summary>
    /// Returns at once. The loop runs on the thread pool until stoppingToken is cancelled. Each
    /// pass builds one pipe, serves at most one client, then tears everything down in the finally
    /// block and starts again.
    /// </summary>
    public void StartListening(CancellationToken stoppingToken)
    {
        _ = Task.Run(async () =>
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // 1. Resolve active user downlevel name
                    var activeUser = TryGetActiveUserIdentity();
                    // With no interactive user there is no SID to put in the ACL, so the loop
                    // retries after three seconds. The continue still runs the finally block, and
                    // a cancellation during the delay ends the loop through the
                    // OperationCanceledException catch.
                    if (activeUser == null)
                    {
                        _logger.LogInformation("No active interactive user; delaying pipe creation.");
                        await Task.Delay(3000, stoppingToken);
                        continue;
                    }

                    _logger.LogInformation("Creating NamedPipeServerStream: {PipeName} for Active User SID: {Sid} (Session {SessionId})",
                        _pipeName, activeUser.Value.UserSid.Value, activeUser.Value.SessionId);

                    // Ensure bootstrap pipe for this session is running
                    EnsureBootstrapPipeRunning(activeUser.Value.SessionId, stoppingToken);

                    // 2. Construct hardened ACL
                    var pipeSecurity = CreateHardenedPipeSecurity(activeUser.Value.UserSid);

                    // 3. Initialize NamedPipeServerStreamAcl
                    _pipeStream = NamedPipeServerStreamAcl.Create(
                        _pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        4096,
                        4096,
                        pipeSecurity);

                    _logger.LogInformation("Waiting for WinUI 3 client connection on named pipe (timeout 5s)...");

                    // Wait up to 5 seconds to accept a connection. This prevents permanent blocking 
                    // in WaitForConnectionAsync if the desktop user dynamically changes (e.g. RDP or Fast User Switching).
                    using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                    {
                        // Linked to stoppingToken, so a service stop cancels the wait at once,
                        // while the five-second timer only triggers the user recheck below.
                        connectCts.CancelAfter(TimeSpan.FromSeconds(5));
                        try
                        {
                            await _pipeStream.WaitForConnectionAsync(connectCts.Token);
                        }
                        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                        {
                            // Connection wait timed out! Verify if the active user has changed.
                            var currentUser = TryGetActiveUserIdentity();
                            // Whether the user is null, in another session or a different SID only
                            // changes the log. The pipe is disposed and recreated on every
                            // timeout, so with no client the pipe is rebuilt about every five
                            // seconds with a freshly resolved user.
                            if (currentUser == null || currentUser.Value.SessionId != activeUser.Value.SessionId || !currentUser.Value.UserSid.Equals(activeUser.Value.UserSid))
                            {
                                _logger.LogInformation("[NamedPipeServer] Active user session changed (old: Session {OldSess}, new: {NewUser}). Recreating pipe with new ACL.", 
                                    activeUser.Value.SessionId, currentUser.HasValue ? $"Session {currentUser.Value.SessionId} ({currentUser.Value.UserSid})" : "None");
                            }
                            // Dispose and loop to recreate pipe with correct ACL
                            _pipeStream.Dispose();
                            // Nulled so the finally block, which continue still runs, does not
                            // dispose it a second time.
                            _pipeStream = null;
                            continue;
                        }
                    }

                    // Reset before a new client's first line is read, so nothing is accepted from
                    // or sent to this connection until ValidateHandshake sets it.
                    _isAuthenticated = false;
                    // AutoFlush makes each WriteLineAsync reach the pipe right away. The reader is
                    // not disposed on its own, because the finally block disposes the stream
                    // beneath it.
                    _writer = new StreamWriter(_pipeStream, Encoding.UTF8) { AutoFlush = true };
                    var reader = new StreamReader(_pipeStream, Encoding.UTF8);

                    // 4. Mandatory Handshake Protocol Validation before accepting business messages
                    string? handshakeLine = await reader.ReadLineAsync(stoppingToken);
                    // An empty first line and end of stream both count as no handshake. The
                    // continue runs the finally block, which disposes the pipe and drops the
                    // client.
                    if (string.IsNullOrEmpty(handshakeLine))
                    {
                        _logger.LogWarning("[NamedPipeServer] Client disconnected without sending handshake.");
                        continue;
                    }

                    // The raw handle is passed to the Win32 queries. It stays valid because
                    // _pipeStream is not disposed until this pass's finally block.
                    if (!ValidateHandshake(handshakeLine, _pipeStream.SafePipeHandle.DangerousGetHandle()))
                    {
                        _logger.LogWarning("[NamedPipeServer] Invalid or unauthorized handshake received. Disconnecting client.");
                        continue; // This will exit the connection loop and dispose the pipe in finally
                    }

                    // ValidateHandshake set the flag under the auth lock, so an invalidation after
                    // its checks stands. It is set before OnClientConnected is dispatched, so
                    // handlers can send to the client right away.
                    _logger.LogInformation("[NamedPipeServer] client reconnected and authenticated via handshake");
                    // Seeds the heartbeat, so anything watching it sees a fresh time before the
                    // client sends another message.
                    LastClientHeartbeatUtc = DateTimeOffset.UtcNow;
                    // Each OnClientConnected handler runs on its own task, so the read loop starts
                    // at once even if a handler sends messages or takes a long time.
                    DispatchObservedAsync(OnClientConnected, "OnClientConnected");

                    // Each line is handled synchronously before the next one is read. Slow work
                    // inside the handlers is pushed to background tasks.
                    while (_pipeStream.IsConnected && !stoppingToken.IsCancellationRequested)
                    {
                        string? line = await reader.ReadLineAsync(stoppingToken);
                        // ReadLineAsync returns null at end of stream, and an empty line is
                        // treated the same way, so a blank line from the client also ends the
                        // connection.
                        if (string.IsNullOrEmpty(line))
                        {
                            break; // Client disconnected
                        }

                        HandleClientMessage(line);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Stopping
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a pipe creation or read error, is logged and
                    // retried after two seconds. If a stop is requested during that delay, the
                    // cancellation leaves the task after the finally block runs.
                    _logger.LogError(ex, "Named Pipe server encountered an error. Recreating pipe...");
                    await Task.Delay(2000, stoppingToken);
                }
                finally
                {
                    // Waits for any send in progress to finish before the writer and stream are
                    // disposed. It uses CancellationToken.None because teardown must still happen
                    // while the service is stopping.
                    await _writeLock.WaitAsync(CancellationToken.None);
                    try
                    {
                        // Cleared here as well, so sends that start after a disconnect fail fast
                        // on the flag instead of reaching a disposed writer.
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
    /// Grants SYSTEM and the local Administrators group full control and the given user read/write
    /// only. There is no entry for anyone else, so other accounts get no access to the pipe
    /// instance created with this object.
    /// </summary>
    private PipeSecurity CreateHardenedPipeSecurity(SecurityIdentifier userSid)
    {
        var security = new PipeSecurity();
        // 1. SYSTEM account gets FullControl
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), 
            PipeAccessRights.FullControl, 
            AccessControlType.Allow));

        // 2. Local Administrators group gets FullControl
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), 
            PipeAccessRights.FullControl, 
            AccessControlType.Allow));

        // 3. Specific Active User SID gets ReadWrite
        security.AddAccessRule(new PipeAccessRule(
            userSid, 
            PipeAccessRights.ReadWrite, 
            AccessControlType.Allow));

        _logger.LogInformation("[NamedPipeServer] Pipe ACL configured for Active User SID: {Sid}", userSid.Value);
        return security;
    }

    /// <summary>
    /// Finds the session and user SID the pipe ACL should admit. It tries three sources in order:
    /// the console session, then the first of sessions 1 to 32 with a logged-on user, then this
    /// process's own identity and session. It returns null only if all three fail.
    /// </summary>
    private (uint SessionId, SecurityIdentifier UserSid)? TryGetActiveUserIdentity()
    {
        uint sessionId = WTSGetActiveConsoleSessionId();
        // The all-ones value is what WTSGetActiveConsoleSessionId returns when no session is
        // attached to the console, and it sends the lookup on to the scan below.
        if (sessionId != 0xFFFFFFFF)
        {
            // If the token query fails, or the identity has no User SID, the scan below is tried
            // next.
            if (WTSQueryUserToken(sessionId, out nint token))
            {
                try
                {
                    using var identity = new WindowsIdentity(token);
                    if (identity.User != null)
                    {
                        return (sessionId, identity.User);
                    }
                }
                finally
                {
                    CloseHandle(token);
                }
            }
        }

        // Session 0 is skipped and ids are scanned in ascending order. For example, with users in
        // sessions 2 and 5 and no console session, session 2 is chosen. A token that yields no
        // User SID moves the scan to the next id.
        for (uint candidateSessionId = 1; candidateSessionId <= 32; candidateSessionId++)
        {
            if (WTSQueryUserToken(candidateSessionId, out nint token))
            {
                try
                {
                    using var identity = new WindowsIdentity(token);
                    if (identity.User != null)
                    {
                        return (candidateSessionId, identity.User);
                    }
                }
                finally
                {
                    CloseHandle(token);
                }
            }
        }

        try
        {
            // Last resort: the account and session of this process itself. Any exception here is
            // swallowed and null is returned.
            var sid = WindowsIdentity.GetCurrent().User;
            if (sid != null)
            {
                uint currentSessionId = (uint)Process.GetCurrentProcess().SessionId;
                return (currentSessionId, sid);
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// The kernel-reported PID, session and image name are checked before the payload is parsed, so
    /// a wrong process is rejected whatever it sends. Only then is the JSON checked for type,
    /// client, protocolVersion and token. Last, the token, PID and session are compared with the
    /// registration under _authLock. Any exception, including malformed JSON, yields false.
    /// </summary>
    private bool ValidateHandshake(string line, nint pipeHandle)
    {
        try
        {
            // 1. Validate connecting client PID and image name via kernel authentication
            if (!GetNamedPipeClientProcessId(pipeHandle, out uint actualPid) || actualPid == 0)
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Failed to obtain client PID from named pipe handle.");
                return false;
            }

            if (!GetNamedPipeClientSessionId(pipeHandle, out uint actualSessionId))
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Failed to obtain client Session ID from named pipe handle.");
                return false;
            }

            string actualProcessName = string.Empty;
            try
            {
                // GetProcessById throws if the PID has already exited, which rejects the
                // connection through the catch below.
                using var clientProcess = Process.GetProcessById((int)actualPid);
                actualProcessName = clientProcess.ProcessName;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[NamedPipeServer] SECURITY: Unable to inspect client process PID={Pid}.", actualPid);
                return false;
            }

            // For example, a client image AlreLix.Client.exe reports the ProcessName
            // AlreLix.Client and passes, while any other image name is rejected here.
            if (!actualProcessName.Equals(ExpectedProcessName, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Connecting process '{Name}' (PID={Pid}) is not {Expected}.", 
                    actualProcessName, actualPid, ExpectedProcessName);
                return false;
            }

            // 2. Parse handshake payload
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // type must be exactly hello and client exactly AlreLix.Client. GetString throws if
            // either value is not a JSON string, and the outer catch turns that into false.
            if (!root.TryGetProperty("type", out var typeProp) || typeProp.GetString() != "hello" ||
                !root.TryGetProperty("client", out var clientProp) || clientProp.GetString() != "AlreLix.Client")
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Invalid handshake payload structure from PID={Pid}.", actualPid);
                return false;
            }

            // 3. Validate protocol version and mandatory launch token
            if (!root.TryGetProperty("protocolVersion", out var versionProp) || versionProp.GetInt32() < 2)
            {
                // Reached for a missing property or a value below 2. A value that is not an
                // integer throws in GetInt32 instead and ends in the outer catch, so only versions
                // 2 and up pass.
                _logger.LogWarning("[NamedPipeServer] SECURITY: Rejected handshake with protocolVersion < 2 from PID={Pid}.", actualPid);
                return false;
            }

            if (!root.TryGetProperty("token", out var tokenProp) || string.IsNullOrEmpty(tokenProp.GetString()))
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Missing launch token from PID={Pid}.", actualPid);
                return false;
            }

            // Cannot be null here, because the check above rejected both null and empty tokens.
            string clientToken = tokenProp.GetString()!;

            // All comparisons and the setting of _isAuthenticated happen in one lock.
            // InvalidateAuthorization therefore either runs before, causing a rejection, or after,
            // clearing the flag again.
            lock (_authLock)
            {
                if (string.IsNullOrEmpty(_authorizedToken))
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: No active launch authorization registered on service. Rejecting PID={Pid}.", actualPid);
                    return false;
                }

                if (!string.Equals(_authorizedToken, clientToken, StringComparison.Ordinal))
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: Launch token mismatch from PID={Pid}.", actualPid);
                    return false;
                }

                // A registered PID of zero or less turns the PID match off, leaving the token,
                // session and process name to bind the client. For example, with registered PID
                // 4120, a kernel PID of 4120 passes and 5000 is rejected.
                if (_authorizedPid.HasValue && _authorizedPid.Value > 0 && _authorizedPid.Value != (int)actualPid)
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: Connecting PID={ActualPid} does not match expected PID={ExpectedPid}.", actualPid, _authorizedPid.Value);
                    return false;
                }

                if (_authorizedSessionId.HasValue && _authorizedSessionId.Value != actualSessionId)
                {
                    _logger.LogWarning("[NamedPipeServer] SECURITY: Connecting SessionId={ActualSession} does not match expected SessionId={ExpectedSession}.", 
                        actualSessionId, _authorizedSessionId.Value);
                    return false;
                }

                // Set under the lock before returning, so the listen loop does not set it itself
                // and OnClientConnected handlers can already send.
                _isAuthenticated = true;
            }

            _logger.LogInformation("[NamedPipeServer] Client verified successfully: PID={Pid}, Session={SessionId}.", actualPid, actualSessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NamedPipeServer] SECURITY: Handshake validation exception.");
            return false;
        }
    }

    // --- Sending Methods ---
    private async Task<bool> SendMessageInternalAsync(IpcMessage message, CancellationToken cancellationToken = default)
    {
        // A quick refusal outside the lock. The pipe state is checked again under _writeLock,
        // because the connection can end between the two checks.
        if (!_isAuthenticated)
        {
            _logger.LogWarning("Cannot send message over Named Pipe: Client is not authenticated via handshake.");
            return false;
        }

        // Waits for other writers so each JSON line is written whole. This wait sits outside the
        // try block, so a cancelled token throws here instead of returning false.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            if (_writer == null || _pipeStream == null || !_pipeStream.IsConnected)
            {
                _logger.LogWarning("Cannot send message: Named Pipe is disconnected.");
                return false;
            }

            // One IpcMessage per line: the serializer's default output is not indented and escapes
            // control characters in strings, so the reader's line split matches message
            // boundaries.
            string jsonString = JsonSerializer.Serialize(message);
            await _writer.WriteLineAsync(jsonString);
            await _writer.FlushAsync();
            return true;
        }
        catch (IOException ioEx)
        {
            // Write failures return false rather than throwing, so callers only see success or
            // failure. The listen loop notices the disconnect through its own read.
            _logger.LogWarning(ioEx, "IOException while writing to Named Pipe. Client likely disconnected.");
            return false;
        }
        catch (ObjectDisposedException disposedEx)
        {
            _logger.LogWarning(disposedEx, "ObjectDisposedException while writing to Named Pipe.");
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
    /// Each Send method below builds one IpcMessage and returns SendMessageInternalAsync's result,
    /// which is false when no authenticated client is connected. Nothing is queued for later
    /// delivery.
    /// </summary>
    public async Task<bool> SendNotificationToClientAsync(NotificationDto notification)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.ReceiveToast,
            PayloadJson = JsonSerializer.Serialize(notification)
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("Relayed notification {NotificationId} to WinUI 3 client via Named Pipe.", notification.Id);
        }
        return result;
    }

    /// <summary>
    /// CommandId is sent both as CorrelationId and inside the serialized payload.
    /// </summary>
    public async Task<bool> SendPlayVideoAsync(VideoCommandDto command)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.PlayVideo,
            CorrelationId = command.CommandId,
            PayloadJson = JsonSerializer.Serialize(command)
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("Relayed PlayVideo {CommandId} ({Title}) to client via Named Pipe.", command.CommandId, command.Title);
        }
        return result;
    }

    /// <summary>
    /// Here the payload is the raw id string rather than JSON, and the same id is repeated as
    /// CorrelationId.
    /// </summary>
    public async Task<bool> SendStopVideoAsync(string commandId)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.StopVideo,
            CorrelationId = commandId,
            PayloadJson = commandId
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("Relayed StopVideo {CommandId} to client via Named Pipe.", commandId);
        }
        return result;
    }

    /// <summary>
    /// The payload is the raw notification id, there is no correlation id, and success is not
    /// logged.
    /// </summary>
    public async Task<bool> SendCloseNotificationAsync(string notificationId)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.CloseNotification,
            PayloadJson = notificationId
        };
        return await SendMessageInternalAsync(message);
    }

    public async Task<bool> SendLicenseStatusToClientAsync(DeviceLicenseStatusDto status)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.UpdateLicenseStatus,
            PayloadJson = JsonSerializer.Serialize(status)
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("Sent UpdateLicenseStatus ({Status}, Tier={Tier}, RemainingDays={Days}) to client via Named Pipe.", 
                status.Status, status.Tier, status.RemainingDays);
        }
        return result;
    }

    /// <summary>
    /// The payload is a JSON object with a single ClassName property.
    /// </summary>
    public async Task<bool> NotifyClassDisplayNameChangedAsync(string newClassName)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.ClassDisplayNameChanged,
            PayloadJson = JsonSerializer.Serialize(new { ClassName = newClassName })
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("[NamedPipeServer] Dispatched ClassDisplayNameChanged to client: '{Name}'", newClassName);
        }
        return result;
    }

    /// <summary>
    /// Sends the code and its lifetime in seconds, the same fields that the
    /// RequestPairingModeResponse reply below carries.
    /// </summary>
    public async Task<bool> SendPairingModeToClientAsync(string pairingCode, int ttlSeconds)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.EnterPairingMode,
            PayloadJson = JsonSerializer.Serialize(new { PairingCode = pairingCode, TtlSeconds = ttlSeconds })
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("[NamedPipeServer] Dispatched EnterPairingMode to client: Code={Code}, TTL={TTL}s", pairingCode, ttlSeconds);
        }
        return result;
    }

    public async Task<bool> SendClientStateChangedAsync(ClientStateSnapshotDto snapshot)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.ClientStateChanged,
            PayloadJson = JsonSerializer.Serialize(snapshot)
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("[NamedPipeServer] Dispatched ClientStateChanged to client (BindingState={BindingState}, Revision={Revision})", snapshot.BindingState, snapshot.StateRevision);
        }
        return result;
    }

    /// <summary>
    /// Any of the three strings may be null. With default serializer options they are written as
    /// JSON nulls.
    /// </summary>
    public async Task<bool> SendBindingStatusToClientAsync(bool bound, string? classId = null, string? classDisplayName = null, string? tenantId = null)
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.BindingStatusChanged,
            PayloadJson = JsonSerializer.Serialize(new { Bound = bound, ClassId = classId, ClassDisplayName = classDisplayName, TenantId = tenantId })
        };
        bool result = await SendMessageInternalAsync(message);
        if (result)
        {
            _logger.LogInformation("[NamedPipeServer] Dispatched BindingStatusChanged to client: Bound={Bound}, ClassId={ClassId}", bound, classId);
        }
        return result;
    }

    /// <summary>Tells the client whether the device credentials work; the token is never sent.</summary>
    public async Task<bool> SendDeviceCredentialsStatusAsync(DeviceCredentials credentials, bool hasError)
    {
        // Only the three ids and the error flag are serialized, in an anonymous object whose
        // property names come from the credential members.
        var message = new IpcMessage
        {
            Type = IpcCommandType.DeviceCredentialsStatus,
            PayloadJson = JsonSerializer.Serialize(new { credentials.DeviceId, credentials.TenantId, credentials.ClassId, HasError = hasError })
        };
        return await SendMessageInternalAsync(message);
    }

    /// <summary>The name the client shows for a binding: the stored one, else the resolved one, else the teacher's name.</summary>
    public static string ResolveBindingDisplayName(string? currentDisplayName, string resolvedDisplayName, string? teacherName) =>
        !string.IsNullOrWhiteSpace(currentDisplayName) ? currentDisplayName
        : !string.IsNullOrWhiteSpace(resolvedDisplayName) ? resolvedDisplayName
        : teacherName ?? string.Empty;

    /// <summary>
    /// Uses the same three rules as CreateHardenedPipeSecurity, without the log line. It is static,
    /// so the ACL can be built without an instance.
    /// </summary>
    public static PipeSecurity CreateBootstrapPipeSecurity(SecurityIdentifier sessionUserSid)
    {
        var security = new PipeSecurity();
        // 1. SYSTEM account gets FullControl
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // 2. Local Administrators group gets FullControl
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // 3. Specific Active Session User SID gets ReadWrite
        security.AddAccessRule(new PipeAccessRule(
            sessionUserSid,
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));

        return security;
    }

    /// <summary>
    /// Tries the session's user token first. If the identity cannot be built, the error is logged
    /// and the fallback runs. The fallback returns this process's identity only when the process
    /// runs in that same session, and null otherwise. A token whose identity has no User SID
    /// returns null at once, without the fallback.
    /// </summary>
    private SecurityIdentifier? TryGetSessionUserSid(uint sessionId)
    {
        // Attempt WTSQueryUserToken
        if (WTSQueryUserToken(sessionId, out nint token))
        {
            try
            {
                using var identity = new WindowsIdentity(token);
                return identity.User;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[NamedPipeServer] Failed to resolve WindowsIdentity from user token for session {SessionId}", sessionId);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        // Fallback if sessionId matches current process session
        try
        {
            int currentProcessSession = Process.GetCurrentProcess().SessionId;
            if (currentProcessSession == (int)sessionId)
            {
                return WindowsIdentity.GetCurrent().User;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Starts a background listener that answers one-line commands on its own pipe, at most once
    /// per prefix and session. A listener that cannot resolve the session's user removes its key
    /// and exits, so a later call, such as the next pass of the listen loop, tries again.
    /// </summary>
    public void EnsureBootstrapPipeRunning(uint sessionId, CancellationToken stoppingToken, string? pipePrefix = null)
    {
        string prefix = pipePrefix ?? "AlreLix_Service_Bootstrap";
        string sessionKey = $"{prefix}_{sessionId}";
        // TryAdd lets only one listener start per prefix and session, for example
        // "AlreLix_Service_Bootstrap_2" for session 2. Repeated calls from the connect loop
        // return here.
        if (!_activeBootstrapSessions.TryAdd(sessionKey, true))
        {
            return; // Already started
        }

        _ = Task.Run(async () =>
        {
            // The SID lookup runs inside the task, after the key is claimed, so concurrent callers
            // already see the key as taken while it runs.
            var sessionUserSid = TryGetSessionUserSid(sessionId);
            if (sessionUserSid == null)
            {
                _logger.LogWarning("[NamedPipeServer] SECURITY: Could not obtain user SID for session {SessionId}. Aborting bootstrap pipe creation to retry later.", sessionId);
                _activeBootstrapSessions.TryRemove(sessionKey, out _);
                return;
            }

            string pipeName = $"{prefix}_{sessionId}";
            _logger.LogInformation("[NamedPipeServer] Starting Bootstrap Named Pipe listener: {PipeName} with hardened ACL (User SID: {Sid})", pipeName, sessionUserSid.Value);

            // Built once per listener from the SID found at start, and reused for every pipe
            // instance in the loop below.
            var pipeSecurity = CreateBootstrapPipeSecurity(sessionUserSid);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A new instance for each request. Each pass serves one connection, replies
                    // once, and disposes the pipe at the end of the iteration, which closes that
                    // connection.
                    using var server = NamedPipeServerStreamAcl.Create(
                        pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        1024,
                        1024,
                        pipeSecurity);
                    
                    await server.WaitForConnectionAsync(stoppingToken);
                    
                    // leaveOpen stops the reader and writer from closing the pipe, which the using
                    // on server owns. Disposal runs in reverse order, so the writer flushes while
                    // the pipe is still open.
                    using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
                    using var writer = new StreamWriter(server, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };

                    string? cmd = await reader.ReadLineAsync(stoppingToken);
                    _logger.LogInformation("[NamedPipeServer] Bootstrap pipe received command: '{Cmd}' on session {SessionId}", cmd, sessionId);

                    // ENSURE_CLIENT_AND_SHOW and SHOW_UI ask for UI. Any other line, including
                    // null when the client closes without writing, still invokes the handler, but
                    // with showUi false.
                    bool showUi = string.Equals(cmd, "ENSURE_CLIENT_AND_SHOW", StringComparison.Ordinal) || 
                        string.Equals(cmd, "SHOW_UI", StringComparison.Ordinal);
                    bool success = false;

                    // With no subscriber, success stays false and FAILED is sent. With several
                    // subscribers all of them run, and the last one's result decides the reply.
                    if (OnBootstrapRequested != null)
                    {
                        success = await OnBootstrapRequested(sessionId, showUi);
                    }

                    if (success)
                    {
                        await writer.WriteLineAsync("OK");
                        _logger.LogInformation("[NamedPipeServer] Bootstrap pipe replied: OK on session {SessionId}", sessionId);
                    }
                    else
                    {
                        await writer.WriteLineAsync("FAILED");
                        _logger.LogInformation("[NamedPipeServer] Bootstrap pipe replied: FAILED on session {SessionId}", sessionId);
                    }
                    await writer.FlushAsync();
                }
                catch (OperationCanceledException)
                {
                    // Stop requested: the listener ends, and its key stays in
                    // _activeBootstrapSessions.
                    break;
                }
                catch (Exception loopEx)
                {
                    Console.WriteLine($"[DEBUG SERVER ERROR in bootstrap pipe {pipeName}]: {loopEx}");
                    _logger.LogWarning(loopEx, "[NamedPipeServer] Error in bootstrap pipe {PipeName}", pipeName);
                    // Waits one second before creating a new instance after an error. A
                    // cancellation during this delay leaves the task.
                    await Task.Delay(1000, stoppingToken);
                }
            }
        }, stoppingToken);
    }

    /// <summary>
    /// Sends a ping without waiting for an answer. Its payload is the current UTC time in
    /// round-trip format. A Pong carrying that payload matches no pending nonce and only refreshes
    /// LastClientPongUtc.
    /// </summary>
    public async Task<bool> SendPingAsync()
    {
        var message = new IpcMessage
        {
            Type = IpcCommandType.Ping,
            PayloadJson = DateTimeOffset.UtcNow.ToString("O")
        };
        return await SendMessageInternalAsync(message);
    }

    /// <summary>
    /// Returns true only if a Pong whose payload is this nonce arrives within timeout. A failed
    /// send, a timeout or a cancellation return false. The finally block always removes the nonce,
    /// so late Pongs are ignored.
    /// </summary>
    public async Task<bool> SendPingAndWaitForPongAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var nonce = "ping_" + Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously stops the read loop, which completes this TCS, from
        // running the caller's continuation inline.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The nonce is registered before sending, so a Pong that arrives immediately can still
        // find it. If the add fails, the method returns false rather than sharing a TCS.
        if (!_pendingPings.TryAdd(nonce, tcs))
        {
            return false;
        }

        try
        {
            var message = new IpcMessage
            {
                Type = IpcCommandType.Ping,
                PayloadJson = nonce
            };

            bool sent = await SendMessageInternalAsync(message, ct);
            if (!sent)
            {
                return false;
            }

            _logger.LogInformation("[NamedPipeServer] Sent Ping to client: nonce={Nonce}", nonce);

            try
            {
                // WaitAsync throws TimeoutException on timeout and OperationCanceledException when
                // ct is cancelled, and both map to false below.
                await tcs.Task.WaitAsync(timeout, ct);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        finally
        {
            _pendingPings.TryRemove(nonce, out _);
        }
    }

    /// <summary>
    /// The timeout is spent up to twice: once waiting for the lock and again waiting for the reply,
    /// so a caller may wait about twice timeout in total. Returns the client's result, or null on
    /// lock timeout, send failure or no reply in time.
    /// </summary>
    public async Task<TtsCheckResultDto?> SendTtsCheckAsync(TimeSpan timeout)
    {
        // Acquire single-task-at-a-time lock
        bool lockAcquired = await _ttsCheckLock.WaitAsync(timeout);
        if (!lockAcquired)
        {
            _logger.LogWarning("[NamedPipeServer] Concurrent TtsCheck request timed out waiting for lock.");
            return null;
        }

        try
        {
            // A fresh correlation id per call lets HandleClientMessage drop a late reply to an
            // earlier check that has already timed out.
            string correlationId = Guid.NewGuid().ToString("N");
            var tcs = new TaskCompletionSource<TtsCheckResultDto>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Set before sending, so a fast reply already finds the TCS and the id in place.
            _ttsCheckTcs = tcs;
            _activeTtsCorrelationId = correlationId;

            var message = new IpcMessage
            {
                Type = IpcCommandType.TtsCheck,
                CorrelationId = correlationId,
                PayloadJson = "{}"
            };

            bool sent = await SendMessageInternalAsync(message);
            if (!sent)
            {
                _ttsCheckTcs = null;
                _activeTtsCorrelationId = null;
                return null;
            }

            // Cancels the TCS when the timer fires, which the catch blocks below turn into null.
            // The registration ends when the source is disposed at the end of the block.
            using var cts = new CancellationTokenSource(timeout);
            cts.Token.Register(() => {
                tcs.TrySetCanceled();
            });

            try
            {
                return await tcs.Task;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Cleared on every exit path, so a late reply is logged as mismatched instead of
                // completing a check that has already ended.
                _ttsCheckTcs = null;
                _activeTtsCorrelationId = null;
            }
        }
        finally
        {
            _ttsCheckLock.Release();
        }
    }

    /// <summary>
    /// Runs on the read loop for each line. Deserialization errors are caught and logged together
    /// with the raw JSON, and the loop keeps reading. Unknown message types fall through the switch
    /// and only refresh the heartbeat.
    /// </summary>
    private void HandleClientMessage(string json)
    {
        // Also covers an InvalidateAuthorization during a live connection: later lines are dropped
        // although the pipe stays open.
        if (!_isAuthenticated)
        {
            _logger.LogWarning("[NamedPipeServer] Ignoring message received before handshake completion.");
            return;
        }

        try
        {
            var msg = JsonSerializer.Deserialize<IpcMessage>(json);
            if (msg == null) return;
            // Any message that deserializes counts as a heartbeat, before its type is examined.
            LastClientHeartbeatUtc = DateTimeOffset.UtcNow;

            switch (msg.Type)
            {
                case IpcCommandType.Pong:
                    LastClientPongUtc = DateTimeOffset.UtcNow;
                    _logger.LogInformation("[NamedPipeServer] Received Pong heartbeat from client: nonce={Nonce}", msg.PayloadJson);
                    // The Pong payload is looked up as a pending nonce. TryRemove lets each waiter
                    // complete at most once, and an unknown payload is ignored.
                    if (!string.IsNullOrWhiteSpace(msg.PayloadJson) && _pendingPings.TryRemove(msg.PayloadJson, out var tcs))
                    {
                        tcs.TrySetResult(true);
                    }
                    break;

                // The event cases share one pattern: an empty payload or a JSON null is skipped
                // silently, and a payload that fails to parse throws into the outer catch.
                case IpcCommandType.NotificationAcknowledged:
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        var ack = JsonSerializer.Deserialize<AckReceiptDto>(msg.PayloadJson);
                        if (ack != null)
                        {
                            DispatchObservedAsync(OnAckReceived, ack, nameof(OnAckReceived));
                        }
                    }
                    break;

                case IpcCommandType.ReportHealth:
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        var report = JsonSerializer.Deserialize<DeviceHealthReportDto>(msg.PayloadJson);
                        if (report != null)
                        {
                            DispatchObservedAsync(OnHealthReportReceived, report, nameof(OnHealthReportReceived));
                        }
                    }
                    break;

                case IpcCommandType.TtsCheckResult:
                    _logger.LogInformation("[NamedPipeServer] Received TtsCheckResult from client: CorrelationId={CorrelationId}, Payload={Payload}", msg.CorrelationId, msg.PayloadJson);
                    // Needs a payload, a correlation id and a match with the active check. An
                    // empty payload that carries the right id also lands in the else branch and is
                    // logged as mismatched.
                    if (!string.IsNullOrEmpty(msg.PayloadJson) && !string.IsNullOrEmpty(msg.CorrelationId) && msg.CorrelationId == _activeTtsCorrelationId)
                    {
                        var checkResult = JsonSerializer.Deserialize<TtsCheckResultDto>(msg.PayloadJson);
                        if (checkResult != null)
                        {
                            // Null-conditional because the check may have ended after the id
                            // comparison. TrySetResult has no effect on a TCS that the timeout has
                            // already cancelled.
                            _ttsCheckTcs?.TrySetResult(checkResult);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("[NamedPipeServer] Ignored TtsCheckResult with mismatched or missing CorrelationId={CorrelationId} (active={Active})", msg.CorrelationId, _activeTtsCorrelationId);
                    }
                    break;

                case IpcCommandType.ReceiveVisualReceipt:
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        var receipt = JsonSerializer.Deserialize<VisualReceiptIpcDto>(msg.PayloadJson);
                        if (receipt != null)
                        {
                            DispatchObservedAsync(OnVisualReceiptReceived, receipt, nameof(OnVisualReceiptReceived));
                        }
                    }
                    break;

                case IpcCommandType.ReportVideoStatus:
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        var statusReport = JsonSerializer.Deserialize<VideoPlaybackStatusReportDto>(msg.PayloadJson);
                        if (statusReport != null)
                        {
                            DispatchObservedAsync(OnVideoStatusReceived, statusReport, nameof(OnVideoStatusReceived));
                        }
                    }
                    break;

                // Requests that need a reply run on Task.Run so the read loop keeps reading. Each
                // task captures msg and answers with its CorrelationId. Exceptions are only
                // logged, which leaves the client without a reply.
                case IpcCommandType.RequestClassNameUpdate:
                    if (!string.IsNullOrEmpty(msg.PayloadJson))
                    {
                        _logger.LogInformation("[NamedPipeServer] Client requested class name update: {Payload}", msg.PayloadJson);
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // Parsed inside the task, so a bad payload is logged as a handler
                                // error rather than by the outer catch.
                                var request = JsonSerializer.Deserialize<UpdateClassNameRequestDto>(msg.PayloadJson);
                                if (request != null && OnUpdateClassNameRequested != null)
                                {
                                    var (success, errorMessage) = await OnUpdateClassNameRequested(request);
                                    var response = new IpcMessage
                                    {
                                        Type = IpcCommandType.UpdateClassNameResponse,
                                        CorrelationId = msg.CorrelationId,
                                        PayloadJson = JsonSerializer.Serialize(new { Success = success, ErrorMessage = errorMessage })
                                    };
                                    await SendMessageInternalAsync(response);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "[NamedPipeServer] Error processing OnUpdateClassNameRequested.");
                            }
                        });
                    }
                    break;

                case IpcCommandType.GetClientState:
                    _logger.LogInformation("[NamedPipeServer] Client requested client state snapshot.");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (OnGetClientStateRequested != null)
                            {
                                // A null snapshot is sent as the JSON literal null.
                                var snapshot = await OnGetClientStateRequested();
                                var response = new IpcMessage
                                {
                                    Type = IpcCommandType.ClientStateSnapshot,
                                    CorrelationId = msg.CorrelationId,
                                    PayloadJson = JsonSerializer.Serialize(snapshot)
                                };
                                await SendMessageInternalAsync(response);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "[NamedPipeServer] Error processing OnGetClientStateRequested.");
                        }
                    });
                    break;

                case IpcCommandType.RequestPairingMode:
                    _logger.LogInformation("[NamedPipeServer] Client requested temporary pairing mode.");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (OnRequestPairingMode != null)
                            {
                                var (success, pairingCode, ttlSeconds, message) = await OnRequestPairingMode();
                                var response = new IpcMessage
                                {
                                    Type = IpcCommandType.RequestPairingModeResponse,
                                    CorrelationId = msg.CorrelationId,
                                    PayloadJson = JsonSerializer.Serialize(new { Success = success, PairingCode = pairingCode, TtlSeconds = ttlSeconds, Message = message })
                                };
                                await SendMessageInternalAsync(response);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "[NamedPipeServer] Error processing OnRequestPairingMode.");
                        }
                    });
                    break;

                case IpcCommandType.RequestPairingSession:
                    _logger.LogInformation("[NamedPipeServer] Client requested pairing session.");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Without a usable payload the defaults are ManualUnlock and no forced
                            // refresh. A purpose naming no PairingPurpose value, or a forceRefresh
                            // that is not a JSON boolean, keeps its default. A non-string purpose
                            // throws into the empty catch, which skips forceRefresh as well.
                            var purpose = PairingPurpose.ManualUnlock;
                            bool forceRefresh = false;
                            if (!string.IsNullOrEmpty(msg.PayloadJson))
                            {
                                try
                                {
                                    using var doc = System.Text.Json.JsonDocument.Parse(msg.PayloadJson);
                                    if (doc.RootElement.TryGetProperty("purpose", out var purposeProp) && 
                                        Enum.TryParse<PairingPurpose>(purposeProp.GetString(), out var p))
                                    {
                                        purpose = p;
                                    }
                                    if (doc.RootElement.TryGetProperty("forceRefresh", out var frProp))
                                    {
                                        if (frProp.ValueKind == System.Text.Json.JsonValueKind.True || frProp.ValueKind == System.Text.Json.JsonValueKind.False)
                                        {
                                            forceRefresh = frProp.GetBoolean();
                                        }
                                    }
                                }
                                catch { }
                            }

                            PairingSessionDto? session = null;
                            if (OnRequestPairingSessionEx != null)
                            {
                                session = await OnRequestPairingSessionEx(purpose, forceRefresh);
                            }
                            else if (OnRequestPairingSession != null)
                            {
                                session = await OnRequestPairingSession(purpose);
                            }

                            // When no handler yields a session, no response is sent and the
                            // client's request goes unanswered.
                            if (session != null)
                            {
                                var response = new IpcMessage
                                {
                                    Type = IpcCommandType.PairingSessionResponse,
                                    CorrelationId = msg.CorrelationId,
                                    PayloadJson = JsonSerializer.Serialize(session)
                                };
                                await SendMessageInternalAsync(response);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "[NamedPipeServer] Error processing OnRequestPairingSession.");
                        }
                    });
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing IPC message from client: {Json}", json);
        }
    }

    /// <summary>
    /// Raised when an async event callback faults after the delegate has returned to the caller.
    /// </summary>
    internal static Action<string, Exception>? OnAsyncDispatchExceptionForTest { get; set; }

    /// <summary>
    /// Runs each subscriber on its own thread-pool task, so one slow or failing handler neither
    /// delays the caller nor stops the others. Failures are logged and passed to
    /// OnAsyncDispatchExceptionForTest. The handlers run in no fixed order, and the method returns
    /// before any of them finish.
    /// </summary>
    internal void DispatchObservedAsync<T>(Func<T, Task>? eventHandler, T arg, string operationName)
    {
        if (eventHandler == null)
        {
            return;
        }

        // The invocation list is taken at call time, so handlers added or removed later do not
        // affect this dispatch.
        var invocationList = eventHandler.GetInvocationList();
        foreach (var item in invocationList)
        {
            var handler = item as Func<T, Task>;
            if (handler == null)
            {
                continue;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await handler(arg).ConfigureAwait(false);
                }
                catch (Exception dispatchEx)
                {
                    _logger?.LogError(dispatchEx, "[NamedPipeServer] Async callback {Operation} failed.", operationName);
                    OnAsyncDispatchExceptionForTest?.Invoke(operationName, dispatchEx);
                }
            });
        }
    }

    /// <summary>
    /// The parameterless twin used for OnClientConnected, with the same per-handler tasks and error
    /// reporting.
    /// </summary>
    internal void DispatchObservedAsync(Func<Task>? eventHandler, string operationName)
    {
        if (eventHandler == null)
        {
            return;
        }

        var invocationList = eventHandler.GetInvocationList();
        foreach (var item in invocationList)
        {
            var handler = item as Func<Task>;
            if (handler == null)
            {
                continue;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await handler().ConfigureAwait(false);
                }
                catch (Exception dispatchEx)
                {
                    _logger?.LogError(dispatchEx, "[NamedPipeServer] Async callback {Operation} failed.", operationName);
                    OnAsyncDispatchExceptionForTest?.Invoke(operationName, dispatchEx);
                }
            });
        }
    }

    /// <summary>
    /// Runs the same dispatch the listen loop performs after a handshake, without needing a pipe
    /// connection.
    /// </summary>
    internal void RaiseClientConnectedForTest()
    {
        DispatchObservedAsync(OnClientConnected, nameof(OnClientConnected));
    }
}
