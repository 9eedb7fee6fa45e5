namespace AlteTor.Universe;

public static class BodyEnvironment
{
    /// <summary>Minimum body radius for a per-body hex grid. Sub-200 km bodies are
    /// rendered as an anchor pip only (v6.7) — a hex grid carries no information
    /// there and would exist only for dot-size postage stamps.</summary>
    public const double HexMinRadiusKm = 200.0;

    /// <summary>True when this class drills into a per-body hex grid, i.e. every class
    /// except Minor and Gas. Derived in one place so the dive gate and the namer’s
    /// class table can never disagree.</summary>
    public static bool HasHexGrid(EnvironmentClass environment)
        => environment is not (EnvironmentClass.Minor or EnvironmentClass.Gas);

    /// <summary>Classify a legal body. Precedence: BeltBody or small radius → Minor;
    /// Gas type → Gas; the Garden *exact* band; the Fertile envelope; Airless; Ice;
    /// else Hostile. The Fertile envelope is a strict superset of the Garden
    /// constraints, so checking Garden before Fertile is what isolates the extra
    /// atmospheric count the market split-off story attaches to Garden.</summary>
    public static EnvironmentClass Of(in EnvironmentInput body)
    {
        // Checked first, so a belt body or one under 200 km is Minor even when Gas type; exactly
        // 200 passes on.
        if (body.BeltBody || body.RadiusKm < HexMinRadiusKm)
            return EnvironmentClass.Minor;
        if (body.Type == PlanetType.Gas)
            return EnvironmentClass.Gas;

        // Shared Ocean/N2O2 envelope with no pressure bound, so Fertile accepts any pressure.
        bool pattern = body.Type == PlanetType.Ocean
            && body.Atmosphere == Atmosphere.N2O2
            && body.Tsurf is >= 260 and <= 315
            && body.Gravity is >= 0.5 and <= 1.5;

        // Narrower than the envelope: Tsurf 305 or Gravity 1.3 misses Garden and lands in Fertile.
        if (pattern
            && body.Tsurf is >= 275 and <= 300
            && body.Pressure is >= 0.8 and <= 1.5
            && body.Gravity is >= 0.8 and <= 1.2
            && body.StarClass is StarClass.G or StarClass.K)
            return EnvironmentClass.Garden;
        if (pattern)
            return EnvironmentClass.Fertile;

        // Belt type reaches here only with BeltBody false and radius at least 200.
        if (body.Type is PlanetType.Rocky or PlanetType.Belt
            && body.Pressure <= 0.1
            && body.Tsurf is >= 80 and <= 450)
            return EnvironmentClass.Airless;

        // No temperature bound; Ice above 1.5 pressure ends as Hostile.
        if (body.Type == PlanetType.Ice && body.Pressure <= 1.5)
            return EnvironmentClass.Icy;

        return EnvironmentClass.Hostile;
    }
}
