using System.Globalization;

namespace AlteTor.UpdateKit;

/// <summary>Arguments the updater passes to the game on top of a saved launch.</summary>
/// <remarks>Every value rides as one <c>--name=value</c> argument.</remarks>
public sealed record GameArguments(string InstallRoot, string Channel, string Bootstrapper, int BootstrapVersion,
    string? Hello = null, string? UpdatedFrom = null, string? UpdateFailed = null, string? Repair = null,
    string? DriverFallback = null,
    string? UpdateKey = null,
    DisplayDriver? DisplayDriver = null)
{
    /// <summary>Every switch a package accepts, so a launcher can tell one from a game argument.</summary>
    public static IReadOnlyList<string> Switches { get; } =
    [
        "--install-root=",
        "--channel=",
        "--bootstrapper=",
        "--bootstrap-version=",
        "--hello=",
        "--updated-from=",
        "--update-failed=",
        "--repair=",
        "--driver-fallback=",
        "--update-key=",
        "--display-driver="
    ];

    /// <summary>True when an argument begins with any switch.</summary>
    public static bool IsSwitch(string argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        // Prefixes include the '=', so a bare "--channel" is not taken for a switch.
        foreach (string prefix in Switches)
            if (argument.StartsWith(prefix, StringComparison.Ordinal)) return true;

        return false;
    }

    /// <summary>The arguments, ready to be appended to a driver's launch command.</summary>
    /// <remarks>
    /// The selector rides before the separator because everything after it belongs to
    /// the game's own argument chain.
    /// </remarks>
    public IReadOnlyList<string> ToCommandLine(RenderingDriver driver)
    {
        ArgumentNullException.ThrowIfNull(driver);

        var arguments = new List<string>();
        // The display driver is passed twice: here as a two-part selector for the driver, and
        // after "--" as a switch the game reads back.
        if (DisplayDriver is not null)
        {
            arguments.Add("--display-driver");
            arguments.Add(DisplayDriver.Name);
        }

        // Everything after "--" is what Parse reads on the game's side.
        arguments.AddRange(["--rendering-driver", driver.Name, "--rendering-method", driver.Method,
            "--", "--install-root=" + InstallRoot, "--channel=" + Channel, "--bootstrapper=" + Bootstrapper,
            "--bootstrap-version=" + BootstrapVersion.ToString(CultureInfo.InvariantCulture)]);

        Add(arguments, "--hello=", Hello);
        Add(arguments, "--updated-from=", UpdatedFrom);
        Add(arguments, "--update-failed=", UpdateFailed);
        Add(arguments, "--repair=", Repair);
        Add(arguments, "--driver-fallback=", DriverFallback);
        Add(arguments, "--update-key=", UpdateKey);
        Add(arguments, "--display-driver=", DisplayDriver?.Name);

        return arguments;
    }

    /// <summary>The recognised switches one argument list holds, or null when a required one is missing.</summary>
    /// <remarks>Unknown switches are ignored, and version values that are not valid are dropped.</remarks>
    public static GameArguments? Parse(IEnumerable<string> userArguments)
    {
        ArgumentNullException.ThrowIfNull(userArguments);

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string argument in userArguments)
        {
            int separator = argument.IndexOf('=', StringComparison.Ordinal);
            // This skips anything without "--", with no '=' (IndexOf gives -1), or with an empty
            // name as in "--=x". A switch that repeats keeps its last value.
            if (argument.StartsWith("--", StringComparison.Ordinal) is false || separator <= 2) continue;

            values[argument[2..separator]] = argument[(separator + 1)..];
        }

        // Channel may be empty, but install root and bootstrapper may not.
        if (values.TryGetValue("install-root", out string? installRoot) is false ||
            values.TryGetValue("channel", out string? channel) is false ||
            values.TryGetValue("bootstrapper", out string? bootstrapper) is false ||
            installRoot.Length == 0 || bootstrapper.Length == 0) return null;

        // NumberStyles.None rejects signs and whitespace, so "-3", " 2" or an overflowing value
        // all fall back to 1, as does a missing one.
        int bootstrapVersion =
            values.TryGetValue("bootstrap-version", out string? version) &&
            int.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ? parsed : 1;

        return new GameArguments(installRoot, channel, bootstrapper, bootstrapVersion, Value("hello"),
            Version("updated-from"), Version("update-failed"), Version("repair"), Value("driver-fallback"),
            Value("update-key"), AlteTor.UpdateKit.DisplayDriver.Named(Value("display-driver")));

        // An empty value counts as absent, which matches Add leaving empty values out.
        string? Value(string name) => values.TryGetValue(name, out string? value) && value.Length > 0 ? value : null;

        string? Version(string name) =>
            Value(name) is { } value && PackageVersion.IsValid(value) ? value : null;
    }

    private static void Add(List<string> arguments, string name, string? value)
    {
        // Null and empty values both produce no argument, so Parse reads them back as null.
        if (string.IsNullOrEmpty(value) is false)
            arguments.Add(name + value);
    }
}
