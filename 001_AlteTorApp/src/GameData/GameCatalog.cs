/*
 * Immutable record types for catalog items, recipes and buildings, each keyed by a string Id with
 * a LocalizedName, compared by value like all C# records.
 */
using System.Collections.Generic;
using AlteTor.Api.GameData;

namespace AlteTor.App.GameData
{
    public sealed record CatalogItem(string Id, LocalizedName Name, string Kind, string Storage, bool Tonnes, double MassT, double VolumeM3, bool Final);

    /// <summary>
    /// DurationH is nullable, so a recipe may have no duration at all.
    /// </summary>
    public sealed record CatalogRecipe(string Id, LocalizedName Name, string Building, double? DurationH,
        IReadOnlyList<CatalogAmount> Inputs, IReadOnlyList<CatalogAmount> Outputs, double EnergyMWh);

    public sealed record CatalogBuilding(string Id, LocalizedName Name, string Kind, int Slots, int Operators,
        int Technicians, double PowerMW, bool Premium);
}
