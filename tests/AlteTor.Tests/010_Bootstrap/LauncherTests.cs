/*
 * Runs the launcher through Program.Main and Bootstrapper on InstallRoot temp folders, with the
 * GameEntry build as the game. The tests cover console answers and a first start that installs a
 * bundled version from a payload folder. They also cover fallback from a failing version through
 * the drivers to the previous version, an apply that waits for a running process before switching,
 * and refusal of a version whose file no longer matches its manifest. Each test reads back the
 * current pointer, launch records, complete markers and the game's pipe from disk.
 */
using System.Diagnostics;
using System.Globalization;
using AlteTor.Bootstrap;
using AlteTor.UpdateKit;

namespace AlteTor.Tests.Bootstrap;

/// <summary>
/// Tests in this collection run one at a time, which matters because Console swaps the process-wide
/// console writers while Main runs.
/// </summary>
[CollectionDefinition(nameof(LauncherTests), DisableParallelization = true)]
public sealed class LauncherCollection;

/// <summary>The launcher's jobs, run through Program.Main on an install root in a temp folder, with the
/// GameEntry stand-in as the game.</summary>
[Collection(nameof(LauncherTests))]
public sealed class LauncherTests
{
    [Fact]
    public async Task Version_layout_and_a_bad_apply_answer_on_the_console()
    {
        using InstallRoot root = new();
        Assert.Equal((0, "1\n", ""), await Console("--version"));
        Assert.Equal((0, $"{root.Layout.CurrentPointer}\n{root.Layout.Versions}\n{root.Layout.Downloads}\n", ""), await Console("--layout", root.Path));

        var (code, output, error) = await Console("--apply", "v1.0", "--install-root=" + root.Path);
        // A version spelled with a leading v gets exit code 64, nothing on standard output and the
        // usage text on standard error.
        Assert.Equal((64, ""), (code, output));
        Assert.StartsWith("Usage: AlteTor [--apply <version>", error);
    }

    [Fact]
    public async Task A_start_installs_the_bundled_version_starts_it_and_a_second_start_focuses_it()
    {
        using InstallRoot root = new();
        root.Version("0.0.9");
        root.Version("0.1.0");
        root.Current("0.1.0");
        string payload = Path.Combine(root.Path, "payload");
        // 0.2.0 sits in the payload folder without a complete marker, while 0.1.0 is current and
        // 0.0.9 is an older install.
        root.Version("0.2.0", Path.Combine(payload, "0.2.0"), complete: false);

        BootstrapEnvironment environment = Program.Environment(BootstrapCommand.Parse(root.Start)!, UpdateChannels.Development) with { Payload = payload };
        Assert.Equal(0, await new Bootstrapper(environment).StartAsync(CancellationToken.None));
        Assert.Equal(new CurrentPointer("0.2.0", "0.1.0"), root.Pointer);
        Assert.True(root.Records.Of("0.2.0", "vulkan").Hello);
        // Once the game said hello, what neither the pointer nor its previous names is removed.
        Assert.False(Directory.Exists(root.Layout.VersionFolder("0.0.9")));

        // The game stands: a second start reaches its pipe and starts no other.
        string? game = root.GamePipe;
        Assert.NotNull(game);
        Assert.Equal(0, await Program.Main(root.Start));
        Assert.Equal(game, root.GamePipe);
    }

    [Fact]
    public async Task A_version_that_fails_to_start_falls_back_to_the_next_driver_then_to_the_previous_version()
    {
        using InstallRoot root = new();
        root.Version("0.1.0");
        root.Version("0.2.0", script: "exit 3");
        root.Current("0.2.0", "0.1.0");

        Assert.Equal(0, await Program.Main(root.Start));
        LaunchRecords records = root.Records;
        // The failing version gets two attempts with vulkan and then two with opengl3, before the
        // launcher moves to 0.1.0 and swaps current and previous in the pointer.
        Assert.Equal(2, records.Of("0.2.0", "vulkan").Attempts);
        Assert.Equal(2, records.Of("0.2.0", "opengl3").Attempts);
        Assert.True(records.Of("0.1.0", "vulkan").Hello);
        Assert.Equal(new CurrentPointer("0.1.0", "0.2.0"), root.Pointer);
        Assert.False(File.Exists(root.Layout.CompleteMarker("0.2.0")));
        // A process that runs for five seconds against a one-second hello timeout fails with this
        // message.
        Assert.Equal("the game did not say hello in time", (await new AlteTor.Bootstrap.Platform.ProcessGameLauncher(TimeProvider.System, TimeSpan.FromSeconds(1)).LaunchAsync("sleep", ["5"], root.Path, LocalPipe.NewHelloName(), CancellationToken.None)).Failure);
    }

    [Fact]
    public async Task Apply_waits_for_the_game_to_close_then_switches_and_relaunches()
    {
        using InstallRoot root = new();
        root.Version("0.1.0");
        root.Version("0.2.0");
        root.Current("0.1.0");
        using Process running = Process.Start("sleep", "60");

        // Main is not awaited yet, so the pointer can be checked while the process named by
        // --wait-pid still runs.
        Task<int> apply = Program.Main(["--apply", "0.2.0", "--wait-pid", running.Id.ToString(CultureInfo.InvariantCulture), "--relaunch", .. root.Start]);
        Assert.Equal(new CurrentPointer("0.1.0", null), root.Pointer);
        running.Kill();

        Assert.Equal(0, await apply);
        Assert.Equal(new CurrentPointer("0.2.0", "0.1.0"), root.Pointer);
        Assert.True(root.Records.Of("0.2.0", "vulkan").Hello);
    }

    [Fact]
    public async Task A_damaged_version_is_refused()
    {
        using InstallRoot root = new();
        root.Version("0.1.0");
        string folder = root.Version("0.2.0");
        root.Current("0.1.0");
        // Same size, one bit changed.
        string file = Path.Combine(folder, "GameEntry.dll");
        byte[] bytes = File.ReadAllBytes(file);
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);

        // The refusal returns 1 without touching the pointer, and the marker that root.Version
        // wrote is gone afterwards.
        Assert.Equal(1, await Program.Main(["--apply", "0.2.0", .. root.Start]));
        Assert.Equal(new CurrentPointer("0.1.0", null), root.Pointer);
        Assert.False(File.Exists(root.Layout.CompleteMarker("0.2.0")));
    }

    private static async Task<(int Code, string Output, string Error)> Console(params string[] args)
    {
        // Keeps the real writers so the finally block restores them even when Main throws.
        TextWriter output = System.Console.Out, error = System.Console.Error;
        using StringWriter captured = new(), errors = new();
        System.Console.SetOut(captured);
        System.Console.SetError(errors);
        try
        {
            int code = await Program.Main(args);
            return (code, captured.ToString(), errors.ToString());
        }
        finally
        {
            System.Console.SetOut(output);
            System.Console.SetError(error);
        }
    }
}
