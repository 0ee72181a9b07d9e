/*
 * Removes earlier ways of starting the client at logon and ends running client processes.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace AlreLix.Setup.Services;

public class StartupManager
{
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "AlreLixClient";

    /// <summary>
    /// Deletes the AlreLixClient Run value for both the machine and the current user, then deletes
    /// three scheduled task names through schtasks. Each step ignores its own failure, including an
    /// entry that does not exist.
    /// </summary>
    public static void CleanupLegacyStartupEntries(Action<string>? onProgress = null)
    {
        onProgress?.Invoke("清理遗留开机自启注册表与计划任务...");
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RunKeyPath, true);
            key?.DeleteValue(ValueName, false);
        }
        catch { }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            key?.DeleteValue(ValueName, false);
        }
        catch { }

        string[] taskNames = { ValueName, "AlreLix_Client_UI", "AlreLix" };
        foreach (var taskName in taskNames)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = $"/delete /tn \"{taskName}\" /f",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using var p = Process.Start(psi);
                // Waits at most 3 s per task before moving on.
                p?.WaitForExit(3000);
            }
            catch { }
        }
    }

    /// <summary>
    /// Disabling startup is the same cleanup, run without progress reporting.
    /// </summary>
    public static void DisableStartup() => CleanupLegacyStartupEntries();

    /// <summary>
    /// Kills each AlreLix.Client process and waits up to 3 s for it. An error on one process does
    /// not stop the rest.
    /// </summary>
    public static void TerminateClient()
    {
        try
        {
            var procs = Process.GetProcessesByName("AlreLix.Client");
            foreach (var p in procs)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(3000);
                }
                catch { }
            }
        }
        catch { }
    }
}
