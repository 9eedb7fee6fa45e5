using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// Squeezes a planet's orbits and diameters toward the layout of a <see cref="SystemDisplay"/>, and
/// relaxes back to the truth as the eye nears a body. Within <see cref="TrueWithinRadii"/> of a body's
/// radius the drawing is true about that body; beyond <see cref="DisplayBeyondRadii"/> it follows the
/// display's layout, with a smooth blend between. Far from the system, beyond
/// <see cref="TrueBeyondSystemRadii"/> radii of the system curve, the truth returns as well.
///
/// Bodies, the star included, are visited smallest first, and each takes its share of the
/// relaxation that remains.
/// </summary>
public sealed class ZoomSpace
{
    /// <summary>The map is the identity inside this many true radii of a body.</summary>
    public const double TrueWithinRadii = 10.0;

    /// <summary>Distortion reaches its full amount at this many true radii of a body.</summary>
    public const double DisplayBeyondRadii = 100.0;

    /// <summary>The level-wide layout applies in full within this many radii of the system curve.</summary>
    public const double DisplayWithinSystemRadii = 30.0;

    /// <summary>Beyond this many radii of the system curve the drawing is true again.</summary>
    public const double TrueBeyondSystemRadii = 1000.0;
    /// <summary>
    /// Set once at construction; every update compresses through this layout.
    /// </summary>
    private readonly SystemDisplay _display;
    private readonly double _starRadius;
    /// <summary>
    /// Body indices ordered by radius, smallest first, with -1 standing for the star.
    /// </summary>
    private readonly int[] _bySphereSize;
    private readonly Double3[] _truth;
    private readonly Double3[] _compressed;

    /// <param name="starRadiusM">The radius of the drawn star.</param>
    public ZoomSpace(SystemDisplay display, double starRadiusM)
    {
        ArgumentNullException.ThrowIfNull(display);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(starRadiusM);
        _display = display;
        _starRadius = starRadiusM;
        int count = display.Bodies.Count;
        _truth = new Double3[count];
        _compressed = new Double3[count];
        // One slot more than there are bodies: the star takes the value -1.
        _bySphereSize = new int[count + 1];
        for (int index = 0; index < _bySphereSize.Length; ++index)
            _bySphereSize[index] = index - 1;
        // Array.Sort is not stable, so equal radii fall back to index order and the visiting order
        // is the same on every run.
        Array.Sort(_bySphereSize, (first, second) =>
        {
            int bySize = RadiusOf(first).CompareTo(RadiusOf(second));
            return bySize != 0 ? bySize : first.CompareTo(second);
        });
    }

    /// <summary>
    /// The blended relaxation factor of the last update. Presentation consumers may use this to
    /// distinguish a universal display transit from ordinary proximity relaxation without giving
    /// gameplay code access to the internal truth and display coordinates.
    /// </summary>
    public double Relaxation { get; private set; }
    /// <summary>
    /// The weighted sum of the display-minus-truth offsets of the bodies near the eye. It is added
    /// to every drawn position, the star's included.
    /// </summary>
    public Double3 Shift { get; private set; }
    public int Count => _truth.Length;

    public void Update(Double3 eye, ReadOnlySpan<Double3> truePositions)
    {
        // Extra positions are ignored; too few would leave bodies without a truth.
        if (truePositions.Length < _truth.Length)
            throw new ArgumentException("One position per body.", nameof(truePositions));
        // Copied so that Drawn reads this update's positions even if the caller reuses its buffer.
        truePositions[.._truth.Length].CopyTo(_truth);
        _display.Compress(_truth, _compressed);

        double remaining = 1.0;
        double relaxation = 0.0;
        Double3 shift = Double3.Zero;
        // Invariant: relaxation + remaining stays 1 here. For example, weights 0.4 then 0.5 owe
        // 0.4 then 0.3, leaving 0.3 for the rest.
        foreach (int index in _bySphereSize)
        {
            // Once a smaller body has claimed everything, larger bodies behind it have no say.
            if (remaining <= 0.0)
                break;
            Double3 centre = index < 0 ? Double3.Zero : _compressed[index];
            // The ratio is measured from the compressed centre, because that is where the eye sees
            // the body. The star's radius is positive by the constructor check.
            double truth = TrueScaleWeight((eye - centre).Length / RadiusOf(index),
                TrueWithinRadii, DisplayBeyondRadii);
            if (truth <= 0.0)
                continue;
            double owed = truth * remaining;
            relaxation += owed;
            // The truth at the eye is carried to the display position, so that body draws exactly
            // where its camera-relative model is placed.
            if (index >= 0)
                shift += (_compressed[index] - _truth[index]) * owed;
            remaining -= owed;
        }

        // The level term is 0 within 30 system radii and 1 beyond 1000, so leaving the system
        // relaxes whatever the bodies did not claim.
        double level = 1.0 - TrueScaleWeight(eye.Length / _display.SystemCurve.Radius,
            DisplayWithinSystemRadii, TrueBeyondSystemRadii);
        // With nothing remaining, the system term has no share to add.
        Relaxation = remaining > 0.0 ? relaxation + level * remaining : relaxation;
        Shift = shift;
    }

    /// <param name="index">Index into the display's bodies; a negative index is the star, at the origin.</param>
    public Double3 Drawn(int index)
    {
        // The star sits at the origin in both truth and display, so only the shift moves it.
        if (index < 0)
            return Shift;
        Double3 compressed = _compressed[index];
        // Relaxation 0 gives the compressed position plus Shift; 1 gives the true position plus
        // Shift.
        return compressed + ((_truth[index] - compressed) * Relaxation + Shift);
    }

    /// <summary>A body's apparent radius, blended linearly by <see cref="Relaxation"/> between its
    /// size under the display's layout and its true size.</summary>
    public double CircleRadius(int around, double radius) =>
        _display.CircleRadius(around, radius) * (1.0 - Relaxation) + radius * Relaxation;

    /// <summary>One at or within the true-scale ratio, zero at or beyond the display ratio, and a
    /// smooth blend between, taken over the log of the ratio.</summary>
    private static double TrueScaleWeight(double ratio, double trueWithin, double displayBeyond)
    {
        if (ratio <= trueWithin) return 1.0;
        if (ratio >= displayBeyond) return 0.0;
        // Log ratio over the band: with the defaults, a ratio of 10 gives 0, 100 gives 1, and
        // about 31.6 gives 0.5.
        return 1.0 - Smoothstep.Of(Math.Log(ratio / trueWithin) / Math.Log(displayBeyond / trueWithin));
    }

    /// <summary>
    /// Index -1 is the star; all others index the display's bodies.
    /// </summary>
    private double RadiusOf(int index) => index < 0 ? _starRadius : _display.Bodies[index].RadiusM;
}
