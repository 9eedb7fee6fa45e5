/*
 * Builds a version folder from files already on disk in the running version plus files fetched
 * into staged archives. Inside VersionFolderWriter.Build's callback, every reused and staged file
 * is indexed by manifest path. The manifest is then walked in order, and each file is copied from
 * its single source through Files.Write, which checks size and SHA-256. A manifest path with no
 * source, an unlisted or doubled source, an unreadable file or a damaged entry aborts the build,
 * and Build then deletes the partly written folder.
 */
using System.Security.Cryptography;

namespace AlteTor.UpdateKit;

/// <summary>Builds a version folder from files the updater already has and files it fetched.</summary>
/// <remarks>
/// Each file's bytes are hashed against the manifest before the folder's end marker is written.
/// </remarks>
public sealed class VersionAssembler
{
    const int BufferSize = 128 * 1024;

    readonly VersionFolderWriter _writer;

    public VersionAssembler(InstallLayout layout, IDiskSpace? disk = null, Func<string, Stream>? createFile = null)
        => _writer = new VersionFolderWriter(layout, disk, createFile);

    public void Assemble(
        SignedManifest package, IReadOnlyList<ReusedFile> reused, IReadOnlyList<StagedFile> staged,
        ReleaseNotes? release, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(reused);
        ArgumentNullException.ThrowIfNull(staged);

        // Build skips this callback entirely when the version's end marker already exists, so none
        // of the checks below run for an installed version.
        _writer.Build(package, release, cancel, files =>
        {
            var sources = Sources(files, reused, staged);
            foreach (var file in package.Manifest.Files)
            {
                cancel.ThrowIfCancellationRequested();
                if (!sources.TryGetValue(file.Path, out var source))
                    throw new PackageRejectedException(PackageProblem.MissingFile, $"'{file.Path}' is neither in the running version nor fetched.");
                try { Write(files, file, source); }
                catch (InvalidDataException inner)
                {
                    throw new PackageRejectedException(PackageProblem.Archive, $"The fetched entry of '{file.Path}' is damaged: {inner.Message}", inner);
                }
            }
        });
    }

    /// <summary>
    /// Keys are ordinal, so "App.dll" and "app.dll" are different paths; a path present in both
    /// lists counts as brought twice.
    /// </summary>
    static Dictionary<string, (ReusedFile? Reused, StagedFile? Staged)> Sources(
        VersionFolderWriter.Files files, IReadOnlyList<ReusedFile> reused, IReadOnlyList<StagedFile> staged)
    {
        var sources = new Dictionary<string, (ReusedFile? Reused, StagedFile? Staged)>(StringComparer.Ordinal);
        foreach (var file in reused) Add(file.File.Path, reusedFile: file);
        foreach (var file in staged) Add(file.File.Path, stagedFile: file);
        return sources;

        void Add(string path, ReusedFile? reusedFile = null, StagedFile? stagedFile = null)
        {
            if (files.Expected(path) is null)
                throw VersionFolderWriter.Unexpected($"The update brings '{path}', which the manifest does not list.");
            if (!sources.TryAdd(path, (reusedFile, stagedFile)))
                throw VersionFolderWriter.Unexpected($"The update brings '{path}' twice.");
        }
    }

    static void Write(VersionFolderWriter.Files files, PackageFile file, (ReusedFile? Reused, StagedFile? Staged) source)
    {
        // The reused file's stream length serves as its declared length, so a file on disk whose
        // length differs from the manifest's fails as a Size problem before any bytes are copied.
        if (source.Reused is not null)
        {
            using var stream = Open(file, source.Reused.Path);
            files.Write(file.Path, stream, stream.Length);
            return;
        }

        var staged = source.Staged!;
        // The entry's recorded size is checked before the archive is opened; Files.Write then gets
        // -1 and relies on counting the bytes actually read.
        if (staged.Entry.Size != file.Size)
            throw new PackageRejectedException(PackageProblem.Size, $"The fetched entry of '{file.Path}' has {staged.Entry.Size} bytes, not the manifest's {file.Size}.");

        using var region = Open(file, staged.Path);
        using var data = ZipEntryReader.Open(region, staged.Offset, staged.Entry);
        files.Write(file.Path, data, -1);
    }

    /// <summary>
    /// FileShare.Delete lets the file be deleted or renamed while open. FileNotFoundException and
    /// DirectoryNotFoundException derive from IOException, so the first filter must stay ahead of
    /// the second to keep its "gone" message.
    /// </summary>
    static FileStream Open(PackageFile file, string path)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, BufferSize);
        }
        catch (Exception problem) when (problem is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new PackageRejectedException(PackageProblem.MissingFile, $"The bytes of '{file.Path}' are gone from {path}.", problem);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            throw new PackageRejectedException(PackageProblem.MissingFile, $"The bytes of '{file.Path}' cannot be read from {path}: {problem.Message}", problem);
        }
    }
}
