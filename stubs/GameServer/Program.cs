// A stand-in for the game's backend: `dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:5080`.
namespace AlteTor.Stubs.GameServer;

internal static class Program
{
    private static void Main(string[] args)
    {
        using var server = GameServerApp.Start(args);
        Console.WriteLine($"Game server stand-in listening on {server.Url}");
        server.WaitForShutdown();
    }
}
