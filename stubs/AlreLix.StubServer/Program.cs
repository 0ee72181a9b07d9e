// Stand-in for the school's cloud server: entry point. Start it with
// --urls http://127.0.0.1:5080 --Stub:ActivationCodes=CODE1,CODE2
namespace AlreLix.StubServer;

internal static class Program
{
    private static Task Main(string[] args) => StubServerApp.Build(args).RunAsync();
}
