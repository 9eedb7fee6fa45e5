/*
 * Turns command-line arguments into an immutable set of launch options for development runs. Parse
 * drops the arguments that GameArguments.IsSwitch accepts, splits each remaining "--name=value"
 * into a name and a value, and passes both to Apply. Apply sends the value to a small validator
 * for that switch and returns a copy of the options with one property set. A switch that fails
 * validation leaves the options unchanged and adds a message to Warnings instead of stopping the
 * launch, so a bad switch never blocks startup.
 */
using System.Globalization;
using AlteTor.App.Theming;
using AlteTor.Stage;
using AlteTor.UpdateKit;
using AlteTor.Workspace;

namespace AlteTor.App;

public sealed record LaunchOptions
{
    /// <summary>
    /// Only set to an absolute http or https origin with no path, as checked by IsOrigin.
    /// </summary>
    public string? Api { get; init; }
    public string? Locale { get; init; }
    public PixelSize? Size { get; init; }
    public PixelPoint? WindowPosition { get; init; }
    /// <summary>
    /// Whole percent from 80 to 200; a fractional value such as 125.7 is cut to 125.
    /// </summary>
    public int? ScalePercent { get; init; }
    public string? Gallery { get; init; }
    public PanelAddress? Open { get; init; }

    // Boot straight into a named test account (a folder of apps/client/fixtures).
    public string? Fixture { get; init; }

    public bool Metrics { get; init; }

    public string? ScreenshotFolder { get; init; }

    public string? GoldenFolder { get; init; }

    public bool ShaderCheck { get; init; }

    public bool SelfTest { get; init; }

    public bool SceneTests { get; init; }

    /// <summary>
    /// From 0.1 to 86400 seconds inclusive.
    /// </summary>
    public double? QuitAfterSeconds { get; init; }

    public bool MakeIcons { get; init; }

    public string? Art { get; init; }

    // Asset names such as HAB or HAB-2.
    public IReadOnlyList<string>? BakeImpostors { get; init; }

    public PanelAddress? Stage { get; init; }

    // Yaw and pitch in degrees, distance in radii of the framed object.
    public StageCameraView? StageCamera { get; init; }

    public double? UniverseTime { get; init; }

    public double? TimeSpeed { get; init; }

    public string? Battle { get; init; }

    public QualityTier? Quality { get; init; }

    public Density? Density { get; init; }

    /// <summary>
    /// From 0.5 to 1 inclusive.
    /// </summary>
    public double? StageScale { get; init; }

    public bool NoStage { get; init; }

    public Boolean ReduceMotion { get; init; }

    public String? Probe { get; init; }

    // Where Probe writes its output.
    public String? ProbeFolder { get; init; }

    public Double? ProbeSoakSeconds { get; init; }

    public Double? ProbeSeconds { get; init; }

    public String? StartupReportFile { get; init; }

    public PlantedCrash? Crash { get; init; }

    // Whether this run is driven by a tool rather than a person.
    public Boolean Automated =>
        SelfTest || SceneTests || ScreenshotFolder is not null || QuitAfterSeconds.HasValue || MakeIcons
        || BakeImpostors is not null || Art is { Length: > 0 } || Probe is not null || ShaderCheck
        || StartupReportFile is not null;

    /// <summary>
    /// One message per ignored argument, in the order the arguments were given.
    /// </summary>
    public IReadOnlyList<String> Warnings { get; init; } = Array.Empty<String>();

    /// <summary>
    /// Every parse starts from this shared instance. Changes go through with-expressions, which
    /// build new records, so the instance itself stays empty.
    /// </summary>
    public static LaunchOptions Defaults { get; } = new();

    /// <summary>
    /// A later switch overrides an earlier one of the same name, because each accepted switch is
    /// applied on top of the previous result.
    /// </summary>
    public static LaunchOptions Parse(IReadOnlyList<string> args, bool developmentBuild)
    {
        ArgumentNullException.ThrowIfNull(args);
        args = [.. args.Where(arg => !GameArguments.IsSwitch(arg))];
        // When no arguments are left after filtering, the result is the plain defaults, with no
        // warnings.
        if (args.Count == 0) { return Defaults; }
        // Outside development builds no switch is applied. A single warning lists the leftover
        // arguments joined by spaces.
        if (!developmentBuild) { return Defaults with { Warnings = [$"Release builds ignore development switches: {String.Join(' ', args)}"] }; }
        var options = Defaults;
        var problems = new List<string>();
        foreach (var arg in args)
        {
            if (!arg.StartsWith("--", StringComparison.Ordinal)) { problems.Add($"Ignored '{arg}': switches start with --."); continue; }
            var sign = arg.IndexOf('=', StringComparison.Ordinal);
            var name = sign < 0 ? arg[2..] : arg[2..sign];
            // No '=' gives a null value, which means a bare flag. "--size=" gives an empty string
            // instead, so Flag still rejects it.
            var value = sign < 0 ? null : arg[(sign + 1)..];
            var applied = Apply(options, name, value, out var problem);
            // A rejected switch is dropped whole, so options keeps the value from before this
            // argument.
            if (problem is not null) { problems.Add($"Ignored '{arg}': {problem}"); continue; }
            options = applied;
        }
        return options with { Warnings = problems };
    }

    /// <summary>
    /// Returns o unchanged whenever problem ends up non-null. Each helper reports its failure
    /// through the ref problem, and the caller reads it as the out value.
    /// </summary>
    private static LaunchOptions Apply(LaunchOptions o, string name, string? value, out string? problem)
    {
        problem = null;
        switch (name)
        {
            case "api":
                var api = Text(value, ref problem);
                // IsOrigin runs only after Text has accepted a non-blank value.
                return api is null || !IsOrigin(api, ref problem) ? o : o with { Api = api };
            case "locale":
                var locale = Text(value, ref problem);
                return locale is null ? o : o with { Locale = locale };
            case "size":
                return ParseSize(value, ref problem) is { } size ? o with { Size = size } : o;
            case "window-pos":
                return ParsePoint(value, ref problem) is { } position ? o with { WindowPosition = position } : o;
            case "scale":
                // Number allows fractions, so the cast truncates rather than rounds.
                return Number(value, 80, 200, ref problem) is { } scale ? o with { ScalePercent = (int)scale } : o;
            case "gallery":
                // Gallery takes no validation, and a bare --gallery stores "" rather than null,
                // which is still distinct from not set.
                return o with { Gallery = value ?? "" };
            case "open":
                var open = Address(value, ref problem);
                return open is null ? o : o with { Open = open };
            case "fixture":
                var fixture = FixtureName(value, ref problem);
                return fixture is null ? o : o with { Fixture = fixture };
            case "metrics":
                return Flag(value, ref problem) ? o with { Metrics = true } : o;
            case "screenshot":
                var screenshot = Text(value, ref problem);
                return screenshot is null ? o : o with { ScreenshotFolder = screenshot };
            case "golden":
                var golden = Text(value, ref problem);
                return golden is null ? o : o with { GoldenFolder = golden };
            case "shader-check":
                return Flag(value, ref problem) ? o with { ShaderCheck = true } : o;
            case "self-test":
                return Flag(value, ref problem) ? o with { SelfTest = true } : o;
            case "scene-tests":
                return Flag(value, ref problem) ? o with { SceneTests = true } : o;
            case "quit-after":
                return Number(value, 0.1, 86400, ref problem) is { } quitAfter ? o with { QuitAfterSeconds = quitAfter } : o;
            case "make-icons":
                return Flag(value, ref problem) ? o with { MakeIcons = true } : o;
            case "art":
                return o with { Art = value ?? "" };
            case "bake-impostors":
                var impostors = AssetNames(value, ref problem);
                return impostors is null ? o : o with { BakeImpostors = impostors };
            case "stage":
                var stage = Address(value, ref problem);
                return stage is null ? o : o with { Stage = stage };
            case "stage-camera":
                return ParseCamera(value, ref problem) is { } camera ? o with { StageCamera = camera } : o;
            case "universe-time":
                // Any finite number is accepted, including negatives.
                return Number(value, double.MinValue, double.MaxValue, ref problem) is { } universeTime ? o with { UniverseTime = universeTime } : o;
            case "time-speed":
                return Number(value, 0, 1e9, ref problem) is { } timeSpeed ? o with { TimeSpeed = timeSpeed } : o;
            case "battle":
                var battle = Text(value, ref problem);
                return battle is null ? o : o with { Battle = battle };
            case "quality":
                return ParseQuality(value, ref problem) is { } quality ? o with { Quality = quality } : o;
            case "density":
                return ParseDensity(value, ref problem) is { } density ? o with { Density = density } : o;
            case "stage-scale":
                return Number(value, 0.5, 1, ref problem) is { } stageScale ? o with { StageScale = stageScale } : o;
            case "no-stage":
                return Flag(value, ref problem) ? o with { NoStage = true } : o;
            case "reduce-motion":
                return Flag(value, ref problem) ? o with { ReduceMotion = true } : o;
            case "probe":
                var probe = Text(value, ref problem);
                return probe is null ? o : o with { Probe = probe };
            case "probe-out":
                var probeFolder = Text(value, ref problem);
                return probeFolder is null ? o : o with { ProbeFolder = probeFolder };
            case "probe-seconds":
                return Number(value, 1, 28800, ref problem) is { } probeSeconds ? o with { ProbeSeconds = probeSeconds } : o;
            case "probe-soak":
                return Number(value, 1, 3600, ref problem) is { } probeSoak ? o with { ProbeSoakSeconds = probeSoak } : o;
            case "crash":
                return ParseCrash(value, ref problem) is { } crash ? o with { Crash = crash } : o;
            case "startup-report":
                var startupReport = Text(value, ref problem);
                return startupReport is null ? o : o with { StartupReportFile = startupReport };
            default:
                problem = "unknown switch.";
                return o;
        }
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only values. An accepted value is returned as given,
    /// without trimming.
    /// </summary>
    private static string? Text(string? value, ref string? problem)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            problem = "it needs a value (--name=value).";
            return null;
        }
        return value;
    }

    /// <summary>
    /// A bare switch yields an empty list. Names are split on commas without trimming, so "HAB,
    /// HAB-2" fails because the second name starts with a space, and an empty value fails as a
    /// single empty name.
    /// </summary>
    private static IReadOnlyList<string>? AssetNames(string? value, ref string? problem)
    {
        if (value is null) { return Array.Empty<string>(); }
        var names = value.Split(',');
        if (!names.All(IsAssetName))
        {
            problem = "it takes asset names, HAB or HAB-2, separated by commas.";
            return null;
        }
        return names;
    }

    /// <summary>
    /// Three ASCII capital letters, optionally followed by a dash and a number with no leading
    /// zero. HAB and HAB-2 pass, while HAB-, HAB-02 and HABX fail.
    /// </summary>
    private static bool IsAssetName(string name)
    {
        if (name.Length < 3 || !name[..3].All(char.IsAsciiLetterUpper)) { return false; }
        if (name.Length == 3) { return true; }
        return name.Length > 4 && name[3] == '-' && name[4] != '0' && name[4..].All(char.IsAsciiDigit);
    }

    /// <summary>
    /// The switch is on only when written bare. Any value, even an empty one, is a problem.
    /// </summary>
    private static bool Flag(string? value, ref string? problem)
    {
        if (value is not null)
        {
            problem = "it takes no value.";
            return false;
        }
        return true;
    }

    private static double? Number(string? value, double min, double max, ref string? problem)
    {
        // The invariant culture makes the decimal point always '.'. The IsFinite check also
        // rejects NaN and infinity, which TryParse can accept as text.
        if (value is null || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
        {
            problem = "it needs a number.";
            return null;
        }
        // Both bounds are inclusive. The message prints them in invariant form, for example "from
        // 0.1 to 86400".
        if (number < min || number > max)
        {
            problem = string.Create(CultureInfo.InvariantCulture, $"it must be from {min} to {max}.");
            return null;
        }
        return number;
    }

    private static PanelAddress? Address(string? value, ref string? problem)
    {
        var text = Text(value, ref problem);
        if (text is null) { return null; }
        // The address format is whatever PanelAddress.TryParse accepts. Only the error message
        // gives an example of it.
        if (PanelAddress.TryParse(text, out var address)) { return address; }
        problem = "it must be a panel address, like body/AR-0732-c1.";
        return null;
    }

    private static string? FixtureName(string? value, ref string? problem)
    {
        var text = Text(value, ref problem);
        if (text is null) { return null; }
        // Only the characters are checked here, not whether such a folder exists. "signed-in"
        // passes, while "Signed-in" and "-signed" fail.
        if (text.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-') && !text.StartsWith('-') && !text.EndsWith('-'))
        {
            return text;
        }
        problem = "it must be the name of a folder of apps/client/fixtures: lowercase letters, digits and dashes, like signed-in.";
        return null;
    }

    private static StageCameraView? ParseCamera(string? value, ref string? problem)
    {
        var parts = value?.Split(',');
        // A missing value also lands here, because value?.Split yields null.
        if (parts is not { Length: 3 })
        {
            problem = "it must be YAW,PITCH,DIST, like 30,20,5.";
            return null;
        }
        // Number sets problem on failure, and the part name is then put in front of it, giving for
        // example "YAW: it needs a number.".
        if (Number(parts[0], -360, 360, ref problem) is not { } yaw)
        {
            problem = "YAW: " + problem;
            return null;
        }
        if (Number(parts[1], -90, 90, ref problem) is not { } pitch)
        {
            problem = "PITCH: " + problem;
            return null;
        }
        // Distance has no upper bound, only a requirement that it is finite and over zero.
        // "30,20,5" frames the object from five radii away.
        if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var distance) || !double.IsFinite(distance) || distance <= 0)
        {
            problem = "DIST: it must be a number over 0, in radii of the framed object.";
            return null;
        }
        return new StageCameraView(yaw, pitch, distance);
    }

    private static bool IsOrigin(string value, ref string? problem)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && uri.AbsolutePath == "/" && !value.EndsWith('/'))
        {
            return true;
        }
        problem = "it must be an http(s) origin without a path, like http://localhost:3000.";
        return false;
    }

    private static PixelSize? ParseSize(string? value, ref string? problem)
    {
        // Splits on either case of x. NumberStyles.None allows digits only, with no sign, spaces
        // or separators, so "1366x768" passes and "1366 x 768" fails.
        var parts = value?.Split('x', 'X');
        if (parts is { Length: 2 }
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var width)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var height)
            && width is >= 320 and <= 16384 && height is >= 240 and <= 16384)
        {
            return new PixelSize(width, height);
        }
        problem = "it must be WIDTHxHEIGHT, like 1366x768.";
        return null;
    }

    private static PixelPoint? ParsePoint(string? value, ref string? problem)
    {
        var parts = value?.Split(',');
        // Signs are allowed and there is no range, so negative positions such as "-2400,0" work.
        if (parts is { Length: 2 }
            && int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x)
            && int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var y))
        {
            return new PixelPoint(x, y);
        }
        problem = "it must be X,Y, like -2400,0.";
        return null;
    }

    private static QualityTier? ParseQuality(string? value, ref string? problem)
    {
        // The match is exact and case-sensitive, so "High" fails. A bare switch (null) also fails.
        switch (value)
        {
            case "low": return QualityTier.Low;
            case "medium": return QualityTier.Medium;
            case "high": return QualityTier.High;
            default:
                problem = "it must be low, medium or high.";
                return null;
        }
    }

    private static PlantedCrash? ParseCrash(string? value, ref string? problem)
    {
        switch (value)
        {
            // Unlike the other choice switches, a bare --crash is valid and means managed.
            case null:
            case "managed":
                return PlantedCrash.Managed;
            case "native":
                return PlantedCrash.Native;
            default:
                problem = "it must be managed or native, or no value (managed).";
                return null;
        }
    }

    private static Density? ParseDensity(string? value, ref string? problem)
    {
        switch (value)
        {
            // Qualified as Theming.Density because the record's own Density property has the same
            // name.
            case "comfortable": return Theming.Density.Comfortable;
            case "compact": return Theming.Density.Compact;
            default:
                problem = "it must be comfortable or compact.";
                return null;
        }
    }
}
