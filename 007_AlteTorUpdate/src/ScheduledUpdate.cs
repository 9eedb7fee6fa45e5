namespace AlteTor.Update;

/// <summary>
/// An update scheduled for install: the version and the instant it is enforced at. A record, so
/// equality by value.
/// </summary>
/// <param name="Version">The version to install.</param>
/// <param name="EnforceAt">The instant the update is enforced at.</param>
public sealed record ScheduledUpdate(string Version, DateTimeOffset EnforceAt);
