using System.Runtime.CompilerServices;

namespace AlteTor.App.Harness;

/// <summary>
/// Measures flash: a sequence of frames [§A8.2.4].
/// </summary>
/// <remarks>
/// <para>
/// Each stretch of luminance between consecutive extremes counts once. A stretch counts when
/// its ends lie at least 10 % apart and the darker end lies below 80 %. Moves smaller than the
/// hysteresis are taken as noise, not as a new direction.
/// </para>
/// <para>
/// Chromaticity flash counts pixels that move more than 0,2 in the u'v' plane when either the
/// old or the new colour is saturated red. A near-black pixel reads as white and not red.
/// </para>
/// <para>
/// A frame flashes when, at any position of a field, the counting pixels cover more than a
/// quarter of it [§A8.2.4]. A field is a third of the frame's width and a third of its height,
/// and it is moved across the frame in steps of a 24th of the frame's size.
/// </para>
/// </remarks>
public sealed class FlashAnalyzer
{
    /// <summary>The change in relative luminance a stretch needs to count [§A8.2.4].</summary>
    public const double LuminanceStep = 0.1;

    /// <summary>Luminance, as the darker of the two ends, below which a stretch counts [§A8.2.4].</summary>
    public const double DarkerUnder = 0.8;

    /// <summary>Distance in the u'v' plane [§A8.2.4].</summary>
    public const double ChromaticityStep = 0.2;

    /// <summary>Red's share of the linear signal from which a pixel counts as saturated red [§A8.2.4].</summary>
    public const double SaturatedRed = 0.8;

    /// <summary>
    /// The change in luminance below which a move is taken as noise, not as a new direction.
    /// </summary>
    private const double Hysteresis = 0.02;

    /// <summary>The chromaticity of sRGB white in the u'v' plane.</summary>
    private const double WhiteU = 0.1978;

    /// <summary>The chromaticity of sRGB white in the u'v' plane.</summary>
    private const double WhiteV = 0.4683;

    /// <summary>A lookup from sRGB levels to linear light.</summary>
    private static readonly double[] Linear = BuildLinear();

    private readonly int _width;

    private readonly int _height;

    /// <summary>The width of a field: a third of the frame's width.</summary>
    private readonly int _fieldWidth;

    /// <summary>The height of a field: a third of the frame's height.</summary>
    private readonly int _fieldHeight;

    /// <summary>A quarter of a field, past which a field counts.</summary>
    private readonly long _quarter;

    /// <summary>Whether the first frame has been taken in.</summary>
    private bool _started;

    /// <summary>
    /// Per pixel: where the luminance started its stretch, the furthest it has got, the
    /// direction (0 none yet, -1 down, 1 up), and whether the stretch in flow is already counted.
    /// </summary>
    private readonly double[] _anchor;

    private readonly double[] _extreme;

    private readonly sbyte[] _direction;

    private readonly bool[] _counted;

    /// <summary>Per pixel: the chromaticity it was last counted at, and whether it was red.</summary>
    private readonly double[] _redU;

    private readonly double[] _redV;

    private readonly bool[] _redState;

    /// <summary>
    /// Per pixel running sums with a zero row and a zero column, so any field is four
    /// look-ups.
    /// </summary>
    private readonly int[] _general;

    private readonly int[] _red;

    /// <summary>Instants of the frames that flashed in luminance.</summary>
    private readonly List<double> _generalFrames = new();

    /// <summary>Instants of the frames that flashed in red.</summary>
    private readonly List<double> _redFrames = new();

    private double _last = double.NegativeInfinity;

    /// <summary>
    /// An analyzer for frames of the given size in pixels.
    /// </summary>
    public FlashAnalyzer(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        _width = width;
        _height = height;
        // A frame narrower or shorter than three pixels still gets a one-pixel field. At 1920x1080
        // a field is 640x360.
        _fieldWidth = Math.Max(1, width / 3);
        _fieldHeight = Math.Max(1, height / 3);
        // This is floored, and a field needs strictly more than it. For 640x360 the quarter is
        // 57600, so 57601 counting pixels are needed.
        _quarter = (long)_fieldWidth * _fieldHeight / 4;
        var pixels = width * height;
        _anchor = new double[pixels];
        _extreme = new double[pixels];
        _direction = new sbyte[pixels];
        _counted = new bool[pixels];
        _redU = new double[pixels];
        _redV = new double[pixels];
        _redState = new bool[pixels];
        // The table has one row and one column more than the frame. Row 0 and column 0 are never
        // written and stay zero.
        _general = new int[(width + 1) * (height + 1)];
        _red = new int[(width + 1) * (height + 1)];
    }

    /// <summary>
    /// The flashes per second met so far, in the worst one-second stretch.
    /// </summary>
    public FlashReport Report => new(Worst(_generalFrames) / 2, Worst(_redFrames) / 2);

    /// <summary>
    /// Takes in the next frame, at what second of the presentation it came.
    /// </summary>
    public void Add(double seconds, PixelImage frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Width != _width || frame.Height != _height) // The fields and the analyzer are shaped off one capture; a resized frame reads wrong.
        {
            throw new ArgumentException(
                $"The analyzer reads {_width}x{_height} frames, not {frame.Width}x{frame.Height}.",
                nameof(frame));
        }

        // An equal stamp is let through. NaN and the infinities are refused, since they cannot be
        // ordered.
        if (!double.IsFinite(seconds) || seconds < _last) // Frames come in order, so a stamp never goes back.
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), seconds, "Frames come in time order.");
        }

        _last = seconds;
        var pixels = frame.Rgba;
        var stride = _width + 1;
        for (var row = 0; row < _height; row++)
        {
            // These count this row up to the current column and reset each row. Adding the entry
            // above makes each entry the sum of the whole rectangle from the top left corner.
            var lit = 0;
            var red = 0;
            for (var column = 0; column < _width; column++)
            {
                var pixel = row * _width + column;
                // Four bytes a pixel in red, green, blue, alpha order; alpha is not read.
                var offset = pixel * 4;
                var r = Linear[pixels[offset]];
                var g = Linear[pixels[offset + 1]];
                var b = Linear[pixels[offset + 2]];
                // The first frame only seeds each pixel. Lit and red stay zero, so its sums are
                // all zero and it cannot flash.
                if (_started)
                {
                    lit += Luminance(pixel, r, g, b) ? 1 : 0;
                    red += Redness(pixel, r, g, b) ? 1 : 0;
                }
                else
                {
                    Start(pixel, r, g, b);
                }

                var below = (row + 1) * stride + column + 1;
                _general[below] = _general[below - stride] + lit;
                _red[below] = _red[below - stride] + red;
            }
        }

        // This runs before _started is set, so the seeding frame is never recorded.
        if (_started && Flashing(_general))
        {
            _generalFrames.Add(seconds);
        }

        if (_started && Flashing(_red))
        {
            _redFrames.Add(seconds);
        }

        _started = true;
    }

    /// <summary>Takes a pixel's first luminance and chromaticity as its starting point.</summary>
    private void Start(int pixel, double r, double g, double b)
    {
        // These weights must match those in Luminance, or the first stretch starts on a different
        // scale.
        var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        _anchor[pixel] = luma;
        _extreme[pixel] = luma;
        (_redU[pixel], _redV[pixel], _redState[pixel]) = Chromaticity(r, g, b);
    }

    /// <summary>Walks the luminance, and whether a full stretch counts.</summary>
    private bool Luminance(int pixel, double r, double g, double b)
    {
        var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b; // sRGB luminance.
        var direction = _direction[pixel];
        // With no direction yet, the anchor stays at the first level until a move clears the
        // hysteresis.
        if (direction == 0)
        {
            if (Math.Abs(luma - _anchor[pixel]) <= Hysteresis)
            {
                return false;
            }

            _direction[pixel] = (sbyte)Math.Sign(luma - _anchor[pixel]);
            _extreme[pixel] = luma;
        }
        else if ((luma - _extreme[pixel]) * direction > 0)
        {
            _extreme[pixel] = luma;
        }
        else if ((_extreme[pixel] - luma) * direction > Hysteresis) // Big enough to read as a new move against the extreme, not noise.
        {
            // The old extreme becomes the new anchor, and the new stretch is not yet counted. For
            // example, after rising to 0.62, a reading of 0.58 is 0.04 back, past 0.02, so a
            // downward stretch starts from 0.62.
            _anchor[pixel] = _extreme[pixel];
            _extreme[pixel] = luma;
            _direction[pixel] = (sbyte)-direction;
            _counted[pixel] = false;
        }
        else
        {
            return false;
        }

        // With anchor 0.50 and extreme 0.62, the step is 0.12 and the darker end is 0.50, so the
        // stretch counts. It counts only this once, however far it goes on rising.
        var fromLevel = _anchor[pixel];
        var toLevel = _extreme[pixel];
        return !_counted[pixel] // The stretch is counted the instant its step and its ends reach the levels.
            && Math.Abs(toLevel - fromLevel) >= LuminanceStep
            && Math.Min(fromLevel, toLevel) < DarkerUnder ? _counted[pixel] = true : false;
    }

    /// <summary>Walks the chromaticity, and whether a change counts.</summary>
    private bool Redness(int pixel, double r, double g, double b)
    {
        var (u, v, red) = Chromaticity(r, g, b);
        var du = u - _redU[pixel];
        var dv = v - _redV[pixel];
        // Squares are compared to spare a root, and a move of exactly 0.2 does not count. The
        // reference is where the pixel last moved past the step, not the previous frame, so slow
        // drift adds up.
        if (du * du + dv * dv <= ChromaticityStep * ChromaticityStep)
        {
            return false;
        }

        // Every change past the step moves the reference, red or not. It counts only when the old
        // or the new colour was red.
        var counted = red || _redState[pixel];
        (_redU[pixel], _redV[pixel], _redState[pixel]) = (u, v, red);
        return counted;
    }

    /// <summary>
    /// Chromaticity in the u'v' plane, and whether enough of the light is red, of one
    /// linear signal.
    /// </summary>
    private static (double U, double V, bool Red) Chromaticity(double r, double g, double b)
    {
        var sum = r + g + b;
        // The denominator below is positive here, since every coefficient is positive and the sum
        // is at least 1e-6.
        if (sum < 1e-6)
        {
            return (WhiteU, WhiteV, false);
        }

        var x = 0.4124 * r + 0.3576 * g + 0.1805 * b;
        var y = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        var z = 0.0193 * r + 0.1192 * g + 0.9505 * b;
        var denominator = x + 15 * y + 3 * z;
        // The red share is of linear light. (255, 64, 64) is linear 1, 0.0513 and 0.0513, a share
        // of about 0.91, so it is red.
        return (4 * x / denominator, 9 * y / denominator, r / sum >= SaturatedRed);
    }

    /// <summary>Whether any one position holds counting pixels past a quarter of its field.</summary>
    private bool Flashing(int[] sums)
    {
        var stride = _width + 1;
        // A step is a 24th of the frame, at least one pixel. At 1920 wide it is 80, so left runs
        // 0, 80, … 1280.
        var stepX = Math.Max(1, _width / 24);
        var stepY = Math.Max(1, _height / 24);
        // Each step is clamped to the last position, so the right and bottom edges are always
        // tested and the loops end there.
        for (var top = 0; ; top = Math.Min(top + stepY, _height - _fieldHeight))
        {
            for (var left = 0; ; left = Math.Min(left + stepX, _width - _fieldWidth))
            {
                var bottom = top + _fieldHeight;
                var right = left + _fieldWidth;
                // These four look-ups count rows top to bottom-1 and columns left to right-1,
                // taken in long.
                var area = (long)sums[bottom * stride + right] - sums[top * stride + right]
                    - sums[bottom * stride + left] + sums[top * stride + left];
                if (area > _quarter)
                {
                    return true;
                }

                if (left == _width - _fieldWidth)
                {
                    break;
                }
            }

            if (top == _height - _fieldHeight)
            {
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// The most frames that fall within any one second.
    /// </summary>
    private static int Worst(List<double> frames)
    {
        // An empty list gives zero. Report halves the result, two counting frames to a flash, and
        // an odd frame is dropped.
        var worst = 0;
        var from = 0;
        for (var to = 0; to < frames.Count; to++)
        {
            // This drops frames a second or more before the current one. 0.0 and 1.0 fall in
            // different windows; 0.0 and 0.99 fall in one.
            while (frames[to] - frames[from] >= 1)
            {
                from++;
            }

            worst = Math.Max(worst, to - from + 1);
        }

        return worst;
    }

    /// <summary>
    /// A lookup from sRGB levels to linear light.
    /// </summary>
    private static double[] BuildLinear()
    {
        var linear = new double[256];
        for (var value = 0; value < 256; value++)
        {
            var v = value / 255.0;
            // This inverts the sRGB transfer: linear below 0.04045, a 2.4 power above it. Level
            // 128 gives about 0.216.
            linear[value] = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        return linear;
    }
}
