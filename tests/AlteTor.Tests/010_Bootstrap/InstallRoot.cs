using System.Security.Cryptography;
using System.Text.Json;
using AlteTor.UpdateKit;

namespace AlteTor.Tests.Bootstrap;

/// <summary>An install root in a temp folder whose versions are the GameEntry stand-in's build.</summary>
internal sealed class InstallRoot : IDisposable
{
    /// <summary>The stand-in's files in the test's own output, where its project reference puts them.</summary>
    private static readonly string[] Entry = ["GameEntry", "GameEntry.dll", "GameEntry.runtimeconfig.json", "AlteTor.UpdateKit.dll"];

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "boot-" + Guid.NewGuid().ToString("N"));

    public InstallRoot() => Directory.CreateDirectory(Path);

    public InstallLayout Layout => new(Path);

    public string[] Start => ["--install-root=" + Path];

    /// <summary>A version folder with its manifest and, unless asked otherwise, its complete marker. A script
    /// stands in for an entry that fails.</summary>
    public string Version(string version, string? folder = null, string? script = null, bool complete = true)
    {
        folder ??= Layout.VersionFolder(version);
        Directory.CreateDirectory(folder);
        if (script is null)
        {
            foreach (string file in Entry)
            {
                File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, file), System.IO.Path.Combine(folder, file));
            }
        }
        else
        {
            File.WriteAllText(System.IO.Path.Combine(folder, "GameEntry"), "#!/bin/sh\n" + script + "\n");
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(System.IO.Path.Combine(folder, "GameEntry"), (UnixFileMode)0b111_101_101);
            }
        }

        var files = Directory.GetFiles(folder).Order(StringComparer.Ordinal).Select(path => new
        {
            path = System.IO.Path.GetFileName(path),
            size = new FileInfo(path).Length,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))),
        }).ToList();
        File.WriteAllBytes(System.IO.Path.Combine(folder, InstallLayout.ManifestName), JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = 1, channel = "development", version, platform = "linux-x86_64", entry = "GameEntry", files,
            unpackedSize = files.Sum(file => file.size),
            archive = new { url = "game.zip", size = 0, sha256 = new string('0', 64) },
        }));
        if (complete)
        {
            File.WriteAllText(Layout.CompleteMarker(version), version);
        }
        return folder;
    }

    public void Current(string version, string? previous = null)
        => File.WriteAllText(Layout.CurrentPointer, new CurrentPointer(version, previous).ToJson());

    public CurrentPointer? Pointer => CurrentPointer.Parse(File.ReadAllText(Layout.CurrentPointer));

    public LaunchRecords Records => LaunchRecords.Load(Layout, new DiskInstallFiles());

    public string? GamePipe => BootstrapSettings.Load(Layout, new DiskInstallFiles()).InstancePipe;

    /// <summary>Ends a stand-in still standing as the running game, then removes the root.</summary>
    public void Dispose()
    {
        if (GamePipe is { } pipe)
        {
            LocalPipe.SendAsync(pipe, LocalPipe.FocusLine, TimeSpan.FromMilliseconds(250), CancellationToken.None).GetAwaiter().GetResult();
        }
        Directory.Delete(Path, recursive: true);
    }
}
