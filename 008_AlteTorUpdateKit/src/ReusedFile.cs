namespace AlteTor.UpdateKit;

/// <summary>A manifest file whose bytes are already on disk in the running version.</summary>
public sealed record ReusedFile(PackageFile File, string Path);
