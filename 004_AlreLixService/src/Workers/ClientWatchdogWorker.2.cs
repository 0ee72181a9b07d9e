/*
 * Keeps a client process alive in an interactive user session. After a 3-second start delay, each
 * cycle picks a session that has a user token, pings the client through the pipe server, and
 * checks the age of its last heartbeat. A fresh heartbeat ends the cycle and clears the failure
 * counters. If the heartbeat is stale or the pipe is disconnected, the worker relaunches at once
 * when no client process runs in that session. Otherwise it waits for three stale cycles, then
 * kills and relaunches. Recovery runs under a non-blocking lock, and each failed recovery pushes
 * the next attempt back by a growing backoff.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlreLix.Service.Ipc;
using AlreLix.Service.Services;

namespace AlreLix.Service.Workers;

public class ClientWatchdogWorker : BackgroundService
{
    private readonly ILogger<ClientWatchdogWorker> _logger;
    private readonly NamedPipeServer _pipeServer;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Counts consecutive stale cycles while a client process exists. Reaching HungThreshold (3)
    /// triggers a kill and relaunch, which with the 3-second interval is about 6 seconds after the
    /// first stale cycle.
    /// </summary>
    private int _failureCount = 0;
    /// <summary>
    /// Counts consecutive failed recoveries and selects the step in GetRecoveryBackoff. Only
    /// RecordRecoverySuccess resets it.
    /// </summary>
    private int _recoveryFailureCount = 0;
    private const int HungThreshold = 3;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint phToken);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// With a count of one and WaitAsync(0), an overlapping recovery returns at once instead of
    /// queuing.
    /// </summary>
    private readonly SemaphoreSlim _recoveryLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// MinValue means no backoff is in force. A failed recovery sets this to now plus the backoff,
    /// and recovery is skipped until that time.
    /// </summary>
    private DateTime _nextRecoveryAllowedUtc = DateTime.MinValue;
    private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(3);
    private readonly TimeSpan _heartbeatTimeout = TimeSpan.FromSeconds(15);

    public ClientWatchdogWorker(ILogger<ClientWatchdogWorker> logger, NamedPipeServer pipeServer, IConfiguration configuration)
    {
        _logger = logger;
        _pipeServer = pipeServer;
        _configuration = configuration;
    }

    /// <summary>
    /// The first failure waits 5 s, the second 10 s, and the third and later 30 s.
    /// RecordRecoveryFailure increments the count before calling here, so the count is at least 1.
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
        _nextRecoveryAllowedUtc = DateTime.UtcNow + backoff;

        _logger.LogWarning("[ClientWatchdog] Recovery failed #{Count}, next attempt in {Seconds}s",
            _recoveryFailureCount, (int)backoff.TotalSeconds);
    }

    /// <summary>
    /// Clearing both counters and the deadline means the next stale heartbeat starts counting from
    /// 1 again.
    /// </summary>
    private void RecordRecoverySuccess()
    {
        _recoveryFailureCount = 0;
        _nextRecoveryAllowedUtc = DateTime.MinValue;
        _failureCount = 0;
        _logger.LogInformation("[ClientWatchdog] pong received, recovery successful");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ClientWatchdogWorker started. Initializing Client lifecycle monitoring...");
        
        await Task.Delay(3000, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A cancellation from inside a cycle, such as a cancelled delay during recovery,
                // ends the loop. Other exceptions are logged and the next cycle still runs.
                await MonitorClientLifecycleAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ClientWatchdogWorker cycle.");
            }

            // This delay is outside the try, so a cancellation here throws out of ExecuteAsync and
            // the final log line is skipped.
            await Task.Delay(_checkInterval, stoppingToken);
        }

        _logger.LogInformation("ClientWatchdogWorker stopped.");
    }

    private async Task MonitorClientLifecycleAsync(CancellationToken stoppingToken)
    {
        // When no session has a user token, nothing is checked or launched, and activeSessionId is
        // uint.MaxValue.
        if (!HasActiveUserSession(out uint activeSessionId))
        {
            _logger.LogInformation("[ClientWatchdog] 无活动用户 Session，暂不启动 (ActiveConsoleSessionId={SessionId})", activeSessionId);
            return;
        }

        // Only clients in the chosen session count. A process whose SessionId cannot be read is
        // left out instead of failing the cycle.
        var allProcesses = Process.GetProcessesByName("AlreLix.Client");
        var targetProcesses = allProcesses
            .Where(p =>
            {
                try { return p.SessionId == (int)activeSessionId; }
                catch { return false; }
            })
            .ToList();

        // Every Process returned by GetProcessesByName is disposed once this cycle is done with it.
        try
        {
            bool isConnected = _pipeServer.IsClientConnected;
            // The age is read before this cycle's ping, so a pong to that ping only counts in a
            // later cycle.
            TimeSpan heartbeatAge = DateTimeOffset.UtcNow - _pipeServer.LastClientHeartbeatUtc;

            if (isConnected)
            {
                await _pipeServer.SendPingAsync();

                // For example, a heartbeat 10 s old counts as healthy, while one 16 s old falls
                // through to recovery even though the pipe is connected.
                if (heartbeatAge < _heartbeatTimeout)
                {
                    // Success is recorded only after an earlier failure, so healthy cycles do not
                    // log every 3 seconds.
                    if (_failureCount > 0 || _recoveryFailureCount > 0)
                    {
                        RecordRecoverySuccess();
                    }
                    return;
                }
            }

            // Backoff applies to both the dead and the hung paths. While it lasts, _failureCount
            // does not grow.
            if (DateTime.UtcNow < _nextRecoveryAllowedUtc)
            {
                _logger.LogDebug("[ClientWatchdog] Recovery in backoff until {AllowedUtc}. Skipping recovery this cycle.", _nextRecoveryAllowedUtc);
                return;
            }

            // With no process to kill, the client is relaunched at once and the stale count
            // restarts.
            if (targetProcesses.Count == 0)
            {
                _logger.LogWarning("[ClientWatchdog] Client process does not exist in Session {SessionId}. Recovering Dead client...", activeSessionId);
                _failureCount = 0;
                await RecoverClientAsync(activeSessionId, false, targetProcesses, stoppingToken);
            }
            else
            {
                // Stale cycles 1 and 2 only log. The third calls recovery. A failed recovery does
                // not reset this count, so each later stale cycle outside backoff retries
                // recovery.
                _failureCount++;
                if (_failureCount < HungThreshold)
                {
                    _logger.LogWarning("[ClientWatchdog] heartbeat timeout {Count}/3", _failureCount);
                }
                else
                {
                    _logger.LogWarning("[ClientWatchdog] heartbeat timeout 3/3, client considered hung");
                    await RecoverClientAsync(activeSessionId, true, targetProcesses, stoppingToken);
                }
            }
        }
        finally
        {
            foreach (var p in allProcesses) p.Dispose();
        }
    }

    /// <summary>
    /// Optionally kills the hung clients, finds the executable, launches it with a fresh nonce,
    /// registers the launched process with the pipe server, then polls for a connection and a pong.
    /// Every failure path calls RecordRecoveryFailure, and success calls RecordRecoverySuccess.
    /// </summary>
    private async Task RecoverClientAsync(uint activeSessionId, bool isHung, List<Process> targetProcesses, CancellationToken stoppingToken)
    {
        // If another recovery holds the lock, this call returns without changing any counter or
        // backoff.
        bool acquired = await _recoveryLock.WaitAsync(0, stoppingToken);
        if (!acquired) return;

        try
        {
            if (isHung)
            {
                _pipeServer.InvalidateAuthorization();
                foreach (var p in targetProcesses)
                {
                    try
                    {
                        _logger.LogWarning("[ClientWatchdog] terminating hung client PID={Pid} SessionId={SessionId}",
                            p.Id, p.SessionId);
                        // A failure to kill one process is logged and the loop moves on. The
                        // relaunch goes ahead even if a process has not exited within 5 s.
                        p.Kill();
                        
                        if (p.WaitForExit(5000))
                        {
                            _logger.LogInformation("[ClientWatchdog] client process exited");
                        }
                        else
                        {
                            _logger.LogWarning("[ClientWatchdog] client PID={Pid} did not exit within 5s", p.Id);
                        }
                    }
                    catch (Exception ex) 
                    { 
                        _logger.LogError(ex, "[ClientWatchdog] Failed to terminate client PID={Pid}", p.Id); 
                    }
                }
            }

            string? clientExePath = FindClientExecutable();
            // A missing executable counts as a failed recovery, so backoff applies before the next
            // search.
            if (string.IsNullOrEmpty(clientExePath) || !File.Exists(clientExePath))
            {
                _logger.LogError("AlreLix.Client.exe not found. Unable to auto-recover.");
                RecordRecoveryFailure();
                return;
            }

            // This also runs on the dead-client path, which skips the block above.
            _pipeServer.InvalidateAuthorization();

            // The "N" format gives 32 hex digits without hyphens, and a new value is made for
            // every launch.
            var recoveryNonce = Guid.NewGuid().ToString("N");
            var (launched, processId, launchSessionId, clientExeFullPath) = SessionLauncher.LaunchProcessInActiveUserSession(
                clientExePath, recoveryNonce, _logger);

            // The launch counts as failed unless it reports success, a positive process ID and a
            // non-empty path, because these values go to SetAuthorizedClient.
            if (!launched || processId <= 0 || string.IsNullOrEmpty(clientExeFullPath))
            {
                _logger.LogError("[ClientWatchdog] SessionLauncher failed to securely launch Client with PID in session {SessionId}. Triggering backoff recovery.", activeSessionId);
                RecordRecoveryFailure();
                return;
            }

            // The session ID recorded here comes from the launcher, not from activeSessionId.
            _pipeServer.SetAuthorizedClient(clientExeFullPath, processId, launchSessionId);

            // Each of the 30 rounds waits 500 ms. A connected round also sends a ping, waits
            // another 500 ms and needs a heartbeat under 5 s old. A client that never connects is
            // given up after about 15 s.
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(500, stoppingToken);
                if (_pipeServer.IsClientConnected)
                {
                    await _pipeServer.SendPingAsync();
                    await Task.Delay(500, stoppingToken);

                    var recoveryAge = DateTimeOffset.UtcNow - _pipeServer.LastClientHeartbeatUtc;
                    if (recoveryAge < TimeSpan.FromSeconds(5))
                    {
                        RecordRecoverySuccess();
                        return;
                    }
                }
            }

            _logger.LogWarning("[ClientWatchdog] Client launched but pipe/pong was not received within timeout.");
            // Reached when polling ends without a fresh heartbeat. The launched process is left
            // running.
            RecordRecoveryFailure();
        }
        finally
        {
            // Releasing in finally means a cancelled delay cannot leave the lock held, which would
            // block every later recovery.
            _recoveryLock.Release();
        }
    }

    /// <summary>
    /// Uses the console session when its user token can be obtained; uint.MaxValue from
    /// WTSGetActiveConsoleSessionId means there is no console session. Otherwise it probes session
    /// IDs 1 to 32 and takes the first one that yields a token. Each token handle is closed at
    /// once, because only the success of the call is used.
    /// </summary>
    private bool HasActiveUserSession(out uint activeSessionId)
    {
        activeSessionId = WTSGetActiveConsoleSessionId();
        if (activeSessionId != uint.MaxValue && WTSQueryUserToken(activeSessionId, out nint hToken))
        {
            CloseHandle(hToken);
            return true;
        }

        for (uint sid = 1u; sid <= 32u; sid++)
        {
            if (WTSQueryUserToken(sid, out hToken))
            {
                CloseHandle(hToken);
                activeSessionId = sid;
                return true;
            }
        }

        activeSessionId = uint.MaxValue;
        return false;
    }

    /// <summary>
    /// Searches the configured AlreLix:ClientExePath first, then the Program Files install folder,
    /// then four paths relative to the service's base directory. The first file that exists wins,
    /// and null means none was found.
    /// </summary>
    private string? FindClientExecutable()
    {
        string? configPath = _configuration["AlreLix:ClientExePath"];
        if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
        {
            return configPath;
        }

        string installedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "AlreLix", "Client", "AlreLix.Client.exe");
        if (File.Exists(installedPath)) return installedPath;

        string baseDir = AppContext.BaseDirectory;
        // The first two paths climb five levels to a sibling client build folder. The others look
        // one level up or in the base directory itself.
        string[] devPaths = new[]
        {
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "AlreLix.Client", "bin", "Debug", "net8.0-windows", "AlreLix.Client.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "AlreLix.Client", "bin", "Release", "net8.0-windows", "win-x64", "AlreLix.Client.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "AlreLix.Client", "AlreLix.Client.exe")),
            Path.GetFullPath(Path.Combine(baseDir, "AlreLix.Client.exe"))
        };
        
        foreach (var p in devPaths)
        {
            if (File.Exists(p)) return p;
        }

        return null;
    }
}
