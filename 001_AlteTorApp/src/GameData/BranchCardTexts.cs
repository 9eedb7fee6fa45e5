using AlteTor.Api.GameData;
using AlteTor.Localization;
namespace AlteTor.App.GameData;
/// <summary>
/// The reading of a branch card's detail lines. The card itself is the shared
/// definition's; how the player reads it arrives per locale like every other
/// description in the game.
/// </summary>
public static class BranchCardTexts
{
    /// <summary>The tier shown on the card, as the running game words it.</summary>
    public static Msg Stage(BranchCard card, string locale)
    {
        ArgumentNullException.ThrowIfNull(card);
        return L.Branches.Stage(card.Stage.In(locale));
    }
    /// <summary>Every building the card lists, as running game names.</summary>
    public static IReadOnlyList<Msg> Buildings(BranchCard card, string locale)
    {
        ArgumentNullException.ThrowIfNull(card);
        var lines = new List<Msg>();
        // One line per listed building, in the card's order, each carrying its count.
        lines.AddRange(card.Buildings.Select(building => L.Branches.Building(
            building.Count,
            building.Name.In(locale))));
        return lines;
    }
    /// <summary>The ship the card lists, as the running game names it.</summary>
    public static Msg Ship(BranchCard card, string locale)
    {
        ArgumentNullException.ThrowIfNull(card);
        return L.Branches.Ship(card.Ship.Name.In(locale));
    }
    /// <summary>The goods the card lists, as running game names.</summary>
    public static IReadOnlyList<Msg> Stock(BranchCard card, string locale)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Empty stock still yields one line, StockNone, whereas a card with no buildings yields an
        // empty list.
        if (card.StarterStock.Count == 0)
        {
            return [L.Branches.StockNone];
        }
        var lines = new List<Msg>();
        // The Tonnes flag alone picks the wording, and the quantity is passed on unchanged either
        // way.
        lines.AddRange(card.StarterStock.Select(stock => stock.Tonnes
            ? L.Branches.StockTonnes(stock.Quantity, stock.Name.In(locale))
            : L.Branches.StockUnits(stock.Quantity, stock.Name.In(locale))));
        return lines;
    }
}
