/*
 * Shows an admin audit log made of a hash-chain status caption, a two-column filter form, an
 * Apply/Clear/Export strip and a list of entry rows that is rebuilt from `_audit.View`. An Effect
 * is created each time the control enters the tree. It runs `Sync`, which redraws only when the
 * view object differs by reference from the one last shown. A timer asks `_audit` to poll while
 * the control is visible. Filter text is parsed by `AuditFilterInput.Read`, and a failed parse
 * shows an alert instead of querying. Export passes the produced file to `Save`, which defaults to
 * a native save dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Api.Admin;

namespace AlteTor.Game.Shell.Admin;

public sealed partial class AuditListView : VBoxContainer
{
    /// <summary>
    /// Interval for the poll timer, which starts on its own; ticks while the control is hidden do
    /// nothing.
    /// </summary>
    public const double PollSeconds = 1.0;

    private readonly ShellContext _shell;
    private readonly AdminAudit _audit;
    private readonly Reactor _reactor;
    private readonly VBoxContainer _list;
    private readonly Label _chain;
    private Effect? _follow;
    /// <summary>
    /// The last view object rendered. `Sync` compares it by reference, so a redraw happens only
    /// when `_audit` publishes a new view object.
    /// </summary>
    private AuditView? _shown;
    /// <summary>
    /// Holds the current bad-date alert so the next `ApplyFilters` can remove it first, which keeps
    /// at most one on screen.
    /// </summary>
    private KitAlert? _filterAlert;

    /// <summary>
    /// Maps entry Id to its row control. It is cleared and refilled on every redraw, so any
    /// references taken from it go stale after the next `Sync`.
    /// </summary>
    public Dictionary<long, Control> Lines { get; } = new Dictionary<long, Control>();

    public AuditListView(ShellContext shell, AdminAudit audit, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        Name = "Audit";
        // Public and settable, so callers can replace the dialog with another way of saving the
        // exported file.
        Save = SaveWithDialog;
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _chain = KitText.Make(TextStyle.Caption, ChainText);
        _chain.Name = "Chain";
        AddChild(_chain);
        Actor = Field("Actor", static () => L.Admin.Audit.Actor);
        Action = Field("Action", static () => L.Admin.Audit.Action);
        Target = Field("Target", static () => L.Admin.Audit.Target);
        From = Field("From", static () => L.Admin.Audit.From);
        To = Field("To", static () => L.Admin.Audit.To);
        Words = Field("Words", static () => L.Admin.Audit.Words);
        var filters = new GridContainer { Name = "Filters", Columns = 2 };
        // With two columns, this order lays out the pairs Actor/Action, Target/Words and From/To
        // as rows.
        foreach (var input in new[] { Actor, Action, Target, Words, From, To })
        {
            input.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            filters.AddChild(input);
        }
        AddChild(filters);
        var strip = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        Apply = new KitButton(ButtonKind.Primary, static () => L.Admin.Audit.Apply)
            { Name = "Apply" };
        Apply.Pressed += ApplyFilters;
        var clear = new KitButton(ButtonKind.Secondary, static () => L.Admin.Audit.Clear)
            { Name = "Clear" };
        clear.Pressed += ClearFilters;
        Export = new KitButton(ButtonKind.Ghost, static () => L.Admin.Audit.Export)
            { Name = "Export" };
        // The Pressed handler cannot await, so the export task is started and its result is
        // handled inside `ExportAsync`.
        Export.Pressed += () => _ = ExportAsync();
        strip.AddChild(Apply);
        strip.AddChild(clear);
        strip.AddChild(Export);
        AddChild(strip);
        _list = new VBoxContainer { Name = "Entries", ThemeTypeVariation = Variations.GapSm };
        AddChild(_list);
        var poll = new Godot.Timer { Name = "Poll", WaitTime = PollSeconds, Autostart = true };
        poll.Timeout += () =>
        {
            // Polls only while this control and its ancestors are visible.
            if (IsVisibleInTree()) _audit.PollAsync();
        };
        AddChild(poll);
        // The Effect is created on every tree entry and disposed on exit, so removing and
        // re-adding the control resubscribes and reopens the audit without keeping an old Effect
        // alive.
        TreeEntered += () =>
        {
            _follow = _reactor.Effect(Sync);
            _audit.OpenAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public KitTextInput Actor { get; }
    public KitTextInput Action { get; }
    public KitTextInput Target { get; }
    public KitTextInput From { get; }
    public KitTextInput To { get; }
    public KitTextInput Words { get; }
    public KitButton Apply { get; }
    public KitButton Export { get; }
    public KitButton? LoadMore { get; private set; }
    public string ChainState => _chain.Text;
    public Action<AuditExportFile>? Save { get; set; }

    /// <summary>
    /// Renders the current view once the node is ready.
    /// </summary>
    public override void _Ready()
    {
        Sync();
    }

    private KitTextInput Field(string name, Func<UiText> placeholder)
    {
        return new KitTextInput(placeholder) { Name = name };
    }

    /// <summary>
    /// A null Chain reads as unchecked. An intact chain shows its anchor when `IntactUntil` is set.
    /// A broken chain shows `BrokenEntryId`, or 0 if it has none. The state is then joined with the
    /// check time by " · ".
    /// </summary>
    private UiText ChainText()
    {
        var chain = _audit.View.Value.Chain;
        if (chain == null)
        {
            return L.Admin.Audit.ChainUnchecked;
        }
        var state = chain.Intact
            ? chain.IntactUntil is { } anchor
                ? L.Admin.Audit.ChainIntact(anchor)
                : L.Admin.Audit.ChainIntactNoAnchor
            : L.Admin.Audit.ChainBroken(chain.BrokenEntryId.GetValueOrDefault());
        return UiText.Verbatim(_shell.Text(state) + " · "
            + _shell.Text(L.Admin.Audit.CheckedAt(chain.CheckedAt)));
    }

    private void ApplyFilters()
    {
        // Returns either a filter, or null together with the field that failed. The current local
        // UTC offset is passed for reading the date fields.
        var (filter, field) = AuditFilterInput.Read(
            Actor.Text, Action.Text, Target.Text, From.Text, To.Text, Words.Text,
            TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now));
        // Only From and To can be flagged. Both flags are reset on every apply, so a corrected
        // date clears its mark.
        From.Invalid = field == AuditFilterField.From;
        To.Invalid = field == AuditFilterField.To;
        if (_filterAlert != null)
        {
            RemoveChild(_filterAlert);
            _filterAlert.QueueFree();
            _filterAlert = null;
        }
        if (filter == null)
        {
            _filterAlert = new KitAlert(AlertKind.Info, static () => L.Admin.Audit.BadDate)
                { Name = "FilterAlert" };
            AddChild(_filterAlert);
            // Moves the alert to the list's current index, which places it directly above the
            // entries.
            MoveChild(_filterAlert, _list.GetIndex());
            return;
        }
        _audit.ApplyAsync(filter);
    }

    private void ClearFilters()
    {
        foreach (var input in new[] { Actor, Action, Target, From, To, Words })
        {
            input.Text = "";
        }
        // Re-applying with empty inputs sends the unfiltered query straight away.
        ApplyFilters();
    }

    private async Task ExportAsync()
    {
        var file = await _audit.ExportAsync();
        // The control may have been freed while the export was awaited, so `Save` is skipped in
        // that case, as it is when no file came back.
        if (file != null && IsInstanceValid(this))
        {
            Save!(file);
        }
    }

    private void SaveWithDialog(AuditExportFile file)
    {
        var dialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.SaveFile,
            Access = FileDialog.AccessEnum.Filesystem,
            CurrentFile = file.FileName,
            UseNativeDialog = true,
            Filters = new[] { "*.csv" },
        };
        // Writes the raw CSV bytes to the chosen path and then frees the dialog. Cancelling frees
        // it as well.
        dialog.FileSelected += path =>
        {
            File.WriteAllBytes(path, file.Content);
            dialog.QueueFree();
        };
        dialog.Canceled += dialog.QueueFree;
        AddChild(dialog);
        dialog.PopupCentered();
    }

    private void Sync()
    {
        var view = _audit.View.Value;
        if (ReferenceEquals(view, _shown))
        {
            return;
        }
        _shown = view;
        _chain.Text = ChainText().Resolve(_shell.Localizer);
        Export.Loading = view.Exporting;
        // Children are detached before `QueueFree` so they leave the list at once instead of at
        // the end of the frame.
        foreach (var child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }
        Lines.Clear();
        LoadMore = null;
        // The error alert is added before any other content, so it stays above a spinner or
        // entries.
        if (view.Error is { } error)
        {
            _list.AddChild(ErrorAlert(error));
        }
        // Idle and Loading show only a spinner. Failed shows only the error alert, if any. Every
        // other state falls through to the entries.
        switch (view.Load)
        {
            case AdminLoad.Idle or AdminLoad.Loading:
                _list.AddChild(new KitSpinner { Name = "Loading" });
                return;
            case AdminLoad.Failed:
                return;
        }
        if (view.Entries.Count == 0)
        {
            var empty = KitText.Make(TextStyle.Heading, static () => L.Admin.Audit.Empty);
            empty.Name = "Empty";
            _list.AddChild(empty);
            return;
        }
        foreach (var entry in view.Entries)
        {
            var line = Line(entry);
            Lines[entry.Id] = line;
            _list.AddChild(line);
        }
        // The button is rebuilt on each redraw, and its Loading mirrors `view.LoadingMore`.
        if (view.HasMore)
        {
            LoadMore = new KitButton(ButtonKind.Ghost, static () => L.Admin.Audit.LoadMore)
            {
                Name = "LoadMore",
                Loading = view.LoadingMore,
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            };
            LoadMore.Pressed += () => _audit.LoadMoreAsync();
            _list.AddChild(LoadMore);
        }
    }

    private KitAlert ErrorAlert(AppError error)
    {
        // Retry calls `OpenAsync` again, the same call made on tree entry.
        return new KitAlert(
            AlertKind.Error,
            () => L.Errors.ForCode(error.Code),
            (() => L.Common.Retry, () => _audit.OpenAsync()))
        { Name = "Error" };
    }

    private Control Line(AuditEntry entry)
    {
        var row = new VBoxContainer
        {
            Name = $"Entry {entry.Id}",
            ThemeTypeVariation = Variations.GapHair,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        // The heading combines time, actor, action and result, joined by " · ".
        row.AddChild(KitText.Make(TextStyle.Heading, () => UiText.Verbatim(
            _shell.Text(L.Admin.Audit.Line(entry.At, Who(entry.Actor), entry.Action))
            + " · " + _shell.Text(ResultText(entry.Result)))));
        // Each detail is a deferred function, so its text is produced when KitText evaluates it.
        // `Ut` is read as Unix milliseconds, so 0 shows as 1970-01-01 UTC.
        var details = new List<Func<string>>();
        details.Add(() => _shell.Text(L.Admin.Audit.Universe(
            DateTimeOffset.FromUnixTimeMilliseconds(entry.Ut))));
        if (entry.Target is { } target)
        {
            details.Add(() => target.Type + ":" + target.Id);
        }
        if (entry.Reason is { } reason)
        {
            details.Add(() => _shell.Text(L.Admin.Audit.Reason(reason)));
        }
        if (entry.CaseRef is { } caseRef)
        {
            details.Add(() => _shell.Text(L.Admin.Audit.CaseRef(caseRef)));
        }
        // Origin is shown when either value exists, with the missing one printed as "-".
        if (entry.SessionId != null || entry.ClientVersion != null)
        {
            details.Add(() => _shell.Text(L.Admin.Audit.Origin(
                entry.SessionId ?? "-", entry.ClientVersion ?? "-")));
        }
        details.Add(() => _shell.Text(L.Admin.Audit.Hash(entry.Id, entry.Hash)));
        foreach (var detail in details)
        {
            var text = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(detail()));
            text.ThemeTypeVariation = Variations.TextHint;
            row.AddChild(text);
        }
        // Only the exact string "{}" is hidden. Any other payload, including "{ }", is shown raw.
        if (entry.Payload != "{}")
        {
            var payload = KitText.Make(
                TextStyle.Body, () => UiText.Verbatim(entry.Payload));
            payload.Name = "Payload";
            row.AddChild(payload);
        }
        row.AddChild(KitDivider.Horizontal());
        return row;
    }

    /// <summary>
    /// A null actor shows the System label. Otherwise the Email is used, falling back to
    /// `StaffAccountId`, followed by the role in parentheses when one is set.
    /// </summary>
    private string Who(AuditActor? actor)
    {
        return actor == null
            ? _shell.Text(L.Admin.Audit.System)
            : (actor.Email ?? actor.StaffAccountId)
            + (actor.Role is { } role ? " (" + _shell.Text(AdminTexts.Role(role)) + ")" : "");
    }

    /// <summary>
    /// Any value other than Succeeded or Refused is shown as Failed.
    /// </summary>
    private static Msg ResultText(AuditResult result)
    {
        return result switch
        {
            AuditResult.Succeeded => L.Admin.Audit.Result.Succeeded,
            AuditResult.Refused => L.Admin.Audit.Result.Refused,
            _ => L.Admin.Audit.Result.Failed,
        };
    }
}
