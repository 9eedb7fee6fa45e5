/*
 * Formats an entity reference as kind name, colon and id, and parses that text back by matching
 * the prefix against each kind's name.
 */
namespace AlteTor.Domain;

public readonly record struct EntityRef(EntityKind Kind, string Id)
{
    public override string ToString() => $"{Name(Kind)}:{Id}";

    public static bool TryParse(string? text, out EntityRef entity)
    {
        entity = default;
        // Null text yields -1, which the next check rejects along with a leading or trailing
        // colon.
        var separator = text?.IndexOf(':', StringComparison.Ordinal) ?? -1;
        if (text is null || separator <= 0 || separator == text.Length - 1) return false;
        var id = text[(separator + 1)..];
        // The id may hold no second colon and no edge whitespace, so "ship: 7" fails.
        if (id.Contains(':', StringComparison.Ordinal) || id.Trim().Length != id.Length) return false;
        foreach (var kind in Enum.GetValues<EntityKind>())
            if (string.Equals(Name(kind), text[..separator], StringComparison.Ordinal)) { entity = new EntityRef(kind, id); return true; }
        return false;
    }

    /// <summary>
    /// Throws for values outside the eight named members, such as a cast integer.
    /// </summary>
    private static string Name(EntityKind kind) => kind switch
    {
        EntityKind.System => "system", EntityKind.Body => "body", EntityKind.Station => "station",
        EntityKind.Base => "base", EntityKind.Ship => "ship", EntityKind.Route => "route",
        EntityKind.Battle => "battle", EntityKind.Exchange => "exchange", _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };
}

public enum EntityKind { System, Body, Station, Base, Ship, Route, Battle, Exchange }
