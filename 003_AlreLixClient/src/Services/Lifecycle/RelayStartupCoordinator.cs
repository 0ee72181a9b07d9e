using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using AlreLix.Client.Views;

namespace AlreLix.Client.Services.Lifecycle;

/// <summary>
/// What a user start of the client (no IPC token) does: wake the client already running in this
/// session; else ask the service's bootstrap pipe to launch and show it; else offer the elevated
/// --repair-service run that restarts the service, then ask the bootstrap pipe again. Progress and
/// errors are shown in a StartupFeedbackWindow.
/// </summary>
public sealed class RelayStartupCoordinator
{
    private const int ErrorCancelled = 1223;
    private readonly int _sessionId;
    private readonly Action<string> _log;

    public RelayStartupCoordinator(int sessionId, Action<string> log)
    {
        _sessionId = sessionId;
        _log = log;
    }

    /// <summary>Runs off the UI thread; the feedback windows are created on the application dispatcher.</summary>
    public async Task<StartupCoordinatorResult> CoordinateStartupAsync()
    {
        if (App.TryWakeupExistingClient(_sessionId, _log))
        {
            return StartupCoordinatorResult.ClientAlreadyRunning;
        }

        var feedback = ShowFeedbackWindow("正在启动 AlreLix 服务，请稍候…");
        try
        {
            if (await Task.Run(() => App.TryRequestServiceBootstrap(_sessionId, _log)))
            {
                return StartupCoordinatorResult.ClientLaunchedAndWoken;
            }

            _log("[Relay] Service bootstrap failed. Offering elevated service repair.");
            await feedback.ShowErrorAndAwaitDismissAsync("无法连接 AlreLix 后台服务。\n点击【确定】后将请求管理员权限，修复并重启后台服务。");

            int? repairExitCode = await Task.Run(RunElevatedRepair);
            if (repairExitCode == null)
            {
                return StartupCoordinatorResult.RepairDeclined;
            }

            feedback = ShowFeedbackWindow("后台服务已修复，正在启动客户端…");
            if (repairExitCode == 0 && await Task.Run(() => App.TryRequestServiceBootstrap(_sessionId, _log)))
            {
                return StartupCoordinatorResult.RepairedAndLaunched;
            }

            await feedback.ShowErrorAndAwaitDismissAsync($"修复后仍无法启动 AlreLix 客户端（代码 {repairExitCode}）。\n请联系学校管理员检查 AlreLixService 服务。");
            return StartupCoordinatorResult.RepairFailed;
        }
        finally
        {
            feedback.CloseSafe();
        }
    }

    private static StartupFeedbackWindow ShowFeedbackWindow(string message)
    {
        var window = Application.Current.Dispatcher.Invoke(() =>
        {
            var w = new StartupFeedbackWindow { Title = "AlreLix" };
            // Closing with the title-bar X releases a waiting error prompt the same way as OK.
            w.Closed += (_, _) => w.CloseSafe();
            w.Show();
            return w;
        });
        window.SetLoadingMessage(message);
        return window;
    }

    /// <summary>Starts this program elevated with --repair-service and waits; null when the user refuses the prompt.</summary>
    private int? RunElevatedRepair()
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!, "--repair-service") { UseShellExecute = true, Verb = "runas" };
            using var process = Process.Start(psi);
            if (process == null) return 1;
            process.WaitForExit();
            _log($"[Relay] Elevated repair exited with {process.ExitCode}.");
            return process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            _log("[Relay] Elevated repair declined by the user.");
            return null;
        }
        catch (Exception ex)
        {
            _log($"[Relay] Elevated repair could not start: {ex.Message}");
            return 1;
        }
    }
}
