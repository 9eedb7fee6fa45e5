// A stand-in for the game's backend: the client releases staff register for enforcement — each one's
// countdown, after which clients older than it are refused (426) — their cancelling while pending, the
// files published for them (UpdatesPublish.cs), and how many clients of each version are online.
using AlteTor.Contracts.Admin;
using AlteTor.Core;

namespace AlteTor.Stubs.GameServer;

/// <summary>A release registered for enforcement.</summary>
public sealed record ReleaseRegistration(string Version, string Notes, DateTimeOffset EnforceAt, DateTimeOffset CreatedAt)
{
    public DateTimeOffset? CancelledAt { get; set; }
}

public sealed partial class AdminDesk
{
    /// <summary>The releases registered, oldest first.</summary>
    public List<ReleaseRegistration> Registrations { get; } = [];

    /// <summary>Clients below the newest release whose countdown has run out are refused from then on.</summary>
    private static void EnforceDue(GameState state)
    {
        var newest = Comparer<ReleaseRegistration>.Create((one, other) => SemVer.Compare(SemVer.Parse(one.Version)!, SemVer.Parse(other.Version)!));
        var live = state.Admin.Registrations.Where(one => one.CancelledAt is null).ToList();
        if (live.Count == 0) return;
        state.LatestClientVersion = live.Max(newest)!.Version;
        if (live.Where(one => one.EnforceAt <= state.Now).Max(newest) is { } enforced)
            state.RequiredClientVersion = enforced.Version;
    }
}

public sealed partial class GameServerApp
{
    private static readonly TimeSpan OnlineWithin = TimeSpan.FromMinutes(5);

    private static void MapAdminReleases(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/client-releases", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                state.Admin.Due(state);
                return Json(state.Admin.Registrations.AsEnumerable().Reverse().Select(one => new ClientReleaseListingDto
                {
                    Version = one.Version, Notes = one.Notes, EnforceAt = one.EnforceAt, CreatedAt = one.CreatedAt, CancelledAt = one.CancelledAt,
                    Artifacts = [.. state.Releases.Where(release => release.Update.Version == one.Version).Select(release => new ListedReleaseArtifactDto
                    {
                        Target = Enum.Parse<ReleaseTarget>(release.Target, ignoreCase: true),
                        Arch = release.Arch == "x86_64" ? ReleaseArch.X86_64 : ReleaseArch.Aarch64,
                        Kind = ListedReleaseArtifactDtoKind.GameArchive,
                        FileName = Path.GetFileName(new Uri(release.Update.ManifestUrl).AbsolutePath),
                        Signed = release.Update.ManifestSignature.Length > 0,
                    })],
                }).ToList());
            }
        });

        admin.MapGet("/online-clients", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var versions = state.Sessions.Where(one => !one.Ended && one.LastActiveAt >= state.Now - OnlineWithin)
                    .Select(one => state.Admin.SessionVersions.GetValueOrDefault(one.Id)).OfType<string>()
                    .GroupBy(version => version).Select(group => new OnlineVersionDto { Version = group.Key, Count = group.Count() }).ToList();
                return Json(new OnlineClientsDto { Versions = versions, Total = versions.Sum(one => one.Count), ServerTime = state.Now });
            }
        });

        admin.MapPost("/client-releases", (RegisterClientReleaseRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, irreversible: true)) is { } refused)
                    return refused;
                if (SemVer.Parse(body.Version) is not { } version || body.EnforceDelaySeconds < 0)
                    return Refuse(400, "RELEASE_INVALID_VERSION", "A version such as 1.4.0, and a countdown of zero or more seconds.");
                if (state.Admin.Registrations.Any(one => one.Version == body.Version))
                    return Refuse(409, "RELEASE_ALREADY_EXISTS", "This version is registered already.");
                if (state.Admin.Registrations.Any(one => one.CancelledAt is null && SemVer.Compare(SemVer.Parse(one.Version)!, version) >= 0))
                    return Refuse(409, "RELEASE_VERSION_NOT_NEWER", "A release as new or newer is registered.");
                state.Admin.Registrations.Add(new ReleaseRegistration(body.Version, body.Notes, state.Now.AddSeconds(body.EnforceDelaySeconds), state.Now));
                state.Admin.Due(state);
                state.Record(staff!, session, "release.register", "release", body.Version, body.Reason, body.CaseRef);
                return Results.NoContent();
            }
        });

        admin.MapPost("/client-releases/{version}/cancel", (string version, CancelClientReleaseRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, irreversible: true)) is { } refused)
                    return refused;
                if (state.Admin.Registrations.FirstOrDefault(one => one.Version == version) is not { } release)
                    return Refuse(404, "RELEASE_NOT_FOUND", "No such release.");
                if (release.CancelledAt is not null || release.EnforceAt <= state.Now)
                    return Refuse(409, "RELEASE_NOT_PENDING", "Only a release still counting down is cancelled.");
                release.CancelledAt = state.Now;
                state.Record(staff!, session, "release.cancel", "release", version, body.Reason, body.CaseRef);
                return Results.NoContent();
            }
        });
    }
}
