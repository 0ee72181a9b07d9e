/*
 * Each test gets a fresh stub server on a free loopback port through IAsyncLifetime.
 * InitializeAsync builds and starts the server with one accepted activation code and a class
 * display name, and DisposeAsync shuts it down. Tests call ActivationService against that URL,
 * then check both the returned result and the server's StubState.
 */
using System.Net;
using System.Net.Sockets;
using AlreLix.Setup.Services;
using AlreLix.StubServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AlreLix.Tests.Setup;

/// <summary>Step 1 of MainWindow: ActivationService against the stand-in server on 127.0.0.1.</summary>
public class ActivationServiceTests : IAsyncLifetime
{
    private const string Code = "H8K4-29DP";
    private WebApplication _server = null!;
    private string _url = "";

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port. The port is read and the
    /// listener released so the server can take it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        _url = $"http://127.0.0.1:{FreePort()}";
        // Settings are passed as command-line style arguments: the listen URL, the one code the
        // server accepts and the class name it returns.
        _server = StubServerApp.Build(new[] { "--urls", _url, "--Stub:ActivationCodes", Code, "--Stub:ClassDisplayName", "三年二班" });
        await _server.StartAsync();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Resolved from the running server's service container, so it shows the devices and requests
    /// that server has recorded.
    /// </summary>
    private StubState State => _server.Services.GetRequiredService<StubState>();

    [Fact]
    public async Task ConfiguredCodeActivatesWithInstallationId()
    {
        // This test passes the URL with a trailing slash and the others without one, so both forms
        // are exercised.
        var result = await new ActivationService(_url + "/").ActivateAsync(Code, "inst_test");

        Assert.True(result.Success);
        var device = Assert.Single(State.Devices);
        Assert.Equal(device.DeviceId, result.DeviceId);
        Assert.Equal(device.DeviceToken, result.DeviceToken);
        Assert.Equal("三年二班", result.ClassDisplayName);
        Assert.Equal("inst_test", device.InstallationId);
    }

    [Fact]
    public async Task UnknownCodeReturnsServerMessage()
    {
        var result = await new ActivationService(_url).ActivateAsync("ZZZZ-0000", "inst_test");

        Assert.False(result.Success);
        Assert.Equal("激活码无效", result.ErrorMessage);
    }

    [Fact]
    public async Task BlankCodeMakesNoCall()
    {
        var result = await new ActivationService(_url).ActivateAsync("  ", "inst_test");

        Assert.False(result.Success);
        // A blank code is rejected before any request: the server records nothing.
        Assert.Empty(State.RecordSnapshot());
    }

    [Fact]
    public async Task UnreachableServerGivesConnectionMessage()
    {
        // A new free port with no server on it, so the connection fails. The error message must
        // begin with that URL in parentheses.
        var url = $"http://127.0.0.1:{FreePort()}";

        var result = await new ActivationService(url).ActivateAsync(Code, "inst_test");

        Assert.False(result.Success);
        Assert.StartsWith($"无法连接到云端服务器 ({url})", result.ErrorMessage);
    }
}
