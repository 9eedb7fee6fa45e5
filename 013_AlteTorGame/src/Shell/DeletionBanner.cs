/*
 * Shows a warning note along the top of the application while the account has a pending deletion,
 * with a button to cancel it. Build stores the context, builds the panel, and binds a reactive
 * effect that re-runs Sync whenever the deletion date or the cancelling flag changes. It also
 * re-runs Sync when the locale changes. Sync toggles the note, updates its text and loading state,
 * then calls Arrange. Arrange places the note centred below whatever control the supplied delegate
 * returns. Build must run before any other member, because they dereference Banner, Text and
 * CancelButton without checks.
 */
using System;
using System.Threading.Tasks;
using AlteTor.App.Accounts;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>The soft-deletion state shown over the whole application - a fixed note along the top with a
/// cancel action, present from every page while the grace period runs.</summary>
public partial class DeletionBanner : Control
{
    private ShellContext? _shell;
    private AccountDeletion? _deletion;
    /// <summary>
    /// Called on every Arrange, so it may return a different control, or null, each time.
    /// </summary>
    private Func<Control>? _above;
    private Effect? _follow;

    /// <summary>The note's house panel.</summary>
    public PanelContainer? Banner { get; private set; }

    /// <summary>The message: when the account is set to be deleted.</summary>
    public Label? Text { get; private set; }

    /// <summary>Cancels the deletion.</summary>
    public KitButton? CancelButton { get; private set; }

    /// <summary>The note is up while a deletion is in progress.</summary>
    public bool Showing => Banner!.Visible;

    public void Build(
        ShellContext shell,
        AccountDeletion deletion,
        Reactor reactor,
        Func<Control> above
    )
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _deletion = deletion ?? throw new ArgumentNullException(nameof(deletion));
        // The reactor is only checked here, not stored; it is used inside the binding's setup
        // delegate.
        ArgumentNullException.ThrowIfNull(reactor);
        _above = above ?? throw new ArgumentNullException(nameof(above));

        Name = "DeletionBanner";
        SetAnchorsPreset(LayoutPreset.FullRect);
        // The full-rect root lets clicks pass through; only the panel itself, set to Stop, catches
        // the pointer.
        MouseFilter = MouseFilterEnum.Ignore;

        BuildBanner();
        Resized += Arrange;

        // The first delegate creates the effect and the second disposes it, so the subscription
        // lives only between the two.
        NodeBindings.Bind(
            this,
            () =>
                _follow = reactor.Effect(() =>
                {
                    // Both conditions come off the main thread: the effect may open on an access's
                    // drain loop, which arrives off it.
                    _ = deletion.EffectiveAt.Value;
                    // Both values are read only to register them as dependencies, so a change to
                    // either re-runs the effect.
                    _ = deletion.Cancelling.Value;
                    // The effect may run off the main thread, so the deferred call moves Sync back
                    // onto it.
                    Callable.From(Sync).CallDeferred();
                }),
            () =>
            {
                _follow?.Dispose();
                _follow = null;
            }
        );

        NodeBindings.Bind(
            this,
            () => shell.Localizer.LocaleChanged += Sync,
            () => shell.Localizer.LocaleChanged -= Sync
        );
    }

    public override void _Process(double delta)
    {
        // Runs every frame while shown, because the control above can move or resize without
        // raising any event here.
        if (Banner!.Visible)
            Arrange();
    }

    public void Sync()
    {
        // A deferred Sync can arrive after the node has left the tree.
        if (!IsInsideTree())
            return;

        var hasDeletion = _deletion!.EffectiveAt.Value is not null;
        // Only true on the hidden-to-visible transition. A later Sync with the same date sets the
        // live mode to Off, so screen readers announce the note once.
        var announce = hasDeletion && !Banner!.Visible;
        Banner.Visible = hasDeletion;
        CancelButton!.Loading = _deletion.Cancelling.Value;

        if (_deletion.EffectiveAt.Value is { } at)
        {
            Text!.AccessibilityLive = announce
                ? AccessibilityServer.AccessibilityLiveMode.Polite
                : AccessibilityServer.AccessibilityLiveMode.Off;
            var word = _shell!.Text(L.Shell.DeletionBanner.Text(at));
            // Skips assigning text that has not changed.
            if (!Equals(Text.Text, word))
                Text.Text = word;
        }

        Arrange();
    }

    private void BuildBanner()
    {
        var spec = _shell!.Spec;
        Banner = new PanelContainer { Name = "Banner", Visible = false, MouseFilter = MouseFilterEnum.Stop };
        Banner.AddThemeStyleboxOverride(
            "panel",
            ThemeFactory.Box(
                GamePalette.WithAlpha(GamePalette.SurfaceOverStage, 1f),
                GamePalette.WithAlpha(GamePalette.Warning, 0.6f),
                1,
                8,
                spec.Space(12),
                spec.Space(8)
            )
        );

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        row.AddThemeConstantOverride("separation", spec.Space(12));
        Banner.AddChild(row);

        Text = new Label
        {
            Name = "Text",
            ThemeTypeVariation = Variations.TextBody,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddChild(Text);

        CancelButton = new KitButton(ButtonKind.Secondary, () => L.Shell.DeletionBanner.Cancel, Icon.Undo)
        {
            Name = "Cancel",
        };
        // The returned task is discarded; failures come back as a value and are reported inside
        // CancelAsync.
        CancelButton.Pressed += () => CancelAsync();
        row.AddChild(CancelButton);

        AddChild(Banner);
    }

    private async Task CancelAsync()
    {
        var failedWith = await _deletion!.CancelAsync();
        // The node may have been freed during the await, and with no toast host there is nothing
        // to report.
        if (!GodotObject.IsInstanceValid(this) || _shell!.Toasts is not { } toasts)
            return;

        if (failedWith is null)
        {
            toasts.Show(
                _shell.Text(L.Panels.Settings.Account.Deletion.Cancelled),
                kind: AlertKind.Success
            );
            return;
        }

        toasts.Show(
            _shell.Text(EntryMessages.Error(failedWith)),
            kind: AlertKind.Error
        );
    }

    /// <summary>Centred along the top, below the control reserved above it while that one shows, so the
    /// note does not land on it.</summary>
    private void Arrange()
    {
        if (!Banner!.Visible)
            return;

        var spec = _shell!.Spec;
        float top = spec.Space(16);
        var above = _above!();
        // For example, if the control above sits at Y 10 with height 40, the note starts at 50
        // plus the 8-step space.
        if (above is not null && above.Visible)
            top = above.Position.Y + above.Size.Y + spec.Space(8);

        // Resetting first lets the panel shrink when the text gets shorter.
        Banner.ResetSize();
        var minimum = Banner.GetCombinedMinimumSize();
        Banner.Size = minimum;

        // A width of 1000 and a minimum width of 400 place the note at x 300; rounding keeps it on
        // whole pixels.
        var position = new Vector2(Mathf.Round((Size.X - minimum.X) / 2), Mathf.Round(top));
        if (Banner.Position != position)
            Banner.Position = position;
    }
}
