namespace AlteTor.App.GameData;
/// <summary>A catalogued item rendered as its name and its reading of it.</summary>
/// <param name="Item">The item's running game name.</param>
/// <param name="Qty">The reading the running game's own text rounds to.</param>
public sealed record CatalogAmount(string Item, double Qty);
