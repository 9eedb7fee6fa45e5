using System.IO;

namespace AlteTor.UpdateKit;

/// <summary>Asks the volume a folder lives on how much it has left, through DriveInfo.</summary>
public sealed class DiskSpace : IDiskSpace
{
    /// <summary>The folder or, when it does not exist yet, the nearest of its parents that does.</summary>
    /// <remarks>
    /// Returns null when no existing folder is found or the volume cannot be asked.
    /// </remarks>
    public long? AvailableBytes(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        string? probe = Path.GetFullPath(folder);
        // This walks up to the nearest folder that exists. The parent of a root is null, so a path
        // whose root is missing gives null.
        while (Directory.Exists(probe) is false)
        {
            probe = Path.GetDirectoryName(probe);
            if (probe is null) return null;
        }

        try
        {
            // On Windows DriveInfo is given the drive's root; elsewhere the folder itself.
            string? root = OperatingSystem.IsWindows() is false ? probe : Path.GetPathRoot(probe);
            // A volume that cannot be asked gives null rather than an error, and SpaceCheck lets
            // the write go ahead in that case.
            return root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception error) when (error is ArgumentException or IOException)
        {
            return null;
        }
    }
}
