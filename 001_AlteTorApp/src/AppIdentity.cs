using AlteTor.Localization;
using AlteTor.UpdateKit;

namespace AlteTor.App;

/// <summary>The client's product identity per build channel: window title, AppUserModelId, update channel,
/// relaunch command line and per-user data folder name.</summary>
public static class AppIdentity
{
    /// <summary>The product name.</summary>
    public const string ProductName = "AlteTor";

    /// <summary>The running build's version, from <see cref="BuildInfo"/>.</summary>
    public static string Version => BuildInfo.Version;

    /// <summary>The running build's channel, from <see cref="BuildInfo"/>.</summary>
    public static BuildChannel Channel => BuildInfo.Channel;

    /// <summary>The commit the running build was compiled from.</summary>
    public static string Commit => BuildInfo.Commit;

    /// <summary>When the running build was made.</summary>
    public static string BuildDate => BuildInfo.BuiltAt;

    /// <summary>The client window's title bar: the product name, with a Beta suffix on the Beta channel.</summary>
    public static string WindowTitle(BuildChannel channel) =>
        channel == BuildChannel.Beta ? $"{ProductName} Beta" : ProductName;

    /// <summary>The title with the running Active in it; the plain title while none is running.</summary>
    public static string WindowTitle(BuildChannel channel, string active) => WindowTitle(channel, active, null);

    /// <summary>The title followed by the admin's display value and then the running Active, each
    /// left out when empty.</summary>
    public static string WindowTitle(BuildChannel channel, string? active, string? admin)
    {
        // The admin goes before the running item, and a null or empty value drops its separator.
        // For example, Beta with admin "ops" and item "Level 3" gives "AlteTor Beta · ops · Level
        // 3".
        var title = string.IsNullOrEmpty(admin) ? WindowTitle(channel) : $"{WindowTitle(channel)} · {admin}";
        return string.IsNullOrEmpty(active) ? title : $"{title} · {active}";
    }

    /// <summary>This channel's AppUserModelId — one per channel, Development being the fallback.</summary>
    public static string AppUserModelId(BuildChannel channel) => channel switch
    {
        BuildChannel.Production => "com.altetor.game",
        BuildChannel.Beta => "com.altetor.game.beta",
        _ => "com.altetor.game.dev",
    };

    /// <summary>The update-server channel that belongs to this build channel.</summary>
    public static UpdateChannel UpdateChannelOf(BuildChannel channel) => channel switch
    {
        BuildChannel.Production => UpdateChannels.Production,
        BuildChannel.Beta => UpdateChannels.Beta,
        _ => UpdateChannels.Development,
    };

    /// <summary>The relaunch command line for this client and its icon resource. With launch arguments the
    /// quoted bootstrapper is started with the bootstrap command's arguments carrying the update key; without
    /// them a project launch (<c>--path</c>) is used when a project is given, else a bare executable launch.
    /// Both the executable path and the project path are quoted.</summary>
    public static (string Line, string IconResource) RelaunchCommand(GameArguments? launch, string executable, string? project)
    {
        // This is checked even when launch arguments are given and the executable goes unused. A
        // null value throws ArgumentNullException; an empty one throws ArgumentException.
        ArgumentException.ThrowIfNullOrEmpty(executable);
        // When launch arguments are present, the bootstrapper route always wins over the project
        // and bare forms.
        if (launch is not null)
        {
            // Only the update key carries over. Every other switch stays unset on every relaunch.
            var command = new BootstrapCommand(UpdateKey: launch.UpdateKey).ToArguments();
            // Only the bootstrapper path is quoted here, so a path with spaces stays one argument.
            // The command's own arguments are joined as ToArguments returns them.
            var quoted = "\"" + launch.Bootstrapper + "\"";
            // ",0" names the first icon resource inside the bootstrapper file.
            return (string.Join(' ', [quoted, ..command]), launch.Bootstrapper + ",0");
        }

        // Only a null project picks the bare launch, so an empty project still yields --path "". A
        // project launch carries an empty icon resource.
        return project is not null
            ? ($"\"{executable}\" --path \"{project}\"", "")
            : ($"\"{executable}\"", executable + ",0");
    }

    /// <summary>The per-user root directory name for this channel; each channel gets its own so their
    /// data never shares one folder.</summary>
    public static string UserDirName(BuildChannel channel) => channel switch
    {
        BuildChannel.Production => ProductName,
        BuildChannel.Beta => "AlteTor Beta",
        _ => "AlteTor Dev",
    };

    /// <summary>The feature tag for the running channel.</summary>
    public static string FeatureTag(BuildChannel channel) => channel switch
    {
        BuildChannel.Production => "channel_production",
        BuildChannel.Beta => "channel_beta",
        _ => "channel_development",
    };

    /// <summary>The channel's localized display name.</summary>
    public static Msg ChannelName(BuildChannel channel) => channel switch
    {
        BuildChannel.Beta => L.App.Channel.Beta,
        BuildChannel.Production => L.App.Channel.Production,
        _ => L.App.Channel.Development,
    };
}
