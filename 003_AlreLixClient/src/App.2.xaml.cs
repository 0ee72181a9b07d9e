/*
 * Starts the client process. It sets up a file log under the common application data folder and
 * keeps exceptions from ending the process. A system-wide named mutex admits only one instance. It
 * then finds the IPC token and starts the pipe client, which does the rest of the work. The
 * cancellation source and mutex are owned here, and OnExit cancels the pipe client's loop and
 * releases the mutex.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using System.Text.Json;
using AlreLix.Client.Services;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Ipc;
using AlreLix.Shared.Models;

namespace AlreLix.Client;

public partial class App : Application
{
    /// <summary>
    /// Cancelled in OnExit; the pipe client's reconnect loop runs until this token is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private IpcClient? _ipcClient;
    private Mutex? _singletonMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // With explicit shutdown the process keeps running while no window is open, since
        // notification windows come and go; only a Shutdown call ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);

        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "logs");
        Directory.CreateDirectory(logDir);
        var logFile = Path.Combine(logDir, "client.log");

        void Log(string msg)
        {
            try
            {
                // Write failures are swallowed, so a locked or unwritable log never stops startup.
                File.AppendAllText(logFile, $"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] {msg}\r\n");
            }
            catch { }
        }

        this.DispatcherUnhandledException += (s, args) =>
        {
            Log($"DispatcherUnhandledException: {args.Exception}");
            // Marking it handled keeps a UI-thread exception from ending the process; AppDomain
            // exceptions below are only logged.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            Log($"AppDomain.UnhandledException: {args.ExceptionObject}");
        };

        var startupArgs = Environment.GetCommandLineArgs();
        // The argument right after "--ipc-token" is masked, so "app.exe --ipc-token abc" is logged
        // as "app.exe --ipc-token ***".
        var safeCmdLine = string.Join(" ", startupArgs.Select((arg, idx) => idx > 0 && startupArgs[idx - 1] == "--ipc-token" ? "***" : arg));
        Log($"Client process starting (PID={Environment.ProcessId}, CmdLine={safeCmdLine}). Checking singleton mutex...");

        bool createdNewMutex;
        try
        {
            // Owning the mutex from creation and keeping it in a field holds it for the process
            // lifetime; the Global prefix makes it visible across user sessions.
            _singletonMutex = new Mutex(true, "Global\\AlreLix.Client.Singleton", out createdNewMutex);
        }
        catch (Exception ex)
        {
            Log($"Mutex exception: {ex.Message}. Falling back to true.");
            // If the mutex cannot be created, the process goes on as if it were the first
            // instance.
            createdNewMutex = true;
        }

        Log($"Singleton mutex result: isNewInstance={createdNewMutex}");

        if (!createdNewMutex)
        {
            Log("Another instance of AlreLix.Client is already running. Exiting silently.");
            Shutdown();
            return;
        }

        // Debug parameter to simulate hung state: wait forever
        if (e.Args != null && e.Args.Contains("--simulate-hang"))
        {
            Log("DEBUG: --simulate-hang argument detected. Simulating hung client (holding singleton mutex, not handling IPC)...");
            // Blocks the UI thread for good while holding the mutex, so later instances exit and
            // no IPC is handled.
            Thread.Sleep(Timeout.Infinite);
            return;
        }

        // Parse Ipc token from process args or env
        var ipcToken = default(string?);
        // Token lookup order is the full process command line, then e.Args, then the
        // ALRELIX_IPC_TOKEN variable. The first non-empty value wins.
        var sysArgs = Environment.GetCommandLineArgs();
        for (int i = 0; i < sysArgs.Length; i++)
        {
            if (sysArgs[i] == "--ipc-token" && i + 1 < sysArgs.Length)
            {
                ipcToken = sysArgs[i + 1];
                break;
            }
        }

        if (string.IsNullOrEmpty(ipcToken) && e.Args != null)
        {
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == "--ipc-token" && i + 1 < e.Args.Length)
                {
                    ipcToken = e.Args[i + 1];
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(ipcToken))
        {
            ipcToken = Environment.GetEnvironmentVariable("ALRELIX_IPC_TOKEN");
        }

        // Only the token's presence and length are logged, never its value.
        Log($"Starting IpcClient (Token present: {!string.IsNullOrEmpty(ipcToken)}, TokenLength: {ipcToken?.Length ?? 0})...");
        _ipcClient = new IpcClient(Dispatcher, ipcToken: ipcToken);
        _ipcClient.Start(_cts.Token);
        Log("IpcClient started successfully.");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "logs");
            File.AppendAllText(Path.Combine(logDir, "client.log"), $"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] OnExit called. ExitCode={e.ApplicationExitCode}\r\n");
        }
        catch { }

        _cts.Cancel();

        try
        {
            // ReleaseMutex throws on a thread that does not own the mutex, as in the instance that
            // exited early; the catch absorbs that during shutdown.
            _singletonMutex?.ReleaseMutex();
            _singletonMutex?.Dispose();
        }
        catch { }

        base.OnExit(e);
    }
}
