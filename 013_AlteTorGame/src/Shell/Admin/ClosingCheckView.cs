/*
 * Builds an admin screen for ledger closing checks: an optional refusal alert, the latest-check
 * text, four filter inputs, a Run button, a last-run box, an on-demand checkbox and a list of past
 * runs. The form is created once in the constructor; only the last-run box and the run list are
 * rebuilt. While the view is in the tree, Sync is registered with the reactor as an effect, and it
 * redraws from the check's current View value. RunCheck validates the inputs, then either shows an
 * error alert above Run or starts a run whose progress returns through View.
 */
using System;
using System.Collections.Generic;
using AlteTor.Api.Admin;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// Closing-checks screen. A fixed form with filters, the run action, and the run list under it.
/// </summary>
public sealed partial class ClosingCheckView : VBoxContainer
{
    private readonly ShellContext _shell;
    private readonly AdminLedgerCheck _check;
    private readonly Reactor _reactor;

    private readonly Label _latest;
    private readonly VBoxContainer _lastRun;
    private readonly VBoxContainer _list;

    /// <summary>
    /// Exists only while the view is in the tree; it is disposed and nulled on exit, so each
    /// re-entry registers a fresh effect.
    /// </summary>
    private Effect? _follow;
    /// <summary>
    /// The last view Sync rendered, compared by reference so the same view object is not redrawn
    /// twice.
    /// </summary>
    private LedgerCheckView? _shown;
    /// <summary>
    /// The one validation alert currently shown, if any; RunCheck removes it before validating
    /// again.
    /// </summary>
    private KitAlert? _formAlert;

    /// <summary>
    /// One row per listed run, in list order; Sync clears it whenever it rebuilds the list.
    /// </summary>
    public List<Control> Lines { get; } = [];

    public ClosingCheckView(ShellContext shell, AdminLedgerCheck check, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _check = check ?? throw new ArgumentNullException(nameof(check));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "ClosingCheck";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // The same refusal also disables Run below, and Sync then stops before the run list.
        if (_check.Refusal is { } refusal)
        {
            AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "Refusal" });
        }

        _latest = KitText.Make(TextStyle.Body, LatestText, wrap: true);
        _latest.Name = "Latest";
        AddChild(_latest);

        AddChild(KitText.Make(TextStyle.Title, () => L.Admin.LedgerCheck.RunTitle));

        Label hint = KitText.Make(TextStyle.Caption, () => L.Admin.LedgerCheck.RunHint, wrap: true);
        hint.ThemeTypeVariation = Variations.TextHint;
        AddChild(hint);

        Asset = new KitTextInput(() => L.Admin.LedgerCheck.Asset) { Name = "Asset" };
        Company = new KitTextInput(() => L.Admin.LedgerCheck.Company) { Name = "Company" };
        From = new KitTextInput(() => L.Admin.LedgerCheck.From) { Name = "From" };
        To = new KitTextInput(() => L.Admin.LedgerCheck.To) { Name = "To" };

        // Two columns put Asset and Company on the first row and From and To on the second.
        GridContainer fields = new() { Name = "Fields", Columns = 2 };
        foreach (KitTextInput field in new[] { Asset, Company, From, To })
        {
            field.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            fields.AddChild(field);
        }
        AddChild(fields);

        Run = new KitButton(
            ButtonKind.Primary,
            () => L.Admin.LedgerCheck.Run,
            null)
        {
            Name = "Run",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        if (_check.Refusal is { } runRefusal)
        {
            Run.Off = true;
            Run.DisabledReason = () => runRefusal;
        }
        Run.Pressed += RunCheck;
        AddChild(Run);

        _lastRun = new VBoxContainer { Name = "LastRun", ThemeTypeVariation = Variations.GapHair };
        AddChild(_lastRun);

        AddChild(KitDivider.Horizontal());

        WithOnDemand = new KitCheckbox(() => L.Admin.LedgerCheck.WithOnDemand) { Name = "WithOnDemand" };
        // The returned task is dropped; any reload shows up through View and Sync.
        WithOnDemand.Changed += () => _check.ShowOnDemandAsync(WithOnDemand.ButtonPressed);
        AddChild(WithOnDemand);

        _list = new VBoxContainer { Name = "Runs", ThemeTypeVariation = Variations.GapSm };
        AddChild(_list);

        TreeEntered += () =>
        {
            _follow = _reactor.Effect(Sync);
            _ = _check.OpenAsync();
        };

        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public KitTextInput Asset { get; }
    public KitTextInput Company { get; }
    public KitTextInput From { get; }
    public KitTextInput To { get; }

    public KitButton Run { get; }
    public KitCheckbox WithOnDemand { get; }
    public KitButton? LoadMore { get; private set; }

    /// <summary>The current latest-check text.</summary>
    public string LatestShown => _latest.Text;
    /// <summary>
    /// Sync puts the last-run label first in this box, so this is that label's text, or empty when
    /// there is no last run.
    /// </summary>
    public string LastRunShown => _lastRun.GetChildCount() > 0 && _lastRun.GetChild(0) is Label t ? t.Text : "";

    public override void _Ready()
    {
        // Draws the first frame; later redraws come from the effect, and the reference check in
        // Sync skips a view that was already drawn.
        Sync();
    }

    /// <summary>
    /// With no latest run it returns the none message; otherwise it wraps the run's state text in
    /// the latest-run message.
    /// </summary>
    private UiText LatestText()
    {
        if (_check.Latest is not { } run)
        {
            return L.Admin.LedgerCheck.LatestNone;
        }
        return L.Admin.LedgerCheck.Latest(_shell.Text(State(run)));
    }

    /// <summary>
    /// A run that does not close reports its count, so a run with 3 findings gives NotCloses(3).
    /// </summary>
    private static Msg State(LedgerCheckRun run) => run.Closes
        ? L.Admin.LedgerCheck.Closes
        : L.Admin.LedgerCheck.NotCloses(run.FindingCount);

    // ===== Actions =====================================================================================

    private void RunCheck()
    {
        (var options, LedgerField? reason) = LedgerInput.Check(Asset.Text, Company.Text, From.Text, To.Text);

        // Each flag is reassigned on every press, so a field marked on an earlier try clears once
        // it is valid. Window problems mark To, and Asset is never marked here.
        Company.Invalid = reason is LedgerField.Owner;
        From.Invalid = reason is LedgerField.From;
        To.Invalid = reason is LedgerField.To or LedgerField.Window;

        // Drops the previous alert first, so at most one validation alert is ever shown.
        if (_formAlert is not null)
        {
            RemoveChild(_formAlert);
            _formAlert.QueueFree();
            _formAlert = null;
        }
        if (reason is { } problem)
        {
            // An owner problem uses the shared bad-id message; every other field asks LedgerInput
            // for its message.
            Msg message = problem == LedgerField.Owner ? L.Admin.Ledger.BadId : LedgerInput.Problem(problem);
            _formAlert = new KitAlert(AlertKind.Error, () => message) { Name = "FormAlert" };
            AddChild(_formAlert);
            // Moving the alert to Run's index places it directly above the button and pushes Run
            // down one slot.
            MoveChild(_formAlert, Run.GetIndex());
            return;
        }

        // The task is dropped; the running state comes back through View and sets Run.Loading.
        _ = _check.RunAsync(options);
    }

    // ===== Render ======================================================================================

    private void Sync()
    {
        LedgerCheckView view = _check.View.Value;
        // Reference equality, not value equality, so only a new view object triggers a redraw.
        if (ReferenceEquals(view, _shown))
        {
            return;
        }
        _shown = view;

        _latest.Text = LatestText().Resolve(_shell.Localizer);
        // The latest text turns to the warning colour while the check reports an alert.
        _latest.AddThemeColorOverride("font_color",
            _check.Alert ? GamePalette.Warning : GamePalette.Text);

        Run.Loading = view.Running;

        foreach (Node child in _lastRun.GetChildren())
        {
            // Removing before QueueFree detaches the old children at once, so LastRunShown and
            // child counts reflect the new state in the same frame.
            _lastRun.RemoveChild(child);
            child.QueueFree();
        }
        if (view.LastRun is { } last)
        {
            Label lastText = KitText.Make(TextStyle.Body, () =>
                L.Admin.LedgerCheck.LastRun(_shell.Text(State(last))), wrap: true);
            _lastRun.AddChild(lastText);
            AddDetails(_lastRun, last);
        }

        foreach (Node child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }
        Lines.Clear();
        LoadMore = null;

        // A refusal stays up top. Nothing under it reads data that won't be loaded.
        if (_check.Refusal is not null)
        {
            return;
        }
        // The error alert comes before the load switch, so a failed load shows only this alert.
        // Retry calls OpenAsync again.
        if (view.Error is { } error)
        {
            _list.AddChild(new KitAlert(AlertKind.Error,
                () => L.Errors.ForCode(error.Code),
                (() => L.Common.Retry, () => _ = _check.OpenAsync())) { Name = "Error" });
        }

        // Idle and Loading show a spinner, and Failed stops after any error alert. Every other
        // state falls through to the rows.
        switch (view.Load)
        {
            case AdminLoad.Idle:
            case AdminLoad.Loading:
                _list.AddChild(new KitSpinner { Name = "Loading" });
                return;
            case AdminLoad.Failed:
                return;
        }

        // A loaded but empty result shows the empty message and no Load more button.
        if (view.Runs.Count == 0)
        {
            Label empty = KitText.Make(TextStyle.Body, () => L.Admin.LedgerCheck.Empty, wrap: true);
            empty.Name = "Empty";
            _list.AddChild(empty);
            return;
        }

        foreach (LedgerCheckRun run in view.Runs)
        {
            Control line = Line(run);
            Lines.Add(line);
            _list.AddChild(line);
        }

        // The button is rebuilt on each redraw, so LoadMore is either the current button or null.
        // Its spinner follows LoadingMore.
        if (view.HasMore)
        {
            LoadMore = new KitButton(
                ButtonKind.Ghost,
                () => L.Admin.LedgerCheck.LoadMore,
                null)
            {
                Name = "LoadMore",
                Loading = view.LoadingMore,
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            };
            LoadMore.Pressed += () => _ = _check.LoadMoreAsync();
            _list.AddChild(LoadMore);
        }
    }

    private Control Line(LedgerCheckRun run)
    {
        // Rows are named by run id, so each row gets a distinct name.
        VBoxContainer row = new() { Name = $"Run {run.Id}", ThemeTypeVariation = Variations.GapHair };

        Label text = KitText.Make(TextStyle.Body, () =>
            L.Admin.LedgerCheck.Line(run.CheckedAt, _shell.Text(KindText(run.Kind)), _shell.Text(State(run))),
            wrap: true);
        // Runs that do not close are drawn in the warning colour.
        if (!run.Closes)
        {
            text.AddThemeColorOverride("font_color", GamePalette.Warning);
        }
        row.AddChild(text);

        AddDetails(row, run);

        row.AddChild(KitDivider.Horizontal());

        return row;
    }

    /// <summary>
    /// Shared by the last-run box and each list row. It adds counts, the scope if present, one hint
    /// per listed finding, then a remainder line. For example, 12 findings counted with 5 listed
    /// gives More(7).
    /// </summary>
    private void AddDetails(VBoxContainer box, LedgerCheckRun run)
    {
        box.AddChild(Hint(() => L.Admin.LedgerCheck.Counts(run.Transactions, run.Accounts)));
        if (run.Scope is { } scope)
        {
            box.AddChild(Hint(() => L.Admin.LedgerCheck.Scope(ScopeText(scope))));
        }
        foreach (LedgerCheckFinding finding in run.Findings)
        {
            box.AddChild(Hint(() =>
            {
                // The optional transaction and account parts are appended with " · " only when
                // present.
                string at = finding.TxId is { } tx
                    ? " · " + _shell.Text(L.Admin.LedgerCheck.FindingAt(tx))
                    : "";
                string account = finding.AccountId is { } id
                    ? " · " + _shell.Text(L.Admin.LedgerCheck.FindingAccount(id))
                    : "";
                // Verbatim because every part is already a resolved string.
                return UiText.Verbatim(
                    _shell.Text(L.Admin.LedgerCheck.Finding(
                        finding.Asset,
                        _shell.Text(RuleText(finding.Rule)),
                        finding.Expected,
                        finding.Found,
                        finding.Difference))
                    + at + account);
            }));
        }
        if (run.FindingCount > run.Findings.Count)
        {
            box.AddChild(Hint(() =>
                L.Admin.LedgerCheck.More(run.FindingCount - run.Findings.Count)));
        }
    }

    private string ScopeText(LedgerCheckScope scope)
    {
        List<string> bits = [];
        if (scope.Asset is { } asset)
        {
            bits.Add(_shell.Text(L.Admin.LedgerCheck.ScopeAsset(asset)));
        }
        if (scope.Owner is { } owner)
        {
            bits.Add(_shell.Text(L.Admin.LedgerCheck.ScopeOwner(owner)));
        }
        // Ranges are half-open on the wire; the last included millisecond is the one before the cut.
        if (scope.FromUt is { } from && scope.ToUt is { } to)
        {
            // The window is shown only when both bounds exist. A cut at 86,400,000 ms is displayed
            // as ending at 86,399,999 ms.
            bits.Add(_shell.Text(L.Admin.LedgerCheck.ScopeWindow(
                DateTimeOffset.FromUnixTimeMilliseconds(from),
                DateTimeOffset.FromUnixTimeMilliseconds(to - 1))));
        }
        // With no asset, owner or full window, it falls back to the all-ledger text.
        return bits.Count == 0 ? _shell.Text(L.Admin.LedgerCheck.ScopeAll) : string.Join(" · ", bits);
    }

    /// <summary>
    /// Any kind other than Full or OnDemand is labelled Incremental.
    /// </summary>
    private static Msg KindText(LedgerCheckKind kind) => kind switch
    {
        LedgerCheckKind.Full => L.Admin.LedgerCheck.Kind.Full,
        LedgerCheckKind.OnDemand => L.Admin.LedgerCheck.Kind.OnDemand,
        _ => L.Admin.LedgerCheck.Kind.Incremental,
    };

    /// <summary>
    /// Rule strings not listed here display as Unknown rather than failing.
    /// </summary>
    private static Msg RuleText(string rule) => rule switch
    {
        "unbalanced" => L.Admin.LedgerCheck.Rule.Unbalanced,
        "balance-drift" => L.Admin.LedgerCheck.Rule.BalanceDrift,
        "negative" => L.Admin.LedgerCheck.Rule.Negative,
        "asset-sum" => L.Admin.LedgerCheck.Rule.AssetSum,
        _ => L.Admin.LedgerCheck.Rule.Unknown,
    };

    /// <summary>
    /// Caption-styled hint label used for every detail line.
    /// </summary>
    private static Label Hint(Func<UiText> text)
    {
        var label = KitText.Make(TextStyle.Caption, text, wrap: true);
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }
}
