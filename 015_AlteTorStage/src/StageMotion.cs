namespace AlteTor.Stage;

/// <summary>
/// What must be known about one frame's motion to choose how many
/// frames to render.
/// </summary>
/// <remarks>
/// <c>FastestMotion</c> is the measurement rather than a preference:
/// it is taken from the objects actually tracked and from any spin.
/// Decorative animation is kept apart in <c>DecorativeSpeed</c>, read
/// through <c>DecorativeAnimation</c>. One track per id keeps an object
/// from inheriting another object's motion.
/// </remarks>
public sealed class StageMotion
{
    /// <summary>
    /// The decorative speed from which a decorative object counts as
    /// animated.
    /// </summary>
    public const double DecorativeFrom = 5.0;

    // The positions tracked last frame and this frame; the two
    // dictionaries are swapped each frame and reused rather than
    // reallocated.
    private Dictionary<int, (double X, double Y)> _previous = [];
    private Dictionary<int, (double X, double Y)> _current = [];
    private double _seconds;

    /// <summary>
    /// The fastest movement this frame, in pixels per second, across
    /// everything tracked and any spin, the value the renderer picks its
    /// frames from.
    /// </summary>
    public double FastestMotion { get; private set; }

    /// <summary>
    /// The fastest decorative animation this frame, from
    /// <see cref="StageAnimation.SpeedOf"/>.
    /// </summary>
    public double DecorativeSpeed { get; private set; }

    /// <summary>
    /// Whether a decorative object is animated at all this frame.
    /// </summary>
    public bool DecorativeAnimation => DecorativeSpeed >= DecorativeFrom;

    /// <summary>
    /// Begins the next frame's accounting, reusing last frame's storage
    /// instead of releasing it.
    /// </summary>
    public void NextFrame(double seconds)
    {
        (_previous, _current) = (_current, _previous);
        // After the swap this dictionary holds positions from two frames back; clearing it stops
        // an object missing last frame from being measured against a stale position.
        _current.Clear();
        _seconds = seconds;
        // Track, Spin and Decorate only ever raise these through Math.Max, so they must restart at
        // zero each frame.
        FastestMotion = 0;
        DecorativeSpeed = 0;
    }

    /// <summary>
    /// Records one projected point and measures how far the same object has
    /// moved in pixels since last frame.
    /// </summary>
    /// <remarks>
    /// An invisible point is neither recorded nor measured.
    /// </remarks>
    public void Track(int id, double x, double y, bool visible)
    {
        // Because nothing is recorded, an object that reappears gets no speed on its first visible
        // frame, so its jump is not counted.
        if (!visible)
        {
            return;
        }

        // Recorded before measuring so next frame can compare against it even when no speed is
        // taken now.
        _current[id] = (x, y);

        // A zero or negative delta, or an id not recorded last frame, adds no speed instead of
        // dividing by zero.
        if (_seconds > 0 && _previous.TryGetValue(id, out var last))
        {
            // Example: a move of 3 px across and 4 px down in 0.5 s gives 5 / 0.5 = 10 px/s.
            var speed = Math.Sqrt(Square(x - last.X) + Square(y - last.Y)) / _seconds;
            FastestMotion = Math.Max(FastestMotion, speed);
        }
    }

    /// <summary>
    /// The speed of a Sphere's rotation at its visible edge this frame, from
    /// the length of its day in hours and the universe's rate.
    /// </summary>
    /// <remarks>
    /// In pixels rather than radians, like Track, so a wider screen is not
    /// charged less for the same turn. <c>dayHours &lt;= 0</c> is a Sphere that
    /// does not turn at all, not an infinite day.
    /// </remarks>
    public void Spin(double radiusPx, double dayHours, double universeRate)
    {
        if (dayHours <= 0)
        {
            return;
        }

        // Edge circumference over the day in seconds, scaled by the rate's magnitude so a reversed
        // rate counts the same. Example: radius 100 px, a 24 h day and rate 3600 give about 628.3
        // / 86400 × 3600 ≈ 26.2 px/s.
        var speed = (2.0 * Math.PI) * Math.Max(0, radiusPx) / (dayHours * 3600.0)
            * Math.Abs(universeRate);
        FastestMotion = Math.Max(FastestMotion, speed);
    }

    /// <summary>
    /// Adds one decorative object's animation to the decorative speed the
    /// renderer reads.
    /// </summary>
    public void Decorate(DecorativeSurface surface, double radiusPx) =>
        DecorativeSpeed = Math.Max(DecorativeSpeed, StageAnimation.SpeedOf(surface, radiusPx));

    private static double Square(double value) => value * value;
}
