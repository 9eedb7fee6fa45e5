/*
 * Renders an admin panel with three parts: the required client release, a per-version summary of
 * who is online, and a form to schedule a new release, followed by a list of releases in which
 * pending ones can be cancelled. All displayed data comes from the releases service's View value.
 * A reactor effect, live only while the node is in the tree, calls Sync whenever that value
 * changes, and a one-second timer polls while the panel is visible. Scheduling and cancelling both
 * open a HeavyActionForm that receives a send delegate calling back into the releases service.
 * When the service carries a refusal, every action button is disabled with that refusal as its
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Msg = AlteTor.Localization.Msg;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// «Релизы и обязательные»: точный обязательный релиз конечного клиента, онлайн-сводка по версиям,
/// расписание нового релиза и его отмена.
/// </summary>
public sealed partial class ReleaseDeskView : VBoxContainer
{
    /// <summary>
    /// Interval of the poll timer below; a tick starts a poll only when the panel is visible in the
    /// tree.
    /// </summary>
    public const double PollSeconds = 1.0;

    private readonly ShellContext _shell;
    private readonly AdminReleases _releases;
    private readonly AdminMode _admin;
    private readonly Reactor _reactor;

    private readonly Label _required;
    private readonly Label _online;
    private readonly VBoxContainer _list;
    /// <summary>
    /// Effect subscription that exists only between TreeEntered and TreeExiting.
    /// </summary>
    private Effect? _follow;
    /// <summary>
    /// Last rendered view state, compared by reference so an unchanged state skips the rebuild.
    /// </summary>
    private ReleasesView? _shown;
    /// <summary>
    /// Validation alert placed above Schedule; it is replaced on each press.
    /// </summary>
    private KitAlert? _formAlert;

    public KitTextInput Version { get; }
    public KitTextArea Notes { get; }
    public KitTextInput Countdown { get; }
    public KitButton Schedule { get; }
    /// <summary>Шторка риска, пока она открыта; <see langword="null"/> за фасадом.</summary>
    public HeavyActionForm? Form { get; private set; }

    /// <summary>Строки релизов по версии — только для просмотра вкладки; кнопки — по версии отдельным словарём.</summary>
    public Dictionary<string, Control> Lines { get; } = new(StringComparer.Ordinal);
    /// <summary>Кнопка отмены строки по версии.</summary>
    public Dictionary<string, KitButton> CancelButtons { get; } = new(StringComparer.Ordinal);
    /// <summary>Тексты за фасадом: обязательный релиз и онлайн-сводка — уже на языке оператора.</summary>
    public string RequiredShown => _required.Text;
    public string OnlineShown => _online.Text;

    public ReleaseDeskView(ShellContext shell, AdminReleases releases, AdminMode admin, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _releases = releases ?? throw new ArgumentNullException(nameof(releases));
        _admin = admin ?? throw new ArgumentNullException(nameof(admin));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        Name = "Releases";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var channel = KitText.Make(TextStyle.Caption, () => L.Admin.Releases.Channel);
        channel.Name = "Channel";
        channel.ThemeTypeVariation = Variations.TextHint;
        AddChild(channel);
        _required = KitText.Make(TextStyle.Body, RequiredText);
        _required.Name = "Required";
        AddChild(_required);
        _online = KitText.Make(TextStyle.Body, OnlineText);
        _online.Name = "Online";
        AddChild(_online);
        // The refusal alert is added once at construction and is not rebuilt by Sync.
        if (_releases.Refusal is { } refusal)
            AddChild(new KitAlert(AlertKind.Info, () => refusal, null) { Name = "Refusal" });

        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Releases.NewTitle, false));
        Version = new KitTextInput(() => L.Admin.Releases.Version) { Name = "Version" };
        Notes = new KitTextArea(() => L.Admin.Releases.Notes, 3) { Name = "Notes" };
        Countdown = new KitTextInput(() => L.Admin.Releases.Countdown)
        {
            Name = "Countdown",
            Text = 300.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        AddChild(Version);
        AddChild(Notes);
        AddChild(Countdown);
        Schedule = new KitButton(ButtonKind.Secondary, () => L.Admin.Releases.Schedule)
        {
            Name = "Schedule",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        // Disable has an effect only when a refusal exists; otherwise Schedule stays enabled.
        Disable(Schedule);
        Schedule.Pressed += OpenSchedule;
        AddChild(Schedule);

        AddChild(KitDivider.Horizontal());
        _list = new VBoxContainer { Name = "List", ThemeTypeVariation = Variations.GapSm };
        AddChild(_list);

        var poll = new Godot.Timer { Name = "Poll", WaitTime = PollSeconds, Autostart = true };
        // The poll task is discarded rather than awaited, so overlapping ticks are not serialized
        // here.
        poll.Timeout += () => { if (IsVisibleInTree()) _ = _releases.PollAsync(); };
        AddChild(poll);

        // Each entry into the tree creates a fresh effect and each exit disposes it, so
        // re-parenting the view does not stack subscriptions; OpenAsync starts the initial load.
        TreeEntered += () => { _follow = _reactor.Effect(Sync); _ = _releases.OpenAsync(); };
        TreeExiting += () => { _follow?.Dispose(); _follow = null; };
    }

    /// <summary>
    /// Draws the current state at once instead of waiting for the effect to fire.
    /// </summary>
    public override void _Ready() => Sync();

    private void Disable(KitButton button)
    {
        // The refusal is captured in the closure, so the reason text comes from the refusal
        // present at this call.
        if (_releases.Refusal is not { } refusal) return;
        button.Off = true;
        button.DisabledReason = () => refusal;
    }

    private UiText RequiredText() =>
        _releases.RequiredVersion() is { } version ? L.Admin.Releases.Required(version) : L.Admin.Releases.RequiredNone;

    private UiText OnlineText()
    {
        var online = _releases.View.Value.Online;
        if (online is null) return L.Admin.Releases.OnlineUnknown;
        // An empty version string is shown as "?", so clients that report no version still get
        // their own entry.
        var entries = online.Versions.Select(entry => _shell.Text(L.Admin.Releases.OnlineVersion(
            entry.Version.Length == 0 ? "?" : entry.Version, entry.Count)));
        // The total comes first, then one entry per version, joined with " · ". The parts are
        // already resolved through the shell, so the result is wrapped verbatim.
        return UiText.Verbatim(string.Join(" · ", new[] { _shell.Text(L.Admin.Releases.Online(online.Total)) }.Concat(entries)));
    }

    /// <summary>Черновик проверяется на месте: первая проблема показывается над кнопкой, форма не открывается.</summary>
    private void OpenSchedule()
    {
        // Removing the previous alert first keeps at most one validation alert on screen.
        if (_formAlert is not null)
        {
            RemoveChild(_formAlert);
            _formAlert.QueueFree();
            _formAlert = null;
        }
        // Unparsable input becomes -1 rather than throwing. For example, " 300 " parses to 300,
        // while "5m" becomes -1.
        var countdown = int.TryParse(Countdown.Text.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
        var draft = new ReleaseScheduleDraft { Version = Version.Text, Notes = Notes.Text, CountdownSeconds = countdown };
        // Only the first problem is shown, and no form opens while any problem remains.
        if (draft.Problems() is { Count: >= 1 } problems)
        {
            var problem = problems[0];
            _formAlert = new KitAlert(AlertKind.Error, () => problem, null) { Name = "FormAlert" };
            AddChild(_formAlert);
            // Moving the alert to Schedule's index places it directly above the button and pushes
            // Schedule down one slot.
            MoveChild(_formAlert, Schedule.GetIndex());
            return;
        }
        // The trimmed version is used only for the labels; the draft itself is passed unchanged to
        // RegisterAsync.
        var version = JsText.Trim(draft.Version);
        OpenForm(AdminReleases.RegisterAction, () => L.Admin.Releases.ScheduleTitle,
            () => L.Admin.Releases.ScheduleEffect(version, draft.CountdownSeconds), () => L.Admin.Releases.ScheduleAction(version),
            (request, cancel) => _releases.RegisterAsync(draft, request, cancel));
    }

    private void OpenForm(HeavyAction action, Func<UiText> title, Func<UiText> effect, Func<UiText> label,
        Func<HeavyActionRequest, System.Threading.CancellationToken, System.Threading.Tasks.Task> send)
    {
        // Form holds the open form until its Done event clears it, and a new call replaces it.
        Form = new HeavyActionForm(_admin, action, title, effect, label, send);
        Form.Done += () => Form = null;
        Form.Open(this);
    }

    private void Sync()
    {
        var state = _releases.View.Value;
        // The list is rebuilt only when View holds a different object, not when the same object is
        // mutated.
        if (ReferenceEquals(state, _shown)) return;
        _shown = state;
        _required.Text = RequiredText().Resolve(_shell.Localizer);
        _online.Text = OnlineText().Resolve(_shell.Localizer);
        // Removing each child before QueueFree detaches it from the list immediately, even though
        // the node itself is freed later.
        foreach (var child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }
        // Both dictionaries are cleared and refilled in step with the rebuilt list.
        Lines.Clear();
        CancelButtons.Clear();
        // The error alert is added before the load switch, so it shows alone when the load failed,
        // next to the spinner while loading, or above the release lines.
        if (state.Error is { } error)
            _list.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code),
                (() => L.Common.Retry, () => _ = _releases.OpenAsync())) { Name = "Error" });
        switch (state.Load)
        {
            // Idle and Loading show only a spinner; Failed leaves just the error alert, if one was
            // added.
            case AdminLoad.Loading or AdminLoad.Idle:
                _list.AddChild(new KitSpinner { Name = "Loading" });
                return;
            case AdminLoad.Failed:
                return;
        }
        if (state.Releases.Count == 0)
        {
            var empty = KitText.Make(TextStyle.Body, () => L.Admin.Releases.Empty);
            empty.Name = "Empty";
            _list.AddChild(empty);
            return;
        }
        foreach (var release in state.Releases)
        {
            var line = Line(release);
            // Lines are keyed by version, so a repeated version would overwrite the earlier entry
            // while both lines are still added.
            Lines[release.Version] = line;
            _list.AddChild(line);
        }
    }

    /// <summary>Строка группы: версия, заметки, пакеты и — пока релиз открыт — кнопка отмены.</summary>
    private Control Line(ReleaseInfo release)
    {
        var wrap = new VBoxContainer { Name = "Release " + release.Version, ThemeTypeVariation = Variations.GapHair };
        // Phase and state text are computed once, when the line is built. The text lambda only
        // re-resolves the language, so the countdown changes only when Sync rebuilds the line.
        var phase = _releases.PhaseOf(release);
        var state = phase switch
        {
            ReleasePhase.Pending => L.Admin.Releases.Pending(_releases.SecondsLeft(release) ?? 0),
            ReleasePhase.Enforced => L.Admin.Releases.Enforced(release.EnforceAt),
            _ => L.Admin.Releases.Cancelled(release.CancelledAt ?? release.EnforceAt),
        };
        wrap.AddChild(KitText.Make(TextStyle.Body, () =>
            UiText.Verbatim(_shell.Text(L.Admin.Releases.Line(release.Version, release.CreatedAt)) + " · " + _shell.Text(state))));
        if (release.Notes.Length > 0)
        {
            var notes = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(release.Notes));
            notes.Name = "Notes";
            wrap.AddChild(notes);
        }
        foreach (var package in release.Packages)
        {
            // Sizes are shown in MiB with one decimal: 1,572,864 bytes gives 1.5 and 5,242,880
            // gives 5.0.
            var packageText = KitText.Make(TextStyle.Caption, () => package.Signed
                ? L.Admin.Releases.PackageSigned(package.Target + " " + package.Arch, package.Kind,
                    System.Math.Round(package.SizeBytes / (1024.0 * 1024.0), 1))
                : L.Admin.Releases.PackageUnsigned(package.Target + " " + package.Arch, package.Kind,
                    System.Math.Round(package.SizeBytes / (1024.0 * 1024.0), 1)));
            packageText.ThemeTypeVariation = Variations.TextHint;
            wrap.AddChild(packageText);
        }
        if (phase == ReleasePhase.Pending)
        {
            var cancel = new KitButton(ButtonKind.Danger, () => L.Admin.Releases.Cancel)
            {
                Name = "Cancel",
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            };
            Disable(cancel);
            // The version is copied into a local so the cancel handler keeps this line's value.
            var version = release.Version;
            cancel.Pressed += () => OpenForm(AdminReleases.CancelAction(version), () => L.Admin.Releases.CancelTitle,
                () => L.Admin.Releases.CancelEffect(version), () => L.Admin.Releases.CancelAction(version),
                (request, token) => _releases.CancelAsync(version, request, token));
            // Only pending lines get a cancel button, so CancelButtons can hold fewer entries than
            // Lines.
            CancelButtons[version] = cancel;
            wrap.AddChild(cancel);
        }
        wrap.AddChild(KitDivider.Horizontal());
        return wrap;
    }
}
