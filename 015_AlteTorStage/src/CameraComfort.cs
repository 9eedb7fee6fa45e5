namespace AlteTor.Stage;

/// <summary>
/// How gently the orbit camera answers the pointer: eased rather than snapped, bounded to a
/// maximum turn and zoom rate, over a comfortable field of view.
/// </summary>
public sealed record CameraComfort
{
    /// <summary>The fields of view offered (degrees, horizontal).</summary>
    public static IReadOnlyList<int> FieldsOfView { get; } = [60, 65, 70, 75, 80, 85, 90];

    /// <summary>The default comfort.</summary>
    public static CameraComfort Default { get; } = new();

    /// <summary>How gently the camera eases towards what is asked of it.</summary>
    public CameraSmoothing Smoothing { get; init; } = CameraSmoothing.Standard;

    /// <summary>The fastest the camera may turn or zoom.</summary>
    public CameraSpeed MaximumSpeed { get; init; } = CameraSpeed.Unlimited;

    /// <summary>The horizontal field of view, in degrees.</summary>
    public int FieldOfView { get; init; } = 80;

    /// <summary>The vertical field of view the horizontal one gives a 16:9 frame, in degrees.</summary>
    public double VerticalFieldOfView =>
        2.0 * Math.Atan(Math.Tan(FieldOfView * Math.PI / 360.0) * 9.0 / 16.0) * 180.0 / Math.PI;

    /// <summary>The exponential ease rate per second, infinite when nothing is eased.</summary>
    public double EaseRate => Smoothing switch
    {
        CameraSmoothing.None => double.PositiveInfinity,
        CameraSmoothing.Light => 18,
        CameraSmoothing.Strong => 4.5,
        _ => 9.0,
    };

    /// <summary>How far the camera may turn per second; infinite when unlimited.</summary>
    public double TurnLimit => Limits.Turn;

    /// <summary>How far the camera may zoom per second; infinite when unlimited.</summary>
    public double ZoomLimit => Limits.Zoom;

    /// <summary>How long a flight takes, in seconds.</summary>
    public double FlightSeconds => Limits.Flight;

    /// <summary>
    /// Any speed other than Moderate or Slow, Unlimited included, leaves turn and zoom unbounded
    /// but still fixes a flight at 1.1 seconds. Slower settings stretch flights to 1.6 and 2.2
    /// seconds. One switch holds all three numbers for a speed, so TurnLimit, ZoomLimit and
    /// FlightSeconds always come from the same row.
    /// </summary>
    private (double Turn, double Zoom, double Flight) Limits => MaximumSpeed switch
    {
        CameraSpeed.Moderate => (2.0, 3.0, 1.6),
        CameraSpeed.Slow => (1.0, 1.5, 2.2),
        _ => (double.PositiveInfinity, double.PositiveInfinity, 1.1),
    };
}
