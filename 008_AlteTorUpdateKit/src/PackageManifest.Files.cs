namespace AlteTor.UpdateKit;

using System.IO;

/// <summary>
///     One file the package installs. <see cref="Path"/> is relative to the
///     package, <see cref="Sha256"/> is the hash of the file's bytes, and
///     <see cref="Mode"/> is the file's permission bits, or <c>null</c> when
///     the manifest carries none.
/// </summary>
public sealed record PackageFile(
    string          Path,
    long            Size,
    string          Sha256,
    UnixFileMode?   Mode);

/// <summary>
///     The package's launcher: its own version number, its path, its size
///     and the hash of its bytes.
/// </summary>
public sealed record BootstrapperFile(
    int     Version,
    string  Path,
    long    Size,
    string  Sha256);

/// <summary>
///     Where the complete package can be fetched, its size, and the hash that
///     fixes every byte of it.
/// </summary>
public sealed record PackageArchive(
    string  Url,
    long    Size,
    string  Sha256);
