namespace AlteTor.App;

/// <summary>What kind of build this is, for showing it to a person plainly.</summary>
public enum BuildChannel
{
    Development,
    Beta,
    Production,
}

/// <summary>
/// The version, build, and commit this client was compiled from — written by
/// CI before the compile. The literals below are only what an un-tagged local
/// build shows; CI overwrites them, including the channel, because an installer
/// built by the release workflow must never present as the beta.
/// </summary>
public static class BuildInfo
{
    /// <summary>
    /// These are const, so any other assembly that reads them keeps the value it was compiled
    /// against until it is rebuilt as well.
    /// </summary>
    public const string Version = "0.5.4";
    public const BuildChannel Channel = BuildChannel.Beta;
    public const string ApiOrigin = "https://staging.altetor.com";
    public const string Commit = "65ea7286f8a93d18947f0f289da917ea177f2590";
    public const string BuiltAt = "2026-10-26T07:29:30Z";
}
