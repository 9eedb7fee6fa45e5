using System.Security.Cryptography;
using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>Checks the files fetched by range before a version is built from them.</summary>
internal static class StagedFiles
{
    private const int BufferSize = 131072;

    /// <summary>
    /// Reads <paramref name="file"/>'s entry back out of its span file, decompressed the way the
    /// archive stores it, and holds its bytes against the manifest's size and SHA-256.
    /// </summary>
    /// <exception cref="PackageRejectedException">The entry is damaged, or its bytes are not the manifest's.</exception>
    public static void Verify(StagedFile file, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(file);
        var expected = file.File;
        using var region = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long length = 0;
        try
        {
            using var data = ZipEntryReader.Open(region, file.Offset, file.Entry);
            for (int read; (read = data.Read(buffer)) > 0;)
            {
                cancel.ThrowIfCancellationRequested();
                length += read;
                // Reading stops at the first byte past the manifest's size.
                if (length > expected.Size)
                {
                    break;
                }
                hash.AppendData(buffer, 0, read);
            }
        }
        catch (InvalidDataException inner)
        {
            throw new PackageRejectedException(PackageProblem.Archive, $"The fetched entry of '{expected.Path}' is damaged: {inner.Message}", inner);
        }
        if (length != expected.Size)
        {
            throw new PackageRejectedException(PackageProblem.Size, $"The fetched entry of '{expected.Path}' does not hold the manifest's {expected.Size} bytes.");
        }
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != expected.Sha256)
        {
            throw new PackageRejectedException(PackageProblem.Hash, $"The SHA-256 of the fetched '{expected.Path}' is not the manifest's.");
        }
    }
}
