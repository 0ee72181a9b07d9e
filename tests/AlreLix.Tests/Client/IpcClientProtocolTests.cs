/*
 * Parses the JSON lines the client builds for the service pipe and checks the exact keys and value
 * kinds. The hello must carry the type, the client name, a protocol version of at least 2 and the
 * launch token. A pairing request must carry its purpose as an enum name and forceRefresh as a
 * JSON boolean.
 */
using System.Text.Json;
using AlreLix.Client.Services;
using AlreLix.Shared.Models;
using Xunit;

namespace AlreLix.Tests.Client;

/// <summary>The client's lines as the service's NamedPipeServer reads them (case-sensitive keys).</summary>
public class IpcClientProtocolTests
{
    [Fact]
    public void HelloCarriesTheKeysTheServiceChecks()
    {
        using var hello = JsonDocument.Parse(IpcClient.BuildHello("launch-token"));
        var root = hello.RootElement;

        Assert.Equal("hello", root.GetProperty("type").GetString());
        Assert.Equal("AlreLix.Client", root.GetProperty("client").GetString());
        Assert.True(root.GetProperty("protocolVersion").GetInt32() >= 2);
        Assert.Equal("launch-token", root.GetProperty("token").GetString());
    }

    [Fact]
    public void PairingRequestNamesThePurposeAndSendsForceRefreshAsBoolean()
    {
        using var request = JsonDocument.Parse(IpcClient.BuildPairingSessionRequest(PairingPurpose.AddTeacher, true));
        var root = request.RootElement;

        Assert.True(Enum.TryParse<PairingPurpose>(root.GetProperty("purpose").GetString(), out var purpose));
        Assert.Equal(PairingPurpose.AddTeacher, purpose);
        // A string such as "true" would fail here, because the value kind must be True and not
        // String.
        Assert.Equal(JsonValueKind.True, root.GetProperty("forceRefresh").ValueKind);
    }
}
