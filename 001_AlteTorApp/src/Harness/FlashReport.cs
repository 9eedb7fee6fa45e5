namespace AlteTor.App.Harness;

/// <summary>
/// The flashes per second in the worst one-second stretch [§A8.2.4]: <paramref name="General"/> in
/// luminance, <paramref name="Red"/> in saturated red. Two counting frames make one flash.
/// </summary>
public readonly record struct FlashReport(double General, double Red);
