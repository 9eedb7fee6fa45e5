/*
 * Shows the board's current team announcement as a dismissable alert at the top centre of the
 * screen. Build sets up the layout and a one-second timer that calls the board's Tick. While the
 * node is in the tree, a reactor effect runs Sync, which rebuilds the alert only when the shown
 * announcement's id changes.
 */
using AlteTor.App.Notifications;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// Показывает поверх мира текущее объявление команды на языке игрока
/// и даёт его закрыть.
/// </summary>
public partial class AnnouncementBanner : MarginContainer
{
    private AnnouncementBoard? _board;
    private Localizer? _localizer;
    private Effect? _follow;
    private string? _shownId;

    public KitAlert? Alert { get; private set; }

    public void Build(AnnouncementBoard board, Reactor reactor, Localizer localizer)
    {
        _board     = board;
        _localizer = localizer;
        Name = nameof(AnnouncementBanner);
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.CenterTop);
        GrowHorizontal = GrowDirection.Both;
        AddThemeConstantOverride("margin_top", 48);
        CustomMinimumSize = new Vector2(560f, 0f);

        Godot.Timer timer = new()
        {
            Name      = "Tick",
            WaitTime  = 1.0,
            Autostart = true,
        };
        timer.Timeout += board.Tick;
        AddChild(timer);

        // The effect is created on each tree entry and disposed on exit, so re-adding the node
        // makes a fresh one and a detached banner stops reacting.
        TreeEntered += () => _follow = reactor.Effect(Sync);
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    private void Sync()
    {
        TeamAnnouncement? shown = _board!.Banner.Value;
        // Comparing ids means that the same announcement again, or null while nothing is shown,
        // leaves the current alert untouched.
        if (shown?.Id == _shownId)
        {
            return;
        }

        _shownId = shown?.Id;
        if (Alert != null)
        {
            // RemoveChild detaches the alert at once, because QueueFree only frees it at the end
            // of the frame.
            RemoveChild(Alert);
            Alert.QueueFree();
            Alert = null;
        }
        if (shown == null)
        {
            return;
        }

        // The text lambda reads the localizer's locale each time it runs, and dismissal closes the
        // announcement on the board by its captured id.
        Alert = new KitAlert(
            AlertKind.Info,
            () => UiText.Verbatim(shown.TextIn(_localizer!.Locale)),
            dismissed: () => _board!.Close(shown.Id))
        {
            Name = "Banner",
        };
        AddChild(Alert);
    }
}
