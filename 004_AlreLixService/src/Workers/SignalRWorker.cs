/*
 * Bridges a local named-pipe client and a SignalR hub connection, and carries the durable path for
 * notification acknowledgements in this part of a hosted background worker. The constructor builds
 * file-backed stores under CommonApplicationData. It restores the spool into the client buffer and
 * marks the ids held by the ack outbox and the pending-cancel store as processed. It then
 * subscribes handlers to the pipe server's events. An ack from the client is written to the
 * durable outbox first. If that write fails, the ack goes into a capped in-memory fallback and is
 * sent straight to the hub. FlushAckOutboxAsync runs one flush at a time. It moves fallback
 * entries into the outbox, then sends each entry and clears its spool record and any cancellation
 * tombstone. Internal members expose state and hooks to tests.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using AlreLix.Shared.Models;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace AlreLix.Service.Workers;

public partial class SignalRWorker : BackgroundService
{
    private readonly ILogger<SignalRWorker> _logger;
    private readonly IConfiguration _config;
    private readonly Ipc.NamedPipeServer _pipeServer;
    private readonly Services.DeviceCredentialsManager _credManager;
    /// <summary>
    /// Built here rather than injected. Tests reach it through the ClientNotificationBuffer
    /// property.
    /// </summary>
    private readonly ClientNotificationBuffer _clientNotificationBuffer = new();
    private readonly Services.LocalNotificationSpool _localNotificationSpool;
    /// <summary>
    /// Keeps up to 1000 command entries, each for the default 1 hour window (null), and persists
    /// them under CommonApplicationData.
    /// </summary>
    private readonly DeviceCommandDeduplicator _commandDeduplicator = 
        new DeviceCommandDeduplicator(
            slidingWindow: null, 
            maxCapacity: 1000, 
            ledgerFilePath: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "command_ledger.json"));
    /// <summary>
    /// These internal accessors return the worker's own store instances, so tests that change them
    /// change the live worker state.
    /// </summary>
    internal AlreLix.Service.Services.BoundedNotificationIdTracker ProcessedNotificationIds => _processedNotificationIds;
    internal AlreLix.Service.Services.NotificationAckOutbox AckOutbox => _ackOutbox;
    internal AlreLix.Service.Services.PendingClientCancellationStore PendingClientCancellationStore => _pendingClientCancellationStore;
    internal ClientNotificationBuffer ClientNotificationBuffer => _clientNotificationBuffer;
    internal AlreLix.Service.Services.LocalNotificationSpool NotificationSpool => _localNotificationSpool;
    internal AlreLix.Shared.Models.DeviceCredentials? Credentials => _credentials;
    internal void SetCredentialsForTest(AlreLix.Shared.Models.DeviceCredentials? creds) => _credentials = creds;
    internal DeviceCommandDeduplicator CommandDeduplicator => _commandDeduplicator;
    /// <summary>
    /// When set, SendAckToServerDirectAsync calls this delegate instead of the hub connection, so
    /// ack delivery can run without a connection. Its boolean result is taken as the send outcome.
    /// </summary>
    internal Func<AlreLix.Shared.Models.AckReceiptDto, CancellationToken, Task<bool>>? ServerAckSenderForTest { get; set; }
    internal ConcurrentDictionary<string, DateTimeOffset> ProcessedVideoCommands => _processedVideoCommands;
    /// <summary>
    /// True when either the durable outbox or the volatile fallback holds entries. The outbox count
    /// is read without the lock. The fallback is read under its lock because
    /// ForwardAckToServerAsync and PromoteVolatileAcksToOutboxAsync change it from other threads.
    /// </summary>
    private bool HasPendingAckWork
    {
        get
        {
            if (_ackOutbox.Count > 0)
                return true;

            lock (_volatileAckFallbackLock)
            {
                return _volatileAckFallback.Count > 0;
            }
        }
    }

    internal bool HasPendingAckWorkForTest => HasPendingAckWork;
    /// <summary>
    /// Starts a flush without awaiting it and reports whether there was work to schedule. If a
    /// flush is already running, the new one returns at once at the non-blocking gate, so repeated
    /// calls do not pile up.
    /// </summary>
    internal bool TryScheduleAckMaintenance(CancellationToken ct = default)
    {
        if (HasPendingAckWork)
        {
            ObserveBackgroundTask(FlushAckOutboxAsync(ct), "HeartbeatAckMaintenance");
            return true;
        }

        return false;
    }

    internal int VolatileAckFallbackCount
    {
        get
        {
            lock (_volatileAckFallbackLock)
            {
                return _volatileAckFallback.Count;
            }
        }
    }

    internal static Action<string, Exception>? OnObserveBackgroundTaskExceptionForTest { get; set; }
    internal static Action<string>? OnEnsureConnectedReasonForTest { get; set; }
    internal static Func<string, CancellationToken, Task>? EnsureConnectedOverrideForTest { get; set; }
    internal Task HandleClientConnectedForTest() => HandleClientConnectedAsync();
    internal Task ForwardAckForTest(AckReceiptDto ack) => ForwardAckToServerAsync(ack);
    internal void RestorePendingSpoolIntoBufferForTest() => RestorePendingSpoolIntoBuffer();
    internal Task FlushAckOutboxForTest(CancellationToken ct = default) => FlushAckOutboxAsync(ct);

    /// <summary>
    /// Wraps an already-started task so its fault is logged instead of going unobserved. The caller
    /// is not blocked. Cancellation is swallowed silently. For any other exception, the test hook
    /// is invoked before the error is logged.
    /// </summary>
    internal void ObserveBackgroundTask(Task task, string operationName)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                OnObserveBackgroundTaskExceptionForTest?.Invoke(operationName, ex);
                _logger.LogError(ex, "Unhandled exception in observed background task '{Operation}'.", operationName);
            }
        });
    }
    /// <summary>
    /// Swaps credentials only when the candidate has a non-blank DeviceId and DeviceToken that
    /// differ from the current pair, or when there is no current pair. Example: current ("A","t1")
    /// and latest ("A","t2") are adopted and the method returns true. Latest ("A","t1") returns
    /// false. A null candidate or a blank token also returns false and keeps the current
    /// credentials.
    /// </summary>
    internal bool CheckAndAdoptRefreshedCredentials(AlreLix.Shared.Models.DeviceCredentials? latestCreds, int attempt)
    {
        if (latestCreds is not null &&
            !string.IsNullOrWhiteSpace(latestCreds.DeviceId) &&
            !string.IsNullOrWhiteSpace(latestCreds.DeviceToken))
        {
            if (_credentials is null ||
                _credentials.DeviceId != latestCreds.DeviceId ||
                _credentials.DeviceToken != latestCreds.DeviceToken)
            {
                _credentials = latestCreds;
                _logger.LogInformation(
                    "[Supervisor] Adopted refreshed credentials on reconnect attempt #{Attempt} (DeviceId={DeviceId}).",
                    attempt,
                    _credentials.DeviceId);
                return true;
            }
        }
        return false;
    }

    internal string ServiceInstanceId => _serviceInstanceId;
    internal long ServiceEpoch => _serviceEpoch;
    internal Func<Task<(bool, string, int, string)>>? RequestPairingModeOverrideForTest { get; set; }
    internal Func<AlreLix.Shared.Models.ClientStateSnapshotDto, Task<bool>>? SendClientStateOverrideForTest { get; set; }
    internal Func<AlreLix.Shared.Models.DeviceLicenseStatusDto, Task<bool>>? SendLicenseStatusOverrideForTest { get; set; }
    internal Task PushClientStateSnapshotIfChangedForTest(bool force = false) => PushClientStateSnapshotIfChangedAsync(force);
    internal void SetLicenseStatusForTest(AlreLix.Shared.Models.DeviceLicenseStatusDto status) => _currentLicenseStatus = status;
    internal bool HasActiveTeacherBinding => _hasActiveTeacherBinding;
    private readonly IHostApplicationLifetime? _hostLifetime;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    /// <summary>
    /// With capacity 10 and DropOldest, writing an eleventh queued command evicts the oldest one
    /// instead of blocking or failing the writer.
    /// </summary>
    private readonly Channel<GenerateSupportBundleCommand> _supportBundleChannel = Channel.CreateBounded<GenerateSupportBundleCommand>(new BoundedChannelOptions(10) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly ConcurrentDictionary<string, byte> _activeBundleOperations = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _processedVideoCommands = new();
    private HubConnection? _hubConnection;
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    /// <summary>
    /// Holds up to 10,000 message ids for 7 days. The constructor seeds it from the ack outbox and
    /// the pending-cancel store.
    /// </summary>
    private readonly Services.BoundedNotificationIdTracker _processedNotificationIds = 
        new Services.BoundedNotificationIdTracker(maxCapacity: 10_000, retentionPeriod: TimeSpan.FromDays(7));
    private readonly Services.NotificationAckOutbox _ackOutbox;
    private readonly Services.PendingClientCancellationStore _pendingClientCancellationStore;
    /// <summary>
    /// Single-permit gate for FlushAckOutboxAsync. Callers try it with a zero timeout, so they skip
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _ackFlushGate = new(1, 1);
    private readonly object _volatileAckFallbackLock = new();
    /// <summary>
    /// Keyed "MessageId:numeric status", compared case-insensitively. Two statuses for one message
    /// are separate entries. Entries live only in memory and are gone after a restart.
    /// </summary>
    private readonly Dictionary<string, AckReceiptDto> _volatileAckFallback = new(StringComparer.OrdinalIgnoreCase);
    private const int MaxVolatileAckFallbackCapacity = 1000;
    private CancellationTokenSource? _stoppingCts;
    /// <summary>
    /// Marked volatile because pipe callbacks on other threads read it in
    /// HandleClientConnectedAsync.
    /// </summary>
    private volatile bool _isStopping;
    private FileSystemWatcher? _credentialsWatcher;
    private readonly object _credentialsDebounceLock = new();
    private CancellationTokenSource? _credentialsDebounceCts;
    private readonly string _serverBaseUrl;
    private readonly int _heartbeatInterval;
    private AlreLix.Shared.Models.DeviceCredentials? _credentials;
    private DeviceLicenseStatusDto? _currentLicenseStatus;
    private readonly Services.ClockTrustEvaluator? _clockTrustEvaluator;
    private DateTimeOffset _lastSuccessfulHeartbeatUtc = DateTimeOffset.MinValue;
    private bool _isRealtimeReady;
    private string _realtimeChannelState = "Disconnected";
    private string? _channelDetail = "等待服务启动...";
    private bool _isServerReachable;
    private int _boundTeacherCount;
    /// <summary>
    /// The instance id and epoch are generated once per worker construction, so each service start
    /// gets fresh values.
    /// </summary>
    private readonly string _serviceInstanceId = System.Guid.NewGuid().ToString("N");
    private readonly long _serviceEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private long _stateRevision = 1;
    private DeviceBindingState? _lastPushedBindingState;
    private bool? _lastPushedCloudConnected;
    private string? _lastPushedRealtimeChannelState;
    private string? _lastPushedLicenseStatus;
    private bool? _lastPushedCanReceiveNormal;
    private string? _lastPushedLicenseDtoStatus;
    private int? _lastPushedLicenseRemainingDays;
    private int? _lastPushedLicenseRemainingHours;
    private DateTimeOffset? _lastPushedLicenseUntilUtc;
    private bool? _lastPushedLicenseCanReceiveNormal;
    private string? _lastPushedLicenseMessage;
    private readonly object _statePushLock = new();
    private PairingSessionDto? _activePairingSession;
    private readonly object _pairingLock = new();
    private readonly SemaphoreSlim _pairingRequestGate = new(1, 1);
    private bool _hasActiveTeacherBinding;
    private bool _bindingStateKnown;
    private readonly string _licenseLeaseFilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "license_lease.json");
    private readonly Service.Diagnostics.ISupportBundleCollector _bundleCollector;
    private readonly Service.Diagnostics.ISupportEventRecorder _eventRecorder;
    public SignalRWorker(
        ILogger<SignalRWorker> logger,
        IConfiguration config,
        Ipc.NamedPipeServer pipeServer,
        Services.DeviceCredentialsManager credManager,
        Services.ClockTrustEvaluator? clockTrustEvaluator = null,
        Service.Diagnostics.ISupportBundleCollector? bundleCollector = null,
        Service.Diagnostics.ISupportEventRecorder? eventRecorder = null,
        IHostApplicationLifetime? hostLifetime = null,
        Services.NotificationAckOutbox? ackOutbox = null,
        Services.PendingClientCancellationStore? pendingClientCancellationStore = null,
        Services.LocalNotificationSpool? localNotificationSpool = null)
    {
        _logger = logger;
        _config = config;
        _pipeServer = pipeServer;
        _credManager = credManager;
        // Optional dependencies fall back to locally built instances, so the worker can be
        // constructed from the four required arguments alone.
        _clockTrustEvaluator = clockTrustEvaluator ?? new Services.ClockTrustEvaluator(
            new LoggerFactory().CreateLogger<Services.ClockTrustEvaluator>());
        _eventRecorder = eventRecorder ?? new Service.Diagnostics.SupportEventRecorder();
        _bundleCollector = bundleCollector ?? new Service.Diagnostics.SupportBundleCollector(
            _eventRecorder,
            new LoggerFactory().CreateLogger<Service.Diagnostics.SupportBundleCollector>());
        _hostLifetime = hostLifetime;
        
        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix");
        // Must run before the stores below are built, because all three take file paths inside
        // this directory. It does nothing if the directory already exists.
        Directory.CreateDirectory(dataDir);
        _ackOutbox = ackOutbox ?? new Services.NotificationAckOutbox(
            Path.Combine(dataDir, "notification_ack_outbox.json"), msg => _logger.LogInformation("{Msg}", msg));
        _pendingClientCancellationStore = pendingClientCancellationStore ?? new Services.PendingClientCancellationStore(
            Path.Combine(dataDir, "pending_client_cancels.json"), msg => _logger.LogInformation("{Msg}", msg));
        _localNotificationSpool = localNotificationSpool ?? new Services.LocalNotificationSpool(
            Path.Combine(dataDir, "notification_spool.json"), msg => _logger.LogInformation("{Msg}", msg));
        // Runs in the constructor, so the client buffer already holds spooled notifications before
        // any client connects or the worker starts.
        RestorePendingSpoolIntoBuffer();

        // Ids with a pending ack or a pending client cancel are marked as already seen, so the
        // tracker counts them as processed after a restart.
        foreach (var messageId in _ackOutbox.GetPendingMessageIds())
        {
            _processedNotificationIds.Mark(messageId);
        }
        foreach (var cancelledId in _pendingClientCancellationStore.SnapshotIds())
        {
            _processedNotificationIds.Mark(cancelledId);
        }

        // A relative or malformed configured URL makes the Uri constructor throw, which fails
        // construction.
        _serverBaseUrl = _config["AlreLix:ServerUrl"] ?? "https://notify-server.example/hubs/device";
        var serverUri = new Uri(_serverBaseUrl);
        _serverBaseUrl = $"{serverUri.Scheme}://{serverUri.Authority}";
        
        // A missing or non-integer setting gives 15 seconds. Any integer that parses, including 0
        // or a negative value, is taken as is.
        _heartbeatInterval = int.TryParse(_config["AlreLix:HeartbeatIntervalSeconds"], out var hb) ? hb : 15;

        // Hook pipe server ack forwarding
        _pipeServer.OnAckReceived += ForwardAckToServerAsync;
        _pipeServer.OnHealthReportReceived += ForwardHealthReportAsync;
        _pipeServer.OnVisualReceiptReceived += UploadVisualReceiptAsync;
        _pipeServer.OnVideoStatusReceived += ForwardVideoStatusToServerAsync;
        // Flush pending close notifications on every client (re)connection so a Cancel
        // that finished while the client was offline is delivered.
        _pipeServer.OnClientConnected += HandleClientConnectedAsync;
        // Hook rename request handler.
        _pipeServer.OnUpdateClassNameRequested += async dto =>
        {
            return await ExecuteUpdateClassNameAsync(dto);
        };
        // Hook pairing-mode request handler.
        _pipeServer.OnRequestPairingMode += async () =>
        {
            return await ExecuteRequestPairingModeAsync();
        };
        _pipeServer.OnRequestPairingSession += async purpose =>
        {
            return await ExecuteRequestPairingSessionAsync(purpose, forceRefresh: false);
        };
        _pipeServer.OnRequestPairingSessionEx += async (purpose, forceRefresh) =>
        {
            return await ExecuteRequestPairingSessionAsync(purpose, forceRefresh);
        };
        _pipeServer.OnGetClientStateRequested += async () =>
        {
            // The snapshot is built synchronously and returned as a completed task.
            return await Task.FromResult(BuildClientStateSnapshot());
        };
    }

    /// <summary>
    /// On each client connection it replays pending close notifications, then the pending spooled
    /// notifications. It loads the license lease only when no status is known yet, and forces a
    /// state push whether or not anything changed. Last, it asks for a connection check unless the
    /// worker is stopping.
    /// </summary>
    private async Task HandleClientConnectedAsync()
    {
        await FlushPendingClientCancellationsAsync();
        await FlushPendingNotificationsToClientAsync();
        if (_currentLicenseStatus == null)
        {
            LoadLicenseLease();
        }
        await PushClientStateSnapshotIfChangedAsync(force: true);
        if (!_isStopping && _stoppingCts?.IsCancellationRequested != true)
        {
            // Uses the stopping token when one exists. Otherwise it passes CancellationToken.None.
            await EnsureConnectedAsync("ClientReconnectedCatchup", _stoppingCts?.Token ?? CancellationToken.None);
        }
    }

    /// <summary>
    /// Works on a snapshot, so the store can change while sends are in flight. Each id is sent on
    /// its own, and a failure is logged without stopping the loop. Ids are not removed here.
    /// FlushAckOutboxAsync removes a tombstone once a Cancelled ack for that id has been delivered.
    /// </summary>
    private async Task FlushPendingClientCancellationsAsync()
    {
        var ids = _pendingClientCancellationStore.SnapshotIds();
        foreach (var id in ids)
        {
            try
            {
                await _pipeServer.SendCloseNotificationAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send pending close notification {Id} on client reconnect.", id);
            }
        }
    }

    /// <summary>
    /// Returns false without throwing when there is no connection or it is not Connected. Any
    /// exception from InvokeAsync, including one from cancellation, is logged and also gives false,
    /// so callers only ever see a boolean.
    /// </summary>
    private async Task<bool> SendAckToServerDirectAsync(AckReceiptDto ack, CancellationToken token)
    {
        if (ServerAckSenderForTest is not null)
            return await ServerAckSenderForTest(ack, token).ConfigureAwait(false);

        var connection = _hubConnection;
        if (connection is null || connection.State != HubConnectionState.Connected)
            return false;

        try
        {
            await connection.InvokeAsync("SendAckReceipt", ack, token).ConfigureAwait(false);
            _logger.LogInformation("Forwarded ACK to server: {MsgId} -> {Status}", ack.MessageId, ack.Status);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send ACK directly to server: {MsgId}", ack.MessageId);
            return false;
        }
    }

    /// <summary>
    /// The primary path writes the ack durably, marks it processed, drops its spool record, and
    /// then flushes in-line with no cancellation. A failed spool removal here is only logged,
    /// because the outbox entry stays and its flush retries the removal.
    /// </summary>
    private async Task ForwardAckToServerAsync(AckReceiptDto ack)
    {
        if (ack is null || string.IsNullOrWhiteSpace(ack.MessageId))
            return;

        var enqueued = await _ackOutbox.EnqueueAsync(ack).ConfigureAwait(false);
        if (enqueued)
        {
            _processedNotificationIds.Mark(ack.MessageId);
            var removed = await _localNotificationSpool.RemoveAsync(ack.MessageId).ConfigureAwait(false);
            if (!removed)
            {
                _logger.LogWarning("[ForwardAck] Local spool removal failed for {MsgId}. ACK outbox retains terminal evidence across reboot.", ack.MessageId);
            }
            await FlushAckOutboxAsync(CancellationToken.None).ConfigureAwait(false);
            return;
        }

        _logger.LogWarning(
            "[ACK_OUTBOX_PERSIST_FAILED] Outbox persistence failed for MessageId={MessageId}, Status={Status}. Entering degraded fallback.",
            ack.MessageId, ack.Status);

        // Example: MessageId "abc" with a status whose numeric value is 3 gives the key "abc:3".
        var fallbackKey = $"{ack.MessageId}:{(int)ack.Status}";
        lock (_volatileAckFallbackLock)
        {
            // An existing key may be replaced even at capacity, since that does not grow the
            // dictionary. At 1000 entries, a repeated key is updated and a new key is dropped. The
            // direct send below is still tried in both cases.
            if (_volatileAckFallback.Count < MaxVolatileAckFallbackCapacity || _volatileAckFallback.ContainsKey(fallbackKey))
            {
                _volatileAckFallback[fallbackKey] = ack;
            }
            else
            {
                _logger.LogWarning(
                    "[ACK_OUTBOX_PERSIST_FAILED] Volatile fallback capacity limit reached ({Capacity}). Dropping fallback for MessageId={MessageId}",
                    MaxVolatileAckFallbackCapacity, ack.MessageId);
            }
        }

        // The direct send runs whether or not the ack was kept in the fallback.
        var sent = await SendAckToServerDirectAsync(ack, CancellationToken.None).ConfigureAwait(false);
        if (sent)
        {
            // The fallback entry is cleared only when spool removal also succeeds. A failed
            // tombstone removal is logged but does not keep the entry.
            _processedNotificationIds.Mark(ack.MessageId);
            var removed = await _localNotificationSpool.RemoveAsync(ack.MessageId).ConfigureAwait(false);
            if (removed)
            {
                if (ack.Status == AckStatus.Cancelled)
                {
                    var removedTombstone = await _pendingClientCancellationStore.RemoveAsync(ack.MessageId).ConfigureAwait(false);
                    if (!removedTombstone)
                    {
                        _logger.LogWarning(
                            "[ACK_FALLBACK] Direct server ACK and spool removal succeeded, but tombstone removal failed for {MsgId}.",
                            ack.MessageId);
                    }
                }

                lock (_volatileAckFallbackLock)
                {
                    _volatileAckFallback.Remove(fallbackKey);
                }

                _logger.LogInformation(
                    "[ACK_FALLBACK_SUCCESS] Direct server ACK and spool removal succeeded for {MsgId}.",
                    ack.MessageId);
            }
            else
            {
                // ACK was sent successfully, but local spool removal failed.
                // The fallback entry stays in _volatileAckFallback for the next flush attempt
                // to retry sending and removing from spool again; the tombstone is kept as well.
                _logger.LogWarning(
                    "[ACK_FALLBACK_DEGRADED] Direct server ACK succeeded but spool removal failed for {MsgId}. Preserving spool and volatile fallback for eventual retry.",
                    ack.MessageId);
            }
        }
        else
        {
            // Both the spool record and the fallback entry stay. The next flush promotes the entry
            // into the outbox if the outbox accepts writes again.
            _logger.LogWarning(
                "[ACK_FALLBACK_PENDING] Direct server ACK failed or disconnected for {MsgId}. Preserving spool and volatile fallback.",
                ack.MessageId);
        }
    }

    /// <summary>
    /// Copies the fallback under the lock, then enqueues outside it, because EnqueueAsync is
    /// awaited. Entries the outbox rejects stay for the next flush. Cancellation stops the loop
    /// between entries, and entries already promoted stay promoted.
    /// </summary>
    private async Task PromoteVolatileAcksToOutboxAsync(CancellationToken ct)
    {
        List<KeyValuePair<string, AckReceiptDto>> snapshot;
        lock (_volatileAckFallbackLock)
        {
            if (_volatileAckFallback.Count == 0) return;
            snapshot = _volatileAckFallback.ToList();
        }

        foreach (var kvp in snapshot)
        {
            if (ct.IsCancellationRequested) break;
            var enqueued = await _ackOutbox.EnqueueAsync(kvp.Value).ConfigureAwait(false);
            if (enqueued)
            {
                _processedNotificationIds.Mark(kvp.Value.MessageId);
                lock (_volatileAckFallbackLock)
                {
                    _volatileAckFallback.Remove(kvp.Key);
                }
                _logger.LogInformation(
                    "[ACK_PROMOTED] Promoted volatile fallback ACK into durable outbox: MessageId={MessageId}, Status={Status}",
                    kvp.Value.MessageId, kvp.Value.Status);
            }
        }
    }

    /// <summary>
    /// WaitAsync(0) returns false at once when another flush holds the gate, so triggers that
    /// overlap fold into the running flush. With an already-cancelled token, WaitAsync throws
    /// before the try block, so no permit is taken and nothing is released.
    /// </summary>
    private async Task FlushAckOutboxAsync(CancellationToken ct)
    {
        var gotGate = await _ackFlushGate.WaitAsync(0, ct).ConfigureAwait(false);
        if (!gotGate) return;

        try
        {
            // Promotion runs first, so fallback acks join this same flush pass once they are
            // written durably.
            await PromoteVolatileAcksToOutboxAsync(ct).ConfigureAwait(false);
            // An entry counts as delivered only after the server send, the spool removal and, for
            // Cancelled acks, the tombstone removal all succeed. A false result keeps it in the
            // outbox, so a retry sends the same ack to the server again.
            await _ackOutbox.FlushAsync(async (ack, token) =>
            {
                var sent = await SendAckToServerDirectAsync(ack, token).ConfigureAwait(false);
                if (!sent) return false;
                var removed = await _localNotificationSpool.RemoveAsync(ack.MessageId, token).ConfigureAwait(false);
                if (!removed)
                {
                    _logger.LogWarning("[FlushAckOutbox] Local spool removal failed for {MsgId}; retaining ACK in outbox for retry.", ack.MessageId);
                    return false;
                }

                if (ack.Status == AckStatus.Cancelled)
                {
                    var removedTombstone = await _pendingClientCancellationStore.RemoveAsync(ack.MessageId, token).ConfigureAwait(false);
                    if (!removedTombstone)
                    {
                        _logger.LogWarning("[FlushAckOutbox] Cancellation tombstone removal failed for {MsgId}; retaining ACK in outbox for retry.", ack.MessageId);
                        return false;
                    }
                }
                return true;
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while flushing ACK outbox.");
        }
        finally
        {
            _ackFlushGate.Release();
        }
    }
}
