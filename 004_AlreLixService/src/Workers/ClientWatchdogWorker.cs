/*
 * Keeps one launched client process running in the active interactive Windows session. A hosted
 * background loop looks for a user session every few seconds and then adopts, launches, pings or
 * kills the client as needed. The tracked client lives in _managedClient under _managedClientLock
 * and is mirrored to disk through the lease store. A restarted service can therefore adopt a
 * still-running client once its PID, session, start time and image path check out. Launching and
 * hung-client recovery take the single-slot _recoveryLock without waiting, so a second caller such
 * as a pipe bootstrap request returns at once. Each failed recovery pushes the next hung-client
 * kill back by a growing backoff.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using AlreLix.Service.Ipc;
using AlreLix.Shared.Enums;
using AlreLix.Service.Services;

namespace AlreLix.Service.Workers
{
    public class ClientWatchdogWorker : BackgroundService
    {
        private readonly ILogger<ClientWatchdogWorker> _logger;
        private readonly NamedPipeServer _pipeServer;
        private readonly IConfiguration _configuration;
        private readonly ManagedClientLeaseStore _leaseStore;
        private readonly DeviceCredentialsManager _credentialsManager;
        /// <summary>
        /// Single-slot gate taken with a zero timeout by EnsureClientRunningAsync,
        /// TerminateAndRecoverAsync and the stale-client retire step in the monitor, so whichever
        /// comes second returns immediately instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _recoveryLock = new(1, 1);
        /// <summary>
        /// Guards only reads and writes of _managedClient, which the monitor loop and the bootstrap
        /// event handler can touch from different threads; C# forbids await inside lock, so it is
        /// never held across an await.
        /// </summary>
        private readonly object _managedClientLock = new();
        /// <summary>
        /// The client this worker launched or adopted; null means none is tracked, which the
        /// monitor treats as the cue to adopt a lease or launch.
        /// </summary>
        private ManagedClientInfo? _managedClient;
        /// <summary>
        /// Consecutive hung-check failures for the current client, compared with HungThreshold;
        /// reset on a good pong, before a fresh launch and after a kill.
        /// </summary>
        private int _failureCount;
        /// <summary>
        /// Failed launches or forced kills in a row; it picks the backoff length, and only
        /// RecordRecoverySuccess sets it back to zero.
        /// </summary>
        private int _recoveryFailureCount;
        /// <summary>
        /// Until this time the hung-check path skips counting failures; DateTime.MinValue means no
        /// backoff is in force. EnsureClientRunningAsync does not consult it.
        /// </summary>
        private DateTime _nextRecoveryAllowedUtc = DateTime.MinValue;

        /// <summary>
        /// Pause between the end of one pass and the start of the next, so a pass that pings or
        /// launches makes the gap longer than 3s.
        /// </summary>
        private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(3);
        private readonly TimeSpan _heartbeatTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// A client younger than this, measured from its process start time, is not pinged, giving
        /// it time to connect to the pipe.
        /// </summary>
        private readonly TimeSpan _startupGrace = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Counted failures needed for a kill: the first two only log and the third kills, so a
        /// hung client survives about three passes.
        /// </summary>
        private const int HungThreshold = 3;

        /// <summary>
        /// The code treats 0xFFFFFFFF from this call as no session attached to the console.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Used only as a probe: success means a user token exists for that session, and the token
        /// handle is closed at once.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Stores the injected services and subscribes to the pipe server's bootstrap request, so
        /// each request goes through the same EnsureClientRunningAsync path as the monitor.
        /// </summary>
        public ClientWatchdogWorker(
            ILogger<ClientWatchdogWorker> logger,
            NamedPipeServer pipeServer,
            IConfiguration configuration,
            DeviceCredentialsManager credentialsManager,
            ManagedClientLeaseStore leaseStore)
        {
            _logger = logger;
            _pipeServer = pipeServer;
            _configuration = configuration;
            _credentialsManager = credentialsManager;
            _leaseStore = leaseStore;

            // The handler's bool result is EnsureClientRunningAsync's result; it passes
            // CancellationToken.None, so a bootstrap-driven launch is not cut short by
            // stoppingToken.
            _pipeServer.OnBootstrapRequested += async (sessionId, showUi) =>
            {
                _logger.LogInformation("[ClientWatchdog] Bootstrap requested for SessionId={SessionId}, ShowUi={ShowUi}", sessionId, showUi);
                // ShowUi makes an already running client get signalled on its wakeup pipe, while
                // BackgroundRecovery only makes sure one is running.
                var intent = showUi ? ClientLaunchIntent.ShowUi : ClientLaunchIntent.BackgroundRecovery;
                return await EnsureClientRunningAsync(sessionId, intent, CancellationToken.None);
            };
        }

        /// <summary>
        /// Maps the consecutive failure count to a delay: 1 gives 5s, 2 gives 10s, and 3 or more
        /// give 30s. A count of 0 would also get 30s, but RecordRecoveryFailure increments before
        /// calling, so the count is at least 1 here.
        /// </summary>
        private TimeSpan GetRecoveryBackoff()
        {
            return _recoveryFailureCount switch
            {
                1 => TimeSpan.FromSeconds(5),
                2 => TimeSpan.FromSeconds(10),
                _ => TimeSpan.FromSeconds(30)
            };
        }

        private void RecordRecoveryFailure()
        {
            _recoveryFailureCount++;
            var backoff = GetRecoveryBackoff();
            // Example: the second failure in a row at time T sets the next allowed hung-check
            // recovery to T plus 10s.
            _nextRecoveryAllowedUtc = DateTime.UtcNow + backoff;
            _logger.LogWarning("[ClientWatchdog] Recovery failed #{Count}, next attempt in {Seconds}s", _recoveryFailureCount, (int)backoff.TotalSeconds);
        }

        /// <summary>
        /// Called after a correlated pong: it clears both failure counters and the backoff, so a
        /// client that recovers starts from a clean slate.
        /// </summary>
        private void RecordRecoverySuccess()
        {
            _recoveryFailureCount = 0;
            _nextRecoveryAllowedUtc = DateTime.MinValue;
            _failureCount = 0;
            _logger.LogInformation("[ClientWatchdog] Pong received, Client healthy.");
        }

        /// <summary>
        /// Waits until the process exits, timeoutMs passes or ct fires, whichever comes first. It
        /// swallows timeout, cancellation and any other error, so callers go on with cleanup
        /// whether or not the process really exited.
        /// </summary>
        private static async Task WaitForExitGracefullyAsync(Process proc, int timeoutMs = 3000, CancellationToken ct = default)
        {
            try
            {
                using var timeoutCts = new CancellationTokenSource(timeoutMs);
                // Linking both tokens lets either the timeout or the caller's token end the wait.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, ct);
                await proc.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Runs the startup adopt-or-retire step once, then calls MonitorClientLifecycleAsync every
        /// _checkInterval until stoppingToken fires. Ordinary exceptions in a pass are logged and
        /// the loop continues; only cancellation ends it.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("ClientWatchdogWorker started. Initializing Client lifecycle monitoring...");

            // If stoppingToken fires during this first delay, the cancellation exception leaves
            // ExecuteAsync before any session check.
            await Task.Delay(3000, stoppingToken);

            // Try to adopt persisted client at startup
            if (HasActiveUserSession(out uint initialSessionId))
            {
                if (TryAdoptPersistedManagedClient(initialSessionId))
                {
                    _logger.LogInformation("[ClientWatchdog] Successfully adopted existing Client in Session {SessionId}.", initialSessionId);
                }
                else
                {
                    // No valid lease: any same-named process in this session whose image matches
                    // the expected executable is killed, so the loop starts with no client and
                    // launches a tracked one. This startup call does not take _recoveryLock.
                    string? initialClientExe = FindClientExecutable();
                    TryRetireLegacyStaleClient(initialSessionId, initialClientExe, _logger);
                }
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await MonitorClientLifecycleAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // A canceled ping or delay inside the pass surfaces as
                    // OperationCanceledException and ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in ClientWatchdogWorker cycle.");
                }

                // This delay sits outside the try, so cancellation here ends ExecuteAsync by
                // exception rather than reaching the stopped log.
                await Task.Delay(_checkInterval, stoppingToken);
            }

            _logger.LogInformation("ClientWatchdogWorker stopped.");
        }

        /// <summary>
        /// One watchdog pass, with each check returning early: no user session, session switch, no
        /// tracked client, dead process, startup grace, good ping, backoff, then counting a
        /// failure. Liveness comes before pinging, so a dead PID is replaced at once instead of
        /// counting toward HungThreshold.
        /// </summary>
        private async Task MonitorClientLifecycleAsync(CancellationToken stoppingToken)
        {
            if (!HasActiveUserSession(out uint activeSessionId))
            {
                _logger.LogInformation("[ClientWatchdog] No active interactive user session detected. Standing by.");
                return;
            }

            // Invoked on every pass that finds a session, with that session's id, before any
            // client check and including passes that later return early.
            _pipeServer.EnsureBootstrapPipeRunning(activeSessionId, stoppingToken, null);

            ManagedClientInfo? currentManaged;
            // The reference is copied under the lock and the checks below work from the copy, so
            // they see one consistent value even if the bootstrap handler replaces _managedClient
            // meanwhile.
            lock (_managedClientLock)
            {
                currentManaged = _managedClient;
            }

            // Session switch check
            if (currentManaged != null && currentManaged.SessionId != activeSessionId)
            {
                _logger.LogWarning("[ClientWatchdog] Active session changed from Session {OldSession} to Session {NewSession}. Proactively replacing managed client...", currentManaged.SessionId, activeSessionId);
                // Authorization is cleared before the old client is killed and before a
                // replacement is registered through SetAuthorizedClient.
                _pipeServer.InvalidateAuthorization();
                try
                {
                    // GetProcessById throws if the PID no longer exists; the catch only logs, so
                    // the state reset below still runs.
                    using var proc = Process.GetProcessById(currentManaged.ProcessId);
                    if (!proc.HasExited)
                    {
                        _logger.LogWarning("[ClientWatchdog] Terminating old session ManagedClient PID={Pid}...", currentManaged.ProcessId);
                        proc.Kill();
                        await WaitForExitGracefullyAsync(proc, 3000, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[ClientWatchdog] Error terminating old session ManagedClient PID={Pid}", currentManaged.ProcessId);
                }
                lock (_managedClientLock)
                {
                    _managedClient = null;
                }
                // The lease goes too, so a later adoption attempt cannot pick the killed client
                // back up.
                _leaseStore.Delete();
                // If another recovery holds _recoveryLock, this returns false and the next pass
                // retries.
                await EnsureClientRunningAsync(activeSessionId, ClientLaunchIntent.BackgroundRecovery, stoppingToken);
                return;
            }

            // Check if managed client is missing
            if (currentManaged == null)
            {
                // Try adoption again in case lease was restored
                if (TryAdoptPersistedManagedClient(activeSessionId))
                {
                    // A still-valid lease was adopted; its health is checked on the next pass.
                    return;
                }

                // Resolved before taking the lock; null or a missing file makes
                // TryRetireLegacyStaleClient do nothing.
                string? clientExe = FindClientExecutable();
                // Retiring holds the recovery lock and rechecks the managed client, so a client
                // that a bootstrap request is launching, or has just launched, is not killed.
                if (!await _recoveryLock.WaitAsync(0, stoppingToken))
                {
                    // Another recovery is in progress, so this pass stops and the next one looks
                    // again.
                    return;
                }
                try
                {
                    lock (_managedClientLock)
                    {
                        // Returning from inside the lock statement still runs the finally below,
                        // so _recoveryLock is released.
                        if (_managedClient != null) return;
                    }
                    TryRetireLegacyStaleClient(activeSessionId, clientExe, _logger);
                }
                finally
                {
                    _recoveryLock.Release();
                }

                _logger.LogInformation("[ClientWatchdog] No managed client running in Session {SessionId}. Recovering in background (BackgroundRecovery)...", activeSessionId);
                // The failure count belonged to the client that is gone.
                _failureCount = 0;
                // Takes _recoveryLock again after its release just above; a bootstrap request that
                // gets in first makes this call return false or find the new client.
                await EnsureClientRunningAsync(activeSessionId, ClientLaunchIntent.BackgroundRecovery, stoppingToken);
                return;
            }

            // Check process liveness
            bool isProcessAlive = false;
            try
            {
                using var proc = Process.GetProcessById(currentManaged.ProcessId);
                isProcessAlive = !proc.HasExited;
            }
            catch
            {
                // Any error opening the process, such as the PID no longer existing, counts as
                // dead.
                isProcessAlive = false;
            }

            if (!isProcessAlive)
            {
                // Dead client: memory state, lease and authorization are cleared, the hung counter
                // is reset and a replacement is launched. Backoff is not consulted on this path.
                _logger.LogWarning("[ClientWatchdog] ManagedClient PID={Pid} has exited. Resetting state and recovering in background...", currentManaged.ProcessId);
                lock (_managedClientLock)
                {
                    _managedClient = null;
                }
                _leaseStore.Delete();
                _pipeServer.InvalidateAuthorization();
                _failureCount = 0;
                await EnsureClientRunningAsync(activeSessionId, ClientLaunchIntent.BackgroundRecovery, stoppingToken);
                return;
            }

            // Startup grace period
            var elapsedSinceLaunch = DateTime.UtcNow - currentManaged.LaunchTimeUtc;
            // LaunchTimeUtc is the process start time for launched and adopted clients alike, so
            // an adopted client older than 15s is pinged on the first pass. Example: started 9s
            // ago gives 9 < 15, so the pass returns.
            if (elapsedSinceLaunch < _startupGrace)
            {
                _logger.LogDebug("[ClientWatchdog] ManagedClient PID={Pid} within StartupGrace ({Elapsed}s < 15s). Skipping hung check.", currentManaged.ProcessId, (int)elapsedSinceLaunch.TotalSeconds);
                return;
            }

            // Active Ping
            if (_pipeServer.IsClientConnected)
            {
                // A correlated pong within 2s counts as healthy and clears all failure state. With
                // no pipe client connected, no ping is sent and the pass falls through to count a
                // failure.
                bool isPongReceived = await _pipeServer.SendPingAndWaitForPongAsync(TimeSpan.FromSeconds(2), stoppingToken);
                if (isPongReceived)
                {
                    RecordRecoverySuccess();
                    return;
                }
            }

            // During backoff the failure count is frozen, so a hung client is neither counted nor
            // killed until the delay after the last failed recovery has passed.
            if (DateTime.UtcNow < _nextRecoveryAllowedUtc)
            {
                _logger.LogDebug("[ClientWatchdog] Recovery in backoff until {AllowedUtc}. Skipping this cycle.", _nextRecoveryAllowedUtc);
                return;
            }

            // Failure increment
            _failureCount++;
            // Example: the first miss gives 1 < 3 and only logs, and the third counted miss
            // reaches 3 and kills. Passes inside startup grace or backoff add nothing.
            if (_failureCount < HungThreshold)
            {
                _logger.LogWarning("[ClientWatchdog] Heartbeat timeout {Count}/{Threshold} for ManagedClient PID={Pid}", _failureCount, HungThreshold, currentManaged.ProcessId);
            }
            else
            {
                _logger.LogWarning("[ClientWatchdog] Consecutive timeouts reached threshold. Terminating hung ManagedClient PID={Pid}...", currentManaged.ProcessId);
                // TerminateAndRecoverAsync does not relaunch; it clears _managedClient, so the
                // next pass's missing-client branch starts a new client.
                await TerminateAndRecoverAsync(currentManaged, activeSessionId, stoppingToken);
            }
        }

        /// <summary>
        /// Rebuilds _managedClient from the persisted lease only if the named process still looks
        /// like the same client. Its lease session must be the active one, and it must still be
        /// running in that session. Its start time must be within 2s of the recorded one, and its
        /// path must match what FindClientExecutable resolves now. Every rejection deletes the
        /// lease so it is not retried. On success it restores the pipe server's authorized token,
        /// PID and session from the lease.
        /// </summary>
        public bool TryAdoptPersistedManagedClient(uint activeSessionId)
        {
            var lease = _leaseStore.TryLoad();
            if (lease == null)
            {
                return false;
            }

            // The monitor only keeps a client in the active session, so a lease from another
            // session is discarded.
            if (lease.SessionId != activeSessionId)
            {
                _logger.LogInformation("[ClientWatchdog] Lease session {LeaseSession} does not match active session {ActiveSession}. Deleting invalid lease.", lease.SessionId, activeSessionId);
                _leaseStore.Delete();
                return false;
            }

            Process? adoptedProcess;
            try
            {
                adoptedProcess = Process.GetProcessById(lease.ProcessId);
                if (adoptedProcess.HasExited)
                {
                    _logger.LogInformation("[ClientWatchdog] Lease process PID={Pid} has exited. Deleting lease.", lease.ProcessId);
                    _leaseStore.Delete();
                    return false;
                }
            }
            catch (Exception)
            {
                _logger.LogInformation("[ClientWatchdog] Lease process PID={Pid} not found. Deleting lease.", lease.ProcessId);
                _leaseStore.Delete();
                return false;
            }

            // Process.SessionId is int while the lease stores uint; the cast compares them as int.
            if (adoptedProcess.SessionId != (int)lease.SessionId)
            {
                _logger.LogWarning("[ClientWatchdog] Process PID={Pid} session mismatch ({ProcSession} vs {LeaseSession}). Deleting lease.", lease.ProcessId, adoptedProcess.SessionId, lease.SessionId);
                _leaseStore.Delete();
                return false;
            }

            // Verify process start time
            DateTime queriedStartTime;
            try
            {
                queriedStartTime = adoptedProcess.StartTime.ToUniversalTime();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[ClientWatchdog] Could not query start time of process PID={Pid}. Deleting lease.", lease.ProcessId);
                _leaseStore.Delete();
                return false;
            }

            // Start time guards against PID reuse: another process given the same PID would
            // normally have a different start time. Example: recorded 5.0s and queried 5.4s past
            // the same minute gives 0.4s and passes, while a 3s gap rejects.
            var leaseStartTime = new DateTime(lease.ProcessStartTimeUtcTicks, DateTimeKind.Utc);
            var diffSeconds = Math.Abs((queriedStartTime - leaseStartTime).TotalSeconds);
            if (diffSeconds > 2.0)
            {
                _logger.LogWarning("[ClientWatchdog] Process PID={Pid} start time mismatch (diff={Diff}s > 2s). Suspected PID reuse. Rejecting lease.", lease.ProcessId, diffSeconds);
                _leaseStore.Delete();
                return false;
            }

            // Validate executable path
            var currentClientExe = FindClientExecutable();
            // Without an executable on disk the lease path has nothing to match, so the lease is
            // rejected rather than adopted.
            if (string.IsNullOrEmpty(currentClientExe) || !File.Exists(currentClientExe))
            {
                _logger.LogWarning("[ClientWatchdog] Current client executable not found on disk. Rejecting lease.");
                _leaseStore.Delete();
                return false;
            }

            // Both sides go through GetFullPath and a case-insensitive compare, so relative forms
            // or different casing of the same Windows path still match.
            if (!string.Equals(Path.GetFullPath(lease.ClientExePath), Path.GetFullPath(currentClientExe), StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[ClientWatchdog] Lease client executable path mismatch. Expected: {Expected}, Lease: {LeasePath}", currentClientExe, lease.ClientExePath);
                _leaseStore.Delete();
                return false;
            }

            // Second path check, against the running image. An empty module name skips it, and an
            // exception reading MainModule is swallowed, so adoption then rests on the lease path
            // alone.
            try
            {
                string? mainModulePath = adoptedProcess.MainModule?.FileName;
                if (!string.IsNullOrEmpty(mainModulePath))
                {
                    if (!string.Equals(Path.GetFullPath(mainModulePath), Path.GetFullPath(currentClientExe), StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("[ClientWatchdog] Process PID={Pid} main module '{Module}' does not match expected '{Expected}'. Rejecting lease.", lease.ProcessId, mainModulePath, currentClientExe);
                        _leaseStore.Delete();
                        return false;
                    }
                }
            }
            catch { }

            // Adopted successfully
            var info = new ManagedClientInfo
            {
                ProcessId = lease.ProcessId,
                SessionId = lease.SessionId,
                LaunchToken = lease.LaunchToken,
                LaunchTimeUtc = queriedStartTime
            };

            // LaunchTimeUtc takes the queried start time, so the monitor's startup grace is
            // measured from when the process really started.
            lock (_managedClientLock)
            {
                _managedClient = info;
            }

            // Registers the lease's token, PID and session with the pipe server, the same call a
            // fresh launch makes after its lease is saved.
            _pipeServer.SetAuthorizedClient(lease.LaunchToken, lease.ProcessId, lease.SessionId);

            _logger.LogInformation("[ClientWatchdog] Adopted existing ManagedClient PID={Pid} in Session {SessionId}.", lease.ProcessId, lease.SessionId);
            return true;
        }

        /// <summary>
        /// Kills processes with the client's process name in the given session whose main module
        /// path equals expectedClientExePath, and returns how many it killed. Processes whose image
        /// path cannot be read are left running, and per-process errors are logged and skipped. It
        /// is static with an optional logger, so it uses no worker state.
        /// </summary>
        public static int TryRetireLegacyStaleClient(uint activeSessionId, string? expectedClientExePath, ILogger? logger = null)
        {
            // Without an existing expected executable nothing can be matched exactly, so nothing
            // is killed and 0 is returned.
            if (string.IsNullOrEmpty(expectedClientExePath) || !File.Exists(expectedClientExePath))
            {
                return 0;
            }

            string expectedPath;
            try
            {
                expectedPath = Path.GetFullPath(expectedClientExePath);
            }
            catch
            {
                return 0;
            }

            int retiredCount = 0;
            Process[] allClients;
            try
            {
                // Name match is only a first filter; the session and image path checks below
                // decide what is killed.
                allClients = Process.GetProcessesByName("AlreLix.Client");
            }
            catch
            {
                return 0;
            }

            foreach (var proc in allClients)
            {
                try
                {
                    // Clients in other sessions are left running.
                    if (proc.SessionId != (int)activeSessionId)
                    {
                        continue;
                    }

                    string? mainModulePath = null;
                    try
                    {
                        mainModulePath = proc.MainModule?.FileName;
                    }
                    catch (Exception ex)
                    {
                        if (logger != null) logger.LogWarning(ex, "[ClientWatchdog] Cannot verify image path for PID={Pid} in Session {SessionId}. Preserving process.", proc.Id, activeSessionId);
                        continue;
                    }

                    // A null or empty module path counts as a mismatch and the process is kept.
                    if (!string.IsNullOrEmpty(mainModulePath) &&
                        string.Equals(Path.GetFullPath(mainModulePath), expectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        int pid = proc.Id;
                        if (logger != null) logger.LogWarning("[ClientWatchdog] Legacy stale client PID={Pid} retired after verified exact image path.", pid);
                        proc.Kill();
                        // Waits up to 3s for exit but counts the process as retired either way.
                        proc.WaitForExit(3000);
                        retiredCount++;
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.LogWarning(ex, "[ClientWatchdog] Error inspecting or retiring legacy client PID={Pid}.", proc.Id);
                    }
                }
                finally
                {
                    // Runs for every process from GetProcessesByName, including those skipped by
                    // continue, since continue inside try still passes through finally.
                    proc.Dispose();
                }
            }

            return retiredCount;
        }

        /// <summary>
        /// Writes the line SHOW_UI to the session's wakeup pipe. It tries up to 3 times with a 250
        /// ms connect timeout and a 200 ms pause after each of the first two failures, so giving up
        /// takes about 3×250 + 2×200 = 1150 ms. Returns true as soon as one write is flushed, and
        /// false after three failures or on cancellation.
        /// </summary>
        public async Task<bool> TryWakeExistingClientUiAsync(uint sessionId, CancellationToken ct, string? pipeNameOverride = null)
        {
            // The default name embeds the session id, giving each session its own wakeup pipe;
            // pipeNameOverride replaces the whole name.
            string pipeName = pipeNameOverride ?? $@"AlreLix_Client_UI_Wakeup_{sessionId}";
            int attempt = 1;
            while (attempt <= 3)
            {
                if (ct.IsCancellationRequested) return false;
                try
                {
                    using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
                    
                    // ConnectAsync throws TimeoutException after 250 ms when no server is
                    // listening; that error and cancellation both land in the catch below.
                    await pipe.ConnectAsync(250, ct);

                    using var writer = new StreamWriter(pipe, System.Text.Encoding.UTF8);
                    await writer.WriteLineAsync("SHOW_UI");
                    await writer.FlushAsync();
                    _logger.LogInformation("[ClientWatchdog] Successfully signalled {PipeName} to show UI on attempt #{Attempt}.", pipeName, attempt);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "[ClientWatchdog] Wakeup pipe attempt #{Attempt} failed for {PipeName}: {Message}", attempt, pipeName, ex.Message);
                    if (attempt < 3)
                    {
                        // A canceled pause returns false at once instead of trying again.
                        try { await Task.Delay(200, ct); } catch { return false; }
                    }
                }
                attempt++;
            }

            _logger.LogWarning("[ClientWatchdog] Failed to wake up existing Client UI after 3 attempts on {PipeName}.", pipeName);
            return false;
        }

        /// <summary>
        /// Reuses the tracked client if it is alive in this session: true for BackgroundRecovery,
        /// or a UI wakeup for ShowUi. Otherwise it launches a new client and records its start
        /// time. It saves the lease, registers the client in memory and with the pipe server, then
        /// waits up to 15s for a correlated pong. Any failure after launch kills the new process,
        /// clears state and lease, and records a recovery failure. Returns false at once while
        /// another recovery holds _recoveryLock.
        /// </summary>
        public async Task<bool> EnsureClientRunningAsync(uint activeSessionId, ClientLaunchIntent intent, CancellationToken stoppingToken)
        {
            // Zero timeout: a concurrent caller does not wait but gets false, so a bootstrap
            // request during a monitor recovery reports failure instead of launching a second
            // client.
            bool entered = await _recoveryLock.WaitAsync(0, stoppingToken);
            if (!entered)
            {
                return false;
            }
            try
            {
                ManagedClientInfo? currentManaged = null;
                lock (_managedClientLock)
                {
                    if (_managedClient != null)
                    {
                        try
                        {
                            using var proc = Process.GetProcessById(_managedClient.ProcessId);
                            // A tracked client that has exited or sits in another session is not
                            // reused; it is dropped from tracking together with its lease.
                            if (!proc.HasExited && proc.SessionId == (int)activeSessionId)
                            {
                                currentManaged = _managedClient;
                            }
                        }
                        catch { }

                        if (currentManaged == null)
                        {
                            _managedClient = null;
                            // Deleting the lease here keeps disk and memory agreeing that no
                            // client is tracked.
                            _leaseStore.Delete();
                        }
                    }
                }

                if (currentManaged != null)
                {
                    _logger.LogInformation("[ClientWatchdog] ManagedClient PID={Pid} is already active in Session {SessionId}.", currentManaged.ProcessId, activeSessionId);
                    if (intent == ClientLaunchIntent.BackgroundRecovery)
                    {
                        return true;
                    }
                    return await TryWakeExistingClientUiAsync(activeSessionId, stoppingToken);
                }

                string? clientExe = FindClientExecutable();
                // A missing executable counts as a recovery failure and raises the backoff.
                if (string.IsNullOrEmpty(clientExe) || !File.Exists(clientExe))
                {
                    _logger.LogError("[ClientWatchdog] AlreLix.Client.exe not found at path: {Path}", clientExe);
                    RecordRecoveryFailure();
                    return false;
                }

                // Invalidate any previous authorization
                _pipeServer.InvalidateAuthorization();

                // A new random token per launch, formatted with "N" as 32 hex digits without
                // dashes. The launcher returns a ticket, and the ticket, not this string, is what
                // the lease and pipe server get.
                var launchToken = Guid.NewGuid();
                string launchTokenStr = launchToken.ToString("N");

                _logger.LogInformation("[ClientWatchdog] Launching authorized client: SessionId={SessionId}, Intent={Intent}...", activeSessionId, intent);

                // The sessionId the launcher returns, not activeSessionId, is what gets stored in
                // the lease and in memory.
                var (success, pid, sessionId, ticket) = SessionLauncher.LaunchProcessInUserSession(
                    clientExe, activeSessionId, launchTokenStr, intent, _logger);

                // The launch counts as failed unless the launcher reports success, a positive PID
                // and a non-empty ticket.
                if (!success || pid <= 0 || string.IsNullOrEmpty(ticket))
                {
                    _logger.LogError("[ClientWatchdog] SessionLauncher failed to launch client in Session {SessionId}.", activeSessionId);
                    RecordRecoveryFailure();
                    return false;
                }

                // Query PID StartTime to build lease
                long processStartTimeUtcTicks;
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    // Captured right after launch so TryAdoptPersistedManagedClient can later
                    // compare it and detect PID reuse.
                    processStartTimeUtcTicks = proc.StartTime.ToUniversalTime().Ticks;
                }
                catch (Exception ex)
                {
                    // Without a start time no usable lease can be written, so the new process is
                    // killed rather than left running untracked.
                    _logger.LogError(ex, "[ClientWatchdog] Could not retrieve StartTime for launched PID={Pid}. Aborting launch fail-closed.", pid);
                    try
                    {
                        using var killProc = Process.GetProcessById(pid);
                        if (!killProc.HasExited)
                        {
                            killProc.Kill();
                            await WaitForExitGracefullyAsync(killProc, 3000, stoppingToken).ConfigureAwait(false);
                        }
                    }
                    catch { }

                    _pipeServer.InvalidateAuthorization();
                    _leaseStore.Delete();
                    RecordRecoveryFailure();
                    return false;
                }

                // Persist Lease before updating state
                var lease = new ManagedClientLease
                {
                    ProcessId = pid,
                    SessionId = sessionId,
                    LaunchToken = ticket,
                    ProcessStartTimeUtcTicks = processStartTimeUtcTicks,
                    ClientExePath = clientExe,
                    CreatedAtUtc = DateTimeOffset.UtcNow
                };

                try
                {
                    // Saved before the in-memory registration; if saving throws, the process is
                    // killed and nothing is registered.
                    _leaseStore.Save(lease);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[ClientWatchdog] Failed to persist client lease for PID={Pid}. Aborting launch fail-closed.", pid);
                    try
                    {
                        using var killProc = Process.GetProcessById(pid);
                        if (!killProc.HasExited)
                        {
                            killProc.Kill();
                            await WaitForExitGracefullyAsync(killProc, 3000, stoppingToken).ConfigureAwait(false);
                        }
                    }
                    catch { }

                    _pipeServer.InvalidateAuthorization();
                    lock (_managedClientLock)
                    {
                        _managedClient = null;
                    }
                    _leaseStore.Delete();
                    RecordRecoveryFailure();
                    return false;
                }

                // Success: register in memory
                var info = new ManagedClientInfo
                {
                    ProcessId = pid,
                    SessionId = sessionId,
                    LaunchToken = ticket,
                    LaunchTimeUtc = new DateTime(processStartTimeUtcTicks, DateTimeKind.Utc)
                };

                lock (_managedClientLock)
                {
                    _managedClient = info;
                }

                // Authorization is granted only after the lease is persisted and memory updated.
                _pipeServer.SetAuthorizedClient(ticket, pid, sessionId);
                _logger.LogInformation("[ClientWatchdog] Registered new ManagedClient PID={Pid}, SessionId={SessionId}.", pid, sessionId);

                // Defer state verification and fail closed if handshake is not completed within 15s
                var verificationDeadline = DateTimeOffset.UtcNow.AddSeconds(15);
                // Polls every 250 ms, and while a pipe client is connected sends a ping capped at
                // 2s or the time left. Example: with 1.3s left the ping waits at most 1.3s, so its
                // timeout never reaches past the deadline.
                while (DateTimeOffset.UtcNow < verificationDeadline && !stoppingToken.IsCancellationRequested)
                {
                    if (_pipeServer.IsClientConnected)
                    {
                        var remaining = verificationDeadline - DateTimeOffset.UtcNow;
                        if (remaining <= TimeSpan.Zero) break;

                        var pingTimeout = remaining > TimeSpan.FromSeconds(2) ? TimeSpan.FromSeconds(2) : remaining;
                        bool isReady = await _pipeServer.SendPingAndWaitForPongAsync(pingTimeout, stoppingToken);
                        if (isReady)
                        {
                            _logger.LogInformation("[ClientWatchdog] Client readiness confirmed via correlated Pong. PID={Pid}", pid);
                            RecordRecoverySuccess();
                            return true;
                        }
                    }
                    // Cancellation here ends the method by exception; the finally still releases
                    // _recoveryLock.
                    await Task.Delay(250, stoppingToken);
                }
                _logger.LogWarning("[ClientWatchdog] Client launched (PID={Pid}) but initial handshake not completed within 15s. Terminating hung client fail-closed.", pid);

                // Reached when no correlated pong arrived by the deadline or the service is
                // stopping: the new client is killed and forgotten, and the failure raises the
                // backoff.
                _pipeServer.InvalidateAuthorization();
                try
                {
                    using var killProc = Process.GetProcessById(pid);
                    if (!killProc.HasExited)
                    {
                        killProc.Kill();
                        await WaitForExitGracefullyAsync(killProc, 3000, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[ClientWatchdog] Error killing hung client PID={Pid}", pid);
                }

                lock (_managedClientLock)
                {
                    _managedClient = null;
                }
                _leaseStore.Delete();
                RecordRecoveryFailure();
                return false;
            }
            finally
            {
                _recoveryLock.Release();
            }
        }

        /// <summary>
        /// Kills the hung client, clears memory state and lease, then counts one recovery failure
        /// so hung-checks wait out the backoff. It launches nothing; the monitor's missing-client
        /// branch does that on its next pass. If another recovery holds _recoveryLock, it returns
        /// without changing anything.
        /// </summary>
        private async Task TerminateAndRecoverAsync(ManagedClientInfo hungClient, uint activeSessionId, CancellationToken stoppingToken)
        {
            bool entered = await _recoveryLock.WaitAsync(0, stoppingToken);
            if (!entered)
            {
                return;
            }
            try
            {
                _pipeServer.InvalidateAuthorization();

                try
                {
                    using var proc = Process.GetProcessById(hungClient.ProcessId);
                    if (!proc.HasExited)
                    {
                        _logger.LogWarning("[ClientWatchdog] Killing hung ManagedClient PID={Pid}...", hungClient.ProcessId);
                        proc.Kill();
                        await WaitForExitGracefullyAsync(proc, 3000, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("[ClientWatchdog] Error killing ManagedClient PID={Pid}: {Message}", hungClient.ProcessId, ex.Message);
                }

                lock (_managedClientLock)
                {
                    _managedClient = null;
                }
                _leaseStore.Delete();

                // The hung counter restarts for whichever client comes next; RecordRecoveryFailure
                // then sets the backoff, so the first kill in a row blocks hung-counting for 5s.
                _failureCount = 0;
                RecordRecoveryFailure();
            }
            finally
            {
                _recoveryLock.Release();
            }
        }

        /// <summary>
        /// Finds a session with a logged-on user in three steps. First the console session if a
        /// user token can be queried for it, else the first of sessions 1 to 32 with a queryable
        /// token. Failing both, this process's own session is used when it is above 0. Returns
        /// false with 0xFFFFFFFF when none applies.
        /// </summary>
        private bool HasActiveUserSession(out uint activeSessionId)
        {
            activeSessionId = WTSGetActiveConsoleSessionId();
            if (activeSessionId != 0xFFFFFFFF)
            {
                if (WTSQueryUserToken(activeSessionId, out IntPtr hToken))
                {
                    // The token is opened only as a test, and closing it at once keeps a handle
                    // from piling up on each 3s pass.
                    CloseHandle(hToken);
                    return true;
                }
            }

            // The scan covers sessions 1 through 32 only, in ascending order, so the
            // lowest-numbered match wins.
            for (uint id = 1; id <= 32; id++)
            {
                if (WTSQueryUserToken(id, out IntPtr hToken))
                {
                    CloseHandle(hToken);
                    activeSessionId = id;
                    return true;
                }
            }

            // Fallback without a token check: if this process itself runs in a non-zero session,
            // that session is taken.
            int currentSessionId = Process.GetCurrentProcess().SessionId;
            if (currentSessionId > 0)
            {
                activeSessionId = (uint)currentSessionId;
                return true;
            }

            activeSessionId = 0xFFFFFFFF;
            return false;
        }

        /// <summary>
        /// Returns the first existing path from a fixed order: the configured path, then the
        /// Program Files install folder. After that come a Client folder beside this service's
        /// folder and a list of build and side-by-side locations under the base directory. Returns
        /// null when none exists. Both launching and lease checks use the result, so changing the
        /// order can make an adopted client's lease path stop matching.
        /// </summary>
        public string? FindClientExecutable()
        {
            // The configured path wins only if the file exists; otherwise the search goes on
            // without logging.
            string? configPath = _configuration["AlreLix:ClientExePath"];
            if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
            {
                return configPath;
            }

            string commonExe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "AlreLix",
                "Client",
                "AlreLix.Client.exe");
            if (File.Exists(commonExe))
            {
                return commonExe;
            }

            string baseDir = AppContext.BaseDirectory;
            // Example: with base directory C:\Svc\Service\, this resolves to C:\Svc\Client\
            // followed by the client file name.
            string siblingClientExe = Path.GetFullPath(Path.Combine(baseDir, @"..\Client\AlreLix.Client.exe"));
            if (File.Exists(siblingClientExe))
            {
                return siblingClientExe;
            }

            // Each candidate is normalized with GetFullPath, and the first existing one in array
            // order is returned.
            string[] possiblePaths = new[]
            {
                Path.GetFullPath(Path.Combine(baseDir, @"..\Client\AlreLix.Client.exe")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\..\AlreLix.Client\bin\Debug\net8.0-windows\AlreLix.Client.exe")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\..\AlreLix.Client\bin\Release\net8.0-windows\win-x64\AlreLix.Client.exe")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\AlreLix.Client\AlreLix.Client.exe")),
                Path.GetFullPath(Path.Combine(baseDir, "AlreLix.Client.exe"))
            };

            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }
    }
}
