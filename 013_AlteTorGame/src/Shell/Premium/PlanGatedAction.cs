/*
 * Wraps an action button so a plan decision can gate it, pairing the button with a caption
 * explaining the refusal and a link that opens the premium panel. Assigning Decision reapplies the
 * enabled state and the visibility of the caption and link, and the constructor does the same
 * once. PlanRefusals handles errors from the same gate as a warning toast carrying the same
 * premium link.
 */
using System;
using AlteTor.App.Premium;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Premium;

public sealed partial class PlanGatedAction : HBoxContainer
{
    private readonly ShellContext _shell;
    private readonly Label _reason;
    /// <summary>
    /// Never null: the Decision setter rejects null, so Apply and the press handler read it
    /// unchecked.
    /// </summary>
    private GateDecision _decision = GateDecision.Open;

    public PlanGatedAction(ShellContext shell, ButtonKind kind, Func<UiText> label, Action run)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        ArgumentNullException.ThrowIfNull(run);

        ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm;
        MouseFilter = MouseFilterEnum.Pass;

        Button = new KitButton(kind, label, null) { Name = "Action" };
        Button.Pressed += () =>
        {
            // Rechecks the decision at press time, so run is skipped while gated even if the
            // button still fires.
            if (_decision.Enabled)
            {
                run();
            }
        };
        AddChild(Button);

        // The caption gets a delegate, so its text source follows the current decision rather than
        // the first one.
        _reason = KitText.Make(TextStyle.Caption, ReasonText, false);
        _reason.Name = "Reason";
        _reason.ThemeTypeVariation = AlteTor.Game.Theme.Variations.TextHint;
        _reason.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _reason.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        AddChild(_reason);

        SeePremium = new KitLink(
            () => (UiText)L.Premium.Gate.SeePremium,
            null,
            () => shell.Layout.Open(PanelAddress.Create("premium", null, null), false, null))
        {
            Name = "SeePremium",
        };
        AddChild(SeePremium);

        Apply();
    }

    public KitButton Button { get; }

    public KitLink SeePremium { get; }

    /// <summary>
    /// Empty whenever the caption is hidden, which Apply does for every enabled decision.
    /// </summary>
    public string ReasonShown => _reason.Visible ? _reason.Text : "";

    public GateDecision Decision
    {
        get => _decision;
        set
        {
            _decision = value ?? throw new ArgumentNullException(nameof(value));
            Apply();
        }
    }

    private UiText ReasonText()
    {
        return _decision.Reason is { } reason ? (UiText)reason : default;
    }

    private void Apply()
    {
        Button.Off = !_decision.Enabled;
        // Null clears any earlier reason once the decision reopens.
        Button.DisabledReason = _decision.Enabled ? null : ReasonText;
        _reason.Visible = !_decision.Enabled;
        // A decision without a reason leaves the caption empty but still visible when disabled.
        _reason.Text = _decision.Reason is { } reason ? _shell.Text(reason) : "";
        SeePremium.Visible = !_decision.Enabled;
    }
}

public static class PlanRefusals
{
    public static bool Notify(ShellContext shell, AppError error)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(error);

        // Other errors return false so the caller can report them its own way.
        if (!PlanGate.IsPlanRefusal(error))
        {
            return false;
        }

        // With no toast host this shows nothing, yet still returns true.
        shell.Toasts?.Show(
            shell.Text(L.Errors.ForCode(error.Code)),
            AlertKind.Warning,
            shell.Text(L.Premium.Gate.SeePremium),
            Theme.Icon.ChevronRight,
            () => shell.Layout.Open(PanelAddress.Create("premium", null, null), false, null),
            null);
        return true;
    }
}
