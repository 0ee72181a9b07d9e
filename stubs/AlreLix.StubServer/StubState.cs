// Stand-in for the school's cloud server: what it keeps in memory (devices it issued, hub connections,
// everything devices sent, update packages an operator put). No database.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace AlreLix.StubServer;

public sealed class StubDevice
{
    public required string DeviceId { get; init; }
    public required string DeviceToken { get; set; }
    public required string TenantId { get; init; }
    public required string Source { get; init; }
    public string? HardwareComponentsHash { get; init; }
    public string? InstallationId { get; init; }
    public string? Hostname { get; init; }
    public bool IsBound { get; set; }
    public string? ClassId { get; set; }
    public string? ClassDisplayName { get; set; }
    public string? PairingCode { get; set; }
    public DateTimeOffset? PairingExpiresAtUtc { get; set; }
    public int Connections { get; set; }
}

public sealed record StubUpload(string Name, string? ContentType, long Size, List<string>? ZipEntries);

public sealed record StubRecordEntry(DateTimeOffset Time, string Kind, string? DeviceId, string Name, JsonNode? Json, StubUpload? Upload);

public sealed class StubState
{
    private readonly ConcurrentDictionary<string, StubDevice> _devices = new();
    private readonly ConcurrentDictionary<string, HashSet<string>> _connections = new();
    private readonly List<StubRecordEntry> _record = new();

    public ConcurrentDictionary<string, byte[]> UpdatePackages { get; } = new();

    /// <summary>Stub:RefuseHeartbeats: how many more SendHeartbeatWithReport calls are answered with a hub error.</summary>
    public int HeartbeatsToRefuse;

    public IReadOnlyCollection<StubDevice> Devices => _devices.Values.ToList();

    public StubDevice Issue(string tenantId, string source, string? hardwareHash = null, string? installationId = null, string? hostname = null, string? deviceId = null, string? deviceToken = null)
    {
        var device = new StubDevice
        {
            DeviceId = deviceId ?? Guid.NewGuid().ToString("D"),
            DeviceToken = deviceToken ?? NewToken(),
            TenantId = tenantId,
            Source = source,
            HardwareComponentsHash = hardwareHash,
            InstallationId = installationId,
            Hostname = hostname
        };
        _devices[device.DeviceId] = device;
        return device;
    }

    public StubDevice? FindByHardwareHash(string hash) =>
        _devices.Values.FirstOrDefault(d => d.HardwareComponentsHash == hash);

    public StubDevice? Authenticate(string? deviceId, string? deviceToken) =>
        !string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(deviceToken)
        && _devices.TryGetValue(deviceId, out var d) && d.DeviceToken == deviceToken ? d : null;

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static void NewPairingCode(StubDevice device, int ttlSeconds)
    {
        device.PairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        device.PairingExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(ttlSeconds);
    }

    public void AddConnection(string deviceId, string connectionId)
    {
        lock (_connections)
        {
            _connections.GetOrAdd(deviceId, _ => new HashSet<string>()).Add(connectionId);
            if (_devices.TryGetValue(deviceId, out var d)) d.Connections = _connections[deviceId].Count;
        }
    }

    public void RemoveConnection(string deviceId, string connectionId)
    {
        lock (_connections)
        {
            if (_connections.TryGetValue(deviceId, out var set)) set.Remove(connectionId);
            if (_devices.TryGetValue(deviceId, out var d)) d.Connections = set?.Count ?? 0;
        }
    }

    public List<string> ConnectionsOf(string deviceId)
    {
        lock (_connections)
        {
            return _connections.TryGetValue(deviceId, out var set) ? set.ToList() : new List<string>();
        }
    }

    public void Record(string kind, string? deviceId, string name, JsonNode? json, StubUpload? upload = null)
    {
        lock (_record)
        {
            _record.Add(new StubRecordEntry(DateTimeOffset.UtcNow, kind, deviceId, name, json, upload));
        }
    }

    public List<StubRecordEntry> RecordSnapshot()
    {
        lock (_record)
        {
            return _record.ToList();
        }
    }

    /// <summary>
    /// The only licence answer this stand-in gives: expired, normal notifications off. Nothing changes it.
    /// </summary>
    public static object RefusedLicense()
    {
        var now = DateTimeOffset.UtcNow;
        return new
        {
            status = "Expired",
            tier = "None",
            message = "授权已过期",
            remainingDays = 0,
            remainingHours = 0,
            licensedUntilUtc = now.AddDays(-1),
            offlineGraceUntilUtc = now.AddDays(-1),
            serverNowUtc = now,
            canReceiveNormalNotifications = false,
            canReceiveEmergencyNotifications = true
        };
    }
}
