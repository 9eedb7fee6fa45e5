using System.Globalization;
namespace AlteTor.App.Harness;
/// <summary>
/// The three things a screen switch can leak where a viewer cannot reach
/// them: a widget node the window lost track of, an object still registered with
/// the memory pool, and a subscription whose owner is gone. Zero growth of each is
/// the only healthy reading; measure before and after the switches.
/// </summary>
public readonly record struct LeakSnapshot(long OrphanNodes, long Objects, long Subscriptions)
{
    /// <summary>The leaks visible between <paramref name="before"/> and this reading.</summary>
    public IReadOnlyList<string> LeaksSince(LeakSnapshot before)
    {
        var leaks = new List<string>();
        Add(leaks, OrphanNodes - before.OrphanNodes, "orphan node", "orphan nodes");
        Add(leaks, Objects - before.Objects, "object", "objects");
        Add(leaks, Subscriptions - before.Subscriptions, "subscription still alive", "subscriptions still alive");
        return leaks;
    }
    private static void Add(List<string> leaks, long grew, string one, string many)
    {
        // Only growth is reported. A counter that dropped is silent and does not offset growth in
        // another, so an empty list means nothing grew.
        if (grew > 0)
        {
            // The fixed culture keeps the wording the same on every machine: a growth of 1 reads
            // "1 object" and 3 reads "3 objects".
            leaks.Add(string.Create(CultureInfo.InvariantCulture, $"{grew} {(grew == 1 ? one : many)}"));
        }
    }
}
