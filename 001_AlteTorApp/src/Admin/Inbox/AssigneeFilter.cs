namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// Whose cases the queue shows: anyone's (the default, no filter), nobody's, or one staff member's.
/// <see cref="Code"/> is the value the query sends, null while it filters nothing.
/// </summary>
public readonly record struct AssigneeFilter(string? Code)
{
    public static AssigneeFilter Anyone => default;

    public static AssigneeFilter Nobody { get; } = new("none");

    public static AssigneeFilter Of(Guid staff) => new(staff.ToString());
}
