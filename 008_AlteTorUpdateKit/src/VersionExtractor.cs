/*
 * Installs a version from the single zip or tar.gz archive its manifest names. Inside
 * VersionFolderWriter.Build's callback, the archive is read end to end to check its length and
 * SHA-256. It is then reopened, and its format is chosen from its first bytes. Each regular file
 * entry is streamed into Files.Write, which enforces listing, uniqueness, size and hash.
 * Directories are skipped, links and other special entries are rejected, and damaged data surfaces
 * as an Archive rejection.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

namespace AlteTor.UpdateKit;

/// <summary>Assembles a version folder from the archive a package names.</summary>
/// <remarks>
/// An archive whose size or SHA-256 is not the manifest's is rejected (<see cref="PackageProblem.Archive"/>)
/// before anything is extracted.
/// </remarks>
public sealed class VersionExtractor
{
    const int BufferSize = 128 * 1024;
    const int FileTypeMask = 0xF000;
    const int SymbolicLinkType = 0xA000;

    readonly VersionFolderWriter _writer;

    public VersionExtractor(InstallLayout layout, IDiskSpace? disk = null, Func<string, Stream>? createFile = null)
        => _writer = new VersionFolderWriter(layout, disk, createFile);

    public void Extract(SignedManifest package, string archive, ReleaseNotes? release, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(archive);

        _writer.Build(package, release, cancel, files =>
        {
            // Running the check inside the callback puts it after Build's space check and folder
            // creation, so a rejected archive leaves no folder behind.
            CheckArchive(package.Manifest.Archive, archive, cancel);

            using FileStream stream = File.OpenRead(archive);
            ReadArchive(stream, files, cancel);
        });
    }

    static void CheckArchive(PackageArchive expected, string archive, CancellationToken cancel)
    {
        using FileStream stream = File.OpenRead(archive);
        if (stream.Length != expected.Size)
            throw new PackageRejectedException(PackageProblem.Archive,
                $"The archive has {stream.Length} bytes, not the manifest's {expected.Size}.");

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var chunk = new byte[BufferSize];
        for (int read; (read = stream.Read(chunk)) > 0;)
        {
            cancel.ThrowIfCancellationRequested();
            hash.AppendData(chunk, 0, read);
        }
        // The digest is compared ordinally as lowercase hex, so the manifest's Sha256 must be
        // lowercase to match.
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != expected.Sha256)
            throw new PackageRejectedException(PackageProblem.Archive, "The archive's SHA-256 is not the manifest's.");
    }

    static void ReadArchive(Stream stream, VersionFolderWriter.Files writer, CancellationToken cancel)
    {
        Span<byte> signature = stackalloc byte[4];
        // A file shorter than four bytes yields a smaller count instead of an exception, which the
        // tests below check first. The position is reset because both readers need the archive
        // from its start.
        int read = stream.ReadAtLeast(signature, signature.Length, throwOnEndOfStream: false);
        stream.Position = 0;
        try
        {
            if (read == 4 && signature[0] == 'P' && signature[1] == 'K' && signature[2] == 3 && signature[3] == 4) ReadZip(stream, writer, cancel);
            else if (read >= 2 && signature[0] == 0x1F && signature[1] == 0x8B) ReadTarGz(stream, writer, cancel);
            else throw new PackageRejectedException(PackageProblem.Archive, "The archive is neither a zip nor a tar.gz.");
        }
        catch (Exception problem) when (problem is InvalidDataException or EndOfStreamException or FormatException)
        {
            // Only these three exception kinds are wrapped; a PackageRejectedException from the
            // readers or Files.Write passes through unchanged.
            throw new PackageRejectedException(PackageProblem.Archive, $"The archive is damaged: {problem.Message}", problem);
        }
    }

    static void ReadZip(Stream stream, VersionFolderWriter.Files writer, CancellationToken cancel)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in archive.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            var name = Normalized(entry.FullName);
            // For example, "./" normalizes to "", and "bin/" ends with '/'.
            if (name.Length == 0 || name.EndsWith('/')) continue;      // A directory holds no data to install.
            // For entries made on Unix, the high 16 bits of ExternalAttributes hold the file mode.
            // For example, mode 0xA1FF masked with 0xF000 gives 0xA000, a symbolic link.
            if ((entry.ExternalAttributes >> 16 & FileTypeMask) == SymbolicLinkType)
                throw Unexpected($"The archive holds a link, '{name}'.");
            using var data = entry.Open();
            // entry.Length is the uncompressed size the zip declares, so a wrong size is refused
            // before copying.
            writer.Write(name, data, entry.Length);
        }
    }

    static void ReadTarGz(Stream stream, VersionFolderWriter.Files writer, CancellationToken cancel)
    {
        using var gzip = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
        using var archive = new TarReader(gzip, leaveOpen: true);
        for (TarEntry? entry; (entry = archive.GetNextEntry()) is not null;)
        {
            cancel.ThrowIfCancellationRequested();
            var name = Normalized(entry.Name);
            switch (entry.EntryType)
            {
                case TarEntryType.Directory or TarEntryType.GlobalExtendedAttributes:
                    continue;
                case TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile:
                    // DataStream can be null for an entry without data; Stream.Null lets an empty
                    // file still be created and hash-checked.
                    writer.Write(name, entry.DataStream ?? Stream.Null, entry.Length);
                    break;
                // Links, devices and every other entry type are rejected.
                default:
                    throw Unexpected($"The archive holds '{name}', a {entry.EntryType} entry.");
            }
        }
    }

    /// <summary>
    /// Strips every leading "./": "././bin/app" becomes "bin/app", so names match manifest paths.
    /// </summary>
    static string Normalized(string name)
    {
        while (name.StartsWith("./", StringComparison.Ordinal)) name = name[2..];
        return name;
    }

    static PackageRejectedException Unexpected(string message) => VersionFolderWriter.Unexpected(message);
}
