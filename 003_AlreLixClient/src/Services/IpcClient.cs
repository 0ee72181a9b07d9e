using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Ipc;
using AlreLix.Shared.Models;

namespace AlreLix.Client.Services;

/// <summary>
/// Keeps one pipe connection to the service open, reconnecting as needed. Writes from the read
/// loop's replies and from UI-thread receipts share _pipeLock with the teardown in the finally
/// block.
/// </summary>
public class IpcClient
{
    private readonly string _pipeName;
    private readonly Dispatcher _dispatcher;
    private NamedPipeClientStream? _pipeStream;
    private StreamWriter? _writer;
    private MainWindow? _currentWindow;
    private readonly string? _ipcToken;
    private readonly object _pipeLock = new();
    /// <summary>Requests waiting for the reply that carries their CorrelationId.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<IpcMessage?>> _pendingReplies = new();
    private static readonly TimeSpan StateReplyTimeout = TimeSpan.FromSeconds(5);
    /// <summary>The service may ask the cloud for a pairing session, so it gets longer.</summary>
    private static readonly TimeSpan PairingReplyTimeout = TimeSpan.FromSeconds(15);

    public IpcConnectionState ConnectionState { get; private set; } = IpcConnectionState.Disconnected;
    /// <summary>Raised on the pipe thread with the pushed code and its lifetime in seconds.</summary>
    public event Action<string, int>? OnEnterPairingMode;
    /// <summary>Raised on the pipe thread with each state snapshot the service pushes.</summary>
    public event Action<ClientStateSnapshotDto>? OnClientStateChanged;
    /// <summary>Raised on the pipe thread; subscribers marshal to their dispatcher.</summary>
    public event Action<IpcConnectionState>? OnConnectionStateChanged;

    public IpcClient(Dispatcher dispatcher, string pipeName = "AlreLix_Ipc_Pipe", string? ipcToken = null)
    {
        _dispatcher = dispatcher;
        _pipeName = pipeName;
        // With no token given, the environment variable is read again. The hello always sends a
        // string, empty when no token exists.
        _ipcToken = ipcToken ?? Environment.GetEnvironmentVariable("ALRELIX_IPC_TOKEN");
    }

    public void Start(CancellationToken cancellationToken)
    {
        // Each pass connects with a 5-second timeout, sends hello, then reads one JSON message per
        // line until the stream ends, an empty line arrives or cancellation is requested.
        _ = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    SetConnectionState(IpcConnectionState.Connecting);
                    _pipeStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    await _pipeStream.ConnectAsync(5000, cancellationToken);

                    _writer = new StreamWriter(_pipeStream, Encoding.UTF8) { AutoFlush = true };
                    var reader = new StreamReader(_pipeStream, Encoding.UTF8);

                    // Send Hello
                    var helloJson = BuildHello(_ipcToken);
                    await _writer.WriteLineAsync(helloJson);
                    await _writer.FlushAsync();
                    SetConnectionState(IpcConnectionState.Connected);

                    // Read loop
                    while (_pipeStream.IsConnected && !cancellationToken.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync(cancellationToken);
                        // An empty line, as well as end of stream, ends this connection and leads
                        // to a reconnect after the same 3 s pause as an error.
                        if (string.IsNullOrEmpty(line)) throw new IOException("Pipe closed by the service.");

                        ProcessIpcMessage(line);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Disconnected or error, wait before reconnect
                    await Task.Delay(3000, cancellationToken);
                }
                finally
                {
                    // Teardown runs under the lock so a sender never writes to a disposed writer.
                    // The null checks in each sender depend on these fields being cleared here.
                    lock (_pipeLock)
                    {
                        _writer?.Dispose();
                        _writer = null;
                        _pipeStream?.Dispose();
                        _pipeStream = null;
                    }
                    SetConnectionState(IpcConnectionState.Disconnected);
                }
            }
        }, cancellationToken);
    }

    /// <summary>The service reads these lower-case keys case-sensitively and rejects an empty token.</summary>
    internal static string BuildHello(string? token) =>
        JsonSerializer.Serialize(new { type = "hello", client = "AlreLix.Client", protocolVersion = 2, token = token ?? string.Empty });

    private void Log(string msg)
    {
        try
        {
            var commonDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var logDir = Path.Combine(commonDataDir, "AlreLix", "logs");
            Directory.CreateDirectory(logDir);
            var logFile = Path.Combine(logDir, "client.log");
            File.AppendAllText(logFile, $"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] [IpcClient] {msg}\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Static, so notice ids already shown stay remembered across reconnects for the life of the
    /// process.
    /// </summary>
    private static readonly AlreLix.Shared.Services.ClientNotificationDeduplicator _deduplicator = new();

    private void ProcessIpcMessage(string json)
    {
        try
        {
            var msg = JsonSerializer.Deserialize<IpcMessage>(json);
            if (msg == null) return;

            Log($"Received IPC command: type={msg.Type}");

            // A reply to one of our requests completes its waiter; a CorrelationId we did not
            // issue (the service's own TtsCheck) falls through to the handlers below.
            if (!string.IsNullOrEmpty(msg.CorrelationId) && _pendingReplies.TryRemove(msg.CorrelationId, out var waiter))
            {
                waiter.TrySetResult(msg);
                return;
            }

            if (msg.Type == IpcCommandType.ClientStateChanged && !string.IsNullOrEmpty(msg.PayloadJson))
            {
                var snapshot = JsonSerializer.Deserialize<ClientStateSnapshotDto>(msg.PayloadJson);
                if (snapshot != null) OnClientStateChanged?.Invoke(snapshot);
                return;
            }

            if (msg.Type == IpcCommandType.EnterPairingMode && !string.IsNullOrEmpty(msg.PayloadJson))
            {
                using var doc = JsonDocument.Parse(msg.PayloadJson);
                OnEnterPairingMode?.Invoke(doc.RootElement.GetProperty("PairingCode").GetString() ?? string.Empty, doc.RootElement.GetProperty("TtlSeconds").GetInt32());
                return;
            }

            // The status window shows the class name from the snapshot, so a rename pulls a fresh one.
            if (msg.Type == IpcCommandType.ClassDisplayNameChanged || msg.Type == IpcCommandType.BindingStatusChanged)
            {
                _ = GetClientStateAsync().ContinueWith(t => { if (t.Result != null) OnClientStateChanged?.Invoke(t.Result); }, TaskContinuationOptions.OnlyOnRanToCompletion);
                return;
            }

            // Only a status that restricts the device opens the reminder; the window words each one.
            if (msg.Type == IpcCommandType.UpdateLicenseStatus && !string.IsNullOrEmpty(msg.PayloadJson))
            {
                var status = JsonSerializer.Deserialize<DeviceLicenseStatusDto>(msg.PayloadJson);
                if (status is { Status: "Expired" or "OfflineRestricted" or "TimeUntrusted" }) _dispatcher.Invoke(() => new LicenseReminderWindow(status).Show());
                return;
            }

            // The service resends a withdrawal on every reconnect until it gets Cancelled back, so
            // the ack goes out whether or not the notice is still on screen.
            if (msg.Type == IpcCommandType.CloseNotification && !string.IsNullOrEmpty(msg.PayloadJson))
            {
                string? classId = null;
                _dispatcher.Invoke(() =>
                {
                    if (_currentWindow?.Notification.Id != msg.PayloadJson) return;
                    classId = _currentWindow.Notification.ClassId;
                    _currentWindow.Close();
                });
                SendAck(msg.PayloadJson, classId, AlreLix.Shared.Enums.AckStatus.Cancelled);
                return;
            }

            if (msg.Type == IpcCommandType.Ping)
            {
                SendPong(msg.PayloadJson);
                return;
            }

            if (msg.Type == IpcCommandType.CheckTts)
            {
                CheckTtsAndReply(msg.CorrelationId);
                return;
            }

            if (msg.Type == IpcCommandType.ShowNotification && !string.IsNullOrEmpty(msg.PayloadJson))
            {
                var dto = JsonSerializer.Deserialize<NotificationDto>(msg.PayloadJson);
                if (dto != null)
                {
                    // A repeated id shows no window and plays no speech, but is still acknowledged
                    // as Displayed, so the service stops resending.
                    if (!_deduplicator.TryProcess(dto.Id))
                    {
                        Log($"[Idempotent] Notification {dto.Id} already processed. Suppressing duplicate window & TTS.");
                        SendAck(dto.Id, dto.ClassId, AlreLix.Shared.Enums.AckStatus.Displayed);
                        return;
                    }
                    // Invoke runs on the UI thread because WPF windows are created and closed
                    // there. A window still showing is closed first, so only one pop-up is ever
                    // open.
                    _dispatcher.Invoke(() =>
                    {
                        _currentWindow?.Close();
                        _currentWindow = new MainWindow(dto, (status) =>
                        {
                            SendAck(dto.Id, dto.ClassId, status);
                        });
                        var window = _currentWindow;
                        window.ContentRendered += (s, e) => SendVisualReceipt(dto.Id, SimpleVisualReceipt.Capture(window));
                        _currentWindow.Show();
                        _currentWindow.Activate();

                        // The Displayed receipt is sent only after Show, so it follows a real
                        // display. Acknowledged or CountdownExpired come later through the callback.
                        SendAck(dto.Id, dto.ClassId, AlreLix.Shared.Enums.AckStatus.Displayed);
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Log($"Error in ProcessIpcMessage: {ex}");
        }
    }

    private void CheckTtsAndReply(string? correlationId)
    {
        try
        {
            Log("Checking TTS engine availability...");
            using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
            // A zero voice count is reported as unavailable even when the engine itself loads.
            var count = synth.GetInstalledVoices().Count;
            var available = count > 0;
            Log($"TTS check completed: available={available}, voiceCount={count}");

            var ttsResult = new TtsCheckResultDto
            {
                Available = available,
                VoiceCount = count
            };

            var ipcMsg = new IpcMessage
            {
                Type = IpcCommandType.TtsCheckResult,
                CorrelationId = correlationId,
                PayloadJson = JsonSerializer.Serialize(ttsResult)
            };

            lock (_pipeLock)
            {
                if (_writer != null && _pipeStream != null && _pipeStream.IsConnected)
                {
                    _writer.WriteLine(JsonSerializer.Serialize(ipcMsg));
                    _writer.Flush();
                    Log("Sent TtsCheckResult to Service.");
                }
                else
                {
                    Log($"Failed to send TtsCheckResult: writer={_writer != null}, stream={_pipeStream != null}, connected={_pipeStream?.IsConnected}");
                }
            }
        }
        catch (Exception ex)
        {
            Log($"Exception in CheckTtsAndReply: {ex}");
            // Any exception, including failure to create the synthesizer, is answered as
            // unavailable with no voices, so the service still receives a reply.
            var ttsResult = new TtsCheckResultDto { Available = false, VoiceCount = 0 };
            var ipcMsg = new IpcMessage
            {
                Type = IpcCommandType.TtsCheckResult,
                CorrelationId = correlationId,
                PayloadJson = JsonSerializer.Serialize(ttsResult)
            };

            lock (_pipeLock)
            {
                _writer?.WriteLine(JsonSerializer.Serialize(ipcMsg));
                _writer?.Flush();
            }
        }
    }

    /// <summary>The payload is the ping's nonce, echoed so the service's watchdog can match it.</summary>
    private void SendPong(string? nonce)
    {
        try
        {
            lock (_pipeLock)
            {
                if (_writer != null && _pipeStream != null && _pipeStream.IsConnected)
                {
                    var pong = new IpcMessage
                    {
                        Type = IpcCommandType.Pong,
                        PayloadJson = nonce
                    };
                    // Pong and ack writes rely on AutoFlush set on the writer when it is created.
                    _writer.WriteLine(JsonSerializer.Serialize(pong));
                }
            }
        }
        catch { }
    }

    private void SendAck(string msgId, string? classId, AlreLix.Shared.Enums.AckStatus status)
    {
        try
        {
            lock (_pipeLock)
            {
                // Receipts are dropped silently while disconnected; nothing queues them for the
                // next connection.
                if (_writer != null && _pipeStream != null && _pipeStream.IsConnected)
                {
                    var ack = new AckReceiptDto
                    {
                        MessageId = msgId,
                        ClassId = classId ?? string.Empty,
                        Status = status,
                        Timestamp = DateTimeOffset.UtcNow
                    };
                    var msg = new IpcMessage
                    {
                        Type = IpcCommandType.AckStatus,
                        PayloadJson = JsonSerializer.Serialize(ack)
                    };
                    _writer.WriteLine(JsonSerializer.Serialize(msg));
                }
            }
        }
        catch { }
    }

    /// <summary>The capture is null when rendering failed; then nothing is sent.</summary>
    private void SendVisualReceipt(string notificationId, byte[]? jpegBytes)
    {
        if (jpegBytes == null) return;
        var msg = new IpcMessage
        {
            Type = IpcCommandType.ReceiveVisualReceipt,
            PayloadJson = JsonSerializer.Serialize(new VisualReceiptIpcDto { NotificationId = notificationId, JpegBytes = jpegBytes })
        };
        try
        {
            lock (_pipeLock)
            {
                if (_writer != null && _pipeStream != null && _pipeStream.IsConnected) _writer.WriteLine(JsonSerializer.Serialize(msg));
            }
        }
        catch { }
    }

    private void SetConnectionState(IpcConnectionState state)
    {
        if (ConnectionState == state) return;
        ConnectionState = state;
        // A lost link fails the waiting requests at once instead of at their timeout.
        if (state == IpcConnectionState.Disconnected)
        {
            foreach (var id in _pendingReplies.Keys)
            {
                if (_pendingReplies.TryRemove(id, out var waiter)) waiter.TrySetResult(null);
            }
        }
        OnConnectionStateChanged?.Invoke(state);
    }

    /// <summary>
    /// Sends a request with a new CorrelationId and waits for the reply carrying it. Null when not
    /// connected, when the link drops, or when no reply comes in time (the service sends none when
    /// it has no handler or no result).
    /// </summary>
    private async Task<IpcMessage?> RequestAsync(IpcCommandType type, string payloadJson, TimeSpan timeout)
    {
        var correlationId = Guid.NewGuid().ToString("N");
        var waiter = new TaskCompletionSource<IpcMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingReplies[correlationId] = waiter;
        try
        {
            lock (_pipeLock)
            {
                if (_writer == null || _pipeStream == null || !_pipeStream.IsConnected) return null;
                _writer.WriteLine(JsonSerializer.Serialize(new IpcMessage { Type = type, PayloadJson = payloadJson, CorrelationId = correlationId }));
            }
            var finished = await Task.WhenAny(waiter.Task, Task.Delay(timeout)).ConfigureAwait(false);
            if (finished != waiter.Task) Log($"No reply to {type} within {timeout.TotalSeconds}s.");
            return finished == waiter.Task ? waiter.Task.Result : null;
        }
        catch (Exception ex)
        {
            Log($"Request {type} failed: {ex.Message}");
            return null;
        }
        finally
        {
            _pendingReplies.TryRemove(correlationId, out _);
        }
    }

    public async Task<ClientStateSnapshotDto?> GetClientStateAsync()
    {
        var reply = await RequestAsync(IpcCommandType.GetClientState, "{}", StateReplyTimeout).ConfigureAwait(false);
        return string.IsNullOrEmpty(reply?.PayloadJson) ? null : JsonSerializer.Deserialize<ClientStateSnapshotDto>(reply.PayloadJson);
    }

    public async Task<PairingSessionDto?> RequestPairingSessionAsync(PairingPurpose purpose, bool forceRefresh)
    {
        var payload = BuildPairingSessionRequest(purpose, forceRefresh);
        var reply = await RequestAsync(IpcCommandType.RequestPairingSession, payload, PairingReplyTimeout).ConfigureAwait(false);
        return string.IsNullOrEmpty(reply?.PayloadJson) ? null : JsonSerializer.Deserialize<PairingSessionDto>(reply.PayloadJson);
    }

    /// <summary>The service reads lower-case keys and the purpose by name.</summary>
    internal static string BuildPairingSessionRequest(PairingPurpose purpose, bool forceRefresh) =>
        JsonSerializer.Serialize(new { purpose = purpose.ToString(), forceRefresh });

    /// <summary>Called on the UI thread: confirms the notice on screen as its button would.</summary>
    public void AcknowledgeCurrentWindow()
    {
        if (_currentWindow is { IsVisible: true } window)
        {
            window.SimulateAcknowledgeClick();
        }
        else
        {
            Log("ACKNOWLEDGE_CURRENT ignored: no notification window is open.");
        }
    }

    /// <summary>Closes the pipe so the service sees the client leave at once; App cancels the loop next.</summary>
    public void OnAppExit()
    {
        Log("Client exiting; closing the pipe.");
        lock (_pipeLock)
        {
            _writer?.Dispose();
            _writer = null;
            _pipeStream?.Dispose();
            _pipeStream = null;
        }
    }
}
