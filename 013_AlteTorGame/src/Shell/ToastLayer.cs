/*
 * Shows transient notices as a stack of fixed-width toast controls in the bottom-right corner of
 * an area. Both Show overloads wrap the notice in a Plate and push it with a ToastSpec onto a
 * ToastQueue. Each queue change calls Sync, which rebuilds child controls to match the queue's
 * shown entries, and then Arrange, which positions them. _Process forwards frame time to the
 * queue. Build should run first: it stores the shell that renders text and hooks Sync to the
 * queue, and without that hook pushed notices never become controls.
 */
using AlteTor.App.Notifications;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.Game.Shell;

/// <summary>The floating alert stack over the work area.</summary>
public partial class ToastLayer : Godot.Control
{
    /// <summary>
    /// Lifetime given to a toast that has an action when the caller passes no seconds.
    /// </summary>
    public const double DefaultSeconds = 10;

    /// <summary>
    /// Pixel width of every toast, and also the width of the corner column that Arrange tests
    /// obstacles against.
    /// </summary>
    private const float Width = 340f;

    private readonly ToastQueue<Plate> _queue = new();
    private readonly List<Plate> _views = [];
    private ShellContext _shell;
    /// <summary>
    /// Defaults to an empty sequence so Arrange can always call it, and Build keeps this default
    /// when passed null.
    /// </summary>
    private System.Func<IEnumerable<Godot.Control>> _obstacles = static () => [];
    /// <summary>
    /// Stays empty until AnchorTo is called, and while empty Arrange measures from this control's
    /// own size.
    /// </summary>
    private LogicalRect _area;

    public IEnumerable<Godot.Control> Toasts => _views.Select(static view => (Godot.Control)view.Toast);
    public int Waiting => _queue.Waiting;

    public void Build(ShellContext shell, System.Func<IEnumerable<Godot.Control>> obstacles = null)
    {
        _shell = shell;
        _obstacles = obstacles ?? _obstacles;
        Name = "Toasts";
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        // Sync runs after every queue change, so pushes, dismissals and ticks all reach the
        // controls through this one path.
        _queue.Changed += Sync;
    }

    public void AnchorTo(LogicalRect area)
    {
        _area = area;
        Arrange();
    }

    /// <summary>Push a notice with an optional action. A notice with an action stays for the
    /// default time unless told otherwise; one without folds with its twins.</summary>
    public void Show(string text, string action = null, System.Action onAction = null, double? seconds = null)
        => Show(text, kind: null, action, Icon.Undo, onAction, seconds);

    public void Show(string text, AlertKind? kind, string action = null, Icon? icon = null,
        System.Action onAction = null, double? seconds = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        var plate = new Plate(() => text) { Kind = kind };
        // An action is attached only when both a label and a callback are given, so a label
        // without a callback gives a plain notice.
        if (action is not null && onAction is not null)
            plate.Action = (() => UiText.Verbatim(action), icon, onAction);
        // A null Seconds leaves the lifetime to the queue. Only notices without an action get a
        // repeat key, so two identical plain texts share one entry while action notices stay
        // separate.
        _queue.Push(plate, new ToastSpec(LevelOf(kind), text.Length)
        {
            Seconds = seconds ?? (plate.Action is null ? null : DefaultSeconds),
            RepeatKey = plate.Action is null ? "text:" + text : null,
        });
    }

    /// <summary>Push a notice from the centre.</summary>
    public void Show(Notification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        // The text is built lazily through the shell each time it is read: the title alone, or the
        // title and body on two lines.
        var plate = new Plate(() => notification.Body is { } body
            ? _shell.Text(notification.Title) + "\n" + _shell.Text(body)
            : _shell.Text(notification.Title)) { Kind = KindOf(notification.Level) };
        if (notification.Address is not null)
            plate.Action = (() => L.Notifications.Open, null,
                () => Open(notification));
        // The length is measured once, from the text as rendered at push time.
        _queue.Push(plate, new ToastSpec(notification.Level, plate.Text().Length)
        {
            RepeatKey = notification.RepeatKey,
        });
    }

    public static AlertKind KindOf(NoticeLevel level) => level switch
    {
        NoticeLevel.Success => AlertKind.Success,
        NoticeLevel.Warning => AlertKind.Warning,
        NoticeLevel.Error => AlertKind.Error,
        _ => AlertKind.Info,
    };

    /// <summary>
    /// A null kind and Info both map to Info.
    /// </summary>
    private static NoticeLevel LevelOf(AlertKind? kind) => kind switch
    {
        AlertKind.Success => NoticeLevel.Success,
        AlertKind.Warning => NoticeLevel.Warning,
        AlertKind.Error => NoticeLevel.Error,
        _ => NoticeLevel.Info,
    };

    public void Clear() => _queue.Clear();

    public override void _Process(double delta) => _queue.Tick(delta);

    private void Open(Notification notification)
    {
        // The centre may return no address, and then nothing is opened.
        var address = _shell.Host.Notices.Centre.Open(notification);
        if (address is not null)
            _shell.OpenAddress(address);
    }

    /// <summary>Reconcile the nodes with the model and restack them.</summary>
    private void Sync()
    {
        var shown = _queue.Shown;
        // Walks backward so that RemoveAt does not shift indices still to be visited.
        for (var v = _views.Count - 1; v >= 0; v--)
            if (!shown.Any(toast => ReferenceEquals(toast, _views[v].Entry)))
            {
                var view = _views[v];
                _views.RemoveAt(v);
                view.Toast.QueueFree();
            }
        foreach (var toast in shown)
        {
            var view = _views.Find(view => ReferenceEquals(view.Entry, toast));
            // A view is kept only while it is still the plate the toast carries. Otherwise the
            // entry's content has changed, so the old node is freed and the current plate is built
            // in its place.
            if (view is not null && ReferenceEquals(view, toast.Content))
                continue;
            if (view is not null)
                _views.Remove(view);
            view?.Toast.QueueFree();
            var plate = toast.Content;
            plate.Entry = toast;
            plate.Count = toast.Count;
            // The dismiss and hover callbacks capture this entry, so the queue acts on the right
            // toast.
            plate.Build(this, () => _queue.Dismiss(toast), over => _queue.Hover(toast, over));
            AddChild(plate.Toast);
            _views.Add(plate);
        }
        // New views are appended, so sorting puts them back in the queue's shown order.
        _views.Sort((a, b) => IndexOf(a).CompareTo(IndexOf(b)));
        Arrange();
    }

    private int IndexOf(Plate plate)
    {
        var shown = _queue.Shown;
        for (var i = 0; i < shown.Count; i++)
            if (ReferenceEquals(shown[i], plate.Entry))
                return i;
        // A plate with no shown entry sorts after all others.
        return int.MaxValue;
    }

    /// <summary>Stack from the bottom up, above any floating surface that sits in the way.</summary>
    private void Arrange()
    {
        // Keeps a 16-pixel margin from the bottom and right edges of the area.
        var bottom = (float)(_area.IsEmpty ? Size.Y : _area.Bottom) - 16f;
        var right = (float)(_area.IsEmpty ? Size.X : _area.Right) - 16f;
        var origin = GetGlobalRect().Position;

        /* A visible panel or a floating host overhangs the corner: lift the stack over it
           instead of painting into it. */
        foreach (var control in _obstacles().Where(control => control.IsVisibleInTree()))
        {
            var rect = control.GetGlobalRect();
            // Coordinates are relative to this layer. The test checks only horizontal overlap with
            // the toast column, so an obstacle at any height there lowers bottom to 8 pixels above
            // its top.
            if (rect.Position.X - origin.X < right && rect.End.X - origin.X > right - Width)
                bottom = Math.Min(bottom, rect.Position.Y - origin.Y - 8f);
        }

        // The last view sits lowest. For example, with bottom 700 and heights 80 then 60, the last
        // toast goes at y 640, bottom becomes 632, and the one before it goes at 552.
        for (var v = _views.Count - 1; v >= 0; v--)
        {
            var toast = _views[v].Toast;
            // Resetting first lets the minimum height follow the current text.
            toast.ResetSize();
            var size = new Godot.Vector2(Width, toast.GetCombinedMinimumSize().Y);
            toast.Size = size;
            bottom -= size.Y;
            toast.Position = new Godot.Vector2(right - size.X, bottom);
            bottom -= 8f;
        }
    }

    /// <summary>Everything about one notice: its words, its kind, an optional action and
    /// the view that shows it.</summary>
    private sealed class Plate
    {
        public Plate(System.Func<string> text) { Text = text; Count = 1; }

        public System.Func<string> Text { get; }
        public AlertKind? Kind { get; init; }
        public (System.Func<UiText> Text, Icon? Icon, System.Action Do)? Action { get; set; }
        public Toast<Plate> Entry { get; set; }
        public KitToast Toast { get; private set; }
        public int Count { get; set; }

        public void Build(ToastLayer layer, System.Action dismiss, System.Action<bool> hover)
        {
            // The wrapped action runs the caller's callback and then dismisses the toast.
            var act = Action is { } given ? ((System.Func<UiText> Text, Icon? Icon, System.Action Do)?)(
                given.Text, given.Icon, () => { given.Do(); dismiss(); }) : null;
            // When the count is above one, the text is shown through the repeated-notice format
            // with that count.
            Toast = new KitToast(() => UiText.Verbatim(Count > 1
                    ? layer._shell.Text(L.Notifications.ToastRepeated(Text(), Count))
                    : Text()), Kind, act);
            Toast.DismissButton.Pressed += dismiss;
            Toast.MouseEntered += () => hover(true);
            Toast.MouseExited += () => hover(false);
        }
    }
}
