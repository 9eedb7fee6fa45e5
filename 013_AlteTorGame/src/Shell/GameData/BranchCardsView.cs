using System.Collections.Generic;
using AlteTor.Api.GameData;
using AlteTor.App.GameData;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.GameData;

/// <summary>
/// The branch library: one card per branch the server named. It redraws only when the store
/// hands it a new view. "No branches here yet" is its own answer, not a list that failed to load.
/// </summary>
public sealed partial class BranchCardsView : VBoxContainer
{
    public const float CardWidth = 300;

    private readonly ShellContext _shell;
    private readonly GameDataStore _data;
    private readonly Reactor _reactor;
    private Effect? _follow;
    private BranchesView? _shown;

    /// <summary>
    /// Branch id to its card. Cleared on every redraw and filled when the list is ready.
    /// </summary>
    public Dictionary<string, Control> Cards { get; } = [];

    public BranchCardsView(ShellContext shell, GameDataStore data, Reactor reactor)
    {
        _shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
        _data = data ?? throw new System.ArgumentNullException(nameof(data));
        _reactor = reactor ?? throw new System.ArgumentNullException(nameof(reactor));

        Name = "Branches";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        TreeEntered += () =>
        {
            // Subscribed on entering the tree and disposed on leaving it, so a detached panel does
            // not redraw. Re-entering subscribes again and reopens the list.
            _follow = _reactor.Effect(Sync);
            _data.OpenBranchesAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public override void _Ready() => Sync();

    private string Locale => _shell.Localizer.Locale;

    /// <summary>Shows what the library holds, or nothing when it already shows that.</summary>
    private void Sync()
    {
        var view = _data.Branches.Value;
        // Compared by reference: only a new view object from the store redraws, even one equal in
        // content, and a repeat call with the same object is a no-op.
        if (ReferenceEquals(view, _shown)) return;
        _shown = view;

        foreach (var child in GetChildren())
        {
            // Removed before QueueFree because freeing is deferred to the end of the frame.
            // Otherwise the old children would sit beside the new ones, and Godot would rename
            // clashing sibling names such as "Error" or "Loading".
            RemoveChild(child);
            child.QueueFree();
        }
        Cards.Clear();

        // A refusal that left a list behind is a retry, named here; one that left none is the
        // library's whole answer.
        if (view.Error is { } error)
            AddChild(new KitAlert(
                view.Cards.Count > 0 ? AlertKind.Warning : AlertKind.Error,
                () => L.Errors.ForCode(error.Code),
                action: (() => L.Common.Retry, () => _data.OpenBranchesAsync()))
                { Name = "Error" });

        // Any alert is added first, so a loading spinner or the cards appear below it.
        switch (view.Load)
        {
            case GameDataLoad.Idle or GameDataLoad.Loading:
                AddChild(new KitSpinner { Name = "Loading" });
                return;
            case GameDataLoad.Ready when view.Cards.Count == 0:
                var empty = KitText.Make(TextStyle.Body, () => L.Branches.Empty, wrap: true);
                empty.Name = "Empty";
                AddChild(empty);
                return;
            case GameDataLoad.Ready:
                var cards = new HFlowContainer
                {
                    Name = "Cards",
                    ThemeTypeVariation = Variations.FlowGap,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                };
                AddChild(cards);
                foreach (var card in view.Cards)
                {
                    var panel = Card(card);
                    // With a duplicate id, the later panel replaces the earlier one in Cards, but
                    // both panels are still shown.
                    Cards[card.Id] = panel;
                    cards.AddChild(panel);
                }
                return;
        }
        // Failed shows only its alert above.
    }

    /// <summary>
    /// One branch, read-only: its name, stage, buildings, ship, stock, food and sentence.
    /// </summary>
    private PanelContainer Card(BranchCard card)
    {
        var panel = new PanelContainer
        {
            Name = $"Card {card.Id}",
            ThemeTypeVariation = Variations.PanelPlate,
            CustomMinimumSize = new Vector2(CardWidth, 0),
        };
        var fields = new VBoxContainer { ThemeTypeVariation = Variations.GapSm };
        panel.AddChild(fields);

        fields.AddChild(Named("Name", TextStyle.Heading, () => Verbatim(card.Name)));
        fields.AddChild(Hint("Stage", () => BranchCardTexts.Stage(card, Locale)));

        fields.AddChild(KitText.Make(TextStyle.Label, () => L.Branches.Buildings, false));
        // The number of lines is fixed when the card is built, and each label reads its own line
        // through the function by index.
        for (int i = 0, n = BranchCardTexts.Buildings(card, Locale).Count; i < n; i++)
        {
            // Copied per iteration because the loop's i is one variable shared by every lambda.
            // Without the copy each label would index with the final value, n.
            int line = i;
            fields.AddChild(Named($"Building {line}", TextStyle.Body,
                () => BranchCardTexts.Buildings(card, Locale)[line]));
        }

        fields.AddChild(Named("Ship", TextStyle.Body, () => BranchCardTexts.Ship(card, Locale)));

        fields.AddChild(KitText.Make(TextStyle.Label, () => L.Branches.Stock, false));
        for (int i = 0, n = BranchCardTexts.Stock(card, Locale).Count; i < n; i++)
        {
            int line = i;
            fields.AddChild(Named($"Stock {line}", TextStyle.Body,
                () => BranchCardTexts.Stock(card, Locale)[line]));
        }

        fields.AddChild(KitText.Make(TextStyle.Label, () => L.Branches.Food, false));
        fields.AddChild(Named("Food", TextStyle.Body, () => Verbatim(card.Food)));

        fields.AddChild(KitDivider.Horizontal());
        fields.AddChild(Hint("Sentence", () => Verbatim(card.Sentence)));
        return panel;
    }

    /// <summary>
    /// A name the world's authors wrote, in the shell's current language.
    /// </summary>
    private UiText Verbatim(AlteTor.Api.GameData.LocalizedName name) =>
        UiText.Verbatim(name.In(Locale));

    private static Label Named(string name, TextStyle style, System.Func<UiText> text)
    {
        var label = KitText.Make(style, text, wrap: true);
        label.Name = name;
        return label;
    }

    private static Label Hint(string name, System.Func<UiText> text)
    {
        var label = Named(name, TextStyle.Label, text);
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }
}
