/*
 * Installs the program on disk. It works out fixed install and data folders, keeps a small
 * installer-state JSON with a generated installation id, stores activation credentials and the
 * server address, and unpacks the binaries from a zip payload. DeployBinaries first calls
 * QuiesceExistingInstallationOrThrow, which stops the service and the client and throws if either
 * process is still alive, so files are overwritten only once nothing holds them. CredentialsPath
 * and InstallerStatePath are computed once from DataDir's initial value, so changing DataDir
 * afterwards does not move them. SaveDeviceCredentials updates Service\appsettings.json only when
 * that file exists, so it has an effect only after deployment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlreLix.Shared.Models;
using AlreLix.Service.Services;

namespace AlreLix.Setup.Services;

public class DeploymentService
{
    public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AlreLix");
    public static readonly string ServiceDir = Path.Combine(InstallDir, "Service");
    public static readonly string ClientDir = Path.Combine(InstallDir, "Client");
    /// <summary>
    /// Settable inside the assembly, while the install folders above are fixed at type
    /// initialization.
    /// </summary>
    public static string DataDir { get; internal set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix");
    public static string CredentialsPath { get; internal set; } = Path.Combine(DataDir, "device_credentials.json");
    public static string InstallerStatePath { get; internal set; } = Path.Combine(DataDir, "installer_state.json");

    /// <summary>
    /// Persisted form of the setup progress, stored as JSON at InstallerStatePath.
    /// </summary>
    public class InstallerState
    {
        public string InstallationId { get; set; } = string.Empty;
        public string? ActivationCode { get; set; }
        public string? DeviceId { get; set; }
        public bool ActivationCompleted { get; set; }
    }

    /// <summary>
    /// Returns the saved state when the file parses and has a non-blank InstallationId. Otherwise a
    /// new state is saved over the file, and any ActivationCode or DeviceId the old file held is
    /// lost.
    /// </summary>
    public InstallerState GetOrCreateInstallerState()
    {
        Directory.CreateDirectory(DataDir);
        try
        {
            if (File.Exists(InstallerStatePath))
            {
                var json = File.ReadAllText(InstallerStatePath);
                // Case-insensitive matching accepts property names in any casing.
                var state = JsonSerializer.Deserialize<InstallerState>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (state != null && !string.IsNullOrWhiteSpace(state.InstallationId))
                {
                    return state;
                }
            }
        }
        catch
        {
        }
        // The "D" format gives the hyphenated 36-character GUID, so an id reads "inst_" followed
        // by that GUID.
        var newState = new InstallerState
        {
            InstallationId = $"inst_{Guid.NewGuid():D}",
            ActivationCompleted = false
        };
        SaveInstallerState(newState);
        return newState;
    }

    /// <summary>
    /// Writes a ".tmp" sibling first and then moves it over the target, so an interrupted write
    /// leaves the previous file whole rather than truncated.
    /// </summary>
    public void SaveInstallerState(InstallerState state)
    {
        Directory.CreateDirectory(DataDir);
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        var tmpPath = InstallerStatePath + ".tmp";
        File.WriteAllText(tmpPath, json);
        File.Move(tmpPath, InstallerStatePath, true);
    }

    /// <summary>
    /// Any exception while loading is treated the same as having no binding, and yields null.
    /// </summary>
    public DeviceCredentials? CheckExistingBinding()
    {
        try
        {
            return DeviceCredentialProtector.LoadCredentials(CredentialsPath);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The AlreLix:ServerUrl of the installed Service\appsettings.json. A missing or unreadable
    /// file yields null.
    /// </summary>
    public string? ReadInstalledServerUrl()
    {
        try
        {
            var settingsPath = Path.Combine(ServiceDir, "appsettings.json");
            if (File.Exists(settingsPath))
            {
                // Each "?." turns a missing AlreLix section or ServerUrl key into null. A
                // non-string value throws in GetValue, which the catch turns into null.
                return JsonNode.Parse(File.ReadAllText(settingsPath))?["AlreLix"]?["ServerUrl"]?.GetValue<string>();
            }
        }
        catch { }
        return null;
    }

    public void SaveDeviceCredentials(DeviceActivationResultDto activationResult, string serverUrl)
    {
        Directory.CreateDirectory(DataDir);

        // Null fields from the activation result are stored as empty strings, and ActivatedAt
        // records the moment of saving.
        var creds = new DeviceCredentials
        {
            DeviceId = activationResult.DeviceId ?? string.Empty,
            DeviceToken = activationResult.DeviceToken ?? string.Empty,
            TenantId = activationResult.TenantId ?? string.Empty,
            ClassId = activationResult.ClassId ?? string.Empty,
            ClassDisplayName = activationResult.ClassDisplayName ?? string.Empty,
            ActivatedAt = DateTimeOffset.UtcNow
        };

        // 保存并加密凭据
        DeviceCredentialProtector.SaveCredentials(CredentialsPath, creds);

        // 设置数据目录权限 (使用 icacls)
        try
        {
            // The (OI)(CI) flags make the grants inherit to files and subfolders: full control for
            // Administrators and SYSTEM, read for Users. The exit code is not checked, and any
            // failure is ignored.
            var psi = new ProcessStartInfo
            {
                FileName = "icacls.exe",
                Arguments = $"\"{DataDir}\" /grant \"Administrators:(OI)(CI)F\" \"SYSTEM:(OI)(CI)F\" \"Users:(OI)(CI)R\" /q",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var icacls = Process.Start(psi);
            // Waits at most 3 seconds. A slow icacls keeps running while the method goes on.
            icacls?.WaitForExit(3000);
        }
        catch { }

        // 加固 device_credentials.json 的访问权限
        DeviceCredentialProtector.SetHardenedFileAcl(CredentialsPath);

        // 云端地址写入服务配置 AlreLix:ServerUrl (服务与客户端都读取 Service\appsettings.json)
        var settingsPath = Path.Combine(ServiceDir, "appsettings.json");
        // A blank serverUrl or a missing settings file leaves the configuration untouched.
        if (File.Exists(settingsPath) && !string.IsNullOrWhiteSpace(serverUrl))
        {
            var settings = JsonNode.Parse(File.ReadAllText(settingsPath))!;
            // Creates the AlreLix section when it is absent, so the assignment below has an object
            // to write into.
            settings["AlreLix"] ??= new JsonObject();
            // Trailing slashes are stripped, so a URL ending in "//" is stored without them.
            settings["AlreLix"]!["ServerUrl"] = serverUrl.TrimEnd('/');
            File.WriteAllText(settingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// The order matters: stop the service, wait up to 10 s for its process, kill the client, wait
    /// up to 5 s for it, then check both once more. If the service is not installed, the stop is
    /// skipped but the process waits still run.
    /// </summary>
    public static void QuiesceExistingInstallationOrThrow(Action<string>? onProgress = null)
    {
        if (WindowsServiceManager.IsServiceInstalled())
        {
            onProgress?.Invoke("正在停止现有 AlreLix 守护服务...");
            WindowsServiceManager.StopService();
            // StopService already polls for up to 10 s, so still running here means the stop did
            // not take.
            if (WindowsServiceManager.IsServiceRunning())
            {
                throw new InvalidOperationException("无法停止 AlreLixService，升级已安全中止。");
            }
        }

        onProgress?.Invoke("等待服务进程退出...");
        WaitUntilNoProcess("AlreLix.Service", TimeSpan.FromSeconds(10));

        onProgress?.Invoke("正在退出桌面客户端进程...");
        StartupManager.TerminateClient();

        onProgress?.Invoke("等待客户端进程退出...");
        WaitUntilNoProcess("AlreLix.Client", TimeSpan.FromSeconds(5));

        // WaitUntilNoProcess gives no result, so this final lookup decides whether to abort.
        var serviceAlive = Process.GetProcessesByName("AlreLix.Service");
        var clientAlive = Process.GetProcessesByName("AlreLix.Client");
        bool anyAlive = serviceAlive.Length > 0 || clientAlive.Length > 0;

        foreach (var p in serviceAlive) p.Dispose();
        foreach (var p in clientAlive) p.Dispose();

        if (anyAlive)
        {
            throw new InvalidOperationException("AlreLix 进程仍在运行，无法安全替换核心文件，升级已中止。");
        }
    }

    /// <summary>
    /// Polls every 200 ms and returns early once no process has that name. On timeout it returns
    /// silently, leaving the caller to check again. A 10 s timeout allows about 50 polls.
    /// </summary>
    public static void WaitUntilNoProcess(string processName, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            var procs = Process.GetProcessesByName(processName);
            if (procs.Length == 0) return;
            foreach (var p in procs) p.Dispose();
            System.Threading.Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Progress runs from 0.05 to 0.8. The calling step owns the rest of the range.
    /// </summary>
    public void DeployBinaries(Action<string, double>? onProgress = null)
    {
        onProgress?.Invoke("正在静默停止现有运行进程并释放文件锁...", 0.05);
        // Every message from the quiesce step is reported at the same 0.1 fraction.
        QuiesceExistingInstallationOrThrow(msg => onProgress?.Invoke(msg, 0.1));

        Directory.CreateDirectory(InstallDir);
        Directory.CreateDirectory(ServiceDir);
        Directory.CreateDirectory(ClientDir);

        onProgress?.Invoke("正在提取核心程序包...", 0.2);

        // 检查是否有嵌套资源的 Zip 包 (单文件无安装包模式)
        var assembly = Assembly.GetExecutingAssembly();
        // The embedded payload is preferred. The Resources\payload.zip next to the executable is
        // used only when the resource is absent.
        using (var resourceStream = assembly.GetManifestResourceStream("AlreLix.Setup.Resources.payload.zip"))
        {
            if (resourceStream != null)
            {
                using (var archive = new ZipArchive(resourceStream, ZipArchiveMode.Read))
                {
                    // total counts folder entries too, so the fraction reaches 0.8 only at the
                    // last entry. With 10 entries, the 5th reports 0.2 + 0.6 × 5 / 10 = 0.5.
                    int total = archive.Entries.Count;
                    int current = 0;
                    foreach (var entry in archive.Entries)
                    {
                        current++;
                        // Directory entries have an empty Name. They are skipped, and the folders
                        // are made from each file's path below instead.
                        if (string.IsNullOrEmpty(entry.Name)) continue; // 文件夹

                        string destPath;
                        // The prefix test ignores case. "Service/x.dll" goes to ServiceDir\x.dll,
                        // "Client/…" to ClientDir, and anything else is kept relative to
                        // InstallDir.
                        if (entry.FullName.StartsWith("Service/", StringComparison.OrdinalIgnoreCase))
                        {
                            string relative = entry.FullName["Service/".Length..];
                            destPath = Path.Combine(ServiceDir, relative);
                        }
                        else if (entry.FullName.StartsWith("Client/", StringComparison.OrdinalIgnoreCase))
                        {
                            string relative = entry.FullName["Client/".Length..];
                            destPath = Path.Combine(ClientDir, relative);
                        }
                        else
                        {
                            destPath = Path.Combine(InstallDir, entry.FullName);
                        }

                        // Creates nested folders that no skipped directory entry produced.
                        string? dir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // Overwrites existing files, which is why the processes holding them must
                        // already be stopped.
                        entry.ExtractToFile(destPath, true);
                        onProgress?.Invoke($"正在部署: {entry.Name}", 0.2 + (0.6 * current / total));
                    }
                }
            }
            else
            {
                // 备选方案：检查外部目录 (开发模式)
                var appDir = AppDomain.CurrentDomain.BaseDirectory;
                var externalZip = Path.Combine(appDir, "Resources", "payload.zip");
                if (File.Exists(externalZip))
                {
                    // This fallback extracts everything in one call and reports no per-file
                    // progress.
                    ZipFile.ExtractToDirectory(externalZip, InstallDir, overwriteFiles: true);
                }
                else
                {
                    // With neither an embedded nor an external payload, deployment stops here
                    // after the processes have been stopped.
                    throw new FileNotFoundException("未在安装程序中找到内嵌核心组件包 (payload.zip)。");
                }
            }
        }

        // 复制自己作为卸载程序
        var currentExe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        // Copies this executable to InstallDir\Uninstall.exe. A copy failure is swallowed, so
        // deployment still completes without the uninstaller.
        if (!string.IsNullOrEmpty(currentExe) && File.Exists(currentExe))
        {
            string uninstallDest = Path.Combine(InstallDir, "Uninstall.exe");
            try
            {
                File.Copy(currentExe, uninstallDest, true);
            }
            catch { }
        }

        onProgress?.Invoke("核心文件部署完成", 0.8);
    }
}
