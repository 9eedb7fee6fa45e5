/*
 * Immutable records carrying admin data (releases with their packages, online client counts per
 * version, and announcement content), and being records, instances compare by value.
 */
using System;
using System.Collections.Generic;

namespace AlteTor.Api.Admin;

public sealed record ReleasePackage(string Target, string Arch, string Kind, string FileName, long SizeBytes, bool Signed);

public sealed record ReleaseInfo(
    string Version, string Notes, DateTimeOffset EnforceAt, DateTimeOffset CreatedAt,
    DateTimeOffset? CancelledAt, IReadOnlyList<ReleasePackage> Packages);

public sealed record OnlineVersion(string Version, int Count);
/// <summary>
/// Total is stored as given; nothing here checks it against the summed per-version counts.
/// </summary>
public sealed record OnlineClients(IReadOnlyList<OnlineVersion> Versions, int Total, DateTimeOffset ServerTime);

public sealed record AnnouncementContent(string En, string PtBr, AnnouncementForm Form, DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt, string BelowVersion);
