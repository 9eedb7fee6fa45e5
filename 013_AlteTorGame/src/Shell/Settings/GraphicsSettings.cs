/*
 * Builds the graphics section of the settings panel: choices for quality tier, vsync, frame cap
 * and pop-out stage. Each choice gets a getter that turns the current Settings into an option key
 * and a setter that returns a copy of the settings with that key parsed back in. Between the tier
 * and vsync controls it adds two status rows, a spinner with a caption and an info alert. Their
 * visibility follows the stage host through Sync.
 */
namespace AlteTor.Game.Shell.Settings;

using System;
using System.Globalization;
using System.Linq;
using AlteTor.App;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Stage;
using AlteTor.Workspace;
using Godot;

/// <summary>
///     The picture rail — the quality tier and the frame limit.
/// </summary>
public partial class GraphicsSettings : SettingsSection
{
    public GraphicsSettings() : base("graphics") { }

    /// <summary>
    /// Both rows are assigned in Compose, so they are null until it has run.
    /// </summary>
    public Control Preparing { get; private set; } = null!;
    public KitAlert HalfRate { get; private set; } = null!;

    protected override void Compose()
    {
        // Keys are QualityTier member names: the getter uses ToString and the setter Enum.Parse,
        // so a key naming no member would throw.
        Select("Tier", () => L.Panels.Settings.Graphics.Tier, [
            new ChoiceOption("Low", () => L.Panels.Settings.Graphics.TierLow),
            new ChoiceOption("Medium", () => L.Panels.Settings.Graphics.TierMedium),
            new ChoiceOption("High", () => L.Panels.Settings.Graphics.TierHigh)
        ],
            () => Settings.Tier.ToString(),
            (settings, key) => settings with { Tier = Enum.Parse<QualityTier>(key) },
            () => L.Panels.Settings.Graphics.TierHint);

        // A spinner of diameter 16 beside a caption that fills the remaining width, added as the
        // Preparing row.
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, ThemeTypeVariation = Variations.GapSm };
        row.AddChild(new KitSpinner { Diameter = 16 });
        var text = KitText.Make(TextStyle.Caption,
            () => L.Panels.Settings.Graphics.Preparing);
        text.Name = "Text";
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(text);
        Preparing = Add("Preparing", row);
        HalfRate = Add("HalfRate",
            new KitAlert(AlertKind.Info, () => L.Panels.Settings.Graphics.HalfRate));

        // Follows the main window's stage when that window has a shell, otherwise this shell's own
        // stage.
        var stage = Shell.Host.Windows.Shell(WindowId.Main)?.Stage ?? Shell.Stage;
        Sync(stage);
        // Sync runs once first so the rows are correct before any event. The named local function
        // lets the unsubscribe lambda remove the same handler that the subscribe lambda added.
        void OnGraphicsChanged() => Sync(stage);
        NodeBindings.Bind(this, () => stage.GraphicsChanged += OnGraphicsChanged,
            () => stage.GraphicsChanged -= OnGraphicsChanged);

        Switch("Vsync", () => L.Panels.Settings.Graphics.Vsync,
            () => L.Panels.Settings.Graphics.VsyncHint,
            () => Settings.Vsync, (settings, on) => settings with { Vsync = on });

        Select("FrameLimit", () => L.Panels.Settings.Graphics.FpsCap,
            ClientSettings.FpsCaps.Select(cap => new ChoiceOption(cap.ToString(CultureInfo.InvariantCulture),
                cap == 0
                    ? () => L.Panels.Settings.Graphics.FpsNone
                    : () => L.Panels.Settings.Graphics.FpsValue(cap))).ToList(),
            () => Settings.FpsCap.ToString(CultureInfo.InvariantCulture),
            (settings, key) => settings with { FpsCap = int.Parse(key, CultureInfo.InvariantCulture) },
            () => L.Panels.Settings.Graphics.FpsHint);

        Select("PopOutStage", () => L.Panels.Settings.Graphics.PopOutStage, [
            new ChoiceOption("Full", () => L.Window.StageFull),
            new ChoiceOption("Economy", () => L.Window.StageEconomy),
            new ChoiceOption("Off", () => L.Window.StageOff)
        ],
            () => Settings.PopOutStage.ToString(),
            (settings, key) => settings with { PopOutStage = Enum.Parse<StageSetting>(key) },
            () => L.Panels.Settings.Graphics.PopOutStageHint);
    }

    private void Sync(StageHost stage)
    {
        // While the stage is Off, both rows stay hidden whatever its other flags say.
        Preparing.Visible = !stage.Off && stage.PreparingGraphics;
        HalfRate.Visible = !stage.Off && stage.HalfRate;
    }
}
