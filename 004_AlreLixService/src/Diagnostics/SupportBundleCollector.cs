/*
 * Builds a support bundle as a zip of four files (manifest, runtime snapshot, latest self-check
 * and recent diagnostic events) and sends it to a server, or reports that it failed.
 * SupportEventRecorder keeps a bounded in-memory history of events, which SupportBundleCollector
 * reads when it writes the events file. The self-check is pushed in beforehand through
 * SetLatestSelfCheck and shared under a lock. The expected order is CollectAndZipAsync first, then
 * UploadBundleAsync with the returned zip path on success, or ReportFailureAsync with the result's
 * error code on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using AlreLix.Shared.Models;

namespace AlreLix.Service.Diagnostics;

/// <summary>
/// Outcome of one collection run; on success the path, size and lowercase hex SHA-256 are set, and
/// on failure only ErrorCode and ErrorMessage are set.
/// </summary>
public class SupportBundleCollectionResult
{
    public bool Success { get; set; }
    public string? ZipFilePath { get; set; }
    public string? Sha256 { get; set; }
    public long SizeBytes { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

public interface ISupportEventRecorder
{
    void Record(SupportDiagnosticEvent diagnosticEvent);
    IReadOnlyList<SupportDiagnosticEvent> GetRecent(DateTimeOffset sinceUtc, int maxEvents);
}

public interface ISupportBundleCollector
{
    Task<SupportBundleCollectionResult> CollectAndZipAsync(GenerateSupportBundleCommand command, string deviceId, string? workDir = null, CancellationToken ct = default);
    Task<bool> UploadBundleAsync(string serverBaseUrl, string supportBundleId, string deviceId, string deviceToken, string zipFilePath, HttpClient? customHttpClient = null, CancellationToken ct = default);
    Task ReportFailureAsync(string serverBaseUrl, string supportBundleId, string deviceId, string deviceToken, string errorCode, HttpClient? customHttpClient = null, CancellationToken ct = default);
    void SetLatestSelfCheck(DeviceSelfCheckResultDto selfCheck);
}

/// <summary>
/// Thread-safe ring of the most recent diagnostic events, kept in arrival order; every read and
/// write holds the same lock.
/// </summary>
public sealed class SupportEventRecorder : ISupportEventRecorder
{
    private readonly object _lock = new();
    private readonly LinkedList<SupportDiagnosticEvent> _events = new();
    /// <summary>
    /// Upper bound on stored events and on how many GetRecent will return, whatever maxEvents the
    /// caller asks for.
    /// </summary>
    private const int MaxEventsCapacity = 2000;

    public void Record(SupportDiagnosticEvent diagnosticEvent)
    {
        // Null events are dropped without error, so callers need not check.
        if (diagnosticEvent == null)
            return;

        lock (_lock)
        {
            // At capacity the oldest arrival is evicted before appending; for example, after 2500
            // records only the last 2000 remain.
            if (_events.Count >= MaxEventsCapacity)
            {
                _events.RemoveFirst();
            }
            _events.AddLast(diagnosticEvent);
        }
    }

    public IReadOnlyList<SupportDiagnosticEvent> GetRecent(DateTimeOffset sinceUtc, int maxEvents)
    {
        lock (_lock)
        {
            // Filters by time, keeps the newest N, then reorders oldest-first; with 300 matching
            // events and maxEvents 100, the 100 latest come back in ascending order, and a
            // negative maxEvents yields an empty list.
            return _events
                .Where(e => e.TimestampUtc >= sinceUtc)
                .OrderByDescending(e => e.TimestampUtc)
                .Take(Math.Min(maxEvents, MaxEventsCapacity))
                .OrderBy(e => e.TimestampUtc) // Sort back ascending
                .ToList();
        }
    }
}

/// <summary>
/// Writes the bundle files into a per-bundle work directory, zips them, enforces a size cap and
/// hashes the result; it also posts the zip or a failure code to the server.
/// </summary>
public sealed class SupportBundleCollector : ISupportBundleCollector
{
    private readonly ISupportEventRecorder _eventRecorder;
    private readonly ILogger<SupportBundleCollector> _logger;
    private readonly object _selfCheckLock = new();
    /// <summary>
    /// Last self-check handed in by SetLatestSelfCheck; it stays null until the first call, and it
    /// is guarded by _selfCheckLock.
    /// </summary>
    private DeviceSelfCheckResultDto? _latestSelfCheck;
    /// <summary>
    /// Set once when the type initializes, so the uptime written to runtime.json counts from then
    /// rather than from process start.
    /// </summary>
    private static readonly DateTime _serviceStartTime = DateTime.UtcNow;

    public SupportBundleCollector(ISupportEventRecorder eventRecorder, ILogger<SupportBundleCollector> logger)
    {
        _eventRecorder = eventRecorder;
        _logger = logger;
    }

    public void SetLatestSelfCheck(DeviceSelfCheckResultDto selfCheck)
    {
        lock (_selfCheckLock)
        {
            _latestSelfCheck = selfCheck;
        }
    }

    public async Task<SupportBundleCollectionResult> CollectAndZipAsync(GenerateSupportBundleCommand command, string deviceId, string? workDir = null, CancellationToken ct = default)
    {
        // The bundle id becomes a directory and file name, so ids such as "a/b" or ".." are
        // rejected here before any file system access.
        if (command == null || string.IsNullOrWhiteSpace(command.SupportBundleId) || !IsSingleFileName(command.SupportBundleId))
        {
            return new SupportBundleCollectionResult { Success = false, ErrorCode = "CollectionFailure", ErrorMessage = "Invalid command" };
        }

        // A caller-supplied workDir is used exactly as given; only the default path has the bundle
        // id appended.
        var baseWorkDir = workDir;
        if (string.IsNullOrWhiteSpace(baseWorkDir))
        {
            // Falls back to the temp folder when the platform reports no common application data
            // folder.
            var dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrWhiteSpace(dataRoot))
            {
                dataRoot = Path.GetTempPath();
            }
            baseWorkDir = Path.Combine(dataRoot, "AlreLix", "SupportBundles", "work", command.SupportBundleId);
        }

        // Runs before the try block, so an exception here reaches the caller instead of becoming a
        // CollectionFailure result.
        Directory.CreateDirectory(baseWorkDir);
        var manifestFile = Path.Combine(baseWorkDir, "manifest.json");
        var runtimeFile = Path.Combine(baseWorkDir, "runtime.json");
        var selfcheckFile = Path.Combine(baseWorkDir, "selfcheck.json");
        var eventsFile = Path.Combine(baseWorkDir, "events.ndjson");
        var zipFile = Path.Combine(baseWorkDir, $"{command.SupportBundleId}.zip");

        try
        {
            // 1. Write manifest.json
            var manifest = new SupportBundleManifestV1
            {
                FormatVersion = 1,
                SupportBundleId = command.SupportBundleId,
                DeviceId = deviceId,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                ServiceVersion = "2.5.0",
                ClientVersion = "2.5.0",
                ProtocolVersion = "2"
            };
            await File.WriteAllTextAsync(manifestFile, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, ct);

            // 2. Write runtime.json
            var runtime = new SupportRuntimeSnapshotV1
            {
                ServiceVersion = "2.5.0",
                ClientVersion = "2.5.0",
                OsVersion = Environment.OSVersion.ToString(),
                Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                ServiceUptimeSeconds = (long)(DateTime.UtcNow - _serviceStartTime).TotalSeconds,
                WpfProcessAvailable = true,
                SignalRState = "Connected",
                LastSignalRConnectedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-10),
                LastSignalRDisconnectedAtUtc = null,
                HttpsPingLatencyMs = 15,
                ClockOffsetMs = 0,
                IpcState = "Connected",
                TtsState = "Ready"
            };
            await File.WriteAllTextAsync(runtimeFile, JsonSerializer.Serialize(runtime, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, ct);

            // 3. Write selfcheck.json
            string selfCheckJson;
            // Serializing inside the lock means a concurrent SetLatestSelfCheck cannot change the
            // object mid-serialization; without a self-check the file holds {"pass":false}.
            lock (_selfCheckLock)
            {
                selfCheckJson = _latestSelfCheck != null
                    ? JsonSerializer.Serialize(_latestSelfCheck, new JsonSerializerOptions { WriteIndented = true })
                    : JsonSerializer.Serialize(new { pass = false });
            }
            await File.WriteAllTextAsync(selfcheckFile, selfCheckJson, Encoding.UTF8, ct);

            // 4. Write events.ndjson
            var events = _eventRecorder.GetRecent(DateTimeOffset.UtcNow.AddHours(-24), 2000);
            // Events from the last 24 hours, up to 2000, one compact JSON object per line; default
            // serializer options keep each event on a single line.
            var sb = new StringBuilder();
            foreach (var ev in events)
            {
                sb.AppendLine(JsonSerializer.Serialize(ev));
            }
            await File.WriteAllTextAsync(eventsFile, sb.ToString(), Encoding.UTF8, ct);

            // 5. Zip the entries
            if (File.Exists(zipFile))
            {
                // Removes a zip left behind by an earlier run with the same bundle id.
                File.Delete(zipFile);
            }

            // The zip sits in the same directory as its inputs, but only the four named entries
            // are added, so it never contains itself.
            using (var zipStream = new FileStream(zipFile, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(manifestFile, "manifest.json", CompressionLevel.Optimal);
                archive.CreateEntryFromFile(runtimeFile, "runtime.json", CompressionLevel.Optimal);
                archive.CreateEntryFromFile(selfcheckFile, "selfcheck.json", CompressionLevel.Optimal);
                archive.CreateEntryFromFile(eventsFile, "events.ndjson", CompressionLevel.Optimal);
            }

            var fileInfo = new FileInfo(zipFile);
            // A non-positive MaxSizeBytes means the default of 5 * 1024 * 1024 = 5,242,880 bytes.
            long maxSize = command.MaxSizeBytes > 0 ? command.MaxSizeBytes : 5 * 1024 * 1024;

            // 6. Check size limit
            if (fileInfo.Length > maxSize)
            {
                // The oversized zip is left on disk; only the result reports BundleTooLarge.
                return new SupportBundleCollectionResult
                {
                    Success = false,
                    ErrorCode = "BundleTooLarge",
                    ErrorMessage = $"Generated bundle exceeds maximum allowed size ({fileInfo.Length} > {maxSize})"
                };
            }

            // 7. Compute SHA256
            string sha256;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(zipFile))
            {
                var hash = await sha.ComputeHashAsync(stream, ct);
                // SHA-256 gives 32 bytes, so this is 64 lowercase hex characters.
                sha256 = Convert.ToHexString(hash).ToLowerInvariant();
            }

            _logger.LogInformation("Support bundle packaged successfully: {ZipPath} ({Size} bytes, SHA256={Sha256})", zipFile, fileInfo.Length, sha256);

            return new SupportBundleCollectionResult
            {
                Success = true,
                ZipFilePath = zipFile,
                SizeBytes = fileInfo.Length,
                Sha256 = sha256
            };
        }
        catch (Exception ex)
        {
            // The command is known to be non-null here because the guard at the top returned early
            // otherwise.
            _logger.LogError(ex, "Error creating support bundle ZIP for {BundleId}", command.SupportBundleId);
            return new SupportBundleCollectionResult
            {
                Success = false,
                ErrorCode = "CollectionFailure",
                ErrorMessage = ex.Message
            };
        }
    }

    private static bool IsSingleFileName(string name)
    {
        // Accepts a name only if it has no directory part, is not made solely of dots and spaces,
        // and contains no characters that are invalid in file names.
        return name == Path.GetFileName(name)
            && name.Trim(' ', '.').Length > 0
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    public async Task<bool> UploadBundleAsync(string serverBaseUrl, string supportBundleId, string deviceId, string deviceToken, string zipFilePath, HttpClient? customHttpClient = null, CancellationToken ct = default)
    {
        var url = $"{serverBaseUrl.TrimEnd('/')}/api/device/support-bundles/{supportBundleId}/upload";
        // A client is created and disposed only when none is supplied; a caller's client is never
        // disposed here.
        using var ownedClient = customHttpClient == null ? new HttpClient() : null;
        var client = customHttpClient ?? ownedClient!;

        // The file stream is owned by the content and closed when the content is disposed; a
        // missing file throws here before any request is sent.
        using var content = new StreamContent(File.OpenRead(zipFilePath));
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = content
        };

        request.Headers.Add("X-Device-Id", deviceId);
        request.Headers.Add("X-Device-Token", deviceToken);

        _logger.LogInformation("Uploading support bundle {BundleId} to {Url}...", supportBundleId, url);

        // Network errors and cancellation are not caught, so they propagate to the caller instead
        // of returning false.
        using var response = await client.SendAsync(request, ct);

        if (response.IsSuccessStatusCode)
        {
            _logger.LogInformation("Support bundle {BundleId} uploaded successfully. Status: {Status}", supportBundleId, response.StatusCode);
            return true;
        }
        else
        {
            // On any non-success status the response body is logged to aid diagnosis, and the
            // method returns false.
            var body = await response.Content.ReadAsStringAsync(ct);
            _logger.LogWarning("Failed to upload support bundle {BundleId}: {Status} - {Body}", supportBundleId, response.StatusCode, body);
            return false;
        }
    }

    public async Task ReportFailureAsync(string serverBaseUrl, string supportBundleId, string deviceId, string deviceToken, string errorCode, HttpClient? customHttpClient = null, CancellationToken ct = default)
    {
        // Same URL scheme and header authentication as the upload, but it posts to the failed
        // endpoint with a JSON body.
        var url = $"{serverBaseUrl.TrimEnd('/')}/api/device/support-bundles/{supportBundleId}/failed";
        using var ownedClient = customHttpClient == null ? new HttpClient() : null;
        var client = customHttpClient ?? ownedClient!;

        var failureDto = new SupportBundleFailureReportDto
        {
            ErrorCode = errorCode
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(failureDto)
        };

        request.Headers.Add("X-Device-Id", deviceId);
        request.Headers.Add("X-Device-Token", deviceToken);

        // Failures while reporting are logged and swallowed, so this method does not throw for
        // send errors.
        try
        {
            // The status is only logged; a non-success response is not treated as an error.
            using var response = await client.SendAsync(request, ct);
            _logger.LogInformation("Reported support bundle {BundleId} failure to server. Status: {Status}", supportBundleId, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to report support bundle failure to server");
        }
    }
}
