/*
 * Posts JPEG visual receipts to the server using device headers and a short retry. It also writes
 * a health report snapshot to JSON under the common application data folder. At startup it
 * rebuilds the client notification buffer from the durable spool, skipping entries that already
 * have terminal evidence, and it flushes that buffer to the connected pipe client, removing each
 * delivered item from the spool. A channel of support bundle commands is drained one at a time,
 * each running collect, zip, upload and staging cleanup. Shared state includes _credentials, the
 * spool, the buffer, _processedNotificationIds and _activeBundleOperations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlreLix.Service.Ipc;
using AlreLix.Service.Diagnostics;
using AlreLix.Service.Services;
using AlreLix.Shared.Models;
using AlreLix.Shared.Services;

namespace AlreLix.Service.Workers
{
    /// <summary>
    /// Background worker that handles:
    /// 1. SignalR connection to AlreLix server (receive notifications)
    /// 2. Named Pipe server for IPC with WPF client (forward notifications + collect messages)
    /// </summary>
    public partial class SignalRWorker : BackgroundService
    {
        // ── Health & Visual Receipt Helper Methods ──

        private async Task UploadVisualReceiptAsync(VisualReceiptIpcDto receipt)
        {
            // Without a device id and token, nothing is sent and the caller gets no error, only a
            // log entry.
            if (_credentials == null || string.IsNullOrWhiteSpace(_credentials.DeviceId) || string.IsNullOrWhiteSpace(_credentials.DeviceToken))
            {
                _logger.LogWarning("[VisualReceipt] Cannot upload receipt: Device credentials missing.");
                return;
            }

            // A null receipt, a blank id, or null or empty bytes are rejected before any network
            // work.
            if (receipt == null || string.IsNullOrWhiteSpace(receipt.NotificationId) || receipt.JpegBytes == null || receipt.JpegBytes.Length == 0)
            {
                _logger.LogWarning("[VisualReceipt] Invalid receipt payload (missing ID or empty bytes).");
                return;
            }

            // The limit is 524,288 bytes, so a payload of exactly that size is sent and one of
            // 524,289 bytes is dropped.
            if (receipt.JpegBytes.Length > 512 * 1024)
            {
                _logger.LogWarning("[VisualReceipt] Payload exceeds 512 KiB ({Length} bytes). Discarding.", receipt.JpegBytes.Length);
                return;
            }

            // Escaping keeps characters in the id from changing the path, so "a/b" is sent as
            // "a%2Fb".
            var uploadUrl = $"{_serverBaseUrl}/api/device/notifications/{Uri.EscapeDataString(receipt.NotificationId)}/visual-receipt";
            // With maxAttempts at 2 there are at most two POSTs, separated by one 2-second wait.
            int maxAttempts = 2;
            int attempt = 1;

            while (attempt <= maxAttempts)
            {
                try
                {
                    // A new client is made for each attempt, and a request that passes the
                    // 15-second timeout throws and is counted as a failed attempt in the catch
                    // below.
                    using var httpClient = new HttpClient
                    {
                        Timeout = TimeSpan.FromSeconds(15)
                    };

                    // Content and request are rebuilt on every pass because a request message is
                    // disposed at the end of the iteration and cannot be sent again.
                    using var content = new ByteArrayContent(receipt.JpegBytes);
                    content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

                    using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
                    request.Headers.Add("X-Device-Id", _credentials.DeviceId);
                    request.Headers.Add("X-Device-Token", _credentials.DeviceToken);
                    request.Content = content;

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("[VisualReceipt] Successfully uploaded visual receipt for notification {NotificationId} ({Bytes} bytes)", receipt.NotificationId, receipt.JpegBytes.Length);
                        break;
                    }
                    else
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        _logger.LogWarning("[VisualReceipt] Upload attempt {Attempt} failed with status {StatusCode}: {Error}", attempt, response.StatusCode, error);

                        // Stop retrying permanent REST errors (BadRequest: 400, Unauthorized: 401, Forbidden: 403, NotFound: 404, PayloadTooLarge: 413, UnsupportedMediaType: 415)
                        var statusCode = (int)response.StatusCode;
                        // Statuses outside this list, such as 500 or 429, fall through to the wait
                        // and the next attempt.
                        if (statusCode == 400 || statusCode == 401 || statusCode == 403 || statusCode == 404 || statusCode == 413 || statusCode == 415)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network errors and timeouts are logged and retried, never rethrown, so the
                    // caller cannot tell whether the upload succeeded.
                    _logger.LogWarning(ex, "[VisualReceipt] Upload attempt {Attempt} encountered exception for notification {NotificationId}", attempt, receipt.NotificationId);
                }

                // Wait before retrying if we haven't reached the max limit
                if (attempt < maxAttempts)
                {
                    // The wait only happens between attempts, not after the last one.
                    await Task.Delay(2000);
                }

                // Trace: attempt 1 gets a 500, the code waits 2 s, attempt 2 gets a 500, and
                // attempt becomes 3, which ends the loop.
                attempt++;
            }
        }

        /// <summary>
        /// Writes the report to a uniquely named temp file first and then moves it over
        /// health_status.json, so the target is never written in place.
        /// </summary>
        private async Task SaveHealthStatusAsync(DeviceHealthReportDto report)
        {
            try
            {
                // CommonApplicationData resolves to the machine-wide ProgramData folder on
                // Windows, which is shared by all users.
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var dir = Path.Combine(programData, "AlreLix");
                // CreateDirectory also creates ProgramData\AlreLix on first run.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
    
                var targetFile = Path.Combine(dir, "health_status.json");
                // A GUID in the temp name gives concurrent saves separate temp files.
                var tmpFile = Path.Combine(dir, $"health_status_{Guid.NewGuid():N}.tmp");
                
                var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(tmpFile, json);
                
                // overwrite: true replaces the snapshot left by the previous save, so only the
                // latest report remains.
                File.Move(tmpFile, targetFile, overwrite: true);
                _logger.LogDebug("[HealthStatus] Saved local health status snapshot: Overall={Status}", report.OverallStatus);
            }
            catch (Exception ex)
            {
                // Any I/O or serialization failure is only logged, and the previous snapshot, if
                // any, stays in place.
                _logger.LogWarning(ex, "[HealthStatus] Failed to save local health status snapshot.");
            }
        }

        /// <summary>
        /// Synchronous startup step that moves spooled notifications back into the client buffer
        /// unless the ack outbox or the pending cancellation store already holds their id.
        /// </summary>
        private void RestorePendingSpoolIntoBuffer()
        {
            try
            {
                // Construct a terminal-evidence suppression set from the ack outbox
                // (notifications whose server delivery ACK is still pending in the outbox)
                // plus the pending delivery cancellation store.
                var pendingAckIds = new HashSet<string>(
                    _ackOutbox.GetPendingMessageIds(),
                    StringComparer.OrdinalIgnoreCase);

                // Every set compares ids ignoring case, so "ABC" in the outbox also suppresses a
                // spooled "abc".
                var pendingCancelIds = new HashSet<string>(
                    _pendingClientCancellationStore.SnapshotIds(),
                    StringComparer.OrdinalIgnoreCase);

                // Notifications suppressed by terminal evidence: the server ACK is already
                // in flight (outbox) OR a client-side cancellation has been requested.
                var suppressionIds = new HashSet<string>(
                    System.Linq.Enumerable.Concat(pendingAckIds, pendingCancelIds),
                    StringComparer.OrdinalIgnoreCase);

                var pending = _localNotificationSpool.GetPending();
                int restored = 0;
                int suppressed = 0;

                foreach (var notif in pending)
                {
                    // Example: the spool holds A and B and the outbox holds "a", so A is
                    // suppressed and removed, B is buffered, and the log reads 1 restored, 1
                    // suppressed.
                    if (suppressionIds.Contains(notif.Id))
                    {
                        suppressed++;
                        _logger.LogInformation("[Startup] Suppressed terminal notification {Id} from spool restore (terminal evidence present).", notif.Id);

                        // Best-effort suppression persistence: remove the spool entry
                        // so it does not reappear in future spool restore cycles.
                        // If the removal fails, the stale spool entry remains, but the terminal
                        // evidence set (ACK outbox or pending cancellation) remains the authority.
                        try
                        {
                            // Blocks until the async removal finishes because this method is
                            // synchronous; a false result means the entry is still on disk.
                            var removed = _localNotificationSpool.RemoveAsync(notif.Id).GetAwaiter().GetResult();
                            if (!removed)
                            {
                                _logger.LogWarning("[Startup] Best-effort removal of suppressed notification {Id} from spool failed to persist.", notif.Id);
                            }
                        }
                        catch (Exception persistEx)
                        {
                            _logger.LogWarning(persistEx, "[Startup] Exception during best-effort removal of suppressed notification {Id} from spool.", notif.Id);
                        }
                        continue;
                    }

                    // Notifications are enqueued in the order GetPending returns them, and count as
                    // processed so a repeat push from the hub is not buffered twice.
                    _clientNotificationBuffer.Enqueue(notif);
                    // Marking the id as processed stops a later push of the same notification from
                    // the hub being buffered a second time.
                    _processedNotificationIds.Mark(notif.Id);
                    restored++;
                }

                // An empty spool produces no log entry.
                if (restored > 0 || suppressed > 0)
                {
                    _logger.LogInformation("[Startup] Durable spool restore completed: {Restored} restored, {Suppressed} suppressed by terminal evidence.", restored, suppressed);
                }
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the already enqueued items in the buffer,
                // and the remaining items are not restored.
                _logger.LogError(ex, "[Startup] Error reconciling pending notifications from durable spool.");
            }
        }

        private async Task FlushPendingNotificationsToClientAsync()
        {
            // The connection check reads the pipe server's state each time the buffer calls it,
            // and the returned value is the number of items that were delivered.
            var delivered = await _clientNotificationBuffer.FlushAsync(
                isClientConnected: () => _pipeServer.IsClientConnected,
                sendToClientAsync: async notif =>
                {
                    var success = await _pipeServer.SendNotificationToClientAsync(notif);
                    if (success)
                    {
                        // The spool entry is removed only after the pipe send succeeds, so a
                        // notification that was not delivered stays durable for the next startup
                        // restore.
                        var removed = await _localNotificationSpool.RemoveAsync(notif.Id);
                        if (!removed)
                        {
                            // If removal fails, the entry remains in the spool and can be restored
                            // again on a later startup.
                            _logger.LogWarning("[LocalNotificationSpool] Failed to remove notification {Id} from durable spool after flushed delivery.", notif.Id);
                        }
                    }
                    // The send result is handed back to the buffer, and on a false result the
                    // spool is left untouched.
                    return success;
                });

            if (delivered > 0)
            {
                _logger.LogInformation("Successfully flushed {Count} pending notification(s) to connected WPF client.", delivered);
            }
        }

        // ── Support Bundle Execution Queue Processor ──

        private async Task ProcessSupportBundleQueueAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Support bundle background queue processor started.");
            try
            {
                // Each command is awaited to completion before the next one is read, so bundles
                // are produced strictly one at a time.
                await foreach (var cmd in _supportBundleChannel.Reader.ReadAllAsync(stoppingToken))
                {
                    if (stoppingToken.IsCancellationRequested) break;
                    await ExecuteSupportBundleWorkflowAsync(cmd, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Graceful exit
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop, and no later commands in the channel are
                // processed.
                _logger.LogError(ex, "Unhandled exception in SupportBundle queue processor loop.");
            }
        }

        private async Task ExecuteSupportBundleWorkflowAsync(GenerateSupportBundleCommand cmd, CancellationToken ct)
        {
            // A null command or a blank bundle id is dropped without logging.
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.SupportBundleId)) return;

            // A deadline equal to the current time already counts as expired.
            if (cmd.DeadlineAtUtc <= DateTimeOffset.UtcNow)
            {
                _logger.LogWarning("Rejecting support bundle command {BundleId}: command already expired (Deadline: {Deadline:u})", cmd.SupportBundleId, cmd.DeadlineAtUtc);
                return;
            }

            // The dictionary acts as an in-progress set keyed by bundle id, where the value 0
            // carries no meaning. A second command with the same id is skipped until the finally
            // block releases it.
            if (!_activeBundleOperations.TryAdd(cmd.SupportBundleId, 0))
            {
                _logger.LogWarning("Support bundle {BundleId} is already being generated/uploaded. Skipping duplicate request.", cmd.SupportBundleId);
                return;
            }

            string? zipFilePath = null;
            try
            {
                // Returning here still runs the finally block, so the bundle id is released.
                if (_credentials == null)
                {
                    _logger.LogWarning("Cannot execute support bundle {BundleId}: device credentials not yet loaded.", cmd.SupportBundleId);
                    return;
                }

                _logger.LogInformation("Starting collection and zip for support bundle {BundleId}...", cmd.SupportBundleId);

                // 1. Collect and Zip bundle
                var collectResult = await _bundleCollector.CollectAndZipAsync(cmd, _credentials.DeviceId, ct: ct);
                if (!collectResult.Success || string.IsNullOrEmpty(collectResult.ZipFilePath))
                {
                    _logger.LogWarning("Support bundle {BundleId} collection failed: {Error}", cmd.SupportBundleId, collectResult.ErrorMessage);
                    // When the collector supplies no error code, "CollectionFailure" is reported.
                    await _bundleCollector.ReportFailureAsync(_serverBaseUrl, cmd.SupportBundleId, _credentials.DeviceId, _credentials.DeviceToken, collectResult.ErrorCode ?? "CollectionFailure", ct: ct);
                    return;
                }

                // The path is recorded before the upload so the finally block cleans it up even if
                // the upload throws.
                zipFilePath = collectResult.ZipFilePath;
                _logger.LogInformation("Uploading support bundle {BundleId} ({Size} bytes) to server...", cmd.SupportBundleId, collectResult.SizeBytes);

                // 2. Upload bundle
                bool uploaded = await _bundleCollector.UploadBundleAsync(_serverBaseUrl, cmd.SupportBundleId, _credentials.DeviceId, _credentials.DeviceToken, zipFilePath, ct: ct);
                // An upload that returns false is only logged, and no failure report is sent as
                // there is for a failed collection.
                if (!uploaded)
                {
                    _logger.LogWarning("Support bundle {BundleId} upload failed.", cmd.SupportBundleId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error executing support bundle {BundleId}", cmd.SupportBundleId);
                // The same "CollectionFailure" code is reported whichever step threw, and any
                // error from the report itself is swallowed.
                if (_credentials != null)
                {
                    try
                    {
                        await _bundleCollector.ReportFailureAsync(_serverBaseUrl, cmd.SupportBundleId, _credentials.DeviceId, _credentials.DeviceToken, "CollectionFailure", ct: ct);
                    }
                    catch { }
                }
            }
            finally
            {
                // Releasing the id first lets a later command with the same bundle id run even if
                // cleanup fails.
                _activeBundleOperations.TryRemove(cmd.SupportBundleId, out _);
                if (!string.IsNullOrEmpty(zipFilePath))
                {
                    try
                    {
                        if (File.Exists(zipFilePath))
                        {
                            File.Delete(zipFilePath);
                        }
                        // The zip's whole parent folder is deleted recursively, so for
                        // staging\bundle.zip both the zip and every other file in staging are
                        // removed. Errors during cleanup are ignored.
                        var stagingDir = Path.GetDirectoryName(zipFilePath);
                        if (!string.IsNullOrEmpty(stagingDir) && Directory.Exists(stagingDir))
                        {
                            Directory.Delete(stagingDir, true);
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
