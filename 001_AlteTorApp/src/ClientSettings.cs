using AlteTor.App.Notifications;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Localization;
using AlteTor.Stage;
using AlteTor.Workspace;

namespace AlteTor.App;

/// <summary>
/// What a player chose to change — language, sign-in email, clock, interface,
/// accessibility, graphics, controls, notices and privacy. Each section can be
/// reset to its defaults on its own; nothing else moves.
/// </summary>
public sealed record ClientSettings
{
    /// <summary>The UI language.</summary>
    public string? Locale { get; init; }

    /// <summary>The email this machine last signed in with.</summary>
    public string? LastEmail { get; init; }

    /// <summary>12 h or 24 h; null = the locale's own convention.</summary>
    public HourCycle? Clock { get; init; }

    /// <summary>The interface zoom — one of <see cref="Scales"/>' stepped values.</summary>
    public double UiScale { get; init; } = 1.0;

    /// <summary>The interface's spacing density (<see cref="DensityAdjustment"/>).</summary>
    public DensityAdjustment Density { get; init; } = DensityAdjustment.Standard;

    /// <summary>Reduce transparency.</summary>
    public bool ReduceTransparency { get; init; }

    /// <summary>Reduce motion override: null leaves it unpinned; true/false pins
    /// either way.</summary>
    public bool? ReducedMotion { get; init; }

    /// <summary>The color-vision correction (see <see cref="ColorVision"/>).</summary>
    public ColorVision ColorVision { get; init; } = ColorVision.Default;

    /// <summary>The stage quality tier.</summary>
    public QualityTier Tier { get; init; } = QualityTier.High;

    /// <summary>Whether frames are paced to the display.</summary>
    public bool Vsync { get; init; } = true;

    /// <summary>The FPS cap: 0 = unlimited.</summary>
    public int FpsCap { get; init; }

    /// <summary>Where a floating (pop-out) stage renders.
    /// See <see cref="StageSetting"/>.</summary>
    public StageSetting PopOutStage { get; init; } = StageSetting.Automatic;

    /// <summary>The 3D comfort settings — see <see cref="CameraComfort"/>.</summary>
    public CameraComfort Comfort { get; init; } = CameraComfort.Default;

    /// <summary>The editor camera's controls — see <see cref="CameraControls"/>.</summary>
    public CameraControls Camera { get; init; } = CameraControls.Default;

    /// <summary>Re-bindable keys for the shell's app-level actions —
    /// see <see cref="Shell.ShortcutBindings"/>.</summary>
    public ShortcutBindings Bindings { get; init; } = ShortcutBindings.None;

    /// <summary>Whether diagnostics may be sent.</summary>
    public bool SendDiagnostics { get; init; } = true;

    /// <summary>Suppress pop-ups.</summary>
    public bool DoNotDisturb { get; init; }

    /// <summary>Which categories may make a pop-up.</summary>
    public CategorySet NoticeToasts { get; init; } = NoticeRouting.DefaultToasts;

    /// <summary>Which categories the notice centre keeps — independent of pop-ups.</summary>
    public CategorySet NoticeCentre { get; init; } = NoticeRouting.DefaultCentre;

    /// <summary>Resets one section to the defaults of a fresh <see cref="ClientSettings"/>.</summary>
    public ClientSettings Restore(string section) => Take(section, new ClientSettings());

    /// <summary>Overwrites the fields <paramref name="section"/> owns with
    /// <paramref name="source"/>'s values; every other field is carried through untouched.
    /// An unknown section returns this unchanged.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is null.</exception>
    public ClientSettings Take(string section, ClientSettings source)
    {
        // This is checked before the switch, so a null source throws even for an unknown section.
        ArgumentNullException.ThrowIfNull(source);
        // Names match exactly and case-sensitively. An unknown name returns this, so IsDefault
        // reports true for it. Locale and LastEmail sit in no section, so no Restore ever clears
        // them. A new field left out of every arm is likewise never reset, and IsDefault never
        // compares it.
        return section switch
        {
            "general" => this with
            {
                Clock = source.Clock,
            },
            "interface" => this with
            {
                UiScale = source.UiScale,
                Density = source.Density,
                ReduceTransparency = source.ReduceTransparency,
            },
            "accessibility" => this with
            {
                ReducedMotion = source.ReducedMotion,
                ColorVision = source.ColorVision,
                Comfort = source.Comfort,
            },
            "graphics" => this with
            {
                Tier = source.Tier,
                Vsync = source.Vsync,
                FpsCap = source.FpsCap,
                PopOutStage = source.PopOutStage,
            },
            "controls" => this with
            {
                Camera = source.Camera,
                Bindings = source.Bindings,
            },
            "notices" => this with
            {
                DoNotDisturb = source.DoNotDisturb,
                NoticeToasts = source.NoticeToasts,
                NoticeCentre = source.NoticeCentre,
            },
            "privacy" => this with
            {
                SendDiagnostics = source.SendDiagnostics,
            },
            _ => this,
        };
    }

    /// <summary>Whether <paramref name="section"/> already matches every field
    /// <see cref="Restore"/> would write.</summary>
    public bool IsDefault(string section) => Restore(section) == this;

    /// <summary>Overlays a launch's explicit options onto these settings for one launch: a scale percent
    /// replaces the zoom, reduce motion can only force it on, and a quality replaces the tier.</summary>
    public ClientSettings Launched(LaunchOptions launch)
    {
        // This guard runs before any field is read, so a null launch throws rather than returning
        // the settings unchanged.
        ArgumentNullException.ThrowIfNull(launch);
        // A scale percent of 125 gives a UiScale of 1.25. The value is taken as given and not
        // snapped to a Scales step. ReduceMotion false keeps the saved override, including a
        // pinned false, so a launch option can only force reduced motion on.
        var adjusted = this with
        {
            UiScale = launch.ScalePercent is { } percent ? percent / 100.0 : UiScale,
            ReducedMotion = launch.ReduceMotion ? true : ReducedMotion,
        };
        // A null quality keeps the saved tier. The overlay exists only on the returned copy and
        // lasts for this launch.
        return launch.Quality is { } quality ? adjusted with { Tier = quality } : adjusted;
    }

    /// <summary>
    /// The zoom steps run in ascending order, and 1 matches the default UiScale of a fresh
    /// ClientSettings.
    /// </summary>
    public static IReadOnlyList<double> Scales { get; } = [0.8, 0.9, 1, 1.1, 1.25, 1.5, 1.75, 2];

    /// <summary>The FPS-cap steps: 0 = unlimited.</summary>
    public static IReadOnlyList<int> FpsCaps { get; } = [0, 30, 60, 90, 120, 144];
}
