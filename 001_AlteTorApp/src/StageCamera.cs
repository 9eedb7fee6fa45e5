using AlteTor.Stage;

namespace AlteTor.App;

/// <summary>The stage's physical pixel grid — the window coordinates the page speaks in.</summary>
public readonly record struct PixelSize(int Width, int Height);

/// <summary>A position on the pixel grid. Signed, as the stage's own points are (§14.2.5).</summary>
public readonly record struct PixelPoint(int X, int Y);

/// <summary>A camera view: a yaw, a pitch, and a distance as multiples of the body's drawn
/// radius (§14.2.5).</summary>
public readonly record struct StageCameraView(double YawDegrees, double PitchDegrees, double DistanceRadii);
