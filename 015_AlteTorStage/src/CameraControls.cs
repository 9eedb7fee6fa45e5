namespace AlteTor.Stage;

/// <summary>
/// How hard the pointer turns, zooms and pans the orbit camera, and which direction each moves.
/// </summary>
/// <remarks>
/// A sensitivity scales its gesture; an invert flips its axis.
/// </remarks>
public sealed record CameraControls
{
    /// <summary>The sensitivities offered.</summary>
    public static IReadOnlyList<double> Sensitivities { get; } = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0];

    /// <summary>The default controls.</summary>
    public static CameraControls Default { get; } = new();

    /// <summary>How hard the pointer turns the orbit.</summary>
    public double Orbit { get; init; } = 1.0;

    /// <summary>How hard the pointer pans the view.</summary>
    public double Pan { get; init; } = 1.0;

    /// <summary>How hard the wheel, keys and pinch zoom.</summary>
    public double Zoom { get; init; } = 1.0;

    /// <summary>Whether the vertical drag direction is inverted.</summary>
    public bool InvertVertical { get; init; }

    /// <summary>Whether the horizontal drag direction is inverted.</summary>
    public bool InvertHorizontal { get; init; }

    /// <summary>Whether the wheel pulls away rather than pushes in.</summary>
    public bool InvertWheel { get; init; }

    /// <summary>Whether a wheel notch moves the eye toward its target, given the wheel's direction.</summary>
    public bool WheelZoomsIn(bool wheelUp) => wheelUp != InvertWheel;
}
