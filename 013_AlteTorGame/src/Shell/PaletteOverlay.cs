using AlteTor.Game.Input;
using AlteTor.App.Shell;
using AlteTor.Game.Kit;
using Godot;

namespace AlteTor.Game.Shell;

/// Opens the file/symbol palette from the global shortcut the shell registers. It stays closed while the allow rule says no or a modal is open. Key presses are ignored while the shell records shortcut keys.
public partial class PaletteOverlay : Node
{
    private ShellContext _shell;
    private PalettePopup _popup;
    private System.Func<bool> _allowed = static () => true;

    /// The open palette, or null. A popup that has already been closed does not count as open.
    public PalettePopup Popup =>
        _popup is { IsOpen: true } ? _popup : null;

    public bool IsOpen =>
        Popup is not null;

    /// <summary>
    /// Must run before any input arrives, because _Input reads _shell without a null check.
    /// </summary>
    public void Build(ShellContext shell, System.Func<bool> allowed)
    {
        System.ArgumentNullException.ThrowIfNull(shell);
        System.ArgumentNullException.ThrowIfNull(allowed);

        _shell = shell;
        _allowed = allowed;
        Name = "Palette";
    }

    /// When the palette is already open, this reselects the query instead of opening a new one.
    public void Open()
    {
        if (Popup is { } open)
        {
            open.SelectQuery();
            return;
        }

        KitOverlay overlay = KitOverlay.Of(this);

        if (!_allowed() || overlay.ModalOpen)
        {
            return;
        }

        overlay.ClosePopups();
        _popup = new PalettePopup(_shell);
        _popup.ShowIn(overlay);
    }

    public void Close() =>
        Popup?.Close();

    public override void _Input(InputEvent @event)
    {
        // Key releases are ignored. While shortcut keys are being recorded, the chord is left
        // unhandled for other nodes.
        if (@event is not InputEventKey { Pressed: true } key || _shell.RecordingKeys)
        {
            return;
        }

        ShellAction? action = _shell.Shortcuts.Match(ShortcutScope.Window, ShellInput.ChordOf(key));

        // Repeats the gate in Open so the key is marked handled only when Open acts. An already
        // open palette always passes, so the shortcut reselects its query.
        if (action != ShellAction.OpenPalette || !(IsOpen || (_allowed() && !KitOverlay.Of(this).ModalOpen)))
        {
            return;
        }

        Open();
        GetViewport().SetInputAsHandled();
    }
}
