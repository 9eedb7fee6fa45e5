using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// Where the eye is, what it looks at, and the directions of the view. Eye and focus
/// are split places; Forward, Up and Right are directions, which a translation leaves
/// alone. Moving a pose offsets both places together.
/// </summary>
public readonly record struct CameraPose(SplitLocation Focus, SplitLocation Eye, Double3 Forward, Double3 Up, Double3 Right)
{
    public double Distance => Eye.OffsetFrom(Focus).Length;

    public CameraPose Moved(Double3 offset)
    {
        // Both places take the same offset, so Distance and the three directions come out
        // unchanged.
        return this with { Focus = Focus.Plus(offset), Eye = Eye.Plus(offset) };
    }
}
