namespace AlteTor.UpdateKit
{
    /// <summary>The package entry a changed file is taken from, and its place.</summary>
    public sealed record DeltaFetch(PackageFile File, ZipEntry Entry);
}
