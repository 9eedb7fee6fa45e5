namespace AlteTor.Universe.Flight;

/// <summary>A route phase's reference frame: the star's inertial frame, a body's frame, or one of
/// the two rotating frames, <c>lvlh</c> or <c>surface</c>, about a body or a station.</summary>
public readonly record struct FrameRef
{
    /// <summary>
    /// Both prefixes must round-trip through ToString exactly as Parse reads them.
    /// </summary>
    private const string LvlhPrefix = "lvlh:";
    private const string SurfacePrefix = "surface:";

    public FrameRef(FrameKind Kind, string? Id)
    {
        this.Kind = Kind;
        // Every kind but the star's frame needs an id.
        if (Kind != FrameKind.System && Id == null)
            throw new ArgumentException($"a {Kind} frame names a station or a body", nameof(Id));
        this.Id = Id;
    }

    public FrameKind Kind { get; init; }

    /// <summary>The body or station the frame is about; <c>null</c> only for the star's frame.</summary>
    public string? Id { get; init; }

    /// <summary>Parses a phase's <c>frame</c> field: the literal <c>system</c>, a body id, or a
    /// rotating frame, <c>lvlh:</c> or <c>surface:</c> a body id or a station id. A body and a
    /// station share one id space the way everywhere else in the format, so the id does not say
    /// which kind of thing names it.</summary>
    public static FrameRef Parse(string frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Checked before the fallback, so the literal never becomes a body id.
        if (frame == "system")
            return new FrameRef(FrameKind.System, null);
        // Ordinal matching is case-sensitive: "LVLH:x" falls through to a body id.
        if (frame.StartsWith(LvlhPrefix, StringComparison.Ordinal))
            return new FrameRef(FrameKind.Lvlh, frame[LvlhPrefix.Length..]);
        if (frame.StartsWith(SurfacePrefix, StringComparison.Ordinal))
            return new FrameRef(FrameKind.Surface, frame[SurfacePrefix.Length..]);
        // Any text without a known prefix is taken as a body id.
        return new FrameRef(FrameKind.Body, frame);
    }

    /// <summary>The body or station the frame is about; the star's frame has none and throws.</summary>
    public string Target => Id ?? throw new InvalidOperationException("The star's frame names no station or body.");

    /// <summary>Writes the frame back in its <c>frame</c> form, the inverse of <see cref="Parse"/>.</summary>
    public override string ToString() => Kind switch
    {
        FrameKind.System  => "system",
        FrameKind.Lvlh    => LvlhPrefix + Id,
        FrameKind.Surface => SurfacePrefix + Id,
        _                 => Id ?? "",
    };

    /// <summary>
    /// Lets positional patterns and "var (kind, id) = frame" work on this struct.
    /// </summary>
    public void Deconstruct(out FrameKind Kind, out string? Id)
    {
        Kind = this.Kind;
        Id = this.Id;
    }
}
