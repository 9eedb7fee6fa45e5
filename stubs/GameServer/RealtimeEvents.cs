// A stand-in for the game's backend: what the realtime endpoint tells its sockets. It looks at the
// server's state a few times a second and sends each change as the event the client reads: a client
// release registered, enforced or cancelled, an announcement published or withdrawn, the universe paused
// or resumed, a new game-data version, a player's feedback moved on, a player's premium standing changed.
using System.Text.Json;
using AlteTor.Contracts.Api;
using AlteTor.Contracts.Realtime;
using PremiumPlan = AlteTor.Contracts.Realtime.PremiumPlan;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameServerApp
{
    private sealed partial class RealtimeHub
    {
        private static readonly TimeSpan LookInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>What the sockets were last told about, in a form that compares by value.</summary>
        private sealed record Sight(
            Dictionary<string, (DateTimeOffset EnforceAt, bool Due, bool Cancelled)> Releases,
            Dictionary<Guid, (AnnouncementDtoForm Form, string En, string PtBR, DateTimeOffset StartsAt, DateTimeOffset? EndsAt)> Announcements,
            (DateTimeOffset Start, bool Paused, UniversePauseReason? Reason, string? Maintenance) Clock,
            (string Hash, GameDataSource Source, long? ActivatedUt) GameData,
            Dictionary<Guid, (Guid? Owner, string Status, DateTimeOffset UpdatedAt)> Feedback,
            Dictionary<Guid, (PremiumPlan Plan, DateTimeOffset? EndsAt)> Premium);

        /// <summary>Runs until the server stops, sending what changed since the last look.</summary>
        public async Task WatchAsync(CancellationToken stopping)
        {
            var seen = Look();
            while (!stopping.IsCancellationRequested)
            {
                try { await Task.Delay(LookInterval, stopping); }
                catch (OperationCanceledException) { return; }

                var now = Look();
                try { await SendChangesAsync(seen, now); }
                catch (Exception error) { state.Log.LogWarning(error, "A realtime event could not be sent."); }
                seen = now;
            }
        }

        private Sight Look()
        {
            lock (state.Gate)
            {
                var maintenance = state.Maintenance is { } window
                    ? $"{window.Id}|{window.StartsAt:O}|{window.ExpectedEndAt:O}|{window.StartedAt:O}|{window.Message.En}|{window.Message.PtBR}"
                    : null;
                return new Sight(
                    state.Admin.Registrations.ToDictionary(one => one.Version, one => (one.EnforceAt, one.EnforceAt <= state.Now, one.CancelledAt is not null)),
                    state.Announcements.ToDictionary(one => one.Id, one => (one.Form, one.Text.En, one.Text.PtBR, one.StartsAt, one.EndsAt)),
                    (state.UniverseStart, state.PausedAtUt is not null, state.PauseReason, maintenance),
                    (state.CurrentGameData.Hash, state.CurrentGameData.Source, state.CurrentGameData.ActivatedUt),
                    state.Feedback.ToDictionary(item => item.Id, item => (item.AccountId, item.Status, item.UpdatedAt)),
                    state.Accounts.ToDictionary(account => account.Id, account =>
                    {
                        var endsAt = state.PremiumEndsAt(account.Id);
                        return (endsAt is null ? PremiumPlan.Free : PremiumPlan.Premium, endsAt);
                    }));
            }
        }

        private async Task SendChangesAsync(Sight seen, Sight now)
        {
            var serverTime = state.Now;
            foreach (var (version, release) in now.Releases)
            {
                var known = seen.Releases.TryGetValue(version, out var before);
                if (release.Cancelled)
                {
                    if (known && !before.Cancelled)
                        await SendAsync("client.update.cancelled", new ClientUpdateCancelledPayload { Version = version, ServerTime = serverTime });
                }
                else if (!release.Due)
                {
                    if (!known)
                        await SendAsync("client.update.scheduled", new ClientUpdateScheduledPayload { Version = version, EnforceAt = release.EnforceAt, ServerTime = serverTime });
                }
                else if (!known || !before.Due)
                {
                    await SendAsync("client.update.enforced", new ClientUpdateEnforcedPayload { Version = version, ServerTime = serverTime });
                }
            }

            foreach (var (id, shown) in now.Announcements.Where(one => !seen.Announcements.TryGetValue(one.Key, out var before) || before != one.Value))
                await SendAsync("announcement", Announcement(id, shown, AnnouncementPayloadStatus.Live, serverTime));
            foreach (var (id, shown) in seen.Announcements.Where(one => !now.Announcements.ContainsKey(one.Key)))
                await SendAsync("announcement", Announcement(id, shown, AnnouncementPayloadStatus.Withdrawn, serverTime));

            if (now.Clock != seen.Clock)
            {
                UniverseClockPayload clock;
                lock (state.Gate) clock = Clock();
                await SendAsync("universe.clock", clock);
            }

            if (now.GameData != seen.GameData)
                await SendAsync("gamedata.version", new GameDataVersionPayload
                {
                    Hash = now.GameData.Hash, Source = now.GameData.Source == GameDataSource.Seed ? GameDataVersionPayloadSource.Seed : GameDataVersionPayloadSource.Published,
                    ActivatedUt = now.GameData.ActivatedUt, ServerTime = serverTime,
                });

            // A new item is the player's own doing; only a change to one already there is news.
            foreach (var (id, item) in now.Feedback.Where(one => one.Value.Owner is not null
                && seen.Feedback.TryGetValue(one.Key, out var before) && before != one.Value))
                await SendAsync("feedback.updated", new FeedbackUpdatedPayload
                {
                    Id = id.ToString(), Status = JsonSerializer.Deserialize<FeedbackStatus>(JsonSerializer.Serialize(item.Status)),
                    UpdatedAt = item.UpdatedAt,
                }, item.Owner);

            // An account first seen since the last look stood on the free plan before, so a grant made
            // between its sign-up and that look still counts as a change.
            foreach (var (account, premium) in now.Premium.Where(one => seen.Premium.GetValueOrDefault(one.Key, (PremiumPlan.Free, null)) != one.Value))
                await SendAsync("premium.changed", new PremiumChangedPayload { Plan = premium.Plan, EndsAt = premium.EndsAt }, account);
        }

        private static AnnouncementPayload Announcement(
            Guid id, (AnnouncementDtoForm Form, string En, string PtBR, DateTimeOffset StartsAt, DateTimeOffset? EndsAt) shown,
            AnnouncementPayloadStatus status, DateTimeOffset serverTime) => new()
        {
            Id = id.ToString(),
            Status = status,
            // A toast is the client's notice; a centre announcement is shown as text.
            Form = shown.Form switch
            {
                AnnouncementDtoForm.Banner => AnnouncementPayloadForm.Banner,
                AnnouncementDtoForm.Toast => AnnouncementPayloadForm.Notice,
                _ => AnnouncementPayloadForm.Text,
            },
            Text = new LocalizedText { En = shown.En, PtBR = shown.PtBR },
            StartsAt = shown.StartsAt,
            EndsAt = shown.EndsAt,
            ServerTime = serverTime,
        };

        /// <summary>The universe clock as it stands; called under the state's lock.</summary>
        private UniverseClockPayload Clock() => new()
        {
            Ut = state.UniverseTime,
            ServerTime = state.Now,
            Paused = state.PausedAtUt is not null,
            Reason = state.PauseReason,
            Maintenance = state.Maintenance is { } window
                ? new MaintenancePayload
                {
                    Id = window.Id, StartsAt = window.StartsAt, ExpectedEndAt = window.ExpectedEndAt, StartedAt = window.StartedAt,
                    Message = new LocalizedText { En = window.Message.En, PtBR = window.Message.PtBR },
                }
                : null,
        };
    }
}
