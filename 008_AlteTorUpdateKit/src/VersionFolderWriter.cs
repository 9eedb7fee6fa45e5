/*
 * Writes a version folder so that it ends up either complete with its end marker or absent. Build
 * clears any leftover folder, checks free space and creates the folder, then lets the caller's
 * callback push each file through one Files instance. That instance validates name, size and
 * SHA-256 while copying. Once every manifest file is confirmed, the manifest bytes, the signature,
 * any release notes and finally the end marker are written and flushed. Any failure deletes the
 * folder, and a disk-full error is rethrown as NotEnoughSpaceException with a shortfall.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlteTor.UpdateKit;

/// <summary>Turns a signed manifest and the bytes its files arrive in into a version folder.</summary>
/// <remarks>
/// The folder's end marker is written last; a folder without it is deleted before the next attempt,
/// and a failed attempt deletes its folder.
/// </remarks>
internal sealed class VersionFolderWriter(
    InstallLayout layout,
    IDiskSpace? disk = null,
    Func<string, Stream>? createFile = null)
{
    const int BufferSize = 128 * 1024;

    readonly InstallLayout _layout = layout ?? throw new ArgumentNullException(nameof(layout));
    readonly IDiskSpace _disk = disk ?? new DiskSpace();
    /// <summary>
    /// CreateNew fails if the path already exists, so no file is ever overwritten.
    /// </summary>
    readonly Func<string, Stream> _createFile = createFile ?? (path => new FileStream(
        path, FileMode.CreateNew, FileAccess.Write, FileShare.None));

    /// <summary>Writes a version's folder; <paramref name="fill"/> copies in its files first.</summary>
    public void Build(
        SignedManifest package, ReleaseNotes? release, CancellationToken cancel,
        Action<Files> fill)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(fill);

        PackageManifest manifest = package.Manifest;
        var version = manifest.Version;
        // The end marker alone decides completion: when it exists, the folder counts as installed
        // and fill is never called.
        if (System.IO.File.Exists(_layout.CompleteMarker(version))) return;        // Installed; nothing to write.

        string folder = _layout.VersionFolder(version);
        DeleteFolder(folder);                                   // An interrupted earlier attempt, or none.
        SpaceCheck.Require(_disk, _layout.Versions, manifest.UnpackedSize);

        try
        {
            Directory.CreateDirectory(folder);
            var files = new Files(this, manifest, folder, cancel);
            fill(files);
            // Every manifest file must have passed through Files.Write by now; fill returning
            // normally is not enough.
            files.CheckAllWritten();

            Write(_layout.Manifest(version), package.Bytes);
            Write(_layout.ManifestSignature(version), Encoding.UTF8.GetBytes(package.Signature));
            if (release is not null) Write(_layout.Release(version), Encoding.UTF8.GetBytes(release.ToJson()));
            // Every earlier file is flushed before this write, so a marker on disk means the rest
            // of the folder was fully written.
            Write(_layout.CompleteMarker(version), Encoding.UTF8.GetBytes(version));   // After everything else.
        }
        catch (Exception problem)
        {
            DeleteFolder(folder);
            // An existing NotEnoughSpaceException is rethrown as it is, while other disk-full
            // errors are rewrapped. When free space cannot be read, the shortfall is given as 1
            // byte.
            if (problem is not NotEnoughSpaceException && NotEnoughSpaceException.IsDiskFull(problem))
            {
                long? available = _disk.AvailableBytes(_layout.Versions);
                throw new NotEnoughSpaceException(available is null ? 1 : SpaceCheck.WithMargin(manifest.UnpackedSize) - available.Value, _layout.Versions, problem);
            }
            throw;
        }
    }

    internal static PackageRejectedException Unexpected(string message)
        => new(PackageProblem.UnexpectedFile, message);

    void Write(string path, byte[] bytes)
    {
        using Stream stream = _createFile(path);
        stream.Write(bytes);
        Flush(stream);
    }

    /// <summary>Flushes a stream, through to the disk when it is a file.</summary>
    static void Flush(Stream stream)
    {
        // flushToDisk pushes the bytes through the operating system's cache, not only out of the
        // stream's buffer.
        if (stream is FileStream file) file.Flush(flushToDisk: true);
        else stream.Flush();
    }

    static void DeleteFolder(string folder)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// A version folder's files, each written only once, each checked against the manifest's size and
    /// SHA-256, and none without an entry there.
    /// </summary>
    internal sealed class Files
    {
        readonly VersionFolderWriter _owner;
        readonly string _folder;
        readonly string _root;
        readonly CancellationToken _cancel;
        /// <summary>
        /// Dictionary.Add in the constructor throws if the manifest lists one path twice.
        /// </summary>
        readonly Dictionary<string, PackageFile> _expected = new(StringComparer.Ordinal);
        readonly HashSet<string> _written = new(StringComparer.Ordinal);
        /// <summary>
        /// One buffer serves every Write call, so a Files instance must not be written from two
        /// threads at once.
        /// </summary>
        readonly byte[] _buffer = new byte[BufferSize];

        public Files(VersionFolderWriter owner, PackageManifest manifest, string folder, CancellationToken cancel)
        {
            _owner = owner;
            _folder = folder;
            // The trailing separator keeps a sibling folder such as "1.0x" from passing the prefix
            // test for "1.0".
            _root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            _cancel = cancel;
            foreach (PackageFile file in manifest.Files) _expected.Add(file.Path, file);
        }

        public PackageFile? Expected(string name) => _expected.TryGetValue(name, out var file) ? file : null;

        public void Write(string name, Stream data, long declaredLength)
        {
            if (!_expected.TryGetValue(name, out PackageFile? file))
                throw Unexpected($"The archive holds '{name}', which the manifest does not list.");
            if (!_written.Add(name)) throw Unexpected($"The archive holds '{name}' twice.");
            // All three checks run before any bytes are copied; a negative declaredLength means
            // the length is unknown, as for staged zip entries.
            if (declaredLength >= 0 && declaredLength != file.Size) throw TooLong(file, declaredLength);

            string destination = Path.GetFullPath(Path.Combine(_folder, name.Replace('/', Path.DirectorySeparatorChar)));
            // For example, "../x" resolves outside _root and is refused before any directory is
            // created.
            if (!destination.StartsWith(_root, StringComparison.Ordinal)) throw Unexpected($"'{name}' would leave the version folder.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (Stream output = _owner._createFile(destination))
            {
                long copied = 0;
                for (int read; (read = data.Read(_buffer)) > 0;)
                {
                    _cancel.ThrowIfCancellationRequested();
                    copied += read;
                    // The check comes before the write, so no byte beyond the manifest's size ever
                    // reaches the file, however long the stream runs.
                    if (copied > file.Size) throw TooLong(file, copied);
                    hash.AppendData(_buffer, 0, read);
                    output.Write(_buffer, 0, read);
                }
                if (copied != file.Size)
                    throw new PackageRejectedException(PackageProblem.Archive, $"The archive ends inside '{name}', after {copied} of its {file.Size} bytes.");
                VersionFolderWriter.Flush(output);
            }

            // The hash is checked only after the file is closed; on a mismatch the file stays on
            // disk until Build deletes the folder.
            if (Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
                throw new PackageRejectedException(PackageProblem.Hash, $"The SHA-256 of '{name}' is not the manifest's.");
            if (file.Mode is { } chosen && !OperatingSystem.IsWindows()) File.SetUnixFileMode(destination, chosen);
        }

        public void CheckAllWritten()
        {
            foreach (string name in _expected.Keys)
            {
                if (!_written.Contains(name))
                    throw new PackageRejectedException(PackageProblem.MissingFile, $"The archive lacks '{name}'.");
            }
        }

        static PackageRejectedException TooLong(PackageFile file, long length)
            => new(PackageProblem.Size, $"'{file.Path}' has {length} bytes, not the manifest's {file.Size}.");
    }
}
