/*
 * Turns the catalog's coded strings for item kinds, storage and building kinds into localized
 * messages, and shortens content hashes for display.
 */
using AlteTor.Localization;

using L = AlteTor.Localization.L;

namespace AlteTor.App.GameData;

/// <summary>The catalog's coded values, as text of its own.</summary>
public static class CatalogTexts
{
    /// <summary>
    /// Codes match ordinally and case-sensitively, so "Raw" or an unknown kind gives null, leaving
    /// the fallback to the caller.
    /// </summary>
    public static Msg? ItemKind(string kind) => kind switch
    {
        "raw" => L.Catalog.Kind.Raw,
        "processed" => L.Catalog.Kind.Processed,
        "component" => L.Catalog.Kind.Component,
        "equipment" => L.Catalog.Kind.Equipment,
        "consumer" => L.Catalog.Kind.Consumer,
        "food" => L.Catalog.Kind.Food,
        "byproduct" => L.Catalog.Kind.Byproduct,
        "waste" => L.Catalog.Kind.Waste,
        "shipModule" => L.Catalog.Kind.ShipModule,
        _ => null
    };

    /// <summary>
    /// Any code outside these four storage classes, including "", yields null.
    /// </summary>
    public static Msg? Storage(string storage) => storage switch
    {
        "bulk" => L.Catalog.Storage.Bulk,
        "general" => L.Catalog.Storage.General,
        "liquid" => L.Catalog.Storage.Liquid,
        "gas" => L.Catalog.Storage.Gas,
        _ => null
    };

    /// <summary>
    /// Returns null for unlisted codes, such as the empty kind of a building that has none.
    /// </summary>
    public static Msg? BuildingKind(string kind) => kind switch
    {
        "extraction" => L.Catalog.BuildingKind.Extraction,
        "fabrication" => L.Catalog.BuildingKind.Fabrication,
        "logistics" => L.Catalog.BuildingKind.Logistics,
        "power" => L.Catalog.BuildingKind.Power,
        "exchange" => L.Catalog.BuildingKind.Exchange,
        "farm" => L.Catalog.BuildingKind.Farm,
        "shipyard" => L.Catalog.BuildingKind.Shipyard,
        "station" => L.Catalog.BuildingKind.Station,
        "processing" => L.Catalog.BuildingKind.Processing,
        "storage" => L.Catalog.BuildingKind.Storage,
        "housing" => L.Catalog.BuildingKind.Housing,
        _ => null
    };

    /// <summary>First eight letters of a content hash, for plain eyes.</summary>
    public static string ShortHash(string hash)
    {
        ArgumentNullException.ThrowIfNull(hash);
        // A hash of eight or fewer characters comes back as is; "abcdef0123" becomes "abcdef01".
        return hash.Length <= 8 ? hash : hash[..8];
    }
}
