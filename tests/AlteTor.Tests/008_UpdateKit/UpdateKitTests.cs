/*
 * Exercises the update kit's checks. These cover minisign signatures over manifest bytes, path and
 * version rules in PackageManifest.Parse, and channel, platform and version expectations. They
 * also cover installed files against their manifest and reading a zip from its end record.
 * Manifest builds the JSON each test needs, with the first file as the entry. Refused asserts both
 * that a PackageRejectedException is thrown and which PackageProblem it carries.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlteTor.UpdateKit;

namespace AlteTor.Tests.UpdateKit;

public sealed class UpdateKitTests
{
    [Fact]
    public void A_manifest_signed_by_the_channel_key_reads_and_any_change_is_refused()
    {
        TestKey key = new();
        byte[] manifest = Manifest("1.2.0", ("game.bin", [1, 2, 3]));
        Assert.Equal("1.2.0", SignedManifest.Read(manifest, key.Sign(manifest), key.Key).Manifest.Version);
        // Both minisign forms are accepted: a signature over the raw bytes and one over their
        // BLAKE2b-512 hash.
        Assert.Equal("1.2.0", SignedManifest.Read(manifest, key.Sign(manifest, prehashed: true), key.Key).Manifest.Version);
        // The whole file as one base64 line, as a JSON field carries it.
        string line = Convert.ToBase64String(Encoding.UTF8.GetBytes(key.Sign(manifest)));
        Assert.Equal("1.2.0", SignedManifest.Read(manifest, line, key.Key).Manifest.Version);

        byte[] changed = [.. manifest];
        // One flipped bit in the manifest, checked against a signature made before the change.
        changed[^3] ^= 1;
        Refused(PackageProblem.Signature, () => SignedManifest.Read(changed, key.Sign(manifest), key.Key));
        // Only the trusted comment differs, so the first signature still matches and the global
        // signature is what refuses it.
        Refused(PackageProblem.Signature, () => SignedManifest.Read(manifest, key.Sign(manifest).Replace("timestamp:1700000000", "timestamp:1800000000"), key.Key));
        Refused(PackageProblem.Signature, () => SignedManifest.Read(manifest, new TestKey().Sign(manifest), key.Key));
    }

    [Fact]
    public void A_manifest_that_would_write_outside_its_folder_or_over_the_updaters_own_files_is_refused()
    {
        // A name is reserved only at the root: data/.complete parses, while .complete on its own
        // is refused below.
        Assert.Equal("data/.complete", PackageManifest.Parse(Manifest("1.0.0", ("data/.complete", []))).Files[0].Path);
        Refused(PackageProblem.Manifest, () => PackageManifest.Parse(Manifest("1.0.0", ("../game.bin", []))));
        Refused(PackageProblem.Manifest, () => PackageManifest.Parse(Manifest("1.0.0", (".complete", []))));
        // Two paths that differ only in case count as the same file.
        Refused(PackageProblem.Manifest, () => PackageManifest.Parse(Manifest("1.0.0", ("Game.bin", []), ("game.BIN", []))));
        // A version with a leading zero is refused.
        Refused(PackageProblem.Manifest, () => PackageManifest.Parse(Manifest("01.0.0", ("game.bin", []))));

        UpdatePlatform linux = new(UpdatePlatform.LinuxTarget, "x86_64");
        PackageManifest package = PackageManifest.Parse(Manifest("1.0.0", ("game.bin", [])));
        // Check returns without throwing when channel and platform match and the installed 0.9.0
        // is older than the package's 1.0.0.
        new PackageExpectation("development", linux, "0.9.0").Check(package);
        Refused(PackageProblem.Channel, () => new PackageExpectation("beta", linux, "0.9.0").Check(package));
        Refused(PackageProblem.Platform, () => new PackageExpectation("development", linux with { Arch = "aarch64" }, "0.9.0").Check(package));
        // Numbers rank by value, and a pre-release below its release.
        Refused(PackageProblem.NotNewer, () => new PackageExpectation("development", linux, "1.0.0").Check(package));
        // 10 ranks above 9 by value, where comparing the text would rank 1.9.0 higher.
        Assert.True(PackageVersion.IsNewer("1.10.0", "1.9.0"));
        Assert.True(PackageVersion.IsNewer("1.0.0", "1.0.0-rc.1"));
    }

    [Fact]
    public void An_installed_version_is_checked_against_its_manifest()
    {
        // A fresh folder under the temp path for each run; the finally block deletes it.
        InstallLayout layout = new(Path.Combine(Path.GetTempPath(), "kit-" + Guid.NewGuid().ToString("N")));
        try
        {
            Directory.CreateDirectory(layout.VersionFolder("1.0.0"));
            File.WriteAllBytes(Path.Combine(layout.VersionFolder("1.0.0"), "game.bin"), [1, 2, 3]);
            File.WriteAllBytes(layout.Manifest("1.0.0"), Manifest("1.0.0", ("game.bin", [1, 2, 3])));
            // With a null key, the unsigned version reads.
            Assert.Equal("1.0.0", InstalledVersion.ReadIntact(layout, "1.0.0", null).Version);

            // Same size, other bytes: only the hash tells.
            File.WriteAllBytes(Path.Combine(layout.VersionFolder("1.0.0"), "game.bin"), [1, 2, 4]);
            // With hashes off the altered file still reads; the next call, with hashes on, refuses
            // it.
            InstalledVersion.ReadIntact(layout, "1.0.0", null, hashes: false);
            Refused(PackageProblem.Hash, () => InstalledVersion.ReadIntact(layout, "1.0.0", null));

            // A manifest copied into another version's folder.
            Directory.CreateDirectory(layout.VersionFolder("1.1.0"));
            File.Copy(layout.Manifest("1.0.0"), layout.Manifest("1.1.0"));
            // The copied manifest names version 1.0.0 inside the 1.1.0 folder, and reading it
            // there is refused.
            Refused(PackageProblem.Manifest, () => InstalledVersion.ReadManifest(layout, "1.1.0", null));
            // With a key, an unsigned version is no version.
            Refused(PackageProblem.MissingFile, () => InstalledVersion.ReadManifest(layout, "1.0.0", new TestKey().Key));
        }
        finally
        {
            Directory.Delete(layout.Root, recursive: true);
        }
    }

    [Fact]
    public void A_zip_is_read_from_its_tail_and_an_entry_under_another_files_header_is_refused()
    {
        byte[] text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("hello, universe ", 64)));
        // Repeated text for the deflated entry and 300 random bytes for the stored one, so both
        // methods are read back.
        byte[] binary = RandomNumberGenerator.GetBytes(300);
        using MemoryStream built = new();
        using (ZipArchive archive = new(built, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (Stream entry = archive.CreateEntry("data/text.txt", CompressionLevel.Optimal).Open()) entry.Write(text);
            using (Stream entry = archive.CreateEntry("game.bin", CompressionLevel.NoCompression).Open()) entry.Write(binary);
        }
        byte[] zip = built.ToArray();

        ZipEndRecord end = ZipDirectory.ReadEnd(zip, zip.Length);
        // The central directory is sliced out using the offset and size that the end record gives.
        IReadOnlyList<ZipEntry> entries = ZipDirectory.ReadEntries(zip.AsSpan((int)end.DirectoryOffset, (int)end.DirectorySize), end);
        Assert.Equal([ZipEntry.Deflated, ZipEntry.Stored], entries.Select(entry => entry.Method));
        Assert.Equal(text, Read(zip, entries[0]));
        Assert.Equal(binary, Read(zip, entries[1]));

        // The first entry's local header names another file.
        zip[entries[0].HeaderOffset + 30] = (byte)'x';
        // A zip local header has 30 fixed bytes before the file name, so the write above changes
        // the name's first character, and the read refuses the mismatch.
        Refused(PackageProblem.Archive, () => Read(zip, entries[0]));
        // Dropping the last byte leaves the end record incomplete, which throws
        // ZipUnsupportedException rather than a package rejection.
        Assert.Throws<ZipUnsupportedException>(() => ZipDirectory.ReadEnd(zip.AsSpan(0, zip.Length - 1), zip.Length - 1));
    }

    /// <summary>
    /// Opens the entry at its local header offset and reads it to the end, so the local-header
    /// check applies on every read.
    /// </summary>
    private static byte[] Read(byte[] zip, ZipEntry entry)
    {
        using Stream data = ZipEntryReader.Open(new MemoryStream(zip), entry.HeaderOffset, entry);
        using MemoryStream read = new();
        data.CopyTo(read);
        return read.ToArray();
    }

    private static byte[] Manifest(string version, params (string Path, byte[] Bytes)[] files) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        format = 1,
        channel = "development",
        version,
        platform = "linux-x86_64",
        entry = files[0].Path,
        files = files.Select(file => new { path = file.Path, size = file.Bytes.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(file.Bytes)) }),
        unpackedSize = files.Sum(file => file.Bytes.Length),
        archive = new { url = "game.zip", size = 0, sha256 = new string('0', 64) },
    });

    private static void Refused(PackageProblem problem, Action read) =>
        Assert.Equal(problem, Assert.Throws<PackageRejectedException>(read).Problem);
}
