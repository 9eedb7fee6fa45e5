using AlteTor.Localization;
using AlteTor.Realtime;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// Whether the realtime connection is live - the same
/// <see cref="RealtimeClient.Status"/> every screen already reads, given one
/// place to show it rather than each finding its own way to spell it out. A
/// dot and a word (<see cref="KitStatusDot"/>), so the reading never rests on
/// colour alone.
/// </summary>
//
// What either status means - the dot's status too, not just the words - is
// owned here rather than every screen setting its own: the indicator goes
// wherever each one has a spare corner, and left to callers that meant
// colour and wording diverging by whoever hadn't been updated lately.
public partial class KitConnectionIndicator : HBoxContainer
{
    private RealtimeStatus _status;

    public KitConnectionIndicator() : this(RealtimeStatus.Disconnected) { }
    /// <summary>
    /// Field initialisers run before either constructor body, so the dot exists even through the
    /// parameterless chain.
    /// </summary>
    private readonly KitStatusDot _dot = new();

    public KitConnectionIndicator(RealtimeStatus status)
    {
        _status = status;
        Name = "Connection";
        // Passes the pointer on while still showing its own tooltip.
        MouseFilter = MouseFilterEnum.Pass;
        // Polite: a screen reader announces a status change without cutting off what it is saying.
        this.AccessibilityLive = AccessibilityServer.AccessibilityLiveMode.Polite;
        AddChild(_dot);
        this.BindLocale(Refresh);
    }

    public RealtimeStatus Status
    {
        get => _status;
        set
        {
            _status = value;
            // Outside the tree there is no host to ask. The value is still kept in _status for the
            // next Refresh.
            if (IsInsideTree()) Refresh(AppHost.Of(this).Localizer);
        }
    }

    // The visible word, as the dot shows it.
    public string Shown => _dot.Shown;

    private void Refresh(Localizer localizer)
    {
        // Any status not listed reads as Disconnected here and Negative below; the two switches
        // must keep agreeing.
        var words = _status switch
        {
            RealtimeStatus.Connecting => L.Connection.Connecting,
            RealtimeStatus.Connected => L.Connection.Connected,
            _ => L.Connection.Disconnected,
        };
        _dot.Status = _status switch
        {
            RealtimeStatus.Connected => Kit.Status.Positive,
            RealtimeStatus.Connecting => Kit.Status.Warning,
            _ => Kit.Status.Negative,
        };
        _dot.Text = () => words;
        // Translated once here, so the name reads e.g. "Connection: Connected". Refresh runs again
        // on a language change.
        var text = localizer.Text(words);
        // A status word on its own ("Connected") isn't a name for the
        // indicator - "Connection: Connected" is.
        this.AccessibilityName = localizer.Text(L.Kit.Connection.Label(text));
        // The tooltip carries the same full wording.
        KitTooltip.Set(this, () => L.Kit.Connection.Label(text));
    }
}
