namespace AlteTor.UpdateKit;

/// <summary>A manifest file's bytes in a staged archive.</summary>
public sealed record StagedFile(PackageFile File, ZipEntry Entry, string Path, long Offset = 0);
