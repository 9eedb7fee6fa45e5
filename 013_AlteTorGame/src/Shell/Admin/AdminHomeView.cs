using System;
using System.Collections.Generic;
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

/// <summary>
/// The Team home page: three fixed blocks over <see cref="HomeView"/> — alerts, queues, numbers —
/// in that order; an item that is not ready shows dimmed with its reason. Clicking an item whose
/// surface exists opens it; the others are inert text. One read when shown; a poll reads it again
/// while shown.
/// </summary>
public sealed partial class AdminHomeView : VBoxContainer
{
    readonly AdminHome _home;
    readonly Reactor _reactor;
    readonly Action<AdminHomeItem> _open;
    readonly VBoxContainer _rows;
    Effect? _follow;
    HomeView? _shown;
    readonly Dictionary<string, Control> _items = new();

    /// <param name="open">Open one item's surface now (its window, or the switch for trust).</param>
    public AdminHomeView(AdminHome home, Reactor reactor, Action<AdminHomeItem> open)
    {
        _home = home ?? throw new ArgumentNullException(nameof(home));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        _open = open ?? throw new ArgumentNullException(nameof(open));
        Name = "Home";
        ThemeTypeVariation = Variations.GapSm;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _rows = new VBoxContainer { Name = "Blocks", ThemeTypeVariation = Variations.GapSm };
        AddChild(_rows);

        // While shown, the page is read again on each tick.
        var poll = new Godot.Timer { Name = "Poll", WaitTime = 5, Autostart = true };
        // Ticks every 5 seconds from entering the tree; a page in the tree but not visible reads
        // nothing.
        poll.Timeout += () => { if (IsVisibleInTree()) _home.ReadAsync(); };
        AddChild(poll);

        TreeEntered += () =>
        {
            // A new effect on each entry and disposed on exit, so re-entering never stacks two.
            _follow = _reactor.Effect(Sync);
            // The first read starts on entry rather than waiting for the first tick.
            _home.ReadAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    /// <summary>Each built item, under its kind.</summary>
    public IReadOnlyDictionary<string, Control> Items => _items;

    /// <summary>The rule line under the numbers, once read.</summary>
    public Label? Rule { get; private set; }

    /// <summary>The built block names, in view order.</summary>
    public IReadOnlyList<string> Blocks
    {
        get
        {
            var names = new List<string>();
            foreach (Node child in _rows.GetChildren())
                if (child is VBoxContainer block) names.Add(block.Name);
            return names;
        }
    }

    /// <summary>
    /// Builds from the current view at once; a later Sync with the same view instance is a no-op.
    /// </summary>
    public override void _Ready() => Sync();

    void Sync()
    {
        HomeView view = _home.View.Value;
        // Only a new view instance rebuilds; everything is torn down and built again, not patched.
        if (ReferenceEquals(view, _shown)) return;
        _shown = view;

        foreach (Node child in _rows.GetChildren())
        {
            // Removed before QueueFree: the freeing is deferred, and the old children must not
            // stay among the new rows or in Blocks.
            _rows.RemoveChild(child);
            child.QueueFree();
        }
        _items.Clear();
        Rule = null;

        // The error shows above any content, so a failed read can still sit over an earlier
        // snapshot.
        if (view.Error is { } error)
            _rows.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code)) { Name = "Error" });

        AdminHomeSnapshot? home = view.Home;
        if (home is null)
        {
            // Without a snapshot, a spinner shows only while loading; in any other state only the
            // error, if any, is left.
            if (view.Load is AdminLoad.Idle or AdminLoad.Loading)
                _rows.AddChild(new KitSpinner { Name = "Loading" });
            return;
        }

        Block("Alerts", L.Admin.Home.Alerts, view.In(AdminHomeBlock.Alerts));
        Block("Queues", L.Admin.Home.Queues, view.In(AdminHomeBlock.Queues));
        // The rule line goes inside the Numbers block, so Blocks still lists only the three names.
        VBoxContainer numbers = Block("Numbers", L.Admin.Home.Numbers, view.In(AdminHomeBlock.Numbers));
        Msg rule = AdminHomeItems.Rule(home.Rule);
        Rule = KitText.Make(TextStyle.Caption, () => rule, true);
        Rule.Name = "Rule";
        numbers.AddChild(Rule);
    }

    VBoxContainer Block(string name, Msg title, IReadOnlyList<AdminHomeItem> items)
    {
        var block = new VBoxContainer { Name = name, ThemeTypeVariation = Variations.GapXs };
        var heading = KitText.Make(TextStyle.Heading, () => title);
        heading.Name = "Title";
        block.AddChild(heading);
        foreach (AdminHomeItem item in items)
        {
            Control row = Row(item);
            row.Name = "Item_" + item.Kind;
            // Keyed by kind: a repeated kind replaces the entry here, though both rows stay in the
            // block.
            _items[item.Kind] = row;
            block.AddChild(row);
        }
        _rows.AddChild(block);
        return block;
    }

    Control Row(AdminHomeItem item)
    {
        // A row that is not ready never opens anything; without a refusal it shows the Unavailable
        // text.
        if (item.State != AdminHomeItemState.Shown)
            return Dimmed(AdminHomeItems.Name(item), AdminHomeItems.Refusal(item) ?? L.Admin.Home.Unavailable);

        Msg line = AdminHomeItems.Line(item);
        bool opens = AdminHomeItems.PanelOf(item.Kind) is not null;
        // Only attention items in the Alerts block become alerts: urgent ones as errors, the rest
        // as warnings, with an Open action only when a surface exists.
        if (item.Attention && item.Block == AdminHomeBlock.Alerts)
        {
            var kind = AdminHomeItems.Urgent(item) ? AlertKind.Error : AlertKind.Warning;
            (Func<UiText>, Action)? action = opens ? (() => L.Admin.Home.Open, () => _open(item)) : null;
            return new KitAlert(kind, () => line, action);
        }
        // A row that is not an alert still opens its surface, as a plain link.
        if (opens)
            return new KitLink(() => line, action: () => _open(item));

        return KitText.Make(TextStyle.Caption, () => line, true);
    }

    static HBoxContainer Dimmed(Msg name, Msg reason)
    {
        // Pass lets mouse events go on to the parents instead of stopping at the row.
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        Label label = KitText.Make(TextStyle.Caption, () => name);
        label.Name = "Name";
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        label.AddThemeColorOverride("font_color", GamePalette.TextMuted);
        row.AddChild(label);
        Label why = KitText.Make(TextStyle.Caption, () => reason);
        why.Name = "Reason";
        why.HorizontalAlignment = HorizontalAlignment.Right;
        // The reason is shown whole, never cut short.
        why.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        why.AddThemeColorOverride("font_color", GamePalette.TextMuted);
        row.AddChild(why);
        return row;
    }
}
