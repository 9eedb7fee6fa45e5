using AlteTor.Domain;
using AlteTor.Workspace;

namespace AlteTor.App.Selection;

/// <summary>
/// What a selection does next: follow to a panel, keep a selected object,
/// or stay the same.
/// </summary>
public abstract record FollowChoice
{
    /// <summary>
    /// The private constructor keeps the set of choices to the nested records.
    /// </summary>
    private FollowChoice() { }

    /// <summary>
    /// Unchanged has no members, so every instance of it is equal to Same.
    /// </summary>
    public static FollowChoice Same { get; } = new Unchanged();

    public sealed record Follow(PanelAddress Address) : FollowChoice;

    public sealed record Keep(EntityRef Selected) : FollowChoice;

    private sealed record Unchanged : FollowChoice;
}
