using AlteTor.Localization;
using AlteTor.Stage.Placeholder;
using AlteTor.Universe;
namespace AlteTor.Game.Stage;

/// <summary>Turns the values of the stage into catalog parameters.</summary>
public static class StageText
{
    /// <summary>The kind of a body</summary>
    public static Msg KindOf(PlaceholderBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Rocky moons read as Moon. Any kind not listed, including undefined values, reads as
        // IceGiant.
        return body.Kind switch
        {
            BodyKind.Rocky => body.IsMoon ? L.Stage.Kind.Moon : L.Stage.Kind.Rocky,
            BodyKind.Terran => L.Stage.Kind.Terran,
            BodyKind.Desert => L.Stage.Kind.Desert,
            BodyKind.Ice => L.Stage.Kind.Ice,
            BodyKind.GasGiant => L.Stage.Kind.GasGiant,
            _ => L.Stage.Kind.IceGiant,
        };
    }

    /// <summary>The size of a body</summary>
    public static Msg Radius(double metres) => L.Units.Km(Math.Round(metres / 1000d));

    /// <summary>The distance from its parent</summary>
    public static Msg Orbit(PlaceholderBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        return body.IsMoon
            ? L.Units.Km(Math.Round(body.OrbitRadiusM / 1000d / 100d) * 100d)
            : L.Units.Au(Math.Round(body.OrbitRadiusM / Units.MetersPerAstronomicalUnit, 2));
    }

    /// <summary>The length of a year, in days or hours</summary>
    public static Msg Period(double seconds)
    {
        var hours = seconds / 3600d;
        // Below 72 hours the hours show with one decimal. Longer periods show whole days, e.g.
        // 31,557,600 s gives 365 days.
        return hours < 72d ? L.Units.Hours(Math.Round(hours, 1)) : L.Units.Days(Math.Round(hours / 24d));
    }
}
