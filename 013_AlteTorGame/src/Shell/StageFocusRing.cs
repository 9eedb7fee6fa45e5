/*
 * Draws a two-pixel accent outline inside the unobstructed stage area while the stage has focus
 * and is not off, and on request shows a plate of camera and shortcut keys. Sync supplies the area
 * and the edge the plate must clear. Stage focus, stage input and locale changes then drive
 * Refresh or Place. The plate appears only after ShowKeys and hides again on focus loss or the
 * next key or mouse press on the stage. Build must run before Showing is read, since Showing
 * dereferences the shell.
 */
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Stage;
using AlteTor.Workspace;
using Godot;

using L = AlteTor.Localization.L;

namespace AlteTor.Game.Shell;

/// <summary>The outline around the unobstructed stage, with the key reminder under it.</summary>
public partial class StageFocusRing : Control
{
    const float Margin = 16;
    const float Gap = 8;

    readonly GlassSurface _keysSurface = new();
    readonly Label _keys = new();
    ShellContext? _shell;

    LogicalRect _area;
    float _below;
    bool _showKeys;

    public Control KeysPlate => _keysSurface;
    public bool Showing => _shell!.Stage.HasFocus() && !_shell.Stage.Off;

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "StageFocusRing";
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        _keysSurface.Name = "KeysPlate";
        _keysSurface.Layer = SurfaceLayer.Hud;
        _keysSurface.Cut = AlteTor.Game.Theme.Corners.TopLeft | AlteTor.Game.Theme.Corners.BottomRight;
        _keysSurface.CutSize = 8;
        _keysSurface.Border = AlteTor.Game.Theme.GamePalette.WithAlpha(AlteTor.Game.Theme.GamePalette.Accent, 0.6f);
        _keysSurface.MouseFilter = MouseFilterEnum.Ignore;
        _keysSurface.Visible = false;
        AddChild(_keysSurface);

        _keys.ThemeTypeVariation = AlteTor.Game.Theme.Variations.TextLabel;
        _keys.MouseFilter = MouseFilterEnum.Ignore;
        _keys.Position = new Vector2(12, 6);
        // When CameraKeys.Turn yields null, the turn keys fall back to the localized arrows text.
        NodeBindings.BindText(_keys, shell, () => L.Stage.FocusKeys(
            CameraKeys.Turn(shell.Shortcuts) ?? shell.Text(L.Panels.Shortcuts.Arrows),
            CameraKeys.Move(shell.Shortcuts),
            shell.Shortcuts.Label(ShellAction.ZoomIn, ShortcutScope.Stage),
            shell.Shortcuts.Label(ShellAction.ZoomOut, ShortcutScope.Stage),
            shell.Shortcuts.Label(ShellAction.FrameSelection, ShortcutScope.Stage),
            shell.Shortcuts.Label(ShellAction.NextRegion)));
        _keysSurface.AddChild(_keys);

        var stage = shell.Stage;
        // Each subscription is paired with its removal, so the stage's events are dropped through
        // the same binding.
        NodeBindings.Bind(this,
            () =>
            {
                stage.FocusEntered += Refresh;
                stage.FocusExited += OnFocusExited;
                stage.GuiInput += OnStageInput;
            },
            () =>
            {
                stage.FocusEntered -= Refresh;
                stage.FocusExited -= OnFocusExited;
                stage.GuiInput -= OnStageInput;
            });
        // A locale change only repositions the plate, because translated text changes the label's
        // minimum size.
        NodeBindings.Bind(this,
            () => shell.Localizer.LocaleChanged += Place,
            () => shell.Localizer.LocaleChanged -= Place);
    }

    public void Sync(LogicalRect unobstructed, float below)
    {
        _area = unobstructed;
        _below = below;
        Refresh();
    }

    /// <summary>Focus shows nothing because that is what the stage already says; the button answers with words, once.</summary>
    public void ShowKeys()
    {
        _showKeys = true;
        Refresh();
    }

    public override void _Draw()
    {
        if (!Showing || _area.IsEmpty) return;
        // Inset by one pixel on each side: an area at (0,0) sized 100×50 draws at (1,1) sized
        // 98×48.
        var rect = new Rect2((float)_area.X + 1, (float)_area.Y + 1, (float)_area.Width - 2, (float)_area.Height - 2);
        DrawRect(rect, AlteTor.Game.Theme.GamePalette.Accent, filled: false, width: 2);
    }

    void OnFocusExited()
    {
        _showKeys = false;
        Refresh();
    }

    void OnStageInput(InputEvent @event)
    {
        // Only presses dismiss the plate; releases and mouse motion leave it up.
        if (_showKeys && @event is InputEventMouseButton { Pressed: true } or InputEventKey { Pressed: true })
        {
            _showKeys = false;
            Refresh();
        }
    }

    void Refresh()
    {
        _keysSurface.Visible = _showKeys && Showing;
        Place();
        QueueRedraw();
    }

    void Place()
    {
        // An empty area keeps the previous placement.
        if (_area.IsEmpty) return;
        // The 24×12 padding gives the label's 12,6 offset on both sides.
        var size = _keys.GetCombinedMinimumSize() + new Vector2(24, 12);
        _keysSurface.Size = size;
        // Centred horizontally: area X 100, width 400, plate width 200 gives x 200. Vertically it
        // takes the lower of area top + 16 and below + 8.
        _keysSurface.Position = new Vector2(
            (float)(_area.X + (_area.Width - size.X) / 2),
            Mathf.Max((float)_area.Y + Margin, _below + Gap));
    }
}
