using AlreLix.Client.Services;
using AlreLix.StubServer;
using Xunit;

namespace AlreLix.Tests.Client;

/// <summary>ServerReachabilityService against the stand-in server's /api/health on 127.0.0.1.</summary>
public class ServerReachabilityServiceTests
{
    [Fact]
    public async Task OneSuccessIsReachableAndThreeFailuresAreUnreachable()
    {
        // Port 0 lets the system pick a free port, and after StartAsync, Urls holds the address
        // actually bound.
        var server = StubServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        var url = server.Urls.Single();
        using var service = new ServerReachabilityService(new HttpClient { Timeout = TimeSpan.FromSeconds(5) }, TimeSpan.FromSeconds(20), startLoop: false);
        service.ConfigureServerUrl(url);

        await service.CheckReachabilityAsync();
        Assert.Equal(ServerReachabilityState.Reachable, service.CurrentState);

        // Disposing the server stops it, so every probe that follows fails.
        await server.DisposeAsync();
        await service.CheckReachabilityAsync();
        await service.CheckReachabilityAsync();
        Assert.Equal(ServerReachabilityState.Reachable, service.CurrentState);
        await service.CheckReachabilityAsync();
        Assert.Equal(ServerReachabilityState.Unreachable, service.CurrentState);
    }

    [Fact]
    public async Task RepeatedProbesOnOneConnectionStayReachable()
    {
        await using var server = StubServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await server.StartAsync();
        var client = new HttpClient(new SocketsHttpHandler { MaxConnectionsPerServer = 1 }) { Timeout = TimeSpan.FromSeconds(2) };
        using var service = new ServerReachabilityService(client, TimeSpan.FromSeconds(20), startLoop: false);
        service.ConfigureServerUrl(server.Urls.Single());

        // A probe that left its response undisposed would hold the only connection, and the later
        // probes would time out.
        for (int i = 0; i < 4; i++) await service.CheckReachabilityAsync();
        Assert.Equal(ServerReachabilityState.Reachable, service.CurrentState);
    }
}
