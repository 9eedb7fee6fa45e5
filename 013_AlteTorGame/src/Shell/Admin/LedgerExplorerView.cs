/*
 * Builds an admin panel that filters, pages through, opens and exports ledger transactions held by
 * an AdminLedger. LedgerInput parses the filter inputs. A valid filter is sent to the ledger; an
 * invalid one marks its field and shows an error alert. While the panel is in the scene tree, a
 * reactor effect runs Sync, which rebuilds the transaction list and the detail pane whenever the
 * ledger publishes a different view object. The detail pane shows one opened transaction with its
 * lines, asset pairs and a foldable provenance tree built recursively, and exported files go to
 * the replaceable Save hook.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlteTor.Api.Admin;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>Replayable ledger evidence with filters and recursive rows.</summary>
public sealed partial class LedgerExplorerView : VBoxContainer
{
    /// <summary>
    /// Horizontal spacer width per provenance depth level; a node at depth 2 gets a 56-pixel spacer
    /// before its text.
    /// </summary>
    const int IndentPx = 28;

    readonly ShellContext _shell;
    readonly AdminLedger _ledger;
    readonly Reactor _reactor;
    readonly VBoxContainer _detail;
    readonly VBoxContainer _list;

    /// <summary>
    /// Reactor effect created on entering the tree and disposed on exit; null while the view is
    /// detached, so no redraws happen then.
    /// </summary>
    Effect? _follow;
    /// <summary>
    /// Last view drawn; Sync compares the ledger's current view to it by reference to skip
    /// redundant rebuilds.
    /// </summary>
    LedgerView? _shown;
    /// <summary>
    /// At most one filter alert and one export warning exist at a time; Remove takes out the old
    /// one before a new one is made.
    /// </summary>
    KitAlert? _filterAlert;
    KitAlert? _exportAlert;

    /// <summary>Maximum rows Core exports in one file.</summary>
    const int LedgerExportLimit = 10000;

    public KitTextInput OwnerInput { get; }
    public KitTextInput Asset { get; }
    public KitTextInput Place { get; }
    public KitTextInput Kinds { get; }
    public KitTextInput From { get; }
    public KitTextInput To { get; }
    public KitTextInput Parent { get; }
    public KitTextInput Command { get; }
    public KitButton Apply { get; }
    public KitButton Export { get; }
    /// <summary>
    /// Reset to null on every list rebuild; set again only when the view has more rows or carries a
    /// refusal.
    /// </summary>
    public KitButton? LoadMore { get; private set; }
    public KitAlert? Refusal { get; private set; }
    public KitAlert? ExportWarning => _exportAlert;
    /// <summary>
    /// Lines and OpenButtons are keyed by transaction id and rebuilt in SyncList; TreeNodes is
    /// keyed by provenance node id and keeps the first row added for each id.
    /// </summary>
    public Dictionary<long, Control> Lines { get; } = [];
    public Dictionary<long, KitButton> OpenButtons { get; } = [];
    public Dictionary<long, Control> TreeNodes { get; } = [];

    /// <summary>Native save hook. Tests collect files by intercepting this.</summary>
    public System.Action<LedgerExportFile> Save { get; set; }

    /// <summary>
    /// All three dependencies are required; the filter grid, the button row, the detail pane and
    /// the list are added as children in that order, and this order decides where alerts are
    /// inserted.
    /// </summary>
    public LedgerExplorerView(ShellContext shell, AdminLedger ledger, Reactor reactor)
    {
        _shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
        _ledger = ledger ?? throw new System.ArgumentNullException(nameof(ledger));
        _reactor = reactor ?? throw new System.ArgumentNullException(nameof(reactor));
        Name = "Ledger";
        // Defaults to the native dialog; assigning another action replaces how an exported file is
        // stored.
        Save = SaveWithDialog;
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        OwnerInput = Field("Owner", () => L.Admin.Ledger.Owner);
        Asset = Field("Asset", () => L.Admin.Ledger.Asset);
        Place = Field("Container", () => L.Admin.Ledger.Container);
        Kinds = Field("Kinds", () => L.Admin.Ledger.Kinds);
        From = Field("From", () => L.Admin.Ledger.From);
        To = Field("To", () => L.Admin.Ledger.To);
        Parent = Field("Parent", () => L.Admin.Ledger.Parent);
        Command = Field("Command", () => L.Admin.Ledger.Command);
        var filters = new GridContainer
        {
            Name = "Filters",
            Columns = 2,
        };
        foreach (var input in Inputs)
        {
            input.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            filters.AddChild(input);
        }
        AddChild(filters);
        var row = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        Apply = new KitButton(ButtonKind.Primary, () => L.Admin.Ledger.Apply) { Name = "Apply" };
        Apply.Pressed += ApplyFilters;
        var clear = new KitButton(ButtonKind.Secondary, () => L.Admin.Ledger.Clear) { Name = "Clear" };
        clear.Pressed += ClearFilters;
        Export = new KitButton(ButtonKind.Primary, () => L.Admin.Ledger.Export) { Name = "Export" };
        Export.Pressed += () => _ = ExportAsync();
        row.AddChild(Apply);
        row.AddChild(clear);
        row.AddChild(Export);
        AddChild(row);
        _detail = new VBoxContainer { Name = "Detail", ThemeTypeVariation = Variations.GapSm };
        AddChild(_detail);
        _list = new VBoxContainer { Name = "Transactions", ThemeTypeVariation = Variations.GapSm };
        AddChild(_list);
        // Each time the view enters the tree it subscribes Sync to the reactor and asks the ledger
        // to open, so a re-added panel reloads.
        TreeEntered += () =>
        {
            _follow = _reactor.Effect(Sync);
            _ = _ledger.OpenAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    /// <summary>
    /// Draws the current view once; if the effect also runs for the same view object, the reference
    /// check in Sync makes that run a no-op.
    /// </summary>
    public override void _Ready() => Sync();

    /// <summary>
    /// Fixed order shared by the grid layout (two columns, filled row by row) and by ClearFilters.
    /// </summary>
    KitTextInput[] Inputs => [OwnerInput, Asset, Place, Kinds, From, To, Parent, Command];
    static KitTextInput Field(string name, System.Func<UiText> placeholder) =>
        new(placeholder) { Name = name };

    /// <summary>
    /// LedgerInput.Filter returns the parsed filter plus the first offending field, or null when
    /// all inputs are valid. Each Invalid flag is recomputed from that field, so earlier marks
    /// clear on the next apply. A Window problem marks the To input.
    /// </summary>
    void ApplyFilters()
    {
        var (filter, field) = LedgerInput.Filter(
            OwnerInput.Text, Asset.Text, Place.Text, Kinds.Text,
            From.Text, To.Text, Parent.Text, Command.Text);
        OwnerInput.Invalid = field == LedgerField.Owner;
        Place.Invalid = field == LedgerField.Container;
        From.Invalid = field == LedgerField.From;
        To.Invalid = field is LedgerField.To or LedgerField.Window;
        Parent.Invalid = field == LedgerField.Parent;
        // The previous alert goes first, so a now-valid filter leaves no stale error on screen.
        Remove(ref _filterAlert);
        if (field is { } choice)
        {
            var refused = LedgerInput.Problem(choice);
            _filterAlert = new KitAlert(AlertKind.Error, () => refused)
            {
                Name = "FilterAlert",
            };
            AddChild(_filterAlert);
            // Moving the alert to the detail pane's index places it between the button row and the
            // detail pane.
            MoveChild(_filterAlert, _detail.GetIndex());
        }
        else
        {
            // Not awaited; results come back through the ledger's view and are drawn by Sync.
            _ = _ledger.ApplyAsync(filter);
        }
    }

    /// <summary>
    /// Empties every input and then reruns the Apply path, so the invalid marks and the alert are
    /// recomputed for the empty inputs.
    /// </summary>
    void ClearFilters()
    {
        foreach (var input in Inputs)
        {
            input.Text = "";
        }
        ApplyFilters();
    }

    /// <summary>
    /// Clears any earlier truncation warning before the export runs.
    /// </summary>
    async Task ExportAsync()
    {
        Remove(ref _exportAlert);
        var file = await _ledger.ExportAsync();
        // A null file means there is nothing to save. The validity check stops work on a view
        // freed during the await.
        if (file is null || !IsInstanceValid(this))
        {
            return;
        }

        // A truncated export still gets saved; the warning quotes LedgerExportLimit and is placed
        // above the detail pane like the filter alert.
        if (file.Truncated)
        {
            _exportAlert = new KitAlert(
                AlertKind.Warning,
                () => L.Admin.Ledger.ExportTruncated(LedgerExportLimit))
            {
                Name = "ExportTruncated",
            };
            AddChild(_exportAlert);
            MoveChild(_exportAlert, _detail.GetIndex());
        }

        Save(file);
    }

    /// <summary>
    /// The dialog is a child of this view and frees itself on selection or cancel; the chosen path
    /// receives the file's bytes unchanged and offers a csv filter.
    /// </summary>
    void SaveWithDialog(LedgerExportFile file)
    {
        var dialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.SaveFile,
            Access = FileDialog.AccessEnum.Filesystem,
            CurrentFile = file.FileName,
            UseNativeDialog = true,
            Filters = ["*.csv"],
        };
        dialog.FileSelected += path =>
        {
            System.IO.File.WriteAllBytes(path, file.Content);
            dialog.QueueFree();
        };
        dialog.Canceled += dialog.QueueFree;
        AddChild(dialog);
        dialog.PopupCentered();
    }

    /// <summary>
    /// Detaching at once makes the alert leave the layout and the child indexes before the deferred
    /// free. Setting the field to null makes a second call a no-op.
    /// </summary>
    void Remove(ref KitAlert? alert)
    {
        if (alert is null)
        {
            return;
        }
        RemoveChild(alert);
        alert.QueueFree();
        alert = null;
    }

    /// <summary>
    /// Same detach-then-free per child, so a rebuild sees an empty container immediately.
    /// </summary>
    static void Empty(Godot.Container box)
    {
        foreach (Node child in box.GetChildren())
        {
            box.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Redraws the list and the detail when the ledger holds a new view; the same view object
    /// keeps every row as it is.
    /// </summary>
    void Sync()
    {
        // Reading the reactive value inside the effect is what makes Sync run again when the
        // ledger publishes a new view.
        LedgerView view = _ledger.View.Value;
        if (ReferenceEquals(view, _shown)) return;
        _shown = view;
        SyncList(view);
        SyncDetail(view);
    }

    /// <summary>
    /// State order matters. A refusal replaces the whole list. An error alert with a retry is shown
    /// and drawing continues. Idle or Loading adds a spinner below it, Failed stops there, and
    /// otherwise rows follow, so an error with loaded rows shows both.
    /// </summary>
    void SyncList(LedgerView view)
    {
        Empty(_list);
        Lines.Clear();
        OpenButtons.Clear();
        LoadMore = null;
        Refusal = null;
        if (view.Refusal is { } refused)
        {
            Refusal = new KitAlert(AlertKind.Info, () => refused)
            {
                Name = "Refusal",
            };
            _list.AddChild(Refusal);
            return;
        }
        if (view.Error is { } error)
        {
            _list.AddChild(new KitAlert(
                AlertKind.Error,
                () => L.Errors.ForCode(error.Code),
                (() => L.Common.Retry, () => _ = _ledger.OpenAsync())) { Name = "Error" });
        }
        if (view.Load is AdminLoad.Idle or AdminLoad.Loading)
        {
            _list.AddChild(new KitSpinner { Name = "Loading" });
            return;
        }
        if (view.Load == AdminLoad.Failed)
        {
            return;
        }
        // An empty transaction list shows a text and no load-more button.
        if (view.Transactions.Count == 0)
        {
            var empty = KitText.Make(
                TextStyle.Body, () => L.Admin.Ledger.Empty, true);
            empty.Name = "Empty";
            _list.AddChild(empty);
            return;
        }
        foreach (var transaction in view.Transactions)
        {
            var line = Line(transaction);
            Lines[transaction.Id] = line;
            _list.AddChild(line);
        }
        // The button shows its loading state from LoadingMore; pressing it is fire-and-forget, and
        // new rows arrive through a later view.
        if (view.HasMore)
        {
            var more = new KitButton(ButtonKind.Primary, () => L.Admin.Ledger.LoadMore)
            {
                Name = "LoadMore",
                Loading = view.LoadingMore,
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            };
            more.Pressed += () => _ = _ledger.LoadMoreAsync();
            _list.AddChild(more);
            LoadMore = more;
        }
    }

    /// <summary>
    /// One transaction block: a summary with id, kind and time converted from Unix milliseconds, an
    /// Open button, actor and cause, one hint per ledger line, and a divider.
    /// </summary>
    Control Line(LedgerTransaction transaction)
    {
        var root = new VBoxContainer
        {
            Name = $"Transaction {transaction.Id}",
            ThemeTypeVariation = Variations.GapHair,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        var row = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        var summary = KitText.Make(
            TextStyle.Body,
            () => L.Admin.Ledger.Line(
                transaction.Id,
                transaction.Kind,
                System.DateTimeOffset.FromUnixTimeMilliseconds(transaction.Ut)),
            true);
        summary.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(summary);
        var open = new KitButton(
            ButtonKind.Secondary,
            () => L.Admin.Ledger.Open)
        {
            Name = "Open",
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
        };
        // The id is copied to a local so the press handler keeps this transaction's id.
        var id = transaction.Id;
        open.Pressed += () => _ = _ledger.OpenTransactionAsync(id);
        OpenButtons[id] = open;
        row.AddChild(open);
        root.AddChild(row);
        root.AddChild(Hint(() => L.Admin.Ledger.LineWho(
            transaction.Actor,
            transaction.Cause)));
        foreach (var part in transaction.Lines)
        {
            root.AddChild(Hint(() => Part(part)));
        }
        root.AddChild(KitDivider.Horizontal());
        return root;
    }

    /// <summary>
    /// Joins owner and container with a middle dot only when the account has a container; without
    /// one the owner stands alone.
    /// </summary>
    static Msg Part(LedgerLine line)
    {
        var container = line.Account.Container is { } id
            ? $"{line.Account.Owner} · {id}"
            : line.Account.Owner;
        return L.Admin.Ledger.LinePart(
            line.Quanta,
            line.Account.Asset,
            container,
            line.Account.Kind);
    }

    /// <summary>
    /// Caption-style text with the hint variation, used for all secondary lines in both panes.
    /// </summary>
    static Label Hint(System.Func<UiText> text)
    {
        var label = KitText.Make(TextStyle.Caption, text, true);
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }

    /// <summary>
    /// Opening takes precedence: while a transaction is being fetched only a spinner shows, even if
    /// an earlier one is still opened. With nothing opened the pane stays empty.
    /// </summary>
    void SyncDetail(LedgerView view)
    {
        Empty(_detail);
        TreeNodes.Clear();
        if (view.Opening.HasValue)
        {
            _detail.AddChild(new KitSpinner { Name = "Opening" });
            return;
        }
        if (view.Opened is not { } opened)
        {
            return;
        }
        var transaction = opened.Transaction;
        var header = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        var title = KitText.Make(
            TextStyle.Heading,
            () => L.Admin.Ledger.DetailTitle(transaction.Id),
            false);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        var close = new KitButton(ButtonKind.Secondary, () => L.Admin.Ledger.Close) { Name = "Close" };
        close.Pressed += _ledger.CloseTransaction;
        header.AddChild(close);
        _detail.AddChild(header);
        // The message is resolved to a string by the shell inside the lambda, so the kind and the
        // localized time form one verbatim line.
        _detail.AddChild(KitText.Make(
            TextStyle.Body,
            () => UiText.Verbatim($"{transaction.Kind} · {_shell.Text(
                L.Admin.Ledger.Universe(
                    System.DateTimeOffset.FromUnixTimeMilliseconds(transaction.Ut)))}"),
            true));
        _detail.AddChild(Hint(() => L.Admin.Ledger.LineWho(
            transaction.Actor,
            transaction.Cause)));
        _detail.AddChild(KitText.Make(
            TextStyle.Caption,
            () => L.Admin.Ledger.Lines,
            false));
        foreach (var line in transaction.Lines)
        {
            // Each detail line is prefixed with its line number, for example "3. " followed by the
            // same text used in the list.
            _detail.AddChild(Hint(() => UiText.Verbatim(
                $"{line.LineNo}. {_shell.Text(Part(line))}")));
        }
        _detail.AddChild(KitText.Make(
            TextStyle.Caption,
            () => L.Admin.Ledger.Pairs,
            false));
        // One row per asset pair, named after the asset, listing the line numbers on each side.
        foreach (var pair in opened.Pairs)
        {
            var row = Hint(() => L.Admin.Ledger.Pair(
                pair.Asset,
                Numbers(pair.From),
                Numbers(pair.To)));
            row.Name = $"Pair {pair.Asset}";
            _detail.AddChild(row);
        }
        _detail.AddChild(KitText.Make(
            TextStyle.Caption,
            () => L.Admin.Ledger.Provenance,
            false));
        var tree = new VBoxContainer
        {
            Name = "Provenance",
            ThemeTypeVariation = Variations.GapHair,
        };
        // The "no parents" hint appears only when there are no parents and nothing was cut off;
        // otherwise the root node itself is drawn at depth 0 with its ancestors beneath.
        if (opened.Provenance.Parents.Count == 0 && !opened.Provenance.Truncated)
        {
            tree.AddChild(Hint(() => L.Admin.Ledger.NoParents));
        }
        else
        {
            tree.AddChild(ProvenanceRow(opened.Provenance, 0));
        }
        _detail.AddChild(tree);
        // Metadata of two characters or fewer is not shown.
        if (transaction.Metadata is { Length: > 2 } metadata)
        {
            var meta = KitText.Make(
                TextStyle.Mono,
                () => L.Admin.Ledger.Metadata(metadata),
                true);
            meta.Name = "Metadata";
            _detail.AddChild(meta);
        }
        _detail.AddChild(Hint(() => L.Admin.Ledger.FixLater));
        _detail.AddChild(KitDivider.Horizontal());
    }

    /// <summary>
    /// Uses invariant culture so line numbers read the same in every locale; for example [1, 3]
    /// gives "1, 3", and an empty list gives the localized "none" text.
    /// </summary>
    string Numbers(IReadOnlyList<int> lines) =>
        lines.Count == 0
            ? _shell.Text(L.Admin.Ledger.PairNone)
            : string.Join(", ", System.Linq.Enumerable.Select(
                lines,
                line => line.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Recursive: each parent is drawn one level deeper under a "Parents" box, and recursion ends
    /// at nodes without parents. TryAdd keeps the first row when an id appears more than once in
    /// the tree.
    /// </summary>
    Control ProvenanceRow(ProvenanceNode node, int depth)
    {
        var root = new VBoxContainer
        {
            Name = $"Node {node.Id}",
            ThemeTypeVariation = Variations.GapHair,
        };
        TreeNodes.TryAdd(node.Id, root);
        var row = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        row.AddChild(new Control { CustomMinimumSize = new Vector2(depth * IndentPx, 0) });
        var children = new VBoxContainer
        {
            Name = "Parents",
            ThemeTypeVariation = Variations.GapHair,
        };
        // Only nodes with parents get a fold button. Parents start visible with a down chevron,
        // and each press flips visibility and the icon.
        if (node.Parents.Count > 0)
        {
            var toggle = new Button
            {
                Name = "Fold",
                Flat = true,
                Icon = Icons.Get(Icon.ChevronDown, 16),
                FocusMode = Control.FocusModeEnum.All,
            };
            toggle.Pressed += () =>
            {
                children.Visible = !children.Visible;
                toggle.Icon = Icons.Get(
                    children.Visible ? Icon.ChevronUp : Icon.ChevronDown,
                    16);
            };
            row.AddChild(toggle);
        }
        var text = KitText.Make(TextStyle.Body, () => NodeText(node), true);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Repeated or truncated nodes are drawn in the secondary text colour.
        if (node.Repeated || node.Truncated)
        {
            text.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        }
        row.AddChild(text);
        root.AddChild(row);
        foreach (var parent in node.Parents)
        {
            children.AddChild(ProvenanceRow(parent, depth + 1));
        }
        root.AddChild(children);
        return root;
    }

    /// <summary>
    /// Picks one of three messages: kind and time when both exist, kind alone when there is no
    /// time, otherwise the missing-node message, so a node with a time but no kind counts as
    /// missing. Repeated and truncated markers are then appended, each after a middle dot.
    /// </summary>
    UiText NodeText(ProvenanceNode node)
    {
        var msg = node.Kind is { } kind && node.Ut is { } at
            ? L.Admin.Ledger.NodeAt(node.Id, kind, System.DateTimeOffset.FromUnixTimeMilliseconds(at))
            : node.Kind is { } only
                ? L.Admin.Ledger.Node(node.Id, only)
                : L.Admin.Ledger.NodeMissing(node.Id);
        var text = _shell.Text(msg);
        if (node.Repeated)
        {
            text += " · " + _shell.Text(L.Admin.Ledger.Repeated);
        }
        if (node.Truncated)
        {
            text += " · " + _shell.Text(L.Admin.Ledger.Truncated);
        }
        return UiText.Verbatim(text);
    }
}
