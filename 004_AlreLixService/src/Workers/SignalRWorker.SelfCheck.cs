/*
 * Two diagnostic routines on the background worker probe the device's connections and local
 * environment. RunSelfCheckAsync builds an ordered list of named check items (service, SignalR,
 * HTTPS ping with clock skew, named pipe, client process, TTS), rolls them up to Pass, Warn or
 * Fail, returns the result and posts a copy to the server in a fire-and-forget task.
 * RunHealthCheckAsync fills a flat report of booleans, derives Offline, Degraded or Healthy, and
 * saves it through SaveHealthStatusAsync before returning it. Both read the shared worker fields
 * _credentials, _serverBaseUrl, _hubConnection and _pipeServer, and both send the pipe-based TTS
 * probe only when a pipe client is connected.
 */
using AlreLix.Service.Ipc;
using AlreLix.Shared.Models;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlreLix.Service.Workers;

public partial class SignalRWorker : BackgroundService
{
    /// <summary>
    /// Runs the checks in a fixed order, and later checks reuse earlier outcomes: pipeConnected
    /// feeds both the client and the TTS items. The HTTPS section adds exactly two items, HTTPS and
    /// Clock, on each of its three paths (success, error status, exception).
    /// </summary>
    private async Task<DeviceSelfCheckResultDto> RunSelfCheckAsync(DeviceSelfCheckRequestDto req)
    {
        var checkTime = DateTimeOffset.UtcNow;
        // Substring applies only to the generated string, not to a supplied id. With a 13-digit
        // millisecond timestamp the 49-character text "sc_" + 13 digits + "_" + 32 hex is cut to
        // 24, keeping 7 hex characters.
        var selfCheckId = req?.SelfCheckId ?? $"sc_{checkTime.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}".Substring(0, 24);
        // "sc_corr_" plus 32 hex characters is 40 long, so the cut to 20 keeps 12 hex characters.
        var correlationId = req?.CorrelationId ?? $"sc_corr_{Guid.NewGuid():N}".Substring(0, 20);
        var deviceId = _credentials?.DeviceId ?? "unknown";

        var checks = new List<SelfCheckItemDto>();
        // Reported as Pass unconditionally with zero latency, so this item can never lower the
        // overall status.
        checks.Add(new SelfCheckItemDto
        {
            Name = "Service",
            Status = SelfCheckStatus.Pass,
            Code = "SERVICE_RUNNING",
            Summary = "Windows Service daemon running normally",
            LatencyMs = 0
        });

        // 1. SignalR connection check
        bool signalrConnected = _hubConnection?.State == HubConnectionState.Connected;
        // A null hub connection compares unequal to Connected, giving Fail and a summary with an
        // empty state.
        checks.Add(new SelfCheckItemDto
        {
            Name = "SignalR",
            Status = signalrConnected ? SelfCheckStatus.Pass : SelfCheckStatus.Fail,
            Code = signalrConnected ? "SIGNALR_CONNECTED" : "SIGNALR_DISCONNECTED",
            Summary = $"SignalR state: {_hubConnection?.State}",
            LatencyMs = null
        });

        // 2. HTTPS ping check
        try
        {
            using var httpClient = new HttpClient();
            // The lifted comparison is false when req is null, so a missing request or a
            // TimeoutSeconds of zero or less falls back to 5 seconds; req is only dereferenced
            // once the comparison proved it non-null.
            httpClient.Timeout = TimeSpan.FromSeconds(req?.TimeoutSeconds > 0 ? req.TimeoutSeconds : 5);
            if (_credentials != null)
            {
                // Without credentials the ping is sent with no device headers at all.
                httpClient.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
                httpClient.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);
            }

            // GetAsync by default completes after the body is buffered, so the measured latency
            // includes reading the response content.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var response = await httpClient.GetAsync($"{_serverBaseUrl}/api/device/ping");
            sw.Stop();
            var latencyMs = sw.ElapsedMilliseconds;

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                DateTimeOffset? serverUtcTime = null;
                try
                {
                    // Any parse failure is swallowed, leaving serverUtcTime null, which yields the
                    // Warn CLOCK_UNKNOWN item below.
                    using var doc = System.Text.Json.JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("serverUtc", out var serverUtcProp) && serverUtcProp.TryGetDateTimeOffset(out var parsed))
                    {
                        serverUtcTime = parsed;
                    }
                }
                catch { }

                // Code stays HTTPS_OK even when slow; only Status varies: 850 ms is Pass, 1500 ms
                // is Warn, 3200 ms is Fail.
                checks.Add(new SelfCheckItemDto
                {
                    Name = "HTTPS",
                    Status = latencyMs < 1000 ? SelfCheckStatus.Pass : (latencyMs < 3000 ? SelfCheckStatus.Warn : SelfCheckStatus.Fail),
                    Code = "HTTPS_OK",
                    Summary = $"HTTPS ping latency: {latencyMs}ms",
                    LatencyMs = latencyMs
                });

                if (serverUtcTime.HasValue)
                {
                    // Measured after the response arrives, so the skew also contains the request's
                    // transit time; Math.Abs treats a fast or slow local clock alike. Example:
                    // server 4000 ms behind gives Warn with CLOCK_SKEW_DETECTED.
                    var skewMs = Math.Abs((DateTimeOffset.UtcNow - serverUtcTime.Value).TotalMilliseconds);
                    checks.Add(new SelfCheckItemDto
                    {
                        Name = "Clock",
                        Status = skewMs < 3000 ? SelfCheckStatus.Pass : (skewMs < 10000 ? SelfCheckStatus.Warn : SelfCheckStatus.Fail),
                        Code = skewMs < 3000 ? "CLOCK_SYNCHRONIZED" : (skewMs < 10000 ? "CLOCK_SKEW_DETECTED" : "CLOCK_DRIFT_CRITICAL"),
                        Summary = $"Clock offset: {skewMs:F0}ms",
                        LatencyMs = (long)skewMs
                    });
                }
                else
                {
                    checks.Add(new SelfCheckItemDto
                    {
                        Name = "Clock",
                        Status = SelfCheckStatus.Warn,
                        Code = "CLOCK_UNKNOWN",
                        Summary = "Server did not provide serverUtc timestamp",
                        LatencyMs = null
                    });
                }
            }
            else
            {
                // A non-success status still reports the measured latency, and the clock check is
                // marked Skipped since no server time was read.
                checks.Add(new SelfCheckItemDto
                {
                    Name = "HTTPS",
                    Status = SelfCheckStatus.Fail,
                    Code = "HTTPS_HTTP_ERROR",
                    Summary = $"HTTPS ping returned {(int)response.StatusCode} {response.StatusCode}",
                    LatencyMs = latencyMs
                });
                checks.Add(new SelfCheckItemDto
                {
                    Name = "Clock",
                    Status = SelfCheckStatus.Skipped,
                    Code = "CLOCK_SKIPPED",
                    Summary = "Clock check skipped due to HTTPS failure",
                    LatencyMs = null
                });
            }
        }
        catch (Exception ex)
        {
            // Reached on timeouts and connection failures as well; the HttpClient is still
            // disposed by its using declaration.
            checks.Add(new SelfCheckItemDto
            {
                Name = "HTTPS",
                Status = SelfCheckStatus.Fail,
                Code = "HTTPS_EXCEPTION",
                Summary = $"HTTPS ping error: {ex.Message}",
                LatencyMs = null
            });
            checks.Add(new SelfCheckItemDto
            {
                Name = "Clock",
                Status = SelfCheckStatus.Skipped,
                Code = "CLOCK_SKIPPED",
                Summary = "Clock check skipped due to HTTPS exception",
                LatencyMs = null
            });
        }

        // 3. Named Pipe check
        bool pipeConnected = _pipeServer.IsClientConnected;
        // A missing pipe client is only a Warn here, but it also decides the client and TTS items
        // below.
        checks.Add(new SelfCheckItemDto
        {
            Name = "IPC",
            Status = pipeConnected ? SelfCheckStatus.Pass : SelfCheckStatus.Warn,
            Code = pipeConnected ? "PIPE_CONNECTED" : "PIPE_DISCONNECTED",
            Summary = pipeConnected ? "Named Pipe connected" : "Named Pipe client not connected",
            LatencyMs = null
        });

        // 4. WPF Client Process check
        var clientProc = Process.GetProcessesByName("AlreLix.Client");
        // The count is taken before the Process objects are disposed, so disposal does not affect
        // the result.
        bool clientRunning = clientProc.Length > 0;
        foreach (var p in clientProc) p.Dispose();
        SelfCheckStatus clientStatus;
        string clientCode, clientSummary;

        // Running with pipe is Pass, running without pipe is Warn, and a stopped process is Fail
        // whatever the pipe state.
        if (clientRunning && pipeConnected)
        {
            clientStatus = SelfCheckStatus.Pass;
            clientCode = "CLIENT_ACTIVE";
            clientSummary = "WPF client UI active and responsive";
        }
        else if (clientRunning && !pipeConnected)
        {
            clientStatus = SelfCheckStatus.Warn;
            clientCode = "CLIENT_UNRESPONSIVE";
            clientSummary = "WPF process running but IPC not connected";
        }
        else
        {
            clientStatus = SelfCheckStatus.Fail;
            clientCode = "CLIENT_STOPPED";
            clientSummary = "WPF client process not running";
        }

        checks.Add(new SelfCheckItemDto
        {
            Name = "WPF",
            Status = clientStatus,
            Code = clientCode,
            Summary = clientSummary,
            LatencyMs = null
        });

        // 5. TTS engine check
        try
        {
            if (pipeConnected)
            {
                // A null reply within the 3-second window is treated the same as an unavailable
                // engine.
                var ttsResult = await _pipeServer.SendTtsCheckAsync(TimeSpan.FromSeconds(3));
                bool ttsAvailable = ttsResult != null && ttsResult.Available;
                checks.Add(new SelfCheckItemDto
                {
                    Name = "TTS",
                    Status = ttsAvailable ? SelfCheckStatus.Pass : SelfCheckStatus.Warn,
                    Code = ttsAvailable ? "TTS_READY" : "TTS_UNAVAILABLE",
                    Summary = ttsAvailable ? $"TTS engine ready ({ttsResult?.VoiceCount ?? 0} voices)" : "TTS engine not available on WPF client",
                    LatencyMs = null
                });
            }
            else
            {
                checks.Add(new SelfCheckItemDto
                {
                    Name = "TTS",
                    Status = SelfCheckStatus.Warn,
                    Code = "TTS_PIPE_OFFLINE",
                    Summary = "WPF client not connected via IPC to probe TTS synthesizer",
                    LatencyMs = null
                });
            }
        }
        catch (Exception ex)
        {
            checks.Add(new SelfCheckItemDto
            {
                Name = "TTS",
                Status = SelfCheckStatus.Warn,
                Code = "TTS_ERROR",
                Summary = $"TTS check error: {ex.Message}",
                LatencyMs = null
            });
        }

        // Calculate overall status
        var overall = SelfCheckStatus.Pass;
        // Fail outranks Warn; Skipped items count toward neither. Example: one Fail and two Warn
        // items give Fail.
        if (checks.Any(c => c.Status == SelfCheckStatus.Fail))
        {
            overall = SelfCheckStatus.Fail;
        }
        else if (checks.Any(c => c.Status == SelfCheckStatus.Warn))
        {
            overall = SelfCheckStatus.Warn;
        }

        var result = new DeviceSelfCheckResultDto
        {
            SelfCheckId = selfCheckId,
            CorrelationId = correlationId,
            DeviceId = deviceId,
            StartedAtUtc = checkTime,
            CompletedAtUtc = DateTimeOffset.UtcNow,
            OverallStatus = overall,
            Checks = checks
        };

        if (_credentials != null && !string.IsNullOrEmpty(_serverBaseUrl))
        {
            // The upload is discarded and its errors swallowed, so the caller receives result
            // without waiting for it and a failed post leaves no trace.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    httpClient.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
                    httpClient.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);
                    await httpClient.PostAsJsonAsync($"{_serverBaseUrl}/api/device/self-check", result);
                }
                catch { }
            });
        }

        return result;
    }
    /// <summary>
    /// Builds the health report step by step, then sets OverallStatus: missing credentials or
    /// SignalR give Offline; any failed TTS, client, storage, DNS or HTTPS check gives Degraded;
    /// otherwise Healthy. The report is saved before it is returned.
    /// </summary>
    private async Task<DeviceHealthReportDto> RunHealthCheckAsync()
    {
        var now = DateTimeOffset.UtcNow;
        var report = new DeviceHealthReportDto
        {
            ClassId = _credentials?.ClassId ?? "unknown",
            Timestamp = now,
            CheckedAtUtc = now,
            ServiceRunning = true
        };

        // 1. DNS resolution
        try
        {
            // A null or malformed base URL makes the Uri constructor throw, which lands in the
            // catch and sets DnsOk false.
            var host = new Uri(_serverBaseUrl).Host;
            var addrs = await System.Net.Dns.GetHostAddressesAsync(host);
            report.DnsOk = addrs.Length > 0;
        }
        catch (Exception ex)
        {
            report.DnsOk = false;
            _logger.LogWarning(ex, "[SelfCheck] DNS resolution failed for {Url}", _serverBaseUrl);
        }

        // 2. HTTPS connectivity
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(5);
            // Unlike the self-check ping, this request carries no device headers and any
            // non-success status counts as failure.
            var response = await client.GetAsync($"{_serverBaseUrl}/api/health");
            report.HttpsOk = response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            report.HttpsOk = false;
            _logger.LogWarning(ex, "[SelfCheck] HTTPS health check failed for {Url}/api/health", _serverBaseUrl);
        }

        // 3. SignalR connectivity
        report.SignalROk = _hubConnection?.State == HubConnectionState.Connected;

        // 4. Credentials check
        try
        {
            // Credentials are reloaded from the manager rather than taken from the cached
            // _credentials, so this reflects what is stored on disk.
            var creds = _credManager.LoadCredentials();
            report.CredentialsOk = creds != null && !string.IsNullOrWhiteSpace(creds.DeviceId) && !string.IsNullOrWhiteSpace(creds.DeviceToken);
        }
        catch (Exception ex)
        {
            report.CredentialsOk = false;
            _logger.LogWarning(ex, "[SelfCheck] Credentials check failed.");
        }

        // 5. Data directory write test
        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            // A random file name keeps concurrent probes from colliding; a failure in create,
            // write or delete all mark the directory unwritable.
            var tempPath = Path.Combine(dataDir, $".selfcheck-{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(tempPath, "selfcheck_write_probe");
            File.Delete(tempPath);
            report.DataDirectoryWritable = true;
        }
        catch (Exception ex)
        {
            report.DataDirectoryWritable = false;
            _logger.LogWarning(ex, "[SelfCheck] Data directory write test failed.");
        }

        // 6. Local Named Pipe & WPF Client heartbeat status
        report.PipeOk = _pipeServer.IsClientConnected;
        // MinValue means no heartbeat has been seen, reported as age -1 and not connected.
        if (_pipeServer.LastClientHeartbeatUtc != DateTimeOffset.MinValue)
        {
            var age = now - _pipeServer.LastClientHeartbeatUtc;
            report.ClientHeartbeatAgeSeconds = (int)age.TotalSeconds;
            // Both the pipe and a fresh heartbeat are required: an age of 20 seconds with the pipe
            // open still gives false.
            report.ClientConnected = report.PipeOk && age < TimeSpan.FromSeconds(15);
        }
        else
        {
            report.ClientHeartbeatAgeSeconds = -1;
            report.ClientConnected = false;
        }

        // 7. TTS active validation
        if (report.PipeOk)
        {
            var ttsResult = await _pipeServer.SendTtsCheckAsync(TimeSpan.FromSeconds(3));
            report.TtsOk = ttsResult != null && ttsResult.Available;
        }
        else
        {
            report.TtsOk = false;
        }

        // Aggregate Overall Status
        if (!report.CredentialsOk || !report.SignalROk)
            report.OverallStatus = "Offline";
        else if (!report.TtsOk || !report.ClientConnected || !report.DataDirectoryWritable || !report.DnsOk || !report.HttpsOk)
            report.OverallStatus = "Degraded";
        else
            report.OverallStatus = "Healthy";

        // Captures every flag in one line so the saved report can be read without inspecting each
        // field.
        report.DiagnosticMessage = $"Overall={report.OverallStatus}, DNS={report.DnsOk}, HTTPS={report.HttpsOk}, SignalR={report.SignalROk}, Creds={report.CredentialsOk}, Storage={report.DataDirectoryWritable}, Pipe={report.PipeOk}, Client={report.ClientConnected} (age={report.ClientHeartbeatAgeSeconds}s), TTS={report.TtsOk}";

        await SaveHealthStatusAsync(report);
        return report;
    }
}
