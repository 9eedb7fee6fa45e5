using System;
using Godot;

namespace AlteTor.Game.Theme;

/// <summary>
/// A chamfered panel: an optional fill, border, outer glow and corner brackets, all drawn as a
/// single triangle array.
///
/// GlowSize, TickLength and TickWidth are properties on the box, because Godot constructs
/// styleboxes itself and gives nowhere to pass an argument.
/// </summary>
/// <remarks>
/// The fill and the border are feathered by half a pixel on each side of their edge, so the cut
/// corners stay smooth without relying on antialiasing.
/// </remarks>
public partial class HoloStyleBox : StyleBox
{
    /// <summary>
    /// Where the glow's bands sit, as multiples of GlowSize outside the shape.
    /// </summary>
    private static readonly float[] GlowStops = [0f, 0.5f, 1f, 1.5f, 2f, 3f];

    /// <summary>
    /// How much of the glow each of those stops still has: the tail of a normal distribution at
    /// that many sigma, so the glow fades like a blur rather than linearly.
    /// </summary>
    private static readonly float[] GlowShares = [0.5f, 0.3085f, 0.1587f, 0.0668f, 0.0228f, 0f];

    private const float Half = 0.5f;

    public Color Fill { get; set; } = GamePalette.Transparent;
    public Color Border { get; set; } = GamePalette.Transparent;
    public float BorderWidth { get; set; } = 1f;

    public Corners Cut { get; set; } = Corners.TopLeft | Corners.BottomRight;
    public float CutSize { get; set; } = 8f;

    public Color Glow { get; set; } = GamePalette.Transparent;
    public float GlowSize { get; set; } = 0f;

    public Color Ticks { get; set; } = GamePalette.Transparent;
    public float TickLength { get; set; } = 16f;
    public float TickWidth { get; set; } = 2f;

    // Working space for _Draw, kept here instead of allocated per draw, so the same buffers are
    // reused across calls.
    private Godot.Vector2[] _shape = [];
    private Godot.Vector2[] _outward = [];
    private Godot.Vector2[] _points = [];
    private Godot.Color[] _colours = [];
    private int[] _indices = [];
    private int _vertex;
    private int _index;

    public override void _Draw(Rid toCanvasItem, Rect2 rect)
    {
        Plan plan = Plan.Of(this);
        // With every part transparent there is nothing to submit.
        if (plan.Vertices == 0) return;

        Prepare(plan, rect);
        // Triangles are drawn in index order, so the glow goes first and the fill and border are
        // drawn over it.
        if (plan.Glow) GlowBands();
        if (plan.Fill) Fan(-Half, Fill);
        // Only without a border, because the border's outer feather already covers this edge.
        if (plan.Feather) Ring(-Half, Fill, Half, Clear(Fill));
        if (plan.Border)
        {
            // With BorderWidth 3, inner is -2.5. The solid body spans -2.5 to -0.5, and the two
            // feathers fade out to 0.5 and -3.5. With a width of 1 the body would have no width,
            // so it is skipped.
            float inner = Half - BorderWidth;
            if (plan.BorderBody) Ring(inner, Border, -Half, Border);
            Ring(-Half, Border, Half, Clear(Border));
            Ring(inner, Border, inner - 1f, Clear(Border));
        }
        if (plan.Brackets > 0) Brackets(rect);

        RenderingServer.CanvasItemAddTriangleArray(toCanvasItem, _indices, _points, _colours);
    }

    /// <summary>
    /// Grown by the size of whatever this draws outside the rect: the glow and, where it is on,
    /// the brackets which hang half a tick past every corner.
    /// </summary>
    public override Rect2 _GetDrawRect(Rect2 rect)
    {
        float growth = GlowSize * GlowStops[^1];
        float ticks = Ticks.A > 0f ? TickWidth / 2f : 0f;
        // The result is at least 1 px, because the feathered edges reach half a pixel outside, or
        // ≈ 0.71 px at a right-angled corner.
        return rect.Grow(Math.Max(Math.Max(growth, 1f), ticks));
    }

    /// <summary>
    /// Reallocates the buffers only when the plan's sizes change, so repeated draws of the same
    /// box do not churn the garbage collector.
    /// </summary>
    private void Prepare(Plan plan, Rect2 rect)
    {
        if (_shape.Length != plan.Corners)
        {
            _shape = new Godot.Vector2[plan.Corners];
            _outward = new Godot.Vector2[plan.Corners];
        }

        if (_points.Length != plan.Vertices || _indices.Length != plan.Indices)
        {
            _points = new Godot.Vector2[plan.Vertices];
            _colours = new Godot.Color[plan.Vertices];
            _indices = new int[plan.Indices];
        }

        // The shape is written relative to the rect's origin, then moved into place.
        Chamfer.Write(rect.Size, Cut, CutSize, _shape);
        for (int i = 0; i < _shape.Length; i++) _shape[i] += rect.Position;

        for (int i = 0; i < _shape.Length; i++) _outward[i] = Outward(_shape, i);

        // The counters restart on every draw, so each pass writes from the start of the reused
        // buffers.
        _vertex = 0;
        _index = 0;
    }

    private void Fan(float offset, Color colour)
    {
        int first = _vertex;
        for (int i = 0; i < _shape.Length; i++)
        {
            Vertex(_shape[i] + _outward[i] * offset, colour);
        }

        // A fan from the first corner covers the shape only while the shape is convex.
        for (int i = 1; i < _shape.Length - 1; i++)
        {
            Triangle(first, first + i, first + i + 1);
        }
    }

    /// <summary>
    /// <paramref name="from"/> and <paramref name="to"/> are distances along each corner's own
    /// outward direction, so a corner is pushed the same distance away from both of its
    /// neighbouring edges. A positive value is outside the shape.
    /// </summary>
    private void Ring(float from, Color fromColour, float to, Color toColour)
    {
        int first = _vertex;
        int count = _shape.Length;
        for (int i = 0; i < count; i++)
        {
            Vertex(_shape[i] + _outward[i] * from, fromColour);
            Vertex(_shape[i] + _outward[i] * to, toColour);
        }

        for (int i = 0; i < count; i++)
        {
            int a = first + i * 2;
            // This wraps the last corner back to the first; % binds before *.
            int b = first + (i + 1) % count * 2;
            Triangle(a, a + 1, b);
            Triangle(b, a + 1, b + 1);
        }
    }

    private void GlowBands()
    {
        int first = _vertex;
        int ring = _shape.Length;
        for (int stop = 0; stop < GlowStops.Length; stop++)
        {
            // This keeps Glow's RGB and scales its alpha. With Glow.A 0.8, the band at the edge
            // has alpha 0.4 and the last band has 0.
            Color colour = new(Glow, Glow.A * GlowShares[stop]);
            float distance = GlowSize * GlowStops[stop];
            for (int i = 0; i < ring; i++)
            {
                Vertex(_shape[i] + _outward[i] * distance, colour);
            }
        }

        for (int stop = 0; stop < GlowStops.Length - 1; stop++)
        {
            int inner = first + stop * ring;
            int outer = inner + ring;
            for (int i = 0; i < ring; i++)
            {
                int next = (i + 1) % ring;
                Triangle(inner + i, outer + i, inner + next);
                Triangle(inner + next, outer + i, outer + next);
            }
        }
    }

    /// <summary>
    /// Two rectangles per uncut corner, forming an L around it.
    /// </summary>
    private void Brackets(Rect2 rect)
    {
        float width = TickWidth;
        // Clamped to half the shorter side so that opposite brackets cannot cross. A 20×100 rect
        // with TickLength 16 gets a length of 10.
        float length = Math.Min(TickLength, Math.Min(rect.Size.X, rect.Size.Y) / 2f);
        // The bars straddle the rect's edge, half of their width on each side.
        float left = rect.Position.X - width / 2f;
        float top = rect.Position.Y - width / 2f;
        float right = rect.End.X + width / 2f;
        float bottom = rect.End.Y + width / 2f;

        if ((Cut & Corners.TopLeft) == 0)
        {
            Quad(left, top, length, width);
            // The vertical bar starts below the horizontal one, so the two never overlap and blend
            // the tick colour twice.
            Quad(left, top + width, width, length - width);
        }

        if ((Cut & Corners.TopRight) == 0)
        {
            Quad(right - length, top, length, width);
            Quad(right - width, top + width, width, length - width);
        }

        if ((Cut & Corners.BottomRight) == 0)
        {
            Quad(right - length, bottom - width, length, width);
            Quad(right - width, bottom - length, width, length - width);
        }

        if ((Cut & Corners.BottomLeft) == 0)
        {
            Quad(left, bottom - width, length, width);
            Quad(left, bottom - length, width, length - width);
        }
    }

    private void Quad(float x, float y, float width, float height)
    {
        int first = _vertex;
        Vertex(new Godot.Vector2(x, y), Ticks);
        Vertex(new Godot.Vector2(x + width, y), Ticks);
        Vertex(new Godot.Vector2(x + width, y + height), Ticks);
        Vertex(new Godot.Vector2(x, y + height), Ticks);
        Triangle(first, first + 1, first + 2);
        Triangle(first, first + 2, first + 3);
    }

    private void Vertex(Godot.Vector2 at, Color colour)
    {
        _points[_vertex] = at;
        _colours[_vertex] = colour;
        _vertex++;
    }

    private void Triangle(int a, int b, int c)
    {
        _indices[_index++] = a;
        _indices[_index++] = b;
        _indices[_index++] = c;
    }

    private static Color Clear(Color colour) => new(colour, 0f);

    /// <summary>
    /// The direction a corner is pushed, halfway between the normals of the two edges it joins.
    /// It is divided by its cosine against those normals, so moving a corner along it by a
    /// distance moves both neighbouring edges by that same distance.
    /// </summary>
    private static Godot.Vector2 Outward(Godot.Vector2[] shape, int i)
    {
        int count = shape.Length;
        var previous = shape[(i + count - 1) % count];
        var here = shape[i];
        var next = shape[(i + 1) % count];
        var fromPrevious = Normal(previous, here);
        var toNext = Normal(here, next);
        var normal = (fromPrevious + toNext).Normalized();

        // A very sharp corner would blow the correction up, so it keeps the unit direction.
        float cos = normal.Dot(fromPrevious);
        // A right angle gives cos ≈ 0.707, so the length is ≈ 1.414. A 45° chamfer turn gives cos
        // ≈ 0.924, so the length is ≈ 1.082.
        return cos > 0.1f ? normal / cos : normal;
    }

    /// <summary>
    /// This points outward only when the shape runs clockwise on screen, with y down. An edge
    /// running right, (1,0), gets (0,-1), which points up.
    /// </summary>
    private static Godot.Vector2 Normal(Godot.Vector2 from, Godot.Vector2 to)
    {
        var along = (to - from).Normalized();
        return new Godot.Vector2(along.Y, -along.X);
    }

    /// <summary>
    /// Which passes <see cref="_Draw"/> makes, and how many vertices and indices they need.
    /// </summary>
    private readonly record struct Plan(
        int Corners,
        bool Glow,
        bool Fill,
        bool Feather,
        bool Border,
        bool BorderBody,
        int Brackets)
    {
        public static Plan Of(HoloStyleBox box)
        {
            int corners = Chamfer.PointCount(box.Cut);

            bool fill = box.Fill.A > 0f;
            bool border = box.Border.A > 0f && box.BorderWidth > 0f;

            return new Plan(
                Corners: corners,
                Glow: box.GlowSize > 0f && box.Glow.A > 0f,
                Fill: fill,
                Feather: fill && !border,
                Border: border,
                BorderBody: border && box.BorderWidth > 1f,
                Brackets: box.Ticks.A > 0f && box.TickWidth > 0f ? 4 * 2 - corners : 0);
        }

        /// <summary>
        /// Vertices and Indices must match exactly what _Draw writes, pass by pass. Vertex and
        /// Triangle write straight into the arrays, so an undercount throws, and an overcount
        /// leaves trailing zero indices, which make degenerate triangles on vertex 0.
        /// </summary>
        public int Vertices =>
            (Glow ? Corners * GlowStops.Length : 0)
            + (Fill ? Corners : 0)
            + (Feather ? Corners * 2 : 0)
            + (Border ? Corners * (BorderBody ? 6 : 4) : 0)
            + Brackets * 4 * 2;

        public int Indices =>
            (Glow ? Corners * 6 * (GlowStops.Length - 1) : 0)
            + (Fill ? (Corners - 2) * 3 : 0)
            + (Feather ? Corners * 6 : 0)
            + (Border ? Corners * (BorderBody ? 18 : 12) : 0)
            + Brackets * 2 * 6;
    }
}
