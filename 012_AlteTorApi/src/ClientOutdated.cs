namespace AlteTor.Api;

/// <summary>A refusal of this client's version: the version the server requires, and the newest it knows.</summary>
public sealed record ClientOutdated(string RequiredVersion, string? LatestVersion);
