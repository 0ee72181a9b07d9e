using System;
using System.Diagnostics;
using System.IO;

namespace AlreLix.Setup.Services;

public class UninstallManager
{
    /// <summary>
    /// Each step swallows its own errors, so a failure in one still lets later steps run. When
    /// keepCredentials is true, ProgramData\AlreLix and the device credentials stay in place.
    /// </summary>
    public static void ExecuteUninstall(bool keepCredentials, Action<string>? onProgress = null)
    {
        // 1. 停止并注销守护进程
        onProgress?.Invoke("正在停止并注销 Windows 守护服务...");
        try { WindowsServiceManager.UninstallService(); } catch { }

        // 2. 杀死托盘客户端
        onProgress?.Invoke("正在退出桌面客户端进程...");
        try { StartupManager.TerminateClient(); } catch { }

        // 3. 清理计划任务 & 注册表
        onProgress?.Invoke("正在清理系统开机自启与注册表信息...");
        try
        {
            StartupManager.DisableStartup();
            RegistryUninstallManager.UnregisterUninstall();
        }
        catch { }

        // 4. 清除本地数据与凭据
        if (!keepCredentials)
        {
            onProgress?.Invoke("正在清除设备绑定信息...");
            try
            {
                var dataDir = DeploymentService.DataDir;
                if (Directory.Exists(dataDir))
                {
                    Directory.Delete(dataDir, true);
                }
            }
            catch { }
        }

        // 5. 最后删除安装目录 (由于自身的 Uninstall.exe 正在运行，必须延迟删除)
        onProgress?.Invoke("正在清理程序安装文件...");
        ScheduleDirectoryDeletion(DeploymentService.InstallDir);
    }

    /// <summary>
    /// Starts cmd without waiting on it. Once this uninstaller process has exited, and its
    /// Uninstall.exe is no longer locked, it removes the tree quietly.
    /// </summary>
    private static void ScheduleDirectoryDeletion(string dirPath)
    {
        try
        {
            // 等待卸载程序自身退出后, 使用系统 cmd 命令强制删除
            string cmdArgs = $"/c powershell -NoProfile -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue\" & rmdir /s /q \"{dirPath}\"";
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = cmdArgs,
                CreateNoWindow = true,
                UseShellExecute = false,
                // Outside the folder being removed, which the uninstaller may have been started from.
                WorkingDirectory = Path.GetTempPath()
            };
            Process.Start(psi);
        }
        catch { }
    }
}
