using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AlteTor.Api;
using AlteTor.Api.Updates;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Stubs.GameServer;
using AlteTor.Tests.UpdateKit;
using AlteTor.Update;
using AlteTor.UpdateKit;

namespace AlteTor.Tests.Update;

/// <summary>The in-game update, wired as AppHost wires it, against the stand-in and its download host on loopback.</summary>
public sealed class UpdateTests : IDisposable
{
    private readonly InstallLayout _layout = new(Directory.CreateTempSubdirectory("altetor-update-").FullName);
    private readonly ClientLog _log = new(TimeProvider.System, []);
    private readonly ManualMainThread _main = new();
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");
    private readonly ReleaseHost _host = ReleaseHost.Start("http://127.0.0.1:0");
    private readonly TestKey _key = new();
    private readonly HandOver _handOver = new();
    private readonly ApiPipeline _api;

    /// <summary>
    /// The version gate reports 0.5.4, and NoSession yields no token, so the pipeline makes
    /// anonymous calls only.
    /// </summary>
    public UpdateTests() => _api = new ApiPipeline(new ApiPipelineOptions(
        _server.Url, new ClientVersionGate("0.5.4", _main, _log), new NoSession(), TimeProvider.System, Random.Shared.NextDouble));

    [Fact]
    public async Task A_published_version_is_downloaded_verified_staged_and_handed_over()
    {
        // A 512 KiB random pack: random bytes barely compress, so it makes up most of the archive.
        byte[] pack = RandomNumberGenerator.GetBytes(512 * 1024);
        // Nothing of 0.6.0 is on this machine: its whole archive comes.
        long whole = Publish(_key, "0.6.0", ("game.bin", RandomNumberGenerator.GetBytes(64 * 1024)), ("data/pack.bin", pack));
        // With nothing of 0.6.0 on the machine, the last progress total equals the whole archive
        // size.
        Assert.Equal(whole, (await DownloadAndInstallAsync("0.5.4", "0.6.0")).Total);
        Assert.Equal(pack, File.ReadAllBytes(Path.Combine(_layout.VersionFolder("0.6.0"), "data", "pack.bin")));

        // 0.7.0 changes game.bin only: the rest is taken from 0.6.0, and the changed entry fetched by range.
        byte[] game = RandomNumberGenerator.GetBytes(64 * 1024);
        long archive = Publish(_key, "0.7.0", ("game.bin", game), ("data/pack.bin", pack));
        // Only the 64 KiB game.bin changes, so the download stays well under half the archive.
        Assert.True((await DownloadAndInstallAsync("0.6.0", "0.7.0")).Total < archive / 2);
        Assert.Equal(game, File.ReadAllBytes(Path.Combine(_layout.VersionFolder("0.7.0"), "game.bin")));
        // The complete marker holds the installed version.
        Assert.Equal("0.7.0", File.ReadAllText(_layout.CompleteMarker("0.7.0")));

        await Updater("0.6.0").RelaunchAsync("0.7.0", default);
        Assert.Equal(Path.Combine(_layout.Root, "AlteTor"), _handOver.Executable);
        // The bootstrapper gets the version to apply, this process id to wait for, the relaunch
        // flag, the install root and the update key.
        Assert.Equal(["--apply", "0.7.0", "--wait-pid", $"{Environment.ProcessId}", "--relaunch",
            "--install-root=" + _layout.Root, "--update-key=" + _key.Key.Line], _handOver.Arguments);
        Assert.Equal(1, _handOver.Closed);
    }

    [Fact]
    public async Task A_manifest_not_signed_by_the_key_handed_in_or_over_the_limit_is_refused_before_anything_is_written()
    {
        // A manifest signed by another key is refused as a Signature problem.
        Publish(new TestKey(), "0.6.0", ("game.bin", [1, 2, 3]));
        var update = await Updater("0.5.4").CheckAsync(default);
        Assert.Equal(PackageProblem.Signature, (await Assert.ThrowsAsync<PackageRejectedException>(() => update!.DownloadAsync(_ => { }, default))).Problem);

        // A 1048577-byte manifest, one byte over 1 MiB, with an empty signature is refused as a
        // Manifest problem.
        _host.Publish(_server.State, UpdatePlatform.Current!.Target, UpdatePlatform.Current.Arch, "0.7.0", "", new byte[1048577], "");
        update = await Updater("0.5.4").CheckAsync(default);
        Assert.Equal(PackageProblem.Manifest, (await Assert.ThrowsAsync<PackageRejectedException>(() => update!.DownloadAsync(_ => { }, default))).Problem);
        // Neither refusal created the Versions folder.
        Assert.False(Directory.Exists(_layout.Versions));
    }

    [Fact]
    public async Task A_required_update_that_cannot_be_done_here_says_why()
    {
        // A package asking for a newer bootstrapper than this one, and bringing none: the installer's job.
        Publish(_key, "0.6.0", minBootstrap: 2, ("game.bin", [1, 2, 3]));
        // Requiring 0.6.0 turns the update into a required one.
        _server.State.RequiredClientVersion = "0.6.0";
        var updates = await Walk(Updater("0.5.4"));
        Assert.Equal(UpdateFailure.Reinstall, updates.Failure.Value);

        // A disk short of room says by how much.
        Publish(_key, "0.7.0", minBootstrap: 1, ("game.bin", RandomNumberGenerator.GetBytes(3 * 1024 * 1024)));
        // Only 1 MiB reported free for a 3 MiB file gives DiskSpace, with the shortfall in
        // megabytes.
        updates = await Walk(new PackageUpdater(Options("0.5.4") with { Disk = new FreeBytes(1024 * 1024) }));
        Assert.Equal(UpdateFailure.DiskSpace, updates.Failure.Value);
        Assert.Equal(6, updates.MissingMegabytes.Value);
    }

    [Fact]
    public async Task Install_now_then_the_deadline_during_the_walk_installs_and_relaunches_once()
    {
        Publish(_key, "0.6.0", ("game.bin", RandomNumberGenerator.GetBytes(64 * 1024)));
        var updates = new ClientUpdater(Updater("0.5.4"), "0.5.4", new Reactor(_ => { }), _main, TimeProvider.System, _log, Random.Shared.NextDouble);
        // An update scheduled an hour ahead, then InstallNow and the enforced order in turn; each
        // of the last two could start a walk.
        updates.HandleUpdateScheduled("0.6.0", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow);
        updates.InstallNow();
        updates.HandleUpdateEnforced("0.6.0");
        // Pumps the main thread until the game closes or the walk fails.
        await Frames.Until(() => _main.RunPending(), () => _handOver.Closed > 0 || updates.Phase.Value == UpdatePhase.Failed);
        // A second walk would relaunch within the next frames.
        var quiet = DateTime.UtcNow.AddMilliseconds(500);
        // Keeps pumping for half a second so that a second relaunch would show up in Closed.
        await Frames.Until(() => _main.RunPending(), () => DateTime.UtcNow > quiet);
        Assert.Equal((1, UpdatePhase.Installing), (_handOver.Closed, updates.Phase.Value));
    }

    private async Task<DownloadProgress> DownloadAndInstallAsync(string running, string expected)
    {
        var update = await Updater(running).CheckAsync(default);
        Assert.Equal(expected, update?.Version);
        DownloadProgress? last = null;
        // Keeps only the last progress report, which holds the download's total.
        await update!.DownloadAsync(progress => last = progress, default);
        await update.InstallAsync(default);
        return last!;
    }

    /// <summary>The server's order to update, followed by the update level until its walk ends.</summary>
    private async Task<ClientUpdater> Walk(IGameUpdater updater)
    {
        var updates = new ClientUpdater(updater, "0.5.4", new Reactor(_ => { }), _main, TimeProvider.System, _log, Random.Shared.NextDouble);
        // The outdated order starts the walk, and the test waits for it to fail.
        updates.HandleClientOutdated("0.6.0");
        await Frames.Until(() => _main.RunPending(), () => updates.Phase.Value == UpdatePhase.Failed);
        Assert.Equal(UpdatePhase.Failed, updates.Phase.Value);
        return updates;
    }

    private PackageUpdater Updater(string running) => new(Options(running));

    private PackageUpdaterOptions Options(string running) => new(
        _api.Anonymous,
        new HttpGameUpdateFeed(_api.Anonymous, new ApiCaller(TimeProvider.System)),
        UpdateChannels.Development,
        UpdatePlatform.Current,
        running,
        installedBy: new GameArguments(_layout.Root, "development", Path.Combine(_layout.Root, "AlteTor"), 1, UpdateKey: _key.Key.Line),
        handOver: _handOver,
        clock: TimeProvider.System,
        log: _log);

    private long Publish(TestKey signer, string version, params (string Path, byte[] Bytes)[] files) =>
        Publish(signer, version, 1, files);

    /// <summary>Publishes a version: its zip on the download host, its manifest signed, the release on the feed.</summary>
    private long Publish(TestKey signer, string version, int minBootstrap, params (string Path, byte[] Bytes)[] files)
    {
        using var zip = new MemoryStream();
        // The archive is disposed before ToArray so its central directory has been written;
        // leaveOpen keeps the stream open for reading.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, bytes) in files)
            {
                using var entry = archive.CreateEntry(path).Open();
                entry.Write(bytes);
            }
        }
        byte[] archiveBytes = zip.ToArray();
        var platform = UpdatePlatform.Current!;
        // The manifest names the first file as the entry and sums the file sizes as the unpacked
        // size.
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = 1,
            channel = "development",
            version,
            platform = platform.ManifestNames[0],
            entry = files[0].Path,
            minBootstrap,
            files = files.Select(file => new { path = file.Path, size = file.Bytes.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(file.Bytes)) }),
            unpackedSize = files.Sum(file => file.Bytes.Length),
            archive = new
            {
                url = _host.Put($"{version}/game.zip", archiveBytes).ToString(),
                size = archiveBytes.Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(archiveBytes)),
            },
        });
        _host.Publish(_server.State, platform.Target, platform.Arch, version, "", manifest, signer.Sign(manifest));
        // Returns the archive size so tests can compare it with download totals.
        return archiveBytes.Length;
    }

    public void Dispose()
    {
        _api.Dispose();
        _host.Dispose();
        _server.Dispose();
        _log.Dispose();
        Directory.Delete(_layout.Root, recursive: true);
    }

    private sealed class HandOver : IUpdateHandOver
    {
        public string? Executable { get; private set; }
        public IReadOnlyList<string> Arguments { get; private set; } = [];
        public int Closed { get; private set; }

        /// <summary>
        /// Records the call instead of starting a process.
        /// </summary>
        public void StartBootstrapper(string executable, IReadOnlyList<string> arguments) => (Executable, Arguments) = (executable, arguments);

        public void CloseGame() => Closed++;
    }

    private sealed class FreeBytes(long bytes) : IDiskSpace
    {
        /// <summary>
        /// Reports the same free space for every folder.
        /// </summary>
        public long? AvailableBytes(string folder) => bytes;
    }

    private sealed class NoSession : IAccessTokenSource
    {
        public Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    }
}
