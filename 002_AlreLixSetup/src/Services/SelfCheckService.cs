/*
 * Checks whether an install is working. It first confirms the service is running, then polls a
 * health-status JSON file written elsewhere until a fresh snapshot appears or the time runs out,
 * and folds the snapshot's flags into a report with a readable summary.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;
using AlreLix.Shared.Models;

namespace AlreLix.Setup.Services;

public class SelfCheckReport
{
    public bool ServiceRunning { get; set; }
    public bool ClientRunning { get; set; }
    public bool PipeConnected { get; set; }
    public string? Details { get; set; }
    public bool AllPassed { get; set; }
    public DeviceHealthReportDto? HealthReport { get; set; }
}

public class SelfCheckService
{
    /// <summary>
    /// A null className falls back to the same default the parameter declares.
    /// </summary>
    public async Task<SelfCheckReport> RunSelfCheckAsync(string? className = "班级终端", string? customHealthPath = null, int timeoutSeconds = 15)
    {
        className ??= "班级终端";
        var report = new SelfCheckReport();

        // 0. 确认服务存活
        report.ServiceRunning = WindowsServiceManager.IsServiceRunning();
        // Whether the client is running is recorded for the report, but it does not decide
        // AllPassed.
        var cProcs = Process.GetProcessesByName("AlreLix.Client");
        report.ClientRunning = cProcs.Length > 0;
        foreach (var p in cProcs) p.Dispose();

        // Without the service no snapshot is expected, so the method returns before polling.
        if (!report.ServiceRunning)
        {
            report.AllPassed = false;
            report.Details = "自检未通过：AlreLix Windows Service 守护进程未运行。";
            return report;
        }

        // Defaults to health_status.json in the common application data AlreLix folder.
        string healthPath = customHealthPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "health_status.json");

        var sw = Stopwatch.StartNew();
        DeviceHealthReportDto? healthDto = null;

        // Checks every 500 ms. Read or parse errors, including a file caught mid-write, just lead
        // to another try.
        while (sw.Elapsed < TimeSpan.FromSeconds(timeoutSeconds))
        {
            if (File.Exists(healthPath))
            {
                try
                {
                    string json = await File.ReadAllTextAsync(healthPath);
                    var tempDto = JsonSerializer.Deserialize<DeviceHealthReportDto>(json);
                    // A snapshot counts only if CheckedAtUtc is under 30 s old, so a leftover file
                    // from an earlier run is not accepted.
                    if (tempDto != null && (DateTimeOffset.UtcNow - tempDto.CheckedAtUtc) < TimeSpan.FromSeconds(30))
                    {
                        healthDto = tempDto;
                        break;
                    }
                }
                catch { }
            }
            await Task.Delay(500);
        }

        report.HealthReport = healthDto;

        if (healthDto == null)
        {
            report.AllPassed = false;
            report.Details = "全链路健康检查未通过：未能在15秒内获取到有效的最近健康快照（文件缺失或已过期）。";
            return report;
        }

        report.PipeConnected = healthDto.PipeOk;
        // Passing requires the literal status "Healthy" plus every subsystem flag to be true. One
        // false flag selects the detailed failure message.
        bool allPassed = report.ServiceRunning
                         && healthDto.OverallStatus == "Healthy"
                         && healthDto.PipeOk
                         && healthDto.ClientConnected
                         && healthDto.SignalROk
                         && healthDto.HttpsOk
                         && healthDto.TtsOk;

        report.AllPassed = allPassed;

        if (allPassed)
        {
            report.Details = $"全链路健康检查通过：【{className}】后台服务已连接云端，本地 IPC 与 TTS 语音引擎均就绪。";
        }
        else
        {
            report.Details = $"全链路健康检查未完全通过: Overall={healthDto.OverallStatus}, Pipe={healthDto.PipeOk}, Client={healthDto.ClientConnected}, SignalR={healthDto.SignalROk}, Https={healthDto.HttpsOk}, TTS={healthDto.TtsOk}";
        }

        return report;
    }
}
