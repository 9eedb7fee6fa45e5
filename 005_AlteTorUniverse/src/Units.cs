namespace AlteTor.Universe;

// Converts the BODY contract's bodies (FORMATS/body-model.md) — light years,
// astronomical units and kilometres — into the metres the kernel speaks.
//
// THE EXPLICIT STEP body-model.md §2.3 mandates.
public static class Units
{
    // The astronomical unit, exactly.
    public const double MetersPerAstronomicalUnit = 149_597_870_700.0;

    // 9 460 730 472 580 800 metres; exact, light in vacuum.
    public const double MetersPerLightYear = 9_460_730_472_580_800.0;

    public const double MetersPerKilometer = 1_000.0;

    /// <summary>
    /// One light year already exceeds 2^53 metres, so at that scale a double resolves positions
    /// only to a few metres.
    /// </summary>
    public static double LightYearsToMeters(double lightYears) => lightYears * MetersPerLightYear;

    public static double AstronomicalUnitsToMeters(double au) => au * MetersPerAstronomicalUnit;

    public static double KilometersToMeters(double km) => km * MetersPerKilometer;
}
