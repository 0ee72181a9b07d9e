/*
 * Manages the Windows service by running sc.exe and PowerShell as child processes and reading
 * their exit code and combined output. Install removes any existing registration, creates the
 * service with automatic start, sets its description and restart-on-failure rules, starts it and
 * polls until it is running.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace AlreLix.Setup.Services;

public class WindowsServiceManager
{
    public const string ServiceName = "AlreLixService";
    public const string DisplayName = "AlreLix Classroom Service";
    public const string Description = "AlreLix 教室大屏守护进程，负责维持与云端 SignalR 长连接及本地 IPC 通信。";

    /// <summary>
    /// Needs a zero exit code and output that does not contain "1060".
    /// </summary>
    public static bool IsServiceInstalled()
    {
        var (code, output) = RunScCommand($"query {ServiceName}");
        return code == 0 && !output.Contains("1060", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsServiceRunning()
    {
        var (code, output) = RunScCommand($"query {ServiceName}");
        // Judged only from whether the query output contains "RUNNING".
        return code == 0 && output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After the stop request it polls up to 20 times at 500 ms, about 10 s, and returns quietly
    /// even if the service is still running.
    /// </summary>
    public static void StopService()
    {
        if (IsServiceRunning())
        {
            RunScCommand($"stop {ServiceName}");
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(500);
                if (!IsServiceRunning()) break;
            }
        }
    }

    /// <summary>
    /// An existing registration is stopped and deleted first. The 1 s pause comes before the new
    /// service is created under the same name.
    /// </summary>
    public static void InstallAndStartService(string exePath)
    {
        if (IsServiceInstalled())
        {
            StopService();
            RunScCommand($"delete {ServiceName}");
            Thread.Sleep(1000);
        }

        // 启动类型设为自动，账户设为 LocalSystem，使用 PowerShell New-Service 创建带空格安全路径
        var safeExePath = exePath.Replace("'", "''");
        // Inside a PowerShell single-quoted string a quote is escaped by doubling it, and the
        // inner double quotes keep a path with spaces as one binary path.
        var (createCode, createOut) = RunPowerShellCommand($"New-Service -Name '{ServiceName}' -BinaryPathName '\"{safeExePath}\"' -DisplayName '{DisplayName}' -StartupType Automatic");
        
        // 创建失败且并非服务已存在时中止安装
        if (createCode != 0 && !createOut.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"创建 Windows 服务失败: {createOut}");
        }

        // 设置服务描述
        RunScCommand($"description {ServiceName} \"{Description}\"");

        // 设置失败恢复选项：首次失败 5s 重启，二次 10s，后续 60s，重置周期 1天
        RunScCommand($"failure {ServiceName} reset= 86400 actions= restart/5000/restart/10000/restart/60000");

        // 启动服务
        RunScCommand($"start {ServiceName}");

        // 轮询确保启动成功
        for (int i = 0; i < 20; i++)
        {
            // Returns as soon as a poll sees the service running. After 20 polls, about 10 s, the
            // check below throws.
            Thread.Sleep(500);
            if (IsServiceRunning()) return;
        }

        if (!IsServiceRunning())
        {
            throw new InvalidOperationException("服务已注册，但未能在 10 秒内成功启动，请检查系统事件日志。");
        }
    }

    public static void UninstallService()
    {
        StopService();
        RunScCommand($"delete {ServiceName}");
    }

    /// <summary>
    /// Returns -1 with a message when sc.exe cannot start or throws. Stdout is read to the end
    /// before stderr.
    /// </summary>
    private static (int exitCode, string output) RunScCommand(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var p = Process.Start(psi);
            if (p == null) return (-1, "无法启动 sc.exe");

            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(10000);
            return (p.ExitCode, output);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }

    /// <summary>
    /// ArgumentList passes each argument as a separate token, so the script reaches -Command whole.
    /// Waits up to 15 s.
    /// </summary>
    private static (int exitCode, string output) RunPowerShellCommand(string script)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-Command");
            psi.ArgumentList.Add(script);

            using var p = Process.Start(psi);
            if (p == null) return (-1, "无法启动 powershell.exe");

            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            return (p.ExitCode, output);
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
