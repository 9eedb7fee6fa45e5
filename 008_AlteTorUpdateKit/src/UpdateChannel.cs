namespace AlteTor.UpdateKit;

/// <summary>One release channel the whole product follows: the name its manifests carry, the name a
/// person sees, the minisign key its packages are signed with and the page to download it from again.</summary>
/// <remarks>A channel without a <see cref="Key"/> verifies nothing of its own: the key then comes from the
/// command line (<c>--update-key=</c>), and without one no package is verified or updated to.</remarks>
public sealed record UpdateChannel(string Name, string ProductName, MinisignPublicKey? Key, string DownloadPage)
{
    /// <summary>The channel with that name, or <see langword="null"/> when this build knows none.</summary>
    public static UpdateChannel? Named(string? name) => name switch
    {
        "production" => UpdateChannels.Production,
        "beta" => UpdateChannels.Beta,
        "development" => UpdateChannels.Development,
        _ => null,
    };
}

/// <summary>The channels this build knows.</summary>
/// <remarks>No channel key ships with the source: a build that signs its packages bakes its key in here.</remarks>
public static class UpdateChannels
{
    public static readonly UpdateChannel Production = new("production", "AlteTor", null, "https://altetor.com/download");

    public static readonly UpdateChannel Beta = new("beta", "AlteTor Beta", null, "https://altetor.com/download/beta");

    public static readonly UpdateChannel Development = new("development", "AlteTor Dev", null, "https://altetor.com/download");
}
