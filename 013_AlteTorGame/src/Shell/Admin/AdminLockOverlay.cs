/*
 * Shows a full-window lock card whenever admin mode is both active and locked, and asks for a
 * recovery code before the user can continue. Build must run first: it assembles the cover, card
 * and form, and ties a reactive effect to the node so that Sync reruns when the admin state
 * changes. Sync acts only when visibility changes. Each time, it clears the input and any alert;
 * when showing, it also refreshes the reason text, closes open overlays and focuses the code
 * field. Submitting awaits the admin unlock and shows any returned error as an alert.
 */
using System.Threading.Tasks;
using AlteTor.App.Admin;
using AlteTor.App.Entry;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

public partial class AdminLockOverlay : CanvasLayer
{
    public const int CanvasIndex = 75;

    public bool Shown => _cover.Visible;
    public Label Reason {get; private set;} = null!;
    public KitTextInput Code {get; private set;} = null!;
    public KitButton UnlockButton {get; private set;} = null!;
    public KitAlert? Alert {get; private set;}

    private ShellContext _shell = null!;
    private AdminMode _admin = null!;
    private readonly Control _cover = new();
    private Effect? _follow;
    private KitForm _form = null!;
    private VBoxContainer _column = null!;

    public void Build(ShellContext shell) => Build(shell, shell.Host.Admin);

    public void Build(ShellContext shell, AdminMode admin)
    {
        _shell = shell;
        _admin = admin;
        Name = "AdminLock";
        Layer = CanvasIndex;
        var space = shell.Spec;

        _cover.Name = "Cover";
        _cover.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // While the cover is shown, Stop keeps pointer input from reaching controls beneath it.
        // The backdrop and centering container ignore input, so input lands on the cover.
        _cover.MouseFilter = Control.MouseFilterEnum.Stop;
        _cover.Visible = false;
        AddChild(_cover);

        var backdrop = new ColorRect {
            Color = GamePalette.Background,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _cover.AddChild(backdrop);

        var center = new CenterContainer {MouseFilter = Control.MouseFilterEnum.Ignore};
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _cover.AddChild(center);

        var card = new PanelContainer {Name = "Card"};
        var style = new StyleBoxFlat {
            BgColor = GamePalette.SurfaceOverStage,
            BorderColor = GamePalette.AdminBand
        };
        style.SetBorderWidthAll(1);
        style.SetContentMarginAll(space.Space(24));
        card.AddThemeStyleboxOverride("panel", style);
        center.AddChild(card);

        _column = new VBoxContainer {
            ThemeTypeVariation = Variations.GapMd,
            CustomMinimumSize = new Vector2(360, 0)
        };
        card.AddChild(_column);

        _column.AddChild(KitText.Make(TextStyle.Title, () => L.Admin.Lock.Title));

        Reason = KitText.Make(TextStyle.Caption, ReasonText);
        Reason.Name = "Reason";
        Reason.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);
        _column.AddChild(Reason);

        UnlockButton = new KitButton(ButtonKind.Primary, () => L.Admin.Lock.Unlock) {
            Name = "Unlock",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _form = new KitForm(UnlockButton, UnlockAsync);

        Code = new KitTextInput {Name = "Code"};
        var code = new KitFormField(
            () => L.Admin.Lock.Code, Code, v => EntryRules.RecoveryCode(v));
        _column.AddChild(code);
        _form.Add(code);
        _column.AddChild(UnlockButton);

        var signOut = new KitLink(() => L.Common.SignOut, null,
            () => _shell.Run(ShellAction.SignOut)
        ) {Name = "SignOut", SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter};
        _column.AddChild(signOut);

        // The first callback creates the effect that runs Sync; the second disposes it and clears
        // the field so a later attach can create it again.
        this.Bind(() => _follow = admin.Reactor.Effect(Sync),
            () => {
                _follow?.Dispose();
                _follow = null;
            });
    }

    private UiText ReasonText()
        => _admin.LockedInUse ? L.Admin.Lock.Idle : L.Admin.Lock.Restored;

    private void Sync()
    {
        var shown = _admin.Active.Value && _admin.Locked.Value;
        // Returning on an unchanged state means a repeated notification does not wipe a code being
        // typed.
        if (shown == _cover.Visible) return;
        _cover.Visible = shown;
        _cover.Theme = WindowTheme();
        ShowAlert(null);
        Code.Text = "";
        if (!shown) return;
        // The reason is resolved once per showing, so it reflects LockedInUse at that moment.
        Reason.Text = ReasonText().Resolve(_shell.Localizer);
        KitOverlay.Find(_cover)?.CloseAll();
        if (ShouldTakeFocus())
            Callable.From(() => Code.GrabFocus()).CallDeferred();
    }

    /// <summary>
    /// Walks up from the parent and returns the first Control or Window theme that is set, or null
    /// if no ancestor has one.
    /// </summary>
    private Godot.Theme? WindowTheme()
    {
        for (Node? n = GetParent(); n is not null; n = n.GetParent())
        {
            if (n is Control {Theme: {} theme}) return theme;
            if (n is Window {Theme: {} window}) return window;
        }
        return null;
    }

    private bool ShouldTakeFocus()
    {
        // A headless display always takes focus; otherwise focus is skipped while the window is
        // minimized.
        if (DisplayServer.GetName() == "headless") return true;
        var window = _cover.GetWindow();
        return window is null || window.Mode != Window.ModeEnum.Minimized;
    }

    private async Task UnlockAsync()
    {
        var error = await _admin.UnlockAsync(Code.Text);
        // The overlay may have been freed during the await. A null error means nothing to report.
        if (!IsInstanceValid(this) || error is null) return;
        ShowAlert(EntryMessages.Error(error));
        Code.GrabFocus();
        Code.SelectAll();
    }

    private void ShowAlert(Msg? message)
    {
        if (Alert is not null)
        {
            _column.RemoveChild(Alert);
            Alert.QueueFree();
            Alert = null;
        }
        if (message is not {} text) return;
        Alert = new KitAlert(AlertKind.Error, () => text) {Name = "Alert"};
        _column.AddChild(Alert);
        // Index 2 places the alert after the title (0) and reason (1) and before the code field,
        // which moves down to 3.
        _column.MoveChild(Alert, 2);
    }
}
