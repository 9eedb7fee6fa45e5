using AlteTor.Api;

namespace AlteTor.Session.Staff;

/// <summary>
/// What a launch's Access check answered: whether access was granted and, if known, how far.
/// </summary>
public readonly record struct StaffAccess(bool Granted, StaffLimit? Limit)
{
	/// <summary>
	/// Granted with no limit, so Id gives "allowed".
	/// </summary>
	public static StaffAccess Allowed { get; } = new(true, null);

	public static StaffAccess Denied { get; } = new(false, null);

	/// <summary>Permitted, carrying this installation's own word for how far.</summary>
	public static StaffAccess Within(StaffLimit limit) => new(true, limit);

	/// <summary>
	/// The limit's id, or "allowed" / "denied" when there is no limit.
	/// </summary>
	public string Id => Limit is { } limit ? StaffPermissions.LimitId(limit) : (Granted ? "allowed" : "denied");
}
