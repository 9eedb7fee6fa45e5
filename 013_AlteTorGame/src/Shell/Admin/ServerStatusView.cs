using AlteTor.App.Admin;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using TextStyle = AlteTor.App.Theming.TextStyle;

namespace AlteTor.Game.Shell.Admin;

/// The Status admin screen: the server's pulse - overall health, build, clock,
/// backing stores, the universe row - polled every PollSeconds while the card is
/// on screen, drawn off AdminStatus.View through a private reactor.
public sealed partial class ServerStatusView : VBoxContainer
{
    /// The poll cadence, in seconds.
    public const double PollSeconds = 1;

    private readonly AdminStatus _status;
    private readonly Reactor _reactor;
    private readonly VBoxContainer _rows;
    private Effect? _follow;
    private StatusView? _shown;

    /// Builds the card around the app-layer status the screen reads.
    public ServerStatusView(AdminStatus status, Reactor reactor)
    {
        _status = status ?? throw new ArgumentNullException(nameof(status));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "Status";
        ThemeTypeVariation = Variations.GapSm;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _rows = new VBoxContainer { Name = "Rows" };
        _rows.ThemeTypeVariation = Variations.GapSm;
        AddChild(_rows);

        // The card reads as live without the screen doing anything: poll only
        // while visible (a plain timer - periodic polling isn't reactivity).
        var poll = new Godot.Timer { Name = "Poll", WaitTime = PollSeconds, Autostart = true };
        poll.Timeout += () => { if (IsVisibleInTree()) _status.ReadAsync(); };
        AddChild(poll);

        TreeEntered += () =>
        {
            // Each tree entry makes a fresh effect; exit disposes it, so a detached card stops
            // redrawing.
            _follow = _reactor.Effect(Sync);
            _status.ReadAsync();             // a read on appearance, then the poll
        };
        TreeExiting += () => { _follow?.Dispose(); _follow = null; };
    }

    /// The overall-health label - built when a status has loaded.
    public Label? Overall { get; private set; }

    /// @inheritdoc
    public override void _Ready() => Sync();

    private void Sync()
    {
        var v = _status.View.Value;
        // The effect and _Ready both call Sync, so rows are rebuilt only when View holds a new
        // instance.
        if (ReferenceEquals(v, _shown)) return;
        _shown = v;

        foreach (var child in _rows.GetChildren())
        {
            // Remove before freeing: QueueFree only deletes at frame end, so old rows would
            // otherwise still count as siblings and Godot would rename the new "Error" or
            // "Overall" nodes to keep names unique.
            _rows.RemoveChild(child);
            child.QueueFree();
        }
        Overall = null;

        // An error does not hide the rows; when a status is also present, both are drawn.
        if (v.Error is { } error)
            _rows.AddChild(new KitAlert(AlertKind.Error,
                () => L.Errors.ForCode(error.Code)) { Name = "Error" });

        var status = v.Status;
        if (status is null)
        {
            // The spinner shows only before the first status arrives; other load states with no
            // status leave just the alert, if any.
            if (v.Load is AdminLoad.Idle or AdminLoad.Loading)
                _rows.AddChild(new KitSpinner { Name = "Loading" });
            return;
        }

        // Overall is the one row drawn in its own text style.
        Overall = Row("Overall",
            status.Healthy ? L.Admin.Status.Healthy : L.Admin.Status.Degraded,
            TextStyle.Heading);
        Row("Build", L.Admin.Status.Build(status.Build));
        Row("ServerTime", L.Admin.Status.ServerTime(status.ServerTime));
        Row("Database", status.DatabaseUp ? L.Admin.Status.DatabaseUp
                : L.Admin.Status.DatabaseDown);
        Row("Redis", status.RedisUp ? L.Admin.Status.RedisUp
                : L.Admin.Status.RedisDown);

        // Ut is Unix milliseconds; 1000 gives one second past 1970-01-01 UTC.
        var clock = DateTimeOffset.FromUnixTimeMilliseconds(status.Ut);
        Row("Universe", status.Paused
                ? L.Admin.Status.UniversePaused(clock, status.PauseReason ?? "-")
                : L.Admin.Status.UniverseRunning(clock));
    }

    /// One overview row: a wrapping text label named for the row.
    private Label Row(string name, Msg text,
        TextStyle style = TextStyle.Body)
    {
        var label = KitText.Make(style, () => text, wrap: true);
        label.Name = name;
        _rows.AddChild(label);
        return label;
    }
}
