/*
 * Drives the service through the stub server's hub and through the pipe's message handler to check
 * four device jobs: a support-bundle upload, refused updates, video commands and visual receipts.
 * Each test builds a ServiceHost, activates it and brings the hub link up, either by starting the
 * worker or with EnsureConnectedAsync alone. It then reads what the stub recorded or what the
 * service logged. FromClient skips the pipe's read loop by marking the pipe authenticated and
 * calling its private message handler by reflection, so the handler gets the same JSON line a
 * client would write.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlreLix.Service.Ipc;
using AlreLix.Shared.Ipc;
using AlreLix.Shared.Models;
using Xunit;

namespace AlreLix.Tests.Service;

[Collection(ServiceHost.Collection)]
public class BundleUpdateVideoTests
{
    /// <summary>
    /// Connects the hub without StartServiceAsync, so the worker's background ExecuteAsync is not
    /// running; the caller owns the returned host and must dispose it.
    /// </summary>
    private static async Task<(ServiceHost Host, string DeviceId)> ConnectedServiceAsync(IDictionary<string, string?>? settings = null)
    {
        var host = await ServiceHost.StartAsync(settings);
        var creds = await host.ActivateAsync();
        await host.Worker.EnsureConnectedAsync("InitialServiceStart", CancellationToken.None);
        return (host, creds.DeviceId);
    }

    /// <summary>A message from the client as the pipe's read loop hands it on (the loop itself needs a Windows session).</summary>
    private static void FromClient(ServiceHost host, IpcCommandType type, object payload)
    {
        // The payload is serialized into PayloadJson and the whole message is serialized again
        // below, giving the single JSON line the handler expects from the pipe.
        var message = new IpcMessage { Type = type, PayloadJson = JsonSerializer.Serialize(payload) };
        // The private authentication flag is set before the handler is called, as the accept loop
        // would set it for an authenticated client.
        typeof(NamedPipeServer).GetField("_isAuthenticated", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(host.PipeServer, true);
        typeof(NamedPipeServer).GetMethod("HandleClientMessage", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(host.PipeServer, new object[] { JsonSerializer.Serialize(message) });
    }

    /// <summary>
    /// Each recorded entry carries its request body under "json"; only those bodies are kept, in
    /// the order the stub recorded them.
    /// </summary>
    private static async Task<List<JsonElement>> PostedAsync(ServiceHost host, string path) =>
        (await host.RecordAsync("POST " + path)).Select(e => e.GetProperty("json")).ToList();

    [Fact]
    public async Task ABundleRequestUploadsAZipWithManifestEventsAndSelfCheck()
    {
        await using var host = await ServiceHost.StartAsync();
        var deviceId = (await host.ActivateAsync()).DeviceId;
        await host.StartServiceAsync();
        // Waiting for the first heartbeat with report means the hub link is up before the stub
        // invokes a command on the device.
        await ServiceHost.WaitUntilAsync(async () => (await host.RecordAsync("SendHeartbeatWithReport")).Count > 0);

        await host.InvokeAsync(deviceId, "GenerateSupportBundle",
            new GenerateSupportBundleCommand { SupportBundleId = "sb-1", DeadlineAtUtc = DateTimeOffset.UtcNow.AddMinutes(5) });

        // The upload path carries the bundle id sb-1 given in the command above.
        var path = "POST /api/device/support-bundles/sb-1/upload";
        await ServiceHost.WaitUntilAsync(async () => (await host.RecordAsync(path)).Count > 0);
        var upload = (await host.RecordAsync(path))[0].GetProperty("upload");
        Assert.Equal("application/zip", upload.GetProperty("contentType").GetString());
        var entries = upload.GetProperty("zipEntries").EnumerateArray().Select(e => e.GetString()).ToList();
        // Subset only needs these three names to be among the zip's entries; other entries do not
        // fail the test.
        Assert.Subset(entries.ToHashSet(), new HashSet<string?> { "manifest.json", "events.ndjson", "selfcheck.json" });
    }

    [Fact]
    public async Task AnUpdateWhoseHashOrSignatureDoesNotMatchIsReportedFailedAndNothingStarts()
    {
        // key signs what the service is configured to accept; otherKey produces a well-formed
        // signature that the configured public key rejects.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the UTF-8 bytes of the hex hash string, not the package bytes.
        string Sign(ECDsa k, string hex) => Convert.ToBase64String(k.SignData(Encoding.UTF8.GetBytes(hex), HashAlgorithmName.SHA256));
        // The service is given key's public half as base64 SubjectPublicKeyInfo.
        var (host, deviceId) = await ConnectedServiceAsync(new Dictionary<string, string?>
        {
            ["AlreLix:UpdatePublicKey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())
        });
        await using var _ = host;

        // Both runs are expected to fail, so the package needs only a manifest entry.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var manifest = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
            manifest.Write("{\"FormatVersion\":1,\"Architecture\":\"any\"}");
        // The stub serves these bytes as release rel-1's package, which both runs name.
        var package = zip.ToArray();
        (await host.Stub.PutAsync("/stub/update-releases/rel-1/package", new ByteArrayContent(package))).EnsureSuccessStatusCode();
        // Lowercase hex, the same form as wrongSha, so the two runs differ only in value.
        var sha = Convert.ToHexStringLower(SHA256.HashData(package));
        var wrongSha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("another package")));

        // The first run signs a hash of other bytes correctly, so only the hash check can fail;
        // the second gives the true hash signed by otherKey, so only the signature check can. Each
        // run id carries a fresh GUID so its status path and staging file are its own.
        var runs = new[]
        {
            (Run: "run-hash-" + Guid.NewGuid().ToString("N"), Sha: wrongSha, Signature: Sign(key, wrongSha), Code: "InvalidSha256"),
            (Run: "run-sig-" + Guid.NewGuid().ToString("N"), Sha: sha, Signature: Sign(otherKey, sha), Code: "InvalidSignature"),
        };
        foreach (var run in runs)
        {
            await host.InvokeAsync(deviceId, "StartDeviceUpdate", new StartDeviceUpdateCommand
            {
                UpdateRunId = run.Run, ReleaseId = "rel-1", TargetVersion = "9.9.9",
                ExpectedSha256 = run.Sha, ManifestSignature = run.Signature, DeadlineAtUtc = DateTimeOffset.UtcNow.AddMinutes(5)
            });
            var path = $"/api/device/update-runs/{run.Run}/status";
            // Waiting for exactly two posts, not just one, ensures the Failed status has arrived
            // before reading.
            await ServiceHost.WaitUntilAsync(async () => (await PostedAsync(host, path)).Count == 2);
            var statuses = await PostedAsync(host, path);
            Assert.Equal(new[] { "Downloading", "Failed" }, statuses.Select(s => s.GetProperty("status").GetString()));
            Assert.Equal(run.Code, statuses[1].GetProperty("errorCode").GetString());
            // Staging lies under CommonApplicationData, not the host's DataDir, so it is checked
            // by full path; no zip means the package was not kept.
            var staged = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "Updater", "staging", run.Run + ".zip");
            Assert.False(File.Exists(staged));
        }
        // No log line names UpdateAgent and the host is not stopping, so nothing went further
        // after either failure.
        Assert.DoesNotContain(host.Log, l => l.Contains("UpdateAgent"));
        Assert.False(host.Lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task AnExpiredVideoCommandIsReportedFailedARepeatedOneIsIgnoredAndTheClientsStatusIsPosted()
    {
        var (host, deviceId) = await ConnectedServiceAsync();
        await using var _ = host;
        // Expiry is relative to now: -1 gives a command already expired on arrival, 5 one that is
        // still live.
        VideoCommandDto Video(string id, int minutes) =>
            new() { CommandId = id, DeviceId = deviceId, Title = "课间操", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(minutes) };

        await host.InvokeAsync(deviceId, "ReceiveVideoCommand", Video("v-old", -1));
        await host.InvokeAsync(deviceId, "ReceiveVideoCommand", Video("v-1", 5));
        // v-1 is sent a second time to reach the repeat check.
        await host.InvokeAsync(deviceId, "ReceiveVideoCommand", Video("v-1", 5));
        // This log line is the only trace of the repeated v-1, since it posts no status.
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("VideoCommand v-1 has already been processed")));
        // v-2 never came from the hub; its status can only come from this client report through
        // the pipe.
        FromClient(host, IpcCommandType.ReportVideoStatus,
            new VideoPlaybackStatusReportDto { CommandId = "v-2", DeviceId = deviceId, State = VideoPlaybackState.Accepted, Message = "client" });
        // Four posts are expected: one for v-old, two for v-1 and one for v-2.
        await ServiceHost.WaitUntilAsync(async () => (await PostedAsync(host, "/api/video/status")).Count == 4);

        // v-1 is accepted, then fails because no client is on the pipe; its repeat posts nothing. v-2 is the client's report.
        var posted = (await PostedAsync(host, "/api/video/status"))
            .Select(s => (s.GetProperty("commandId").GetString()!, (VideoPlaybackState)s.GetProperty("state").GetInt32()));
        Assert.Equal(new[]
        {
            ("v-old", VideoPlaybackState.Failed), ("v-1", VideoPlaybackState.Accepted), ("v-1", VideoPlaybackState.Failed), ("v-2", VideoPlaybackState.Accepted)
        }, posted);
    }

    [Fact]
    public async Task AVisualReceiptFromTheClientIsUploadedUpTo512KiBAndRefusedAbove()
    {
        var (host, _) = await ConnectedServiceAsync();
        await using var _host = host;
        // The JPEG bytes are all zero; only their count matters here.
        void Receipt(string id, int size) =>
            FromClient(host, IpcCommandType.ReceiveVisualReceipt, new VisualReceiptIpcDto { NotificationId = id, JpegBytes = new byte[size] });

        // 512 KiB is 524288 bytes; n-big is one byte over and n-ok exactly at the limit, so the
        // limit is inclusive.
        Receipt("n-big", 512 * 1024 + 1);
        Receipt("n-ok", 512 * 1024);

        var okPath = "POST /api/device/notifications/n-ok/visual-receipt";
        await ServiceHost.WaitUntilAsync(async () => (await host.RecordAsync(okPath)).Count > 0);
        // Also waiting for the refusal log ensures n-big was handled before its absence is checked
        // below.
        await ServiceHost.WaitUntilAsync(() => host.Log.Any(l => l.Contains("Payload exceeds 512 KiB")));
        var upload = (await host.RecordAsync(okPath))[0].GetProperty("upload");
        // Size is read as a long, so the expected value is written as 512 * 1024L.
        Assert.Equal(("image/jpeg", 512 * 1024L), (upload.GetProperty("contentType").GetString(), upload.GetProperty("size").GetInt64()));
        Assert.Empty(await host.RecordAsync("POST /api/device/notifications/n-big/visual-receipt"));
    }
}
