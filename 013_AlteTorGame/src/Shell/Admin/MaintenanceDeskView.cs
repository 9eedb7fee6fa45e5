/*
 * Builds the admin maintenance panel as a Godot container and keeps it in step with the
 * `MaintenanceView` published by `AdminMaintenance`. While the desk is in the tree, a reactor
 * effect reruns `Sync` on view changes, and a one-second timer asks for a fresh read. `Sync`
 * rewrites the clock labels for each new view instance, but rebuilds the current-window row and
 * the window and pause lists only when their fingerprint string changes. Every action button
 * funnels into `OpenForm`, which wraps a send delegate in a `HeavyActionForm`. Scheduling goes
 * through `OpenSchedule` instead, which validates a draft of the form fields first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.App.Admin;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

// Maintenance inside the shell's own body: the universe clock, the scheduling fields and the
// lists of maintenance windows and pauses. Every heavy action (pause, resume, schedule, start,
// cancel, end) opens the shared HeavyActionForm. Scheduling checks the draft first and shows
// its first problem above the Schedule button. The list and the clock are `Sync()`-driven
// presentation of MaintenanceView.
public sealed partial class MaintenanceDeskView : VBoxContainer
{
    /// <summary>
    /// Seconds between poll ticks; a tick while the desk is hidden sends nothing.
    /// </summary>
    public const double PollSeconds = 1.0;

    private readonly ShellContext _shell;
    private readonly AdminMaintenance _maintenance;
    private readonly AdminMode _admin;
    private readonly Core.Reactive.Reactor _reactor;
    private readonly Label _universe;
    private readonly Label _real;
    private readonly Label _consecutive;
    private readonly VBoxContainer _current;
    private readonly VBoxContainer _windows;
    private readonly VBoxContainer _pauses;
    /// <summary>
    /// Alive only between TreeEntered and TreeExiting, so the view is followed only while the desk
    /// is in the tree.
    /// </summary>
    private Core.Reactive.Effect? _follow;
    /// <summary>
    /// The view instance `Sync` last handled, compared by reference to skip repeat runs.
    /// </summary>
    private MaintenanceView? _shown;
    /// <summary>
    /// The fingerprint of the lists last built; while it stays equal, rows and buttons are kept.
    /// </summary>
    private string? _shownLists;
    /// <summary>
    /// The schedule problem alert on screen, if any; `OpenSchedule` removes it before validating
    /// again.
    /// </summary>
    private KitAlert? _formAlert;

    public MaintenanceDeskView(ShellContext shell, AdminMaintenance maintenance, AdminMode admin,
        Core.Reactive.Reactor reactor)
    {
        // Every dependency is checked before any child is built, so a null argument leaves no
        // half-built panel.
        ArgumentNullException.ThrowIfNull(shell);
        _shell = shell;
        _maintenance = maintenance ?? throw new ArgumentNullException(nameof(maintenance));
        _admin = admin ?? throw new ArgumentNullException(nameof(admin));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        Name = "Maintenance";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // A refusal present at construction shows as an info alert at the very top. `Button` also
        // disables every button made while a refusal is set, giving this same text as the reason.
        if (maintenance.Refusal is { } refusal)
            AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "Refusal" });

        // `Line` adds each label as it is made, so these three sit above the clock actions in call
        // order; `Sync` fills their text.
        _universe = Line("Universe");
        _real = Line("Real");
        _consecutive = Line("Consecutive");
        HBoxContainer clockActions = new()
        {
            Name = "ClockActions",
            ThemeTypeVariation = Variations.GapSm,
        };
        Pause = Button(ButtonKind.Danger, () => L.Admin.Maintenance.Pause, "Pause");
        Pause.Pressed += () => OpenForm(AdminMaintenance.PauseAction, () => L.Admin.Maintenance.PauseTitle,
            () => L.Admin.Maintenance.PauseEffect, () => L.Admin.Maintenance.PauseAction,
            _maintenance.PauseAsync);
        clockActions.AddChild(Pause);
        Resume = Button(ButtonKind.Secondary, () => L.Admin.Maintenance.Resume, "Resume");
        Resume.Pressed += () => OpenForm(AdminMaintenance.WindowedAction, () => L.Admin.Maintenance.ResumeTitle,
            () => L.Admin.Maintenance.ResumeEffect, () => L.Admin.Maintenance.ResumeAction,
            _maintenance.ResumeAsync);
        clockActions.AddChild(Resume);
        AddChild(clockActions);

        AddChild(KitDivider.Horizontal());
        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Maintenance.Current));
        _current = new VBoxContainer
        {
            Name = "Current",
            ThemeTypeVariation = Variations.GapSm,
        };
        AddChild(_current);

        AddChild(KitDivider.Horizontal());
        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Maintenance.NewTitle));
        MessagePtBr = new KitTextArea(null, 2) { Name = "MessagePtBr" };
        AddChild(new KitFormField(() => L.Admin.Maintenance.MessagePtBr, MessagePtBr, null, null));
        MessageEn = new KitTextArea(null, 2) { Name = "MessageEn" };
        AddChild(new KitFormField(() => L.Admin.Maintenance.MessageEn, MessageEn, null, null));
        // Start times are typed and shown in the localizer's time zone, not in UTC.
        TimeZoneInfo zone = _shell.Localizer.Dates.TimeZone;
        // The default start is the server clock plus one hour, rounded up to five minutes. For
        // example, 14:02:30 UTC becomes 15:02:30 and then 15:05:00, formatted in the zone.
        StartsAt = new KitTextInput
        {
            Name = "StartsAt",
            Text = MaintenanceScheduleDraft.Format(
                RoundUp(_shell.Host.ServerClock.Now.AddHours(1)), zone),
        };
        AddChild(new KitFormField(() => L.Admin.Maintenance.StartsAt(StatusLine.ZoneName(zone,
            _shell.Host.ServerClock.Now)), StartsAt, null, null));
        // Kept as free text; `Problems` in `OpenSchedule` decides whether it is a valid duration.
        Minutes = new KitTextInput { Name = "Minutes", Text = "60" };
        AddChild(new KitFormField(() => L.Admin.Maintenance.Minutes, Minutes, null, null));
        Schedule = Button(ButtonKind.Primary, () => L.Admin.Maintenance.Schedule, "Schedule");
        Schedule.Pressed += OpenSchedule;
        AddChild(Schedule);

        AddChild(KitDivider.Horizontal());
        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Maintenance.Windows));
        _windows = new VBoxContainer { Name = "Windows", ThemeTypeVariation = Variations.GapSm };
        AddChild(_windows);

        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Maintenance.Pauses));
        _pauses = new VBoxContainer { Name = "Pauses", ThemeTypeVariation = Variations.GapSm };
        AddChild(_pauses);

        // Autostart begins the countdown once the timer enters the tree with the desk.
        Godot.Timer poll = new() { Name = "Poll", WaitTime = PollSeconds, Autostart = true };
        poll.Timeout += () =>
        {
            // Only a visible desk polls; entering the tree opens a fresh read.
            if (IsVisibleInTree())
                _maintenance.PollAsync();
        };
        AddChild(poll);
        // Each entry creates a new effect and starts a fresh read, so a desk that was removed and
        // added again resumes following.
        TreeEntered += () =>
        {
            _follow = _reactor.Effect(Sync);
            _maintenance.OpenAsync();
        };
        // Disposing the effect stops `Sync` from touching labels while the desk is out of the
        // tree.
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public KitButton Pause { get; }
    public KitButton Resume { get; }
    public KitTextArea MessagePtBr { get; }
    public KitTextArea MessageEn { get; }
    public KitTextInput StartsAt { get; }
    public KitTextInput Minutes { get; }
    public KitButton Schedule { get; }
    /// <summary>
    /// Null unless the current window is in the state that offers that button; each list rebuild
    /// resets all three.
    /// </summary>
    public KitButton? StartNow { get; private set; }
    public KitButton? CancelWindow { get; private set; }
    public KitButton? EndWindow { get; private set; }
    /// <summary>
    /// Set while a heavy-action form is open; the form's Done event clears it.
    /// </summary>
    public HeavyActionForm? Form { get; private set; }
    public string UniverseShown => _universe.Text;
    /// <summary>
    /// Counts come from the overview, so an empty placeholder row or a missing overview counts as
    /// 0.
    /// </summary>
    public int WindowsShown { get; private set; }
    public int PausesShown { get; private set; }

    /// <summary>
    /// Fills the labels before the first reactive run; the reference check in `Sync` makes the
    /// second call return at once.
    /// </summary>
    public override void _Ready() => Sync();

    /// <summary>
    /// The clock lines follow every new view; the current window, the windows and the pauses are
    /// rebuilt only when their <see cref="Fingerprint"/> changes, so a poll that brings the same
    /// lists keeps every row and button.
    /// </summary>
    private void Sync()
    {
        MaintenanceView view = _maintenance.View.Value;
        // The same instance means nothing changed, so reruns from the reactor cost nothing.
        if (ReferenceEquals(view, _shown)) return;
        _shown = view;

        Api.Admin.MaintenanceClock? clock = view.Overview?.Clock;
        // Without a clock, this falls back to the epoch, but the label is cleared anyway.
        var universe = DateTimeOffset.FromUnixTimeMilliseconds(clock?.Ut ?? 0);
        // A pause with no recorded start uses the server time, and a missing reason is passed as
        // an empty string.
        _universe.Text = clock is null ? "" : _shell.Text(clock.Paused
            ? L.Admin.Maintenance.UniversePaused(universe, clock.PausedSince ?? clock.ServerTime,
                ReasonText(clock.Reason ?? ""))
            : L.Admin.Maintenance.UniverseRunning(universe));
        _real.Text = clock is null ? "" : _shell.Text(L.Admin.Maintenance.Real(clock.ServerTime));
        _consecutive.Text = clock is null ? "" : _shell.Text(L.Admin.Maintenance.Consecutive(clock.ConsecutivePauses));
        // A running universe offers the pause, a paused one the resume.
        Pause.Visible = clock is not { Paused: true };
        Resume.Visible = clock is { Paused: true };

        // The refusal flag and the locale are part of the key, so a language switch rebuilds the
        // list text in the new language.
        string lists = Fingerprint(view, _maintenance.Refusal is not null);
        if (lists == _shownLists) return;
        _shownLists = lists;
        // The button references are dropped with the rows, so none of them point at a freed node.
        Clear(_current);
        Clear(_windows);
        Clear(_pauses);
        StartNow = CancelWindow = EndWindow = null;
        WindowsShown = PausesShown = 0;

        // An error does not stop the build: if an overview is also present, the lists are drawn
        // below the error.
        if (view.Error is { } error)
            _current.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code)) { Name = "Error" });
        if (view.Overview is not { } overview)
        {
            // Without an overview, the spinner shows only while loading; otherwise only the error,
            // if any, remains.
            if (view.Load == AdminLoad.Loading) _current.AddChild(new KitSpinner { Name = "Loading" });
            return;
        }

        if (_maintenance.OpenWindow is { } open)
        {
            _current.AddChild(Text(L.Admin.Maintenance.WindowLine(_shell.Text(StateOf(open)), MessageOf(open.Message))));
            HBoxContainer actions = new() { Name = "WindowActions", ThemeTypeVariation = Variations.GapSm };
            // A scheduled window offers start and cancel; any other state of the open window
            // offers end. Each handler captures this rebuild's `open.Id`.
            if (open.State == Api.Admin.MaintenanceWindowState.Scheduled)
            {
                StartNow = Button(ButtonKind.Danger, () => L.Admin.Maintenance.StartNow, "StartNow");
                StartNow.Pressed += () => OpenForm(AdminMaintenance.StartAction, () => L.Admin.Maintenance.StartTitle,
                    () => L.Admin.Maintenance.StartEffect, () => L.Admin.Maintenance.StartAction,
                    (request, cancel) => _maintenance.StartAsync(open.Id, request, cancel));
                actions.AddChild(StartNow);
                CancelWindow = Button(ButtonKind.Secondary, () => L.Admin.Maintenance.Cancel, "CancelWindow");
                CancelWindow.Pressed += () => OpenForm(AdminMaintenance.WindowedAction, () => L.Admin.Maintenance.CancelTitle,
                    () => L.Admin.Maintenance.CancelEffect, () => L.Admin.Maintenance.CancelAction,
                    (request, cancel) => _maintenance.CancelAsync(open.Id, request, cancel));
                actions.AddChild(CancelWindow);
            }
            else
            {
                EndWindow = Button(ButtonKind.Primary, () => L.Admin.Maintenance.End, "EndWindow");
                EndWindow.Pressed += () => OpenForm(AdminMaintenance.WindowedAction, () => L.Admin.Maintenance.EndTitle,
                    () => L.Admin.Maintenance.EndEffect, () => L.Admin.Maintenance.EndAction,
                    (request, cancel) => _maintenance.EndAsync(open.Id, request, cancel));
                actions.AddChild(EndWindow);
            }
            _current.AddChild(actions);
        }
        else
        {
            _current.AddChild(Text(L.Admin.Maintenance.CurrentNone));
        }

        foreach (Api.Admin.MaintenanceWindowInfo window in overview.Windows)
            _windows.AddChild(Text(L.Admin.Maintenance.WindowLine(_shell.Text(StateOf(window)), MessageOf(window.Message))));
        // An empty list gets a placeholder row so the section is never blank.
        if (overview.Windows.Count == 0) _windows.AddChild(Text(L.Admin.Maintenance.WindowsEmpty));
        WindowsShown = overview.Windows.Count;

        foreach (Api.Admin.UniversePauseInfo pause in overview.Pauses)
            _pauses.AddChild(Text(L.Admin.Maintenance.PauseLine(ReasonText(pause.Reason), pause.PausedSince, pause.ResumedAt)));
        if (overview.Pauses.Count == 0) _pauses.AddChild(Text(L.Admin.Maintenance.PausesEmpty));
        PausesShown = overview.Pauses.Count;
    }

    private static DateTimeOffset RoundUp(DateTimeOffset at)
    {
        // Rounds up to the next five-minute boundary so the default start reads cleanly.
        const long step = 5 * TimeSpan.TicksPerMinute;
        // Integer division rounds up: adding step minus one and then truncating leaves a time
        // already on a boundary unchanged. The result is returned at offset zero.
        return new DateTimeOffset((at.UtcTicks + step - 1) / step * step, TimeSpan.Zero);
    }

    private Label Line(string name)
    {
        Label label = new()
        {
            Name = name,
            ThemeTypeVariation = Variations.TextBody,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        AddChild(label);
        return label;
    }

    /// <summary>
    /// The refusal is read when the button is made, so buttons built in `Sync` follow its current
    /// value.
    /// </summary>
    private KitButton Button(ButtonKind kind, Func<UiText> label, string name)
    {
        KitButton button = new(kind, label) { Name = name, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        if (_maintenance.Refusal is { } refusal)
        {
            button.Off = true;
            button.DisabledReason = () => refusal;
        }
        return button;
    }

    private void OpenSchedule()
    {
        if (_formAlert is not null)
        {
            // Detaching before QueueFree takes the old alert out of the layout at once, so at most
            // one problem shows.
            RemoveChild(_formAlert);
            _formAlert.QueueFree();
            _formAlert = null;
        }
        TimeZoneInfo zone = _shell.Localizer.Dates.TimeZone;
        MaintenanceScheduleDraft draft = new()
        {
            MessagePtBr = MessagePtBr.Text,
            MessageEn = MessageEn.Text,
            StartsAt = StartsAt.Text,
            Minutes = Minutes.Text,
        };
        // Only the first problem is shown; the admin fixes issues one at a time.
        IReadOnlyList<Msg> problems = draft.Problems(_shell.Host.ServerClock.Now, zone);
        if (problems is { Count: > 0 })
        {
            Msg problem = problems[0];
            _formAlert = new KitAlert(AlertKind.Error, () => problem) { Name = "FormAlert" };
            AddChild(_formAlert);
            // Moving to the Schedule button's index places the alert directly above it, pushing
            // the button down one slot.
            MoveChild(_formAlert, Schedule.GetIndex());
            return;
        }
        // The converted schedule is used only for the effect text. The send delegate passes the
        // draft and zone as captured at press time, so later edits to the fields do not change
        // what this form sends.
        Api.Admin.MaintenanceSchedule schedule = draft.ToSchedule(zone);
        OpenForm(AdminMaintenance.ScheduleAction, () => L.Admin.Maintenance.ScheduleTitle,
            () => L.Admin.Maintenance.ScheduleEffect(schedule.StartsAt,
                schedule.ExpectedMinutes),
            () => L.Admin.Maintenance.ScheduleAction,
            (request, cancel) => _maintenance.ScheduleAsync(draft, zone, request, cancel));
    }

    private void OpenForm(HeavyAction action, Func<UiText> title, Func<UiText> effect,
        Func<UiText> label,
        Func<HeavyActionRequest, CancellationToken, Task> send)
    {
        // A new form replaces any reference to the previous one; Done nulls `Form` so the property
        // tracks only an open form.
        Form = new HeavyActionForm(_admin, action, title, effect, label, send);
        Form.Done += () => Form = null;
        Form.Open(this);
    }


    private string ReasonText(string reason) => _shell.Text(StatusLine.PauseReason(reason));

    /// <summary>
    /// Two equal strings make `Sync` skip the rebuild. This relies on each entry's ToString
    /// changing when its content does, and the "|" keeps the window and pause entries apart.
    /// </summary>
    private string Fingerprint(MaintenanceView view, bool refused) =>
        string.Join("\n",
        [
            view.Load.ToString(),
            view.Error?.Code.ToString() ?? "",
            refused.ToString(),
            _shell.Localizer.Locale,
            .. (view.Overview?.Windows ?? Array.Empty<Api.Admin.MaintenanceWindowInfo>()).Select(window => window.ToString()),
            "|",
            .. (view.Overview?.Pauses ?? Array.Empty<Api.Admin.UniversePauseInfo>()).Select(pause => pause.ToString()),
        ]);

    /// <summary>
    /// Any locale that starts with "pt" in any case, such as "pt-BR", gets the Portuguese text;
    /// every other locale gets English.
    /// </summary>
    private string MessageOf(Api.Admin.Bilingual message) =>
        _shell.Localizer.Locale.StartsWith("pt", StringComparison.OrdinalIgnoreCase)
            ? message.PtBr
            : message.En;

    /// <summary>
    /// Missing timestamps fall back: Started uses StartsAt, Ended uses ExpectedEndAt, and any state
    /// not listed is shown as cancelled, dated by CancelledAt or StartsAt.
    /// </summary>
    private static Msg StateOf(Api.Admin.MaintenanceWindowInfo window) => window.State switch
    {
        Api.Admin.MaintenanceWindowState.Scheduled => L.Admin.Maintenance.Scheduled(
            window.StartsAt, window.ExpectedEndAt),
        Api.Admin.MaintenanceWindowState.Started => L.Admin.Maintenance.Started(
            window.StartedAt ?? window.StartsAt, window.ExpectedEndAt),
        Api.Admin.MaintenanceWindowState.Ended => L.Admin.Maintenance.Ended(
            window.EndedAt ?? window.ExpectedEndAt),
        _ => L.Admin.Maintenance.Cancelled(window.CancelledAt ?? window.StartsAt),
    };

    /// <summary>
    /// Wraps the fixed text in a lambda because `KitText.Make` takes a text function.
    /// </summary>
    private static Label Text(UiText text, TextStyle style = TextStyle.Label) =>
        KitText.Make(style, () => text, wrap: true);

    private static void Clear(Node container)
    {
        // The loop runs over the array returned by GetChildren, and RemoveChild detaches each node
        // at once, so new rows never mix with ones still waiting to be freed.
        foreach (Node child in container.GetChildren())
        {
            container.RemoveChild(child);
            child.QueueFree();
        }
    }
}
