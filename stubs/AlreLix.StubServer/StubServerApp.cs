// Stand-in for the school's cloud server: the HTTP API the service and Setup call, the device hub, and the
// operator endpoints (/stub/...) a test or a person with curl uses to drive devices and read what they sent.
// Settings: Stub:ActivationCodes (comma separated), Stub:TenantId, Stub:ClassId, Stub:ClassDisplayName,
// Stub:PairingTtlSeconds, Stub:Devices (devices it already knows, id:token,...), Stub:RefuseHeartbeats (how many
// heartbeats, from the first, it answers with a hub error). It binds only where --urls
// says. The licence answer always refuses.
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace AlreLix.StubServer;

public static class StubServerApp
{
    public const string DeviceIdItem = "StubDeviceId";
    public const string DeviceCatalogPath = "/api/device/catalog";

    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            throw new InvalidOperationException("The stand-in server binds only where --urls says, e.g. --urls http://127.0.0.1:5080");
        }
        builder.Services.AddSingleton<StubState>();
        builder.Services.AddSignalR();

        var config = builder.Configuration;
        var codes = (config["Stub:ActivationCodes"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tenantId = config["Stub:TenantId"] ?? "stub-tenant";
        var classId = config["Stub:ClassId"] ?? "stub-class";
        var classDisplayName = config["Stub:ClassDisplayName"] ?? "Stub Class";
        var pairingTtl = int.TryParse(config["Stub:PairingTtlSeconds"], out var ttl) ? ttl : 600;

        var app = builder.Build();
        var state = app.Services.GetRequiredService<StubState>();
        state.HeartbeatsToRefuse = int.TryParse(config["Stub:RefuseHeartbeats"], out var refuse) ? refuse : 0;
        // Devices a restarted server still knows (a real server keeps them): Stub:Devices=id:token,id:token.
        foreach (var pair in (config["Stub:Devices"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idToken = pair.Split(':', 2);
            if (idToken.Length == 2) state.Issue(tenantId, "known", deviceId: idToken[0], deviceToken: idToken[1]);
        }

        // Hub: unknown id/token pairs are refused with 401 on negotiate and connect.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/hubs/device"))
            {
                var device = Authenticate(ctx.Request, state);
                if (device == null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Items[DeviceIdItem] = device.DeviceId;
            }
            await next();
        });
        app.MapHub<DeviceHub>("/hubs/device");

        // Setup: activation with a class code.
        app.MapPost("/api/device/activate", async (HttpRequest req) =>
        {
            var body = await ReadJson(req);
            var code = Str(body, "activationCode");
            if (string.IsNullOrWhiteSpace(code) || !codes.Contains(code.Trim()))
            {
                state.Record("http", null, "POST /api/device/activate", body);
                return Results.Json(new { success = false, errorMessage = "激活码无效" }, statusCode: StatusCodes.Status400BadRequest);
            }
            var device = state.Issue(tenantId, "activate", installationId: Str(body, "installationId"), hostname: Str(body, "hostname"));
            device.IsBound = true;
            device.ClassId = classId;
            device.ClassDisplayName = classDisplayName;
            state.Record("http", device.DeviceId, "POST /api/device/activate", body);
            return Results.Json(new
            {
                success = true,
                deviceId = device.DeviceId,
                deviceToken = device.DeviceToken,
                tenantId,
                classId,
                classDisplayName
            });
        });

        // Service without credentials: an unbound device for its hardware hash, with a pairing code.
        var bootstrapGate = new object();
        app.MapPost("/api/device/bootstrap", async (HttpRequest req) =>
        {
            var body = await ReadJson(req);
            var hash = Str(body, "hardwareComponentsHash");
            if (string.IsNullOrWhiteSpace(hash))
            {
                state.Record("http", null, "POST /api/device/bootstrap", body);
                return Results.Json(new { message = "hardwareComponentsHash is required" }, statusCode: StatusCodes.Status400BadRequest);
            }
            StubDevice device;
            lock (bootstrapGate)
            {
                device = state.FindByHardwareHash(hash) ?? state.Issue(tenantId, "bootstrap", hash, Str(body, "installationId"), Str(body, "hostname"));
                device.DeviceToken = StubState.NewToken();
                StubState.NewPairingCode(device, pairingTtl);
            }
            state.Record("http", device.DeviceId, "POST /api/device/bootstrap", body);
            return Results.Json(new
            {
                deviceId = device.DeviceId,
                deviceToken = device.DeviceToken,
                tenantId = device.TenantId,
                isBound = device.IsBound,
                pairingCode = device.PairingCode,
                ttlSeconds = pairingTtl
            });
        });

        MapDevicePost(app, state, "/api/device/request-pairing", (device, _) =>
        {
            StubState.NewPairingCode(device, pairingTtl);
            return Results.Json(new { pairingCode = device.PairingCode, ttlSeconds = pairingTtl });
        });
        MapDevicePost(app, state, "/api/device/passport/refresh", (_, _) => Results.Json(new { trustLevel = "Standard" }));
        MapDevicePost(app, state, "/api/video/status", (_, _) => Results.Ok());
        MapDevicePost(app, state, "/api/device/update-runs/{runId}/status", (_, _) => Results.Ok());
        MapDevicePost(app, state, "/api/device/support-bundles/{id}/failed", (_, _) => Results.Ok());
        MapDevicePost(app, state, "/api/device/self-check", (_, _) => Results.Ok());

        app.MapPut("/api/device/class-name", async (HttpRequest req) =>
        {
            var device = Authenticate(req, state);
            if (device == null) return Unauthorized();
            var body = await ReadJson(req);
            state.Record("http", device.DeviceId, "PUT /api/device/class-name", body);
            var name = Str(body, "className");
            if (string.IsNullOrWhiteSpace(name))
            {
                return Results.Json(new { message = "班级名称不能为空" }, statusCode: StatusCodes.Status400BadRequest);
            }
            device.ClassDisplayName = name;
            return Results.Json(new { className = name });
        });

        MapUpload(app, state, "/api/device/notifications/{id}/visual-receipt");
        MapUpload(app, state, "/api/device/support-bundles/{id}/upload");

        app.MapGet("/api/device/license", (HttpRequest req) =>
            Authenticate(req, state) == null ? Unauthorized() : Results.Json(StubState.RefusedLicense()));

        app.MapGet(DeviceCatalogPath, (HttpRequest req) =>
            Authenticate(req, state) == null
                ? Unauthorized()
                : Results.Json(new { classes = new[] { new { id = classId, name = classDisplayName, displayName = classDisplayName } } }));

        app.MapGet("/api/device/update-releases/{releaseId}/package", (string releaseId, HttpRequest req) =>
        {
            if (Authenticate(req, state) == null) return Unauthorized();
            return state.UpdatePackages.TryGetValue(releaseId, out var zip)
                ? Results.File(zip, "application/zip")
                : Results.Json(new { message = "package not ready" }, statusCode: StatusCodes.Status404NotFound);
        });

        app.MapGet("/api/health", () => Results.Json(new { status = "Healthy" }));
        app.MapGet("/api/device/ping", () => Results.Json(new { serverUtc = DateTimeOffset.UtcNow }));

        // Operator side.
        app.MapGet("/stub/devices", () => Results.Json(state.Devices));
        app.MapGet("/stub/record", () => Results.Json(state.RecordSnapshot()));
        app.MapPut("/stub/update-releases/{releaseId}/package", async (string releaseId, HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            state.UpdatePackages[releaseId] = ms.ToArray();
            return Results.Ok(new { releaseId, size = ms.Length });
        });
        app.MapPost("/stub/devices/{deviceId}/invoke/{method}", async (string deviceId, string method, HttpRequest req, IHubContext<DeviceHub> hub) =>
        {
            var connections = state.ConnectionsOf(deviceId);
            if (connections.Count == 0)
            {
                return Results.Json(new { message = "device not connected" }, statusCode: StatusCodes.Status404NotFound);
            }
            JsonElement[] args;
            try
            {
                using var doc = await JsonDocument.ParseAsync(req.Body);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new JsonException();
                args = doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToArray();
            }
            catch (JsonException)
            {
                return Results.Json(new { message = "body must be a JSON array of arguments" }, statusCode: StatusCodes.Status400BadRequest);
            }

            // The licence push carries the same refusal as GET /api/device/license, whatever was asked for.
            object?[] sent = method == "ReceiveLicenseStatus"
                ? new object?[] { StubState.RefusedLicense() }
                : args.Cast<object?>().ToArray();
            var device = state.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device != null && method == "DeviceBindingUpdated" && args.Length > 0)
            {
                device.IsBound = true;
                device.ClassId = args[0].GetString();
            }
            else if (device != null && method == "DeviceBindingStateChanged" && args.Length > 0 && args[0].ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                device.IsBound = args[0].GetBoolean();
                if (!device.IsBound) device.ClassId = null;
            }

            await hub.Clients.Clients(connections).SendCoreAsync(method, sent);
            return Results.Json(new { sent = connections.Count });
        });

        return app;
    }

    private static void MapDevicePost(WebApplication app, StubState state, string pattern, Func<StubDevice, JsonNode?, IResult> answer)
    {
        app.MapPost(pattern, async (HttpRequest req) =>
        {
            var device = Authenticate(req, state);
            if (device == null) return Unauthorized();
            var body = await ReadJson(req);
            state.Record("http", device.DeviceId, $"POST {req.Path}", body);
            return answer(device, body);
        });
    }

    private static void MapUpload(WebApplication app, StubState state, string pattern)
    {
        app.MapPost(pattern, async (string id, HttpRequest req) =>
        {
            var device = Authenticate(req, state);
            if (device == null) return Unauthorized();
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            List<string>? entries = null;
            try
            {
                ms.Position = 0;
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: true);
                entries = zip.Entries.Select(e => e.FullName).ToList();
            }
            catch (InvalidDataException)
            {
                // Not a zip (a visual receipt is a JPEG).
            }
            state.Record("upload", device.DeviceId, $"POST {req.Path}", null, new StubUpload(id, req.ContentType, ms.Length, entries));
            return Results.Ok();
        });
    }

    private static StubDevice? Authenticate(HttpRequest req, StubState state)
    {
        static string? Value(HttpRequest r, string name)
        {
            var header = r.Headers[name].ToString();
            return string.IsNullOrEmpty(header) ? r.Query[name].ToString() : header;
        }
        return state.Authenticate(Value(req, "X-Device-Id"), Value(req, "X-Device-Token"));
    }

    private static IResult Unauthorized() =>
        Results.Json(new { code = "DEVICE_AUTH_FAILED", message = "设备认证失败" }, statusCode: StatusCodes.Status401Unauthorized);

    private static async Task<JsonNode?> ReadJson(HttpRequest req)
    {
        try
        {
            return await JsonNode.ParseAsync(req.Body, NodeOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonNode? node, string name) =>
        node is JsonObject obj && obj[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
