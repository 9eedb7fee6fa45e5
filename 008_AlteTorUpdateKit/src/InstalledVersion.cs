using System.Security.Cryptography;

namespace AlteTor.UpdateKit;

/// <summary>The parts of the install root that read or check one selected version.</summary>
public static class InstalledVersion
{
    /// <summary>
    /// One buffer size serves both the FileStream's own buffer and each read, so a file is hashed
    /// in 128 KiB chunks.
    /// </summary>
    private const int BufferSize = 128 * 1024;

    /// <summary>Reads one selected version's manifest and verifies it when a key is supplied.</summary>
    public static PackageManifest ReadManifest(InstallLayout layout, string version, MinisignPublicKey? key)
    {
        ArgumentNullException.ThrowIfNull(layout);
        byte[] manifestBytes;
        string signatureText;
        PackageManifest manifest;
        try
        {
            manifestBytes = File.ReadAllBytes(layout.Manifest(version));
            // The signature is read only when a key will check it; without a key the empty text is
            // never used.
            signatureText = key is null ? "" : File.ReadAllText(layout.ManifestSignature(version), System.Text.Encoding.UTF8);
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
        {
            throw new PackageRejectedException(PackageProblem.MissingFile,
                $"Version {version} has no readable manifest: {cause.Message}", cause);
        }
        // Without a key the manifest is parsed but not verified.
        manifest = key is null
            ? PackageManifest.Parse(manifestBytes)
            : SignedManifest.Read(manifestBytes, signatureText, key).Manifest;
        // A manifest copied into another version's folder is refused even if its signature holds,
        // because its own version must name this folder.
        if (manifest.Version != version)
        {
            throw new PackageRejectedException(PackageProblem.Manifest,
                $"The manifest in version {version}'s folder is version {manifest.Version}'s.", null);
        }
        return manifest;
    }

    /// <summary>Reads one selected version's manifest and confirms files against their exact sizes and, when requested, hashes.</summary>
    public static PackageManifest ReadIntact(
        InstallLayout layout, string version, MinisignPublicKey? key, bool hashes = true, CancellationToken cancel = default)
    {
        PackageManifest manifest = ReadManifest(layout, version, key);
        IReadOnlyList<string> damaged = Damaged(layout, manifest, hashes, cancel);
        if (damaged.Count > 0)
        {
            // With hashes on, every listed file is reported as a hash mismatch, including files
            // that were missing or the wrong size.
            throw new PackageRejectedException(hashes ? PackageProblem.Hash : PackageProblem.Size,
                $"Version {version} differs from its manifest: {string.Join(", ", damaged)}.", null);
        }
        return manifest;
    }

    /// <summary>Lists the files that are absent, of the wrong size, or (when asked) of the wrong hash.</summary>
    public static IReadOnlyList<string> Damaged(
        InstallLayout layout, PackageManifest manifest, bool hashes, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(manifest);
        string folder = layout.VersionFolder(manifest.Version);
        List<string> damaged = [];
        // One buffer is reused for every file in the list.
        byte[] buffer = new byte[BufferSize];
        foreach (PackageFile expected in manifest.Files)
        {
            cancel.ThrowIfCancellationRequested();
            string path = Path.Combine(folder, expected.Path.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                FileInfo file = new(path);
                // Size is checked before hashing, so missing or wrong-size files are never read.
                if (!file.Exists || file.Length != expected.Size)
                {
                    damaged.Add(expected.Path);
                }
                else if (hashes && Sha256(path, buffer, cancel) != expected.Sha256)
                {
                    damaged.Add(expected.Path);
                }
            }
            catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
            {
                // A file that cannot even be inspected is a damaged file, not a hard error.
                damaged.Add(expected.Path);
            }
        }
        return damaged;
    }

    /// <summary>The SHA-256 of one file, as lowercase hex.</summary>
    public static string Sha256(string path, CancellationToken cancel = default)
        => Sha256(path, new byte[BufferSize], cancel);

    private static string Sha256(string path, byte[] buffer, CancellationToken cancel)
    {
        // Sharing read and delete lets other readers and deleters work on the file while it is
        // hashed.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, BufferSize);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int count;
        while ((count = stream.Read(buffer)) > 0)
        {
            // Checked once per chunk, so a large file can be stopped between reads.
            cancel.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, count);
        }
        // The comparison with the manifest is ordinal, so expected hashes must be lowercase hex to
        // match.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
