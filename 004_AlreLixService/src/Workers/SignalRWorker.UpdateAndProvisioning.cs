/*
 * Runs server-driven device maintenance over HTTP: installing an online update and reporting its
 * progress, renaming the class display name, bootstrapping device credentials and refreshing the
 * device passport. An update holds the shared _updateLock semaphore for its whole run. It
 * downloads a package into a ProgramData staging folder and checks the package's SHA-256 hash, a
 * signature over that hash and the manifest inside the zip. It then hands installation to a
 * separate UpdateAgent process and asks the host to stop. Each update stage is sent through
 * ReportUpdateStatusAsync, which never throws to its caller. Bootstrap sends a persisted
 * installation id from GetOrCreateInstallationId and stores the returned credentials in
 * _credManager and the shared _credentials field, which the other methods read for their
 * X-Device-Id and X-Device-Token headers.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AlreLix.Service.Ipc;
using AlreLix.Service.Services;
using AlreLix.Shared;
using AlreLix.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace AlreLix.Service.Workers
{
    public partial class SignalRWorker : BackgroundService
    {
        /// <summary>
        /// 处理服务器下发的设备在线升级命令
        /// </summary>
        private async Task HandleDeviceUpdateAsync(StartDeviceUpdateCommand? cmd)
        {
            // Every status report URL is keyed by UpdateRunId, so a command without one cannot be
            // reported on and is dropped with only a log entry.
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.UpdateRunId))
            {
                _logger.LogWarning("Received null or empty StartDeviceUpdateCommand.");
                return;
            }

            // WaitAsync(0) tries the semaphore without waiting and returns false at once if
            // another update holds it, so concurrent commands are rejected rather than queued.
            // This check sits outside the try because the finally releases the lock, and a
            // rejected command must not release a lock it never took.
            bool lockAcquired = await _updateLock.WaitAsync(0);
            if (!lockAcquired)
            {
                _logger.LogWarning("Rejecting StartDeviceUpdateCommand {RunId}: another update is already in progress.", cmd.UpdateRunId);
                return;
            }

            try
            {
                _logger.LogInformation(
                    "Processing StartDeviceUpdateCommand: RunId={RunId}, ReleaseId={ReleaseId}, Version={Version}, Sha256={Sha256}, Deadline={Deadline:u}",
                    cmd.UpdateRunId,
                    cmd.ReleaseId,
                    cmd.TargetVersion,
                    cmd.ExpectedSha256,
                    cmd.DeadlineAtUtc);

                // Both the download headers and every status report need credentials, so without
                // them nothing can be reported and the method returns quietly. The finally still
                // releases the lock.
                if (_credentials == null)
                {
                    _logger.LogWarning("Cannot execute update {RunId}: credentials not available.", cmd.UpdateRunId);
                    return;
                }

                // A deadline equal to the current time counts as expired. For example, a deadline
                // of 10:00:00 checked at 10:00:00 is reported as TimedOut. The deadline is checked
                // only here and is not checked again after the download.
                if (cmd.DeadlineAtUtc <= DateTimeOffset.UtcNow)
                {
                    _logger.LogWarning("Rejecting update {RunId}: command already expired at {Deadline:u}", cmd.UpdateRunId, cmd.DeadlineAtUtc);
                    await ReportUpdateStatusAsync(cmd.UpdateRunId, "TimedOut", "UpdateTimeout", "Update command expired before execution.");
                    return;
                }

                // 1. Report Downloading
                await ReportUpdateStatusAsync(cmd.UpdateRunId, "Downloading");

                // 准备路径
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The staging folder is shared by all runs, and each zip is named after its run.
                // For example, run id "r1" gives ...\AlreLix\Updater\staging\r1.zip and
                // ...\AlreLix\Updater\backups\r1. The backup folder is not created here; it is
                // only passed to the agent as --backup-dir.
                var updaterRoot = Path.Combine(programData, "AlreLix", "Updater");
                var stagingDir = Path.Combine(updaterRoot, "staging");
                var backupsDir = Path.Combine(updaterRoot, "backups", cmd.UpdateRunId);
                
                Directory.CreateDirectory(stagingDir);
                var stagingZip = Path.Combine(stagingDir, $"{cmd.UpdateRunId}.zip");

                var downloadUrl = $"{_serverBaseUrl}/api/device/update-releases/{cmd.ReleaseId}/package";
                _logger.LogInformation("Downloading update package from {Url} to {StagingZip}...", downloadUrl, stagingZip);

                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    http.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
                    http.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);

                    // With ResponseHeadersRead the call returns once the headers arrive, and the
                    // body is then streamed to disk by CopyToAsync instead of being buffered in
                    // memory first.
                    using (var resp = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            // The error body is read only for the log. Any non-success status,
                            // including authentication errors, is reported as PackageNotReady.
                            var respBody = await resp.Content.ReadAsStringAsync();
                            _logger.LogError("Download failed for update {RunId}: HTTP {Code} {Body}", cmd.UpdateRunId, resp.StatusCode, respBody);
                            await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "PackageNotReady", $"Download failed: HTTP {resp.StatusCode}");
                            return;
                        }

                        // FileMode.Create truncates a zip left by an earlier attempt with the same
                        // run id, and FileShare.None keeps other handles off the file while it is
                        // written.
                        using (var fs = new FileStream(stagingZip, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await resp.Content.CopyToAsync(fs);
                        }
                    }
                }

                // The FileStream has already been disposed at this point, so the logged length is
                // the final size on disk.
                _logger.LogInformation("Download completed for update {RunId}. Size: {Size} bytes. Starting verification...", cmd.UpdateRunId, new FileInfo(stagingZip).Length);

                // Verify SHA256
                string actualSha256;
                // The hash is recomputed from the file on disk, so it covers exactly the bytes the
                // agent will later unpack. The lowercase hex is compared case-insensitively, so an
                // uppercase expected hash from the server still matches.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(stagingZip))
                {
                    var hashBytes = await sha.ComputeHashAsync(fs);
                    actualSha256 = Convert.ToHexString(hashBytes).ToLowerInvariant();
                }

                if (!string.Equals(actualSha256, cmd.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError("SHA256 hash mismatch for update {RunId}: expected {Expected}, got {Actual}", cmd.UpdateRunId, cmd.ExpectedSha256, actualSha256);
                    await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "InvalidSha256", $"Package SHA256 mismatch: expected {cmd.ExpectedSha256}, got {actualSha256}");
                    try { File.Delete(stagingZip); } catch { }
                    return;
                }

                // Without a configured AlreLix:UpdatePublicKey no package is accepted.
                var pubKey = _config["AlreLix:UpdatePublicKey"];
                // The signature is checked over cmd.ExpectedSha256, not over the computed hash, so
                // it binds the downloaded file only because the hash comparison above has already
                // required the two to be equal; this check must stay after that one. Because of
                // the short-circuit, VerifyHashHex is never called when the key is blank.
                var isValidSignature = !string.IsNullOrWhiteSpace(pubKey) && AlreLix.Shared.Security.UpdatePackageSigner.VerifyHashHex(cmd.ExpectedSha256, cmd.ManifestSignature, pubKey);
                if (!isValidSignature)
                {
                    _logger.LogError("Digital signature verification failed for update {RunId}", cmd.UpdateRunId);
                    await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "InvalidSignature", "Digital signature verification failed.");
                    try { File.Delete(stagingZip); } catch { }
                    return;
                }

                // Zip integrity & manifest parsing
                try
                {
                    // OpenRead throws if the file is not a readable zip; that exception is caught
                    // below and reported as InvalidPackageZip. Only the root manifest.json entry
                    // is read here, and no other entry is inspected.
                    using (var archive = System.IO.Compression.ZipFile.OpenRead(stagingZip))
                    {
                        var manifestEntry = archive.GetEntry("manifest.json");
                        if (manifestEntry == null)
                        {
                            _logger.LogError("manifest.json not found in update package {RunId}", cmd.UpdateRunId);
                            await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "ManifestInvalid", "manifest.json missing in package.");
                            try { File.Delete(stagingZip); } catch { }
                            return;
                        }

                        using (var stream = manifestEntry.Open())
                        {
                            // The manifest is read with default serializer options, so property
                            // names match case-sensitively unless the type's own attributes say
                            // otherwise. FormatVersion must be exactly 1; a JSON "null" document
                            // also fails this check.
                            var manifest = await System.Text.Json.JsonSerializer.DeserializeAsync<UpdateManifestV1>(stream);
                            if (manifest == null || manifest.FormatVersion != 1)
                            {
                                _logger.LogError("Invalid manifest format in package {RunId}", cmd.UpdateRunId);
                                await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "ManifestInvalid", "Invalid manifest format.");
                                try { File.Delete(stagingZip); } catch { }
                                return;
                            }

                            // Arch check
                            string envArch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
                            {
                                System.Runtime.InteropServices.Architecture.X64 => "win-x64",
                                System.Runtime.InteropServices.Architecture.Arm64 => "win-arm64",
                                System.Runtime.InteropServices.Architecture.X86 => "win-x86",
                                _ => "win-x64"
                            };
                            // The host tag comes from the process architecture, not the OS, so a
                            // 32-bit process on 64-bit Windows reports win-x86, and any unlisted
                            // architecture falls back to win-x64. A package tagged "any", or
                            // tagged with the same string ignoring case, passes. For example, an
                            // Arm64 process receiving a "win-x64" package is rejected with
                            // ArchitectureMismatch.
                            if (!string.Equals(manifest.Architecture, "any", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(manifest.Architecture, envArch, StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogError("Package architecture mismatch in update {RunId}: expected {CurrentArch}, got {PkgArch}", cmd.UpdateRunId, envArch, manifest.Architecture);
                                await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "ArchitectureMismatch", $"Package architecture '{manifest.Architecture}' is incompatible with host '{envArch}'.");
                                try { File.Delete(stagingZip); } catch { }
                                return;
                            }
                        }
                    }
                }
                catch (Exception zipEx)
                {
                    // This catch covers everything in the zip block, including JSON errors from a
                    // malformed manifest, and all of them are reported as a corrupted archive.
                    _logger.LogError(zipEx, "Failed to read zip archive for update {RunId}", cmd.UpdateRunId);
                    await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "InvalidPackageZip", $"Corrupted zip archive: {zipEx.Message}");
                    try { File.Delete(stagingZip); } catch { }
                    return;
                }

                // Verified and Installing are sent back to back, so the server sees both before
                // the agent is even located.
                await ReportUpdateStatusAsync(cmd.UpdateRunId, "Verified");

                // 3. Report Installing
                await ReportUpdateStatusAsync(cmd.UpdateRunId, "Installing");

                // 派生 Agent 启动参数
                var updaterAgentDir = Path.Combine(programData, "AlreLix", "Updater");
                // This is the same folder as updaterRoot above, so the agent lives next to the
                // staging and backup folders rather than in the service's own directory, which it
                // is told to replace through --target-dir.
                Directory.CreateDirectory(updaterAgentDir);
                var agentPath = Path.Combine(updaterAgentDir, "AlreLix.UpdateAgent.exe");

                // 复制 Agent 程序到稳定执行路径 (随服务发布的较新 Agent 替换旧副本)
                var sourceAgentPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "AlreLix.UpdateAgent.exe");
                // The agent is copied when no copy exists yet or when the service's bundled copy
                // has a newer last-write time. If the bundled copy is missing, the existing copy,
                // if any, is used unchanged.
                if (!File.Exists(agentPath) || File.GetLastWriteTimeUtc(sourceAgentPath) > File.GetLastWriteTimeUtc(agentPath))
                {
                    if (File.Exists(sourceAgentPath))
                    {
                        File.Copy(sourceAgentPath, agentPath, true);
                    }
                }

                if (File.Exists(agentPath))
                {
                    // The target directory is the running service's own base directory, which is
                    // why the service has to stop before the agent can replace those files.
                    var targetDir = AppDomain.CurrentDomain.BaseDirectory;
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = agentPath,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // ArgumentList quotes each element on its own, so paths containing spaces
                    // reach the agent intact. --wait-pid passes this process's id, and a null
                    // server URL or device id is sent as an empty string.
                    foreach (var arg in new[]
                    {
                        "--run-id", cmd.UpdateRunId,
                        "--target-dir", targetDir,
                        "--staging-zip", stagingZip,
                        "--backup-dir", backupsDir,
                        "--wait-pid", Environment.ProcessId.ToString(),
                        "--service-name", "AlreLixService",
                        "--server-url", _serverBaseUrl ?? string.Empty,
                        "--device-id", _credentials.DeviceId ?? string.Empty,
                        "--target-version", $"{cmd.TargetVersion}"
                    })
                    {
                        startInfo.ArgumentList.Add(arg);
                    }

                    _logger.LogInformation("Launching standalone UpdateAgent: {Path} {Args}", agentPath, string.Join(" ", startInfo.ArgumentList));
                    // The launched process is not awaited or checked. From here on, no further
                    // status for this run is reported by this method.
                    Process.Start(startInfo);
                    
                    _logger.LogInformation("AlreLix.UpdateAgent launched successfully. Stopping main service daemon to release file locks...");
                    // If _hostLifetime is null, no shutdown is requested and the service keeps
                    // running while the agent works. Either way the method then returns and the
                    // finally releases the lock.
                    _hostLifetime?.StopApplication();
                }
                else
                {
                    // The staged zip is left on disk on this path.
                    _logger.LogWarning("UpdateAgent binary not found at {AgentPath}. Update not installed.", agentPath);
                    await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "UpdateAgentNotFound", "UpdateAgent binary not found.");
                }
            }
            catch (Exception ex)
            {
                // This catches download, file I/O, copy and process-start errors, including HTTP
                // timeouts, and reports them all as UpdateExecutionError with the exception
                // message.
                _logger.LogError(ex, "Unexpected error executing update {RunId}", cmd.UpdateRunId);
                await ReportUpdateStatusAsync(cmd.UpdateRunId, "Failed", "UpdateExecutionError", ex.Message);
            }
            finally
            {
                // This runs on every path taken after the lock was acquired, including each early
                // return above.
                _updateLock.Release();
            }
        }

        /// <summary>
        /// Best-effort status POST. It sends nothing when credentials or the base URL are missing,
        /// only logs the HTTP status code without retrying on failure, and turns exceptions into
        /// warnings so the update flow is never interrupted by a failed report.
        /// </summary>
        private async Task ReportUpdateStatusAsync(string runId, string status, string? errorCode = null, string? errorMessage = null)
        {
            if (_credentials == null || string.IsNullOrWhiteSpace(_serverBaseUrl))
            {
                return;
            }

            try
            {
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    http.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
                    http.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);

                    var req = new DeviceUpdateReportRequest
                    {
                        Status = status,
                        ErrorCode = errorCode,
                        ErrorMessage = errorMessage
                    };

                    var reportUrl = $"{_serverBaseUrl}/api/device/update-runs/{runId}/status";
                    var resp = await http.PostAsJsonAsync(reportUrl, req);
                    _logger.LogInformation("[UpdateStatus] Reported status {Status} for run {RunId} (HTTP {Code})", status, runId, (int)resp.StatusCode);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[UpdateStatus] Failed to report status {Status} for run {RunId}", status, runId);
            }
        }
        /// <summary>
        /// Returns a per-machine id kept in ProgramData\AlreLix\installer_state.json. A stored id
        /// is reused only if it starts with "inst_" and is at most 50 characters long. A new id is
        /// "inst_" plus a 36-character D-format GUID, 41 characters in all, so it passes that check
        /// the next time it is read. If anything outside the inner JSON catch fails, for example a
        /// directory or write error, a fresh id is returned without being saved, so each such call
        /// gives a different id.
        /// </summary>
        private string GetOrCreateInstallationId()
        {
            try
            {
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var configDir = Path.Combine(programData, "AlreLix");
                Directory.CreateDirectory(configDir);
                var stateFile = Path.Combine(configDir, "installer_state.json");

                if (File.Exists(stateFile))
                {
                    // A malformed state file is replaced below by one holding a new id.
                    try
                    {
                        var content = File.ReadAllText(stateFile);
                        using var doc = JsonDocument.Parse(content);
                        // Both camelCase and PascalCase names are accepted, so the PascalCase file
                        // written below is read back. If the root is not an object or the value is
                        // not a string, the exception thrown is not a JsonException; it reaches
                        // the outer catch, which returns an unsaved id.
                        if (doc.RootElement.TryGetProperty("installationId", out var idEl) ||
                            doc.RootElement.TryGetProperty("InstallationId", out idEl))
                        {
                            var id = idEl.GetString();
                            if (!string.IsNullOrWhiteSpace(id) && id.StartsWith("inst_") && id.Length <= 50)
                            {
                                return id;
                            }
                        }
                    }
                    catch (JsonException) { }
                }

                // Rewriting the file replaces its whole content, so any other fields it held are
                // dropped and ShortcutsCreated is set to false.
                var newId = $"inst_{Guid.NewGuid():D}";
                var newContent = JsonSerializer.Serialize(new { InstallationId = newId, ShortcutsCreated = false }, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(stateFile, newContent);
                return newId;
            }
            catch
            {
                return $"inst_{Guid.NewGuid():D}";
            }
        }

        /// <summary>
        /// Returns a success flag and a message for display. The server is updated first, and only
        /// after it succeeds is the local credential file changed and IPC clients told of the new
        /// name, so a rejected rename leaves local state as it was.
        /// </summary>
        private async Task<(bool, string)> ExecuteUpdateClassNameAsync(UpdateClassNameRequestDto req)
        {
            if (_credentials == null || string.IsNullOrEmpty(_credentials.DeviceId) || string.IsNullOrEmpty(_credentials.DeviceToken))
            {
                return (false, "设备尚未激活，无法修改班级名称");
            }

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                client.DefaultRequestHeaders.Add("X-Device-Id", _credentials.DeviceId);
                client.DefaultRequestHeaders.Add("X-Device-Token", _credentials.DeviceToken);

                var url = $"{_serverBaseUrl}/api/device/class-name";
                var updateReq = new { className = req.ClassName };
                var response = await client.PutAsJsonAsync(url, updateReq);
                // The body is read before the status check so it is also available for parsing an
                // error message.
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // 本地持久化
                    _credentials.ClassDisplayName = req.ClassName;
                    _credManager.SaveCredentials(_credentials);
                    _logger.LogInformation("[ClassName] Successfully updated class display name to '{Name}'", req.ClassName);

                    // 通过 IPC 通知班级名称变更
                    await _pipeServer.NotifyClassDisplayNameChangedAsync(req.ClassName);
                    UpdateIpcClientSnapshot(force: true);

                    return (true, "班级名称已成功更新并同步到后台");
                }
                else
                {
                    try
                    {
                        // The server's "message" property is used when present. A non-JSON body, a
                        // non-object root or a non-string message throws, and the catch falls back
                        // to the generic failure text.
                        using var doc = JsonDocument.Parse(content);
                        string? message = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
                        return (false, message ?? "更新班级名称失败");
                    }
                    catch
                    {
                        return (false, "更新班级名称失败");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating class name via server API");
                return (false, $"网络请求异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs no existing credentials. It sends the hardware hash, the installation id, the
        /// hostname, a fixed client version and the passport evidence. On success it replaces both
        /// the saved and the in-memory credentials with new ones that carry an "unbound" class and
        /// a default display name, applies the server's binding state and pushes a fresh client
        /// snapshot. The pairing code and its TTL are returned to the caller.
        /// </summary>
        private async Task<(bool Success, string? PairingCode, int TtlSeconds, string? ErrorMessage)> BootstrapDeviceFromServerAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var url = $"{_serverBaseUrl}/api/device/bootstrap";
                var bootstrapReq = new DeviceBootstrapRequestDto
                {
                    HardwareComponentsHash = HardwareFingerprintProvider.GetHardwareComponentsHash(),
                    InstallationId = GetOrCreateInstallationId(),
                    Hostname = Environment.MachineName,
                    ClientVersion = "2.1.0",
                    PassportEvidence = HardwareFingerprintProvider.GetDevicePassportEvidence()
                };
                var response = await client.PostAsJsonAsync(url, bootstrapReq, cancellationToken);

                // Any non-success status counts as unreachable here, not only a network failure;
                // the catch below also sets this to false.
                _isServerReachable = response.IsSuccessStatusCode;

                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(content);
                    var deviceId = doc.RootElement.TryGetProperty("deviceId", out var p1) ? p1.GetString() : null;
                    var deviceToken = doc.RootElement.TryGetProperty("deviceToken", out var p2) ? p2.GetString() : null;
                    // A missing tenantId becomes "default", and a JSON null is turned into
                    // "default" when the credentials are built. A missing ttlSeconds gives 600. A
                    // value of the wrong type makes GetBoolean or GetInt32 throw, and the outer
                    // catch reports that as a network error.
                    var tenantId = doc.RootElement.TryGetProperty("tenantId", out var p3) ? p3.GetString() : "default";
                    var isBound = doc.RootElement.TryGetProperty("isBound", out var p4) && p4.GetBoolean();
                    var pairingCode = doc.RootElement.TryGetProperty("pairingCode", out var p5) ? p5.GetString() : null;
                    var ttl = doc.RootElement.TryGetProperty("ttlSeconds", out var p6) ? p6.GetInt32() : 600;

                    // Non-success responses, and success responses without both an id and a token,
                    // fall through to the format error below.
                    if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(deviceToken))
                    {
                        var newCreds = new DeviceCredentials
                        {
                            DeviceId = deviceId,
                            DeviceToken = deviceToken,
                            TenantId = tenantId ?? "default",
                            ClassId = "unbound",
                            ClassDisplayName = "教学大屏",
                            ActivatedAt = DateTimeOffset.UtcNow
                        };
                        // The credentials are saved before the field is assigned, so if saving
                        // throws, the in-memory credentials stay as they were.
                        _credManager.SaveCredentials(newCreds);
                        _credentials = newCreds;
                        _logger.LogInformation("[Bootstrap] Successfully bootstrapped device {DeviceId} (IsBound={IsBound}, PairingCode={Code})", deviceId, isBound, pairingCode);

                        await ApplyAuthoritativeBindingStateAsync(isBound);

                        if (isBound)
                        {
                            // The reconnect runs without being awaited, so bootstrap returns
                            // before the connection is up, and exceptions inside that task are not
                            // observed here. It uses the stopping token when _stoppingCts is set
                            // and no token otherwise.
                            _ = Task.Run(async () =>
                            {
                                await EnsureConnectedAsync("BootstrapRebind", _stoppingCts?.Token ?? CancellationToken.None);
                            });
                        }

                        // This runs after the new credentials and binding state are in place, so
                        // the snapshot reflects the newly bootstrapped device.
                        await PushClientStateSnapshotIfChangedAsync(false);

                        return (true, pairingCode, ttl, null);
                    }
                }
                return (false, null, 0, "引导接口返回数据格式异常");
            }
            catch (Exception ex)
            {
                _isServerReachable = false;
                // Only the exception message is logged here, not the stack trace.
                _logger.LogWarning("[Bootstrap] Failed to bootstrap from server: {Message}", ex.Message);
                return (false, null, 0, $"网络连接异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Best-effort and returns nothing. It does nothing without a device id and token, and it
        /// logs a non-success response instead of throwing. Cancellation is swallowed without
        /// logging. The headers are set on this one request rather than on client defaults.
        /// </summary>
        private async Task TryRefreshDevicePassportAsync(CancellationToken cancellationToken = default)
        {
            if (_credentials is null ||
                string.IsNullOrWhiteSpace(_credentials.DeviceId) ||
                string.IsNullOrWhiteSpace(_credentials.DeviceToken))
            {
                return;
            }

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var url = $"{_serverBaseUrl}/api/device/passport/refresh";
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("X-Device-Id", _credentials.DeviceId);
                request.Headers.Add("X-Device-Token", _credentials.DeviceToken);
                
                var refreshReq = new DevicePassportRefreshRequestDto
                {
                    PassportEvidence = HardwareFingerprintProvider.GetDevicePassportEvidence()
                };
                request.Content = JsonContent.Create(refreshReq);
                using var response = await client.SendAsync(request, cancellationToken);

                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(content);
                    // If a success body is not valid JSON, Parse throws and the general catch
                    // below logs it as an exception even though the HTTP call succeeded. A missing
                    // trustLevel is logged as "Unknown".
                    var trustLevel = doc.RootElement.TryGetProperty("trustLevel", out var tl) ? tl.GetString() : "Unknown";
                    _logger.LogInformation(
                        "[Passport] Device passport refresh succeeded for {DeviceId}: TrustLevel={TrustLevel}",
                        _credentials.DeviceId,
                        trustLevel);
                }
                else
                {
                    string? code = null;
                    // The error code is optional: an unparsable body leaves it null, and the log
                    // then shows "N/A".
                    try
                    {
                        using var doc = JsonDocument.Parse(content);
                        code = doc.RootElement.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
                    }
                    catch
                    {
                    }

                    _logger.LogWarning(
                        "[Passport] Device passport refresh non-success for {DeviceId}: HTTP {StatusCode}, Code={Code}",
                        _credentials.DeviceId,
                        (int)response.StatusCode,
                        code ?? "N/A");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Passport] Exception during device passport refresh for {DeviceId}", _credentials.DeviceId);
            }
        }
    }
}
