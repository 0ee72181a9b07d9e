/*
 * Decides at startup which of three roles the process takes: a one-time elevated repair run, a
 * relay launcher when no IPC token is found, or the per-session authoritative client. On the
 * authoritative path it takes a session-scoped global mutex. If another instance already holds it,
 * the process either signals that instance over a wakeup pipe or exits silently, as the launch
 * policy says, and then shuts down. Otherwise it starts the IpcClient and runs a named-pipe wakeup
 * server that turns text commands into UI actions, and it may show the status window. The
 * cancellation source, IPC client, mutex and active window are shared by these paths and released
 * in OnExit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlreLix.Client.Services;
using AlreLix.Shared;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;
using AlreLix.Shared.Policies;

namespace AlreLix.Client;

public partial class App : Application
{
    /// <summary>
    /// Cancelled in OnExit. It is passed to IpcClient.Start and stops the wakeup server loop,
    /// including its pending connection waits and reads.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Stays null on the repair and relay paths and when another instance exists, so every use is
    /// null-checked.
    /// </summary>
    private IpcClient? _ipcClient;
    /// <summary>
    /// Stays null if the Mutex constructor threw. Otherwise it is held for the process lifetime and
    /// released in OnExit.
    /// </summary>
    private Mutex? _singletonMutex;
    /// <summary>
    /// The single status window. The window's Closed handler clears it only if the field still
    /// refers to that same window.
    /// </summary>
    private Window? _activeUiWindow;

    public static void LogClient(string msg)
    {
        ClientFileLogger.Log(msg);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // With explicit shutdown, closing the status window does not end the process, so the
        // client keeps running in the background. The process ends only through Shutdown or
        // Environment.Exit.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);

        // Catch and log all dispatcher, thread, and task exceptions
        DispatcherUnhandledException += (s, args) =>
        {
            var ex = args.Exception;
            LogClient($"DispatcherUnhandledException: {ex}");
            // Only these three types are left unhandled, so the process terminates. Any other
            // dispatcher exception is marked handled and the UI keeps running.
            if (ex is OutOfMemoryException || ex is StackOverflowException || ex is System.Runtime.InteropServices.SEHException)
            {
                LogClient($"Fatal unrecoverable exception encountered ({ex.GetType().Name}). Allowing clean process exit for Service watchdog restart.");
                args.Handled = false;
            }
            else
            {
                args.Handled = true;
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            LogClient($"AppDomain.UnhandledException: IsTerminating={args.IsTerminating}, Error={args.ExceptionObject}");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
        {
            LogClient($"TaskScheduler.UnobservedTaskException: {args.Exception}");
            // The exception is logged first. SetObserved then marks it observed so it is not
            // treated as unobserved any further.
            args.SetObserved();
        };

        // The session id is built into the mutex name and both pipe names, so each logged-on
        // session gets its own client instance and pipes.
        int currentSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;

        // Interactive one-time repair path
        string[] fullArgs = Environment.GetCommandLineArgs();
        // GetCommandLineArgs includes the executable path as its first element and e.Args does
        // not. The flag is matched exactly in either list.
        if ((fullArgs != null && System.Linq.Enumerable.Any(fullArgs, a => a == "--repair-service")) ||
            (e.Args != null && System.Linq.Enumerable.Any(e.Args, a => a == "--repair-service")))
        {
            LogClient("[App] Invoked with --repair-service. Executing isolated elevated repair...");
            int exitCode = Services.Lifecycle.InteractiveServiceRepair.ExecuteElevatedRepair();
            LogClient($"[App] Elevated repair finished with ExitCode={exitCode}. Exiting.");
            // Environment.Exit ends the process at once with the repair's exit code.
            Environment.Exit(exitCode);
            return;
        }

        LogClient($"Client process starting (SessionId={currentSessionId})");

        // Detect CLI arguments
        string? ipcToken = null;
        string? launchId = null;

        if (fullArgs != null)
        {
            // A flag counts only when a value follows it, so a trailing flag is ignored. A later
            // occurrence overwrites an earlier one. The token comes first from here, then from
            // e.Args, then from ALRELIX_IPC_TOKEN.
            for (int i = 0; i < fullArgs.Length; i++)
            {
                if (fullArgs[i] == "--ipc-token" && i + 1 < fullArgs.Length) ipcToken = fullArgs[i + 1];
                else if (fullArgs[i] == "--ipc-launch-id" && i + 1 < fullArgs.Length) launchId = fullArgs[i + 1];
            }
        }

        // e.Args is read only when the full argument list gave no token. A launch id found there
        // overwrites an earlier one. Example: fullArgs holds "--ipc-launch-id A" and e.Args holds
        // "--ipc-token T --ipc-launch-id B", so the token is T and launchId becomes B.
        if (string.IsNullOrEmpty(ipcToken) && e.Args != null)
        {
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == "--ipc-token" && i + 1 < e.Args.Length) ipcToken = e.Args[i + 1];
                else if (e.Args[i] == "--ipc-launch-id" && i + 1 < e.Args.Length) launchId = e.Args[i + 1];
            }
        }

        if (string.IsNullOrEmpty(ipcToken))
        {
            ipcToken = Environment.GetEnvironmentVariable("ALRELIX_IPC_TOKEN");
        }

        // Invoked WITHOUT IPC token (Relay Launcher)
        if (string.IsNullOrEmpty(ipcToken))
        {
            LogClient("No --ipc-token found. Acting as Relay Launcher via RelayStartupCoordinator...");
            // The coordinator runs on a pool thread, so OnStartup returns at once. Because of
            // OnExplicitShutdown, the dispatcher stays alive until the result posts Shutdown.
            _ = Task.Run(async () =>
            {
                try
                {
                    var coordinator = new AlreLix.Client.Services.Lifecycle.RelayStartupCoordinator(currentSessionId, LogClient);
                    var result = await coordinator.CoordinateStartupAsync().ConfigureAwait(false);
                    LogClient($"[Relay] Startup coordinator finished with result: {result}");

                    // Exactly three coordinator results count as success and give exit code 0.
                    // Every other result gives 1.
                    int exitCode = (result == AlreLix.Client.Services.Lifecycle.StartupCoordinatorResult.ClientAlreadyRunning ||
                                    result == AlreLix.Client.Services.Lifecycle.StartupCoordinatorResult.ClientLaunchedAndWoken ||
                                    result == AlreLix.Client.Services.Lifecycle.StartupCoordinatorResult.RepairedAndLaunched)
                                    ? 0 : 1;

                    // Shutdown has to run on the dispatcher thread, so it is posted from the pool
                    // thread with BeginInvoke.
                    Dispatcher.BeginInvoke(new Action(() => Shutdown(exitCode)));
                }
                catch (Exception ex)
                {
                    LogClient($"[Relay] Unhandled exception in coordinator: {ex.Message}");
                    Environment.Exit(1);
                }
            });
            return;
        }

        // We have ipcToken (spawned by Service or direct run with token)

        // Try to acquire singleton mutex for this session (per-user background instance)
        bool createdNew;
        try
        {
            // initiallyOwned is true, so when createdNew is true this UI thread owns the mutex.
            // The Global prefix makes the name visible across sessions, so only the session id
            // keeps sessions apart. If construction throws, the instance proceeds as if it were
            // the first, with no exclusion.
            _singletonMutex = new Mutex(true, $"Global\\AlreLix.Client.Session_{currentSessionId}", out createdNew);
        }
        catch (Exception ex)
        {
            LogClient($"Mutex exception: {ex.Message}. Falling back to true.");
            createdNew = true;
        }

        // Determine authoritative launch intent
        ClientLaunchIntent intent;
        // Priority order: any interactive flag beats --first-run, which beats
        // --background-recovery. Example: "--first-run --show" gives UserInteractive.
        if (fullArgs != null && System.Linq.Enumerable.Any(fullArgs, a => a == "--user-interactive" || a == "--interactive" || a == "--show" || a == "-s") ||
            e.Args != null && System.Linq.Enumerable.Any(e.Args, a => a == "--user-interactive" || a == "--interactive" || a == "--show" || a == "-s"))
        {
            intent = ClientLaunchIntent.UserInteractive;
        }
        else if (fullArgs != null && System.Linq.Enumerable.Any(fullArgs, a => a == "--first-run") ||
                 e.Args != null && System.Linq.Enumerable.Any(e.Args, a => a == "--first-run"))
        {
            intent = ClientLaunchIntent.FirstRunActivation;
        }
        else if (fullArgs != null && System.Linq.Enumerable.Any(fullArgs, a => a == "--background-recovery") ||
                 e.Args != null && System.Linq.Enumerable.Any(e.Args, a => a == "--background-recovery"))
        {
            intent = ClientLaunchIntent.BackgroundRecovery;
        }
        else if (!string.IsNullOrEmpty(ipcToken))
        {
            // Fallback for authenticated Service launch without explicit intent argument
            intent = ClientLaunchIntent.BackgroundRecovery;
        }
        else
        {
            // Direct user run fallback
            intent = ClientLaunchIntent.UserInteractive;
        }

        // createdNew is false when another process in this session already holds the mutex.
        if (!createdNew)
        {
            // The second argument is true here and false in the fresh-launch call below. The
            // returned policy alone decides whether the running instance is asked to show its UI.
            var policy = ClientLaunchPolicy.DecideLaunch(intent, true, false);
            if (policy.SendShowUi)
            {
                LogClient($"[{intent}] Another authorized instance is already running. Signalling it to show UI...");
                TryWakeupExistingClient(currentSessionId, LogClient);
            }
            else
            {
                LogClient($"[{intent}] Another authorized instance is already running. Background recovery silent exit (Zero Disturbance Invariant).");
            }
            // Shutdown with no argument exits with code 0. This instance never owned the mutex, so
            // OnExit's ReleaseMutex throws, and that throw is absorbed by its empty catch.
            Shutdown();
            return;
        }

        LogClient($"Starting authoritative IpcClient (Token present: {!string.IsNullOrEmpty(ipcToken)}, LaunchId={launchId}, Intent={intent})...");
        _ipcClient = new IpcClient(Dispatcher, "AlreLix_Ipc_Pipe", ipcToken);

        _ipcClient.OnEnterPairingMode += (pairingCode, ttlSeconds) =>
        {
            LogClient($"[PairingMode] Pairing code broadcast received: Code={pairingCode}, TTL={ttlSeconds}s");
        };

        // Both the IPC client and the wakeup server are bound to _cts, so the single Cancel in
        // OnExit stops both.
        _ipcClient.Start(_cts.Token);
        StartWakeupPipeServer(currentSessionId, LogClient);

        var finalPolicy = ClientLaunchPolicy.DecideLaunch(intent, false, false);
        if (finalPolicy.BringToForeground)
        {
            LogClient($"[{intent}] UI display requested on fresh launch. Showing authoritative DeviceStatusWindow...");
            _ = Task.Run(async () =>
            {
                // The window is shown after a 300 ms delay. Dispatcher.Invoke moves creation back
                // to the UI thread, because WPF windows must be created on the dispatcher thread.
                await Task.Delay(300);
                Dispatcher.Invoke(() =>
                {
                    ShowAuthoritativeUi();
                });
            });
        }
        else
        {
            LogClient($"[{intent}] Starting silently in background (Zero Disturbance Invariant: UI remains hidden in system tray).");
        }
    }

    /// <summary>
    /// Connects to this session's wakeup pipe with a 100 ms timeout, writes one SHOW_UI line and
    /// returns true once it is flushed. Any failure, such as no server listening within the
    /// timeout, is logged and gives false. It is used by the duplicate-instance path and by each
    /// round of TryRequestServiceBootstrap.
    /// </summary>
    internal static bool TryWakeupExistingClient(int sessionId, Action<string> log)
    {
        string pipeName = $"AlreLix_Client_UI_Wakeup_{sessionId}";
        try
        {
            using (var pipeClient = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.Out))
            {
                pipeClient.Connect(100); // 100ms timeout
                using (var writer = new System.IO.StreamWriter(pipeClient, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine("SHOW_UI");
                    writer.Flush();
                    log($"[Wakeup] Signalled {pipeName} successfully.");
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            log($"[Wakeup] Client wakeup pipe not available: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Polls for up to 10 seconds and blocks the calling thread throughout. Each round first tries
    /// the client wakeup pipe, then asks the service bootstrap pipe to ensure a client and show it,
    /// and succeeds only on the exact reply "OK". A failing round costs up to about 100 + 350 + 250
    /// ms, so roughly 14 or 15 rounds fit in the budget.
    /// </summary>
    internal static bool TryRequestServiceBootstrap(int sessionId, Action<string> log)
    {
        string bootstrapPipeName = $"AlreLix_Service_Bootstrap_{sessionId}";
        var deadline = DateTime.UtcNow.AddSeconds(10.0); // Service launch budget: 10s
        while (DateTime.UtcNow < deadline)
        {
            if (TryWakeupExistingClient(sessionId, log))
            {
                return true;
            }

            try
            {
                using (var pipeClient = new System.IO.Pipes.NamedPipeClientStream(".", bootstrapPipeName, System.IO.Pipes.PipeDirection.InOut))
                {
                    pipeClient.Connect(350);
                    // leaveOpen is true on both the writer and the reader, so disposing one does
                    // not close the pipe under the other. AutoFlush sends the request before
                    // ReadLine starts waiting.
                    using (var writer = new System.IO.StreamWriter(pipeClient, System.Text.Encoding.UTF8, -1, true) { AutoFlush = true })
                    using (var reader = new System.IO.StreamReader(pipeClient, System.Text.Encoding.UTF8, true, -1, true))
                    {
                        writer.WriteLine("ENSURE_CLIENT_AND_SHOW");
                        // ReadLine returns null if the service closes without replying. Null is
                        // not "OK", so the loop sleeps and retries.
                        string? reply = reader.ReadLine();
                        log($"[Bootstrap] Service reply: {reply}");
                        if (reply == "OK") return true;
                    }
                }
            }
            catch (TimeoutException) { /* service not ready yet */ }
            catch (System.IO.IOException) { /* pipe pending */ }
            catch (Exception ex)
            {
                log($"[Bootstrap] Service bootstrap attempt: {ex.Message}");
            }

            System.Threading.Thread.Sleep(250);
        }
        log($"[Bootstrap] Service bootstrap pipe not reachable after 10.0s timeout.");
        return false;
    }

    /// <summary>
    /// Serves one connection at a time, since the maximum instance count is 1. Each round creates a
    /// fresh server stream, reads a single line, acts on it and disposes the stream. Unrecognised
    /// commands are only logged.
    /// </summary>
    private void StartWakeupPipeServer(int sessionId, Action<string> log)
    {
        _ = Task.Run(async () =>
        {
            string pipeName = $"AlreLix_Client_UI_Wakeup_{sessionId}";
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    using (var pipeServer = new System.IO.Pipes.NamedPipeServerStream(
                        pipeName, System.IO.Pipes.PipeDirection.In, 1,
                        System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.Asynchronous))
                    {
                        // Cancelling _cts throws OperationCanceledException here or in
                        // ReadLineAsync, and that exception breaks the loop.
                        await pipeServer.WaitForConnectionAsync(_cts.Token);
                        using (var reader = new System.IO.StreamReader(pipeServer, System.Text.Encoding.UTF8))
                        {
                            string? cmd = await reader.ReadLineAsync(_cts.Token);
                            log($"[WakeupServer] Received command: {cmd}");
                            if (cmd == "SHOW_UI" || cmd == "SHOW_STATUS")
                            {
                                // Invoke blocks this loop until the UI work runs.
                                // ShowAuthoritativeUi is async void, so Invoke returns once that
                                // method reaches its first await.
                                Dispatcher.Invoke(() => ShowAuthoritativeUi());
                            }
                            else if (cmd == "ACKNOWLEDGE_CURRENT")
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    log("[WakeupServer] Processing ACKNOWLEDGE_CURRENT: Invoking BtnAcknowledge on display window");
                                    _ipcClient?.AcknowledgeCurrentWindow();
                                });
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    log($"[WakeupServer] Error in wakeup server: {ex.Message}");
                    // The one-second pause keeps a persistent failure, such as a pipe that cannot
                    // be created, from spinning the loop.
                    await Task.Delay(1000, _cts.Token);
                }
            }
        }, _cts.Token);
    }

    /// <summary>
    /// This method is async void, so it catches its own exceptions. It takes one of two paths:
    /// restore and refresh the existing window, or fetch a state snapshot and create a new
    /// DeviceStatusWindow. It expects to run on the UI thread, and its callers marshal it there.
    /// </summary>
    public async void ShowAuthoritativeUi()
    {
        try
        {
            if (_activeUiWindow != null)
            {
                if (!_activeUiWindow.IsVisible)
                {
                    _activeUiWindow.ShowInTaskbar = true;
                    _activeUiWindow.Show();
                }
                // The window is re-maximised on every wake, even if the user restored it to a
                // smaller size.
                if (_activeUiWindow.WindowState != WindowState.Maximized)
                {
                    _activeUiWindow.WindowState = WindowState.Maximized;
                }

                // Re-pin and bring to foreground
                _activeUiWindow.Activate();
                // Setting Topmost to true and then back to false raises the window above others
                // without leaving it pinned there.
                _activeUiWindow.Topmost = true;
                _activeUiWindow.Topmost = false;
                _activeUiWindow.Focus();

                // Re-fetch latest state from authoritative host on re-wake
                if (_ipcClient != null)
                {
                    // The refresh runs off the UI thread, so the window appears at once with its
                    // old state and is updated when the reply arrives. The cast makes the refresh
                    // a no-op for any other window type.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var freshState = await _ipcClient.GetClientStateAsync();
                            if (freshState != null)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    (_activeUiWindow as DeviceStatusWindow)?.ApplyState(freshState);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogClient($"[App] Failed to refresh state on re-wake: {ex.Message}");
                        }
                    });
                }
                return;
            }

            ClientStateSnapshotDto? state = null;
            if (_ipcClient != null)
            {
                // The await has no ConfigureAwait, so when this method runs on the dispatcher it
                // resumes there. That is why the field check and window creation below are on the
                // UI thread.
                state = await _ipcClient.GetClientStateAsync();
                // Another call may have opened the window during the await; that window is kept
                // rather than orphaned by a second one.
                if (_activeUiWindow != null)
                {
                    return;
                }
            }

            // With no IPC client or a null reply, the window opens with an unbound, unactivated
            // default state instead of failing.
            var stateSnapshot = state ?? new ClientStateSnapshotDto
            {
                BindingState = AlreLix.Shared.Enums.DeviceBindingState.Unbound,
                ProvisioningState = "Unactivated",
                RealtimeChannelState = "NotApplicable"
            };

            var statusWin = new AlreLix.Client.DeviceStatusWindow(stateSnapshot, () =>
            {
                // Exit callback from window
            }, _ipcClient);

            _activeUiWindow = statusWin;
            // The identity check stops a Closed event from an older window from clearing a newer
            // window that has replaced it.
            statusWin.Closed += (s, e) =>
            {
                if (_activeUiWindow == statusWin)
                {
                    _activeUiWindow = null;
                }
            };

            statusWin.Show();
            statusWin.Activate();
            statusWin.Focus();
        }
        catch (Exception ex)
        {
            // Writes straight to client.log under CommonApplicationData and ignores any failure to
            // write it, so logging cannot throw out of this handler.
            var logPath = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "logs"), "client.log");
            try { System.IO.File.AppendAllText(logPath, $"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] Error in ShowAuthoritativeUi: {ex}\r\n"); } catch { }
        }
    }

    /// <summary>
    /// Runs in this order: log the exit, notify the IPC client, cancel background work, then
    /// release the mutex. Each risky step has its own empty catch, so one failure does not skip the
    /// later steps.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            var logPath = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "logs"), "client.log");
            System.IO.File.AppendAllText(logPath, $"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] OnExit called. ExitCode={e.ApplicationExitCode}\r\n");
        }
        catch { }

        try
        {
            _ipcClient?.OnAppExit();
        }
        catch { }
        _cts.Cancel();
        try
        {
            // ReleaseMutex must be called on the thread that acquired the mutex. OnExit runs on
            // the dispatcher thread, the same thread on which OnStartup created it.
            _singletonMutex?.ReleaseMutex();
            _singletonMutex?.Dispose();
        }
        catch { }
        base.OnExit(e);
    }
}
