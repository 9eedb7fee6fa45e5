namespace AlteTor.UpdateKit;

/// <summary>How much space a folder's drive has free.</summary>
public interface IDiskSpace
{
    /// <summary>The bytes free on the drive the folder is on, or null when the drive has no meaningful size.</summary>
    long? AvailableBytes(string folder);
}
