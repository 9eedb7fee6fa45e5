using AlteTor.Api.Admin;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Icon = AlteTor.Game.Theme.Icon;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// The admin desk for the server's message to its players (§32.13): the drafts and the live messages, each
/// in its line, and the form for writing a new one — an English text, a Portuguese one, how it appears,
/// when it runs, and below which version of the game it shows. The preview underneath shows the text per
/// localisation, so the administrator sees both before anyone does.
/// </summary>
/// <remarks>
/// The list is the server's, kept current by polling while the page is visible; the form is YOURS — a
/// half-written text holds while the list under it keeps moving. A time that can't be read, or a problem
/// the draft names, is shown above the actions before anything is sent.
/// </remarks>
public sealed partial class AnnouncementDeskView : VBoxContainer
{
    public const double PollSeconds = 1.0;
    private readonly ShellContext _shell;
    private readonly AdminAnnouncements _announcements;
    private readonly Reactor _reactor;
    private readonly Func<DateTimeOffset> _now;
    private AnnouncementDraft _draft;
    private Effect? _follow;
    private AnnouncementsView? _shown;

    public KitTextArea En { get; }
    public KitTextArea PtBr { get; }
    public KitSelect Form { get; }
    public KitTextInput Starts { get; }
    public KitTextInput Ends { get; }
    public KitTextInput BelowVersion { get; }
    public KitButton Save { get; }
    public KitButton Publish { get; }

    /// <summary>The message's line on the page, by its id.</summary>
    public Dictionary<Guid, Control> Lines { get; } = new();

    public AnnouncementDraft Draft => _draft;
    public (string, string) PreviewShown => (_previewEn.Text, _previewPt.Text);

    private readonly VBoxContainer _list;
    private readonly Label _previewEn;
    private readonly Label _previewPt;
    private readonly Label _missing;
    private KitAlert? _alert;
    private TimeZoneInfo Zone => _shell.Localizer.Dates.TimeZone;

    public AnnouncementDeskView(ShellContext shell, AdminAnnouncements announcements, Reactor reactor, Func<DateTimeOffset> now)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _announcements = announcements ?? throw new ArgumentNullException(nameof(announcements));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        _now = now ?? throw new ArgumentNullException(nameof(now));
        _draft = AnnouncementDraft.StartingAt(_now());

        Name = "Announcements";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        if (_announcements.Refusal is { } refusal)
            AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "Refusal" });

        // The form — both languages, the form it appears in, its times and the version below which it shows.
        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Announcements.FormTitle));
        En = new KitTextArea(() => L.Admin.Announcements.TextEn, 2) { Name = "En" };
        PtBr = new KitTextArea(() => L.Admin.Announcements.TextPtBr, 2) { Name = "PtBr" };
        Form = new KitSelect(new ChoiceOption[]
        {
            new("banner", () => L.Admin.Announcements.Banner),
            new("toast", () => L.Admin.Announcements.Toast),
            new("centre", () => L.Admin.Announcements.Centre),
        }, "banner") { Name = "Form" };
        Starts = new KitTextInput(() => L.Admin.Announcements.Starts) { Name = "Starts" };
        Ends = new KitTextInput(() => L.Admin.Announcements.Ends) { Name = "Ends" };
        BelowVersion = new KitTextInput(() => L.Admin.Announcements.BelowVersion) { Name = "BelowVersion" };
        foreach (var control in new Control[] { En, PtBr, Form, Starts, Ends, BelowVersion })
            AddChild(control);
        En.Changed += Preview;
        PtBr.Changed += Preview;

        // The preview — the text each language will show, and what is still missing.
        AddChild(KitText.Make(TextStyle.Caption, () => L.Admin.Announcements.Preview));
        // Filled by Preview with the administrator's own text, so it is not localised.
        _previewEn = KitText.Make(TextStyle.Body, () => default);
        _previewEn.Name = "PreviewEn";
        _previewPt = KitText.Make(TextStyle.Body, () => default);
        _previewPt.Name = "PreviewPtBr";
        _missing = KitText.Make(TextStyle.Caption, () => default);
        _missing.Name = "Missing";
        _missing.ThemeTypeVariation = Variations.TextHint;
        AddChild(_previewEn);
        AddChild(_previewPt);
        AddChild(_missing);

        var actions = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        Save = new KitButton(ButtonKind.Secondary, () => L.Admin.Announcements.Save) { Name = "Save" };
        Save.Pressed += () => SaveAsync(publish: false);
        Publish = new KitButton(ButtonKind.Primary, () => L.Admin.Announcements.Publish) { Name = "Publish" };
        Publish.Pressed += () => SaveAsync(publish: true);
        var fresh = new KitButton(ButtonKind.Ghost, () => L.Admin.Announcements.New) { Name = "New" };
        fresh.Pressed += () => Edit(AnnouncementDraft.StartingAt(_now()));
        actions.AddChild(Save);
        actions.AddChild(Publish);
        actions.AddChild(fresh);
        AddChild(actions);

        // A refusal turns Save and Publish off and says why; the form stays readable.
        if (_announcements.Refusal is { } refused)
            foreach (var action in new[] { Save, Publish })
            {
                // Refusal is read once, here. Later changes to it do not turn the buttons back on.
                action.Off = true;
                action.DisabledReason = () => refused;
            }

        // The messages — each in its own line, kept current. The poll only asks while the page is visible.
        AddChild(KitDivider.Horizontal());
        _list = new VBoxContainer { Name = "List", ThemeTypeVariation = Variations.GapSm };
        AddChild(_list);

        var poll = new Godot.Timer { Name = "Poll", WaitTime = PollSeconds, Autostart = true };
        poll.Timeout += () =>
        {
            // The timer keeps ticking while the page is hidden, but no request is made. The poll's
            // task is not awaited.
            if (IsVisibleInTree()) _ = _announcements.PollAsync();
        };
        AddChild(poll);
        TreeEntered += () =>
        {
            // The effect lives only while the page is in the tree. Each entry creates a new one
            // and opens the list again.
            _follow = _reactor.Effect(Sync);
            _ = _announcements.OpenAsync();
        };
        TreeExiting += () =>
        {
            // Disposing stops a detached page from rebuilding its list. Setting it to null lets
            // the next entry start clean.
            _follow?.Dispose();
            _follow = null;
        };

        // Fills the fields and runs Preview, so Publish starts off while both texts are still
        // missing.
        Edit(_draft);
    }

    /// <summary>
    /// Draws the list once on ready. If the effect already drew the same view, the reference check
    /// makes this a no-op.
    /// </summary>
    public override void _Ready() => Sync();

    /// <summary>Puts a message into the form (§32.13) — a draft continued, or an existing one replaced.</summary>
    public void Edit(AnnouncementDraft draft)
    {
        _draft = draft ?? throw new ArgumentNullException(nameof(draft));
        En.Text = draft.En;
        PtBr.Text = draft.PtBr;
        // This is the reverse of the mapping in SaveAsync. A form with no key of its own shows as
        // banner.
        Form.Selected = draft.Form switch { AnnouncementForm.Toast => "toast", AnnouncementForm.Centre => "centre", _ => "banner" };
        Starts.Text = AnnouncementDraft.FormatTime(draft.StartsAt, Zone);
        // An open-ended message leaves the field empty, which SaveAsync reads back as no end.
        Ends.Text = draft.EndsAt is { } ends ? AnnouncementDraft.FormatTime(ends, Zone) : "";
        BelowVersion.Text = draft.BelowVersion;
        Preview();
    }

    /// <summary>
    /// Copies the texts into the draft, shows each language's text and what is still missing
    /// (<see cref="AnnouncementDraft.Missing"/>), and keeps Publish off while anything is.
    /// </summary>
    private void Preview()
    {
        _draft.En = En.Text;
        _draft.PtBr = PtBr.Text;
        _previewEn.Text = "en · " + _draft.TextIn("en");
        _previewPt.Text = "pt-BR · " + _draft.TextIn("pt-BR");
        var missing = _draft.Missing();
        _missing.Text = missing.Count == 0 ? "" : _shell.Text(L.Admin.Announcements.Missing(string.Join(", ", missing)));
        // A refusal keeps its own reason on the buttons.
        if (_announcements.Refusal is null)
        {
            Publish.Off = missing.Count > 0;
            // The reason reuses the missing list captured in this call.
            Publish.DisabledReason = missing.Count > 0 ? () => L.Admin.Announcements.Missing(string.Join(", ", missing)) : null;
        }
    }

    private async Task SaveAsync(bool publish)
    {
        // Copies the latest texts into the draft first, so the checks below see what is on screen.
        Preview();
        // Clears the previous error, so an old alert never outlives a retry.
        ShowAlert(null);
        // These keys must match the option values given to Form above. Anything else falls back to
        // banner.
        _draft.Form = Form.Value switch { "toast" => AnnouncementForm.Toast, "centre" => AnnouncementForm.Centre, _ => AnnouncementForm.Banner };
        _draft.BelowVersion = BelowVersion.Text;

        // The times are read in the localizer's zone before anything is sent; an empty start begins now and
        // an empty end is "until withdrawn". A time that can't be read is marked and refused.
        var starts = Starts.Text.Trim().Length == 0 ? _now() : AnnouncementDraft.ParseTime(Starts.Text, Zone);
        var ends = Ends.Text.Trim().Length == 0 ? null : AnnouncementDraft.ParseTime(Ends.Text, Zone);
        Starts.Invalid = starts is null;
        // An empty end stays valid and means "until withdrawn". Only text that fails to parse
        // marks the field.
        Ends.Invalid = Ends.Text.Trim().Length > 0 && ends is null;
        // Checks Ends.Invalid rather than ends, because a null end is allowed.
        if (starts is null || Ends.Invalid)
        {
            ShowAlert(L.Admin.Announcements.BadTime);
            return;
        }
        _draft.StartsAt = starts.Value;
        _draft.EndsAt = ends;
        // Only the first problem is shown; fixing it reveals the next.
        if (_draft.Problems() is { Count: >= 1 } problems)
        {
            ShowAlert(problems[0]);
            return;
        }
        // Publishing waits until nothing is missing.
        if (publish && _draft.Missing().Count > 0) return;

        var refusal = publish ? await _announcements.PublishAsync(_draft) : await _announcements.SaveAsync(_draft);
        // A published message clears the form for the next one — unless the page was freed meanwhile.
        if (refusal is null && publish && IsInstanceValid(this)) Edit(AnnouncementDraft.StartingAt(_now()));
    }

    /// <summary>An error shown above the actions, replaced by the next.</summary>
    private void ShowAlert(Msg? message)
    {
        if (_alert is not null)
        {
            // Removed before the queued free for the same reason: the next "FormAlert" should not
            // clash with the one leaving.
            RemoveChild(_alert);
            _alert.QueueFree();
            _alert = null;
        }
        if (message is { } shown)
        {
            _alert = new KitAlert(AlertKind.Error, () => shown) { Name = "FormAlert" };
            AddChild(_alert);
            // Taking the actions row's index places the alert directly above Save and Publish and
            // pushes the row down.
            MoveChild(_alert, Save.GetParent().GetIndex());
        }
    }

    private void Sync()
    {
        var view = _announcements.View.Value;
        // Sync runs from _Ready and from the effect. Skipping an unchanged view instance stops the
        // list from being torn down and rebuilt for nothing.
        if (ReferenceEquals(view, _shown)) return;
        _shown = view;
        // Both buttons show as busy while anything is being sent.
        Save.Loading = view.Sending;
        Publish.Loading = view.Sending;
        // QueueFree only frees at the end of the frame. Removing each line first takes it off the
        // list at once, so the new "Error", "Empty" and "Loading" children keep their names.
        foreach (var old in _list.GetChildren()) { _list.RemoveChild(old); old.QueueFree(); }
        Lines.Clear();

        // A load error is shown above whatever the load state adds below it.
        if (view.Error is { } error)
            _list.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code)) { Name = "Error" });
        switch (view.Load)
        {
            // Must stay before the plain Ready case, or an empty list would never show its notice.
            case AdminLoad.Ready when view.Announcements.Count == 0:
            {
                var empty = KitText.Make(TextStyle.Body, () => L.Admin.Announcements.Empty);
                empty.Name = "Empty";
                _list.AddChild(empty);
                break;
            }
            case AdminLoad.Ready:
                foreach (var announcement in view.Announcements)
                {
                    var line = Line(announcement);
                    Lines[announcement.Id] = line;
                    _list.AddChild(line);
                }
                break;
            case AdminLoad.Idle:
            // Any other load state adds nothing to the list.
            case AdminLoad.Loading: _list.AddChild(new KitSpinner { Name = "Loading" }); break;
        }
    }

    private Control Line(AnnouncementInfo announcement)
    {
        // The id keeps each line's name distinct among its siblings.
        var box = new VBoxContainer { Name = $"Announcement {announcement.Id:N}", ThemeTypeVariation = Variations.GapHair };
        var content = announcement.Content;
        var state = announcement.State switch
        {
            AnnouncementState.Draft => L.Admin.Announcements.Draft,
            AnnouncementState.Published => L.Admin.Announcements.Published,
            _ => L.Admin.Announcements.Withdrawn,
        };
        var form = content.Form switch { AnnouncementForm.Toast => L.Admin.Announcements.Toast, AnnouncementForm.Centre => L.Admin.Announcements.Centre, _ => L.Admin.Announcements.Banner };
        box.AddChild(KitText.Make(TextStyle.Body, () => UiText.Verbatim(string.Join(" · ", _shell.Text(state), _shell.Text(form), _shell.Text(L.Admin.Announcements.From(content.StartsAt))))));
        // A language with no text is skipped rather than shown as an empty line.
        foreach (var text in new[] { content.En, content.PtBr }.OfType<string>())
        {
            var body = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(text));
            body.ThemeTypeVariation = Variations.TextHint;
            box.AddChild(body);
        }
        // While refused, the lines are read-only. Only drafts can be edited and only published
        // messages withdrawn; withdrawn ones get no action.
        if (!_announcements.Refusal.HasValue)
        {
            if (announcement.State == AnnouncementState.Draft)
            {
                var edit = new KitButton(ButtonKind.Secondary, () => L.Admin.Announcements.Edit) { Name = "Edit", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
                // Replaces whatever is in the form, half-written text included.
                edit.Pressed += () => Edit(AnnouncementDraft.Of(announcement));
                box.AddChild(edit);
            }
            else if (announcement.State == AnnouncementState.Published)
            {
                var withdraw = new KitButton(ButtonKind.Danger, () => L.Admin.Announcements.Withdraw) { Name = "Withdraw", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
                // Withdrawing does not edit the line; the list changes when the view does.
                withdraw.Pressed += () => _announcements.WithdrawAsync(announcement.Id);
                box.AddChild(withdraw);
            }
        }
        box.AddChild(KitDivider.Horizontal());
        return box;
    }
}
