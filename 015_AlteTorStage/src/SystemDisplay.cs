using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>A body's place in the system, independent of where any one camera looks.</summary>
/// <param name="Parent">
/// The body this one orbits, or <c>-1</c> for a body that orbits the system's
/// barycentre: the central star and anything else the simulation treats as a
/// fixed point. Must come before this body in the list, so a body is always
/// drawn after the one it orbits.
/// </param>
/// <param name="RadiusM">Physical radius in metres, 0 for a point.</param>
/// <param name="OrbitRadiusM">
/// The body's distance from its <see cref="Parent"/> at the parent's real
/// scale.
/// </param>
[SuppressMessage("Performance", "CA1815:Override equals and operator equals on value types", Justification = "Compares once per body at load.")]
public readonly record struct DisplayBody(int Parent, double RadiusM, double OrbitRadiusM);

/// <summary>
/// An entire system laid out once for display, so three things that must agree
/// about where everything is are derived from the same table: the body the
/// camera is looking at and how big it is on screen, the orbit path
/// ring and the ruler, and the placing of a moon that is itself a system's
/// focus.
/// </summary>
/// <remarks>
/// Each body puts around itself its own <see cref="DisplayCurve"/>, fixed when the
/// system is laid out.
/// </remarks>
public sealed class SystemDisplay {
    /// <summary>
    /// How much further console distance the curves reach, as a fraction of the
    /// longest way a moon sits from the body it orbits. A little over one, so
    /// the moon at that distance is still distinctly ahead rather than reaching
    /// the limit together with everything else.
    /// </summary>
    public const double MoonsReach = 1.25;

    /// <summary>
    /// One slot per body, in body order.
    /// </summary>
    private readonly DisplayBody[] _bodies;
    /// <summary>
    /// Null for a body with no moons.
    /// </summary>
    private readonly DisplayCurve?[] _curves;

    /// <summary>
    /// Lays a system out for display.
    /// </summary>
    /// <remarks>
    /// The bodies are in the order the console draws them, so they must be
    /// parent-first: a body's <see cref="DisplayBody.Parent"/> has to name a
    /// body that comes earlier in the list.
    /// </remarks>
    /// <param name="systemCurve">How the central star's system itself is drawn.</param>
    /// <param name="bodies">Every body in the system, parent-first.</param>
    public SystemDisplay(DisplayCurve systemCurve, IReadOnlyList<DisplayBody> bodies) {
        ArgumentNullException.ThrowIfNull(bodies);
        SystemCurve = systemCurve;
        // The list is copied, so later changes to the caller's list do not reach the layout.
        _bodies = [.. bodies];

        var nearest = new double[_bodies.Length];
        var furthest = new double[_bodies.Length];
        // Infinity means no moon seen yet; only a body that is some body's parent gets a finite
        // value.
        Array.Fill(nearest, double.PositiveInfinity);
        for (var i = 0; i < _bodies.Length; i++) {
            var parent = _bodies[i].Parent;
            // The parent must be -1 or an earlier index. This rejects self-reference and cycles,
            // and lets Compress read a parent's drawn position in the same pass.
            if (parent >= i || parent < -1) {
                throw new ArgumentException(
                    $"Body {i} orbits body {parent}, which does not come before it.", nameof(bodies));
            }

            // Bodies around the barycentre are handled by SystemCurve, so they widen no body's
            // range.
            if (parent < 0) {
                continue;
            }

            nearest[parent] = Math.Min(nearest[parent], _bodies[i].OrbitRadiusM);
            furthest[parent] = Math.Max(furthest[parent], _bodies[i].OrbitRadiusM);
        }

        _curves = new DisplayCurve?[_bodies.Length];
        for (var i = 0; i < _bodies.Length; i++) {
            // A curve exists only when some moon orbits at a positive radius. Where it does,
            // nearest is finite.
            if (furthest[i] > 0) {
                // For example, moons at 1e8 m and 4e8 m give a curve from 1e8 to 5e8.
                _curves[i] = new DisplayCurve(nearest[i], furthest[i] * MoonsReach);
            }
        }
    }

    /// <summary>How the system as a whole is drawn, around its own centre.</summary>
    public DisplayCurve SystemCurve { get; }

    /// <summary>Every body, parent-first, so one is found by its index.</summary>
    public IReadOnlyList<DisplayBody> Bodies => _bodies;

    /// <summary>
    /// The way a body's moons are drawn, or null where it has none.
    /// </summary>
    /// <param name="index">A body's index in <see cref="Bodies"/>, or -1 for the central star.</param>
    public DisplayCurve? CurveAround(int index) => index < 0 ? SystemCurve : _curves[index];

    /// <summary>Where a console distance around a body is drawn, from that body's centre.</summary>
    /// <param name="around">The body's index, or -1 for the central star.</param>
    /// <param name="radius">Console distance from that body.</param>
    /// <returns>Drawn distance, in the same console units.</returns>
    public double CircleRadius(int around, double radius) =>
        CurveAround(around) is { } curve ? curve.Map(radius) : radius;

    /// <summary>
    /// Lays out where everything is drawn, given where the simulation says it is.
    /// </summary>
    /// <remarks>
    /// One location in, one location out, per body: a moon's drawn position is
    /// its real offset from its own parent, sent through that parent's curve and
    /// placed there.
    /// </remarks>
    /// <param name="truePositions">
    /// Each body's position in the simulation, one entry per <see cref="Bodies"/>.
    /// </param>
    /// <param name="drawn">
    /// Each body's drawn position, relative to the system's central star: the
    /// place it is drawn and the origin of what it and its own moons are drawn
    /// inside, ready to be added to the star's own drawn position.
    /// </param>
    public void Compress(ReadOnlySpan<Double3> truePositions, Span<Double3> drawn) {
        // Longer spans are accepted; entries past the last body are neither read nor written.
        if (truePositions.Length < _bodies.Length || drawn.Length < _bodies.Length) {
            throw new ArgumentException("One position per body, in and out.");
        }

        for (var i = 0; i < _bodies.Length; i++) {
            var parent = _bodies[i].Parent;
            // A body with parent -1 is measured from the origin and mapped through SystemCurve.
            var around = parent < 0 ? Double3.Zero : truePositions[parent];
            var parentDrawn = parent < 0 ? Double3.Zero : drawn[parent];
            var offset = truePositions[i] - around;
            var truth = offset.Length;
            // Only the length is remapped; the direction is kept. If the curve maps 3e8 to 1.5e8,
            // the offset is halved. A body sitting on its parent is drawn on it, which avoids
            // dividing by zero.
            drawn[i] = truth > 0 ? parentDrawn + offset * (CircleRadius(parent, truth) / truth) : parentDrawn;
        }
    }
}
