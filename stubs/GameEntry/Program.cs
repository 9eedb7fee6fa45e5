// Stand-in for the exported game executable, which cannot run here (the Godot engine is not served).
// The launcher (010) starts it from a version folder with the game's arguments. Like the game's
// BootstrapperLink it reads them with GameArguments, keeps its instance pipe in bootstrap.json, says
// hello on the pipe --hello= names and waits for the launcher's answer. It then stands as the running
// game: one request on its instance pipe (a second start's focus) ends it, as does a minute without one.
using System.Security.Cryptography;
using AlteTor.UpdateKit;

namespace AlteTor.GameEntry;

public static class Program
{
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan Standing = TimeSpan.FromMinutes(1);

    public static async Task<int> Main(string[] args)
    {
        // The engine's own switches come before "--"; the game sees only what follows.
        int separator = Array.IndexOf(args, "--");
        GameArguments? launch = GameArguments.Parse(separator < 0 ? args : args[(separator + 1)..]);
        if (launch?.Hello is not { } helloPipe)
        {
            await Console.Error.WriteLineAsync("Not started by the launcher: no --hello= to answer.");
            return 2;
        }

        int driverAt = Array.IndexOf(args, "--rendering-driver");
        string driver = driverAt >= 0 && driverAt + 1 < args.Length ? args[driverAt + 1] : "vulkan";
        // The version is the folder the launcher started it from.
        string version = Path.GetFileName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        Console.WriteLine($"Game {version} with {driver}: {string.Join(' ', args)}");

        InstallLayout layout = new(launch.InstallRoot);
        DiskInstallFiles files = new();
        string instancePipe = "ar-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        using var instance = LocalPipe.Listen(instancePipe);
        (BootstrapSettings.Load(layout, files) with { InstancePipe = instancePipe }).Save(layout, files);

        HelloResponse? answer = await HelloPipe.SayAsync(helloPipe, new Hello(version, driver), HelloTimeout, CancellationToken.None);
        if (answer != HelloResponse.Accepted)
        {
            await Console.Error.WriteLineAsync("The launcher did not answer the hello.");
            return 1;
        }

        using CancellationTokenSource standing = new(Standing);
        try
        {
            string? request = await LocalPipe.ReadLineAsync(instance, standing.Token);
            Console.WriteLine($"Game {version}: {request ?? "an empty request"} asked.");
        }
        catch (OperationCanceledException)
        {
        }
        return 0;
    }
}
