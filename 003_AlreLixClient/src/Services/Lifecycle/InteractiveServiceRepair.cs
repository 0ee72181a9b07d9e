using System;
using System.Diagnostics;
using System.Threading;

namespace AlreLix.Client.Services.Lifecycle;

/// <summary>
/// The elevated --repair-service run: sets the AlreLixService service to start automatically and
/// restarts it through sc.exe. Returns 0 when the service is running at the end, 1060 when it is
/// not installed, otherwise 1.
/// </summary>
public static class InteractiveServiceRepair
{
    public const string ServiceName = "AlreLixService";

    public static int ExecuteElevatedRepair()
    {
        try
        {
            // A non-zero query exit code is returned as is. This is how 1060, service not
            // installed, reaches the caller.
            var (queryCode, _) = RunSc($"query {ServiceName}");
            if (queryCode != 0)
            {
                Log($"Service {ServiceName} not queryable (sc exit {queryCode}); nothing to repair.");
                return queryCode;
            }

            // The exit codes of config and stop are ignored, so stopping a service that is already
            // stopped does not end the repair.
            RunSc($"config {ServiceName} start= auto");
            RunSc($"stop {ServiceName}");
            // The wait result is ignored: start is attempted even if the service has not reached
            // STOPPED after 10 s.
            WaitForState("STOPPED", TimeSpan.FromSeconds(10));
            var (startCode, startOutput) = RunSc($"start {ServiceName}");
            Log($"sc start exit {startCode}: {startOutput.Trim()}");
            // Success is judged by the state polled afterwards, not by the exit code of sc start.
            return WaitForState("RUNNING", TimeSpan.FromSeconds(15)) ? 0 : 1;
        }
        catch (Exception ex)
        {
            Log($"Repair failed: {ex.Message}");
            return 1;
        }
    }

    private static bool WaitForState(string state, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // A plain substring match on the query output, polled every 500 ms. A 15 s timeout
            // allows about 30 queries.
            if (RunSc($"query {ServiceName}").Output.Contains(state, StringComparison.OrdinalIgnoreCase)) return true;
            Thread.Sleep(500);
        }
        return false;
    }

    private static (int ExitCode, string Output) RunSc(string arguments)
    {
        var psi = new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
        // stall the child process.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static void Log(string msg) => ClientFileLogger.Log("InteractiveServiceRepair", msg);
}
