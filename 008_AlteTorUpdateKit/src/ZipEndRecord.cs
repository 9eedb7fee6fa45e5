namespace AlteTor.UpdateKit;

/// <summary>A zip archive's end-of-central-directory record.</summary>
public readonly record struct ZipEndRecord(long DirectoryOffset, long DirectorySize, int Count);
