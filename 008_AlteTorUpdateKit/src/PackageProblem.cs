namespace AlteTor.UpdateKit;

/// <summary>Why a downloaded package was not applied, so the updater UI can say something more specific than a raw message.</summary>
public enum PackageProblem
{
    /// <summary>The package's signature did not verify.</summary>
    Signature,

    /// <summary>The manifest could not be read.</summary>
    Manifest,

    /// <summary>The package is for a different update channel.</summary>
    Channel,

    /// <summary>The package is built for a different platform.</summary>
    Platform,

    /// <summary>The package is not a newer version than the one installed.</summary>
    NotNewer,

    /// <summary>A file's byte length does not match its manifest entry.</summary>
    Size,

    /// <summary>A file's hash does not match its manifest entry.</summary>
    Hash,

    /// <summary>A file is not one the manifest lists.</summary>
    UnexpectedFile,

    /// <summary>A file the manifest lists is missing.</summary>
    MissingFile,

    /// <summary>The archive could not be read.</summary>
    Archive,

    /// <summary>The manifest is not of the version the feed offered.</summary>
    WrongVersion,
}
