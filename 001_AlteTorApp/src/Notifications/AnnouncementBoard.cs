using System.Linq;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Notifications;

/// <summary>
/// The announcements the software is showing, gathered from the hub's
/// readings and from the list read with a session. Banners hold until
/// they end or are closed; notices ride toasts once their start comes.
/// A reading announces its start and its end, and the clock moves them
/// through their day.
/// </summary>
public sealed class AnnouncementBoard
{
    private readonly System.TimeProvider _time;
    private readonly State<TeamAnnouncement?> _banner;
    private readonly Dictionary<string, TeamAnnouncement> _banners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TeamAnnouncement> _toasts = new(StringComparer.Ordinal);
    private readonly HashSet<string> _closed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _toasted = new(StringComparer.Ordinal);

    public AnnouncementBoard(System.TimeProvider time, Reactor reactor)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(reactor);

        _time = time;
        _banner = reactor.State<TeamAnnouncement?>(null);
    }

    /// <summary>
    /// The banner showing: the live announcement that started last, ties
    /// to the id — never the one the player has closed. Each turn of the
    /// clock re-reads it, so a banner that stops being live drops back to
    /// the one beneath it.
    /// </summary>
    public IReadOnlyState<TeamAnnouncement?> Banner => _banner;

    /// <summary>
    /// A notice whose turn to toast has come, once per id.
    /// </summary>
    public event Action<TeamAnnouncement>? Toasted;

    /// <summary>
    /// Takes a reading from the hub: a live banner is held, a live notice
    /// not yet toasted is lined up for its start; anything else withdraws
    /// the announcement.
    /// </summary>
    public void Hear(AnnouncementPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Each reading replaces any earlier one with the same id. A changed form or a non-live
        // status withdraws what was held.
        _banners.Remove(payload.Id);
        _toasts.Remove(payload.Id);

        if (payload.Status == AnnouncementPayloadStatus.Live)
        {
            var announcement = new TeamAnnouncement(
                payload.Id,
                payload.Text.En,
                payload.Text.PtBR,
                payload.StartsAt,
                payload.EndsAt);

            if (payload.Form == AnnouncementPayloadForm.Banner)
            {
                _banners[payload.Id] = announcement;
            }
            else if (payload.Form == AnnouncementPayloadForm.Notice
                && !_toasted.Contains(payload.Id))
            {
                _toasts[payload.Id] = announcement;
            }
        }

        // Ticks at once, so a notice whose start has already passed toasts during this call.
        Tick();
    }

    /// <summary>
    /// Resetting from a fresh list: anything there no longer had a row —
    /// ended, or deactivated — holds no more.
    /// </summary>
    public void InForce(IReadOnlySet<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // The ids are copied to a list first, because removing entries while enumerating the
        // dictionaries would throw. The closed and toasted sets are not touched here.
        foreach (var id in _banners.Keys.Concat(_toasts.Keys)
            .Where(id => !ids.Contains(id))
            .ToList())
        {
            _banners.Remove(id);
            _toasts.Remove(id);
        }

        Tick();
    }

    /// <summary>
    /// The banner is gone for good once the player closes it: a banner
    /// that returned now would be yesterday's message wearing today's.
    /// </summary>
    public void Close(string id)
    {
        // The id does not need to be held now. It stays closed until Forget, so a later reading
        // with the same id stays hidden.
        _closed.Add(id);
        Tick();
    }

    /// <summary>
    /// Leaving the player's session: what they were allowed to see holds
    /// nothing now, and the next sitting must not show this one's. The
    /// toasted set goes with it — a new login is not the same toast again.
    /// </summary>
    public void Forget()
    {
        _banners.Clear();
        _toasts.Clear();
        _closed.Clear();
        _toasted.Clear();
        Tick();
    }

    /// <summary>
    /// The turn of the clock: a banner at its end falls, a notice at its
    /// start is announced, and the banner the player may see is the live
    /// one that started last.
    /// </summary>
    public void Tick()
    {
        var now = _time.GetUtcNow();

        // A banner with no end never falls here; only a reading or a list drops it.
        foreach (var banner in _banners.Values
            .Where(banner => banner.EndsAt is not null && banner.EndsAt <= now)
            .ToList())
        {
            _banners.Remove(banner.Id);
        }

        foreach (var toast in _toasts.Values
            .Where(toast => toast.StartsAt <= now)
            .ToList())
        {
            // The notice's turn has come: it is not lined up any more,
            // whatever it would have done — it ran out while it waited, or
            // it is shown now.
            _toasts.Remove(toast.Id);

            // LiveAt is false for a notice that ended while it waited. The Add is false for an id
            // already toasted, which keeps it to once per id.
            if (toast.LiveAt(now) && _toasted.Add(toast.Id))
            {
                Toasted?.Invoke(toast);
            }
        }

        // Latest start wins. Ties go to the ordinally smaller id, so the choice does not depend on
        // dictionary order.
        var visible = _banners.Values
            .Where(banner => banner.LiveAt(now) && !_closed.Contains(banner.Id))
            .OrderByDescending(banner => banner.StartsAt)
            .ThenBy(banner => banner.Id, StringComparer.Ordinal)
            .FirstOrDefault();

        // Records compare by value, so an equal banner is not written again.
        if (!Equals(_banner.Value, visible))
        {
            _banner.Value = visible;
        }
    }
}

/// <summary>An announcement from the team: its text in both languages, and its day.</summary>
public sealed record TeamAnnouncement(
    string Id,
    string En,
    string PtBr,
    DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt)
{
    /// <summary>The text in the player's language; the other where the notice has none in it.</summary>
    public string TextIn(string locale) =>
        locale.StartsWith("pt", StringComparison.OrdinalIgnoreCase)
            ? (string.IsNullOrWhiteSpace(PtBr) ? En : PtBr)
            : (string.IsNullOrWhiteSpace(En) ? PtBr : En);

    /// <summary>
    /// The start is inclusive and the end exclusive. With EndsAt at 12:00, the banner is live at
    /// 11:59:59 and not at 12:00, matching the EndsAt &lt;= now removal in Tick.
    /// </summary>
    public bool LiveAt(DateTimeOffset now) =>
        StartsAt <= now && (EndsAt is null || now < EndsAt);
}

/// <summary>
/// Catches the board up with the announcements in force, read from the
/// site's public content.
/// </summary>
public sealed class AnnouncementCatchUp : IDisposable
{
    private readonly Api.Site.IPublicContentGateway _gateway;
    private readonly Notifications.AnnouncementBoard _board;
    private readonly IMainThread _main;
    private readonly Core.Logging.ClientLog _log;
    private readonly CancellationTokenSource _stop = new();
    private bool _disposed;

    public AnnouncementCatchUp(
        Api.Site.IPublicContentGateway gateway,
        Notifications.AnnouncementBoard board,
        IMainThread main,
        Core.Logging.ClientLog log)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _board = board ?? throw new ArgumentNullException(nameof(board));
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task CatchUpAsync()
    {
        // Checked again after the await, because Dispose can run while the read is in flight.
        if (_disposed) return;

        try
        {
            var current = await MainThreadHop.OnMainAsync(
                _main,
                _gateway.AnnouncementsAsync(_stop.Token));

            if (_disposed) return;

            // Each entry is heard first, then anything held that is missing from the list is
            // dropped.
            foreach (var announcement in current)
            {
                _board.Hear(Payload(announcement));
            }

            _board.InForce(current.Select(announcement => announcement.Id).ToHashSet());
        }
        catch (OperationCanceledException) when (_disposed)
        {
            // The session ended while the lists were on their way.
        }
        catch (Api.ApiRequestException failure)
        {
            _log.Warning("announcements", $"The announcements in force could not be read ({failure.Error.Code}).");
        }
    }

    /// <summary>
    /// The announcement as the hub would have sent it: live, with its
    /// start standing as the server time.
    /// </summary>
    private static AlteTor.Contracts.Realtime.AnnouncementPayload Payload(
        Api.Site.CurrentAnnouncement announcement)
    {
        return new AlteTor.Contracts.Realtime.AnnouncementPayload
        {
            Id = announcement.Id,
            Status = AnnouncementPayloadStatus.Live,
            Form = announcement.Form switch
            {
                Api.Admin.AnnouncementForm.Banner => AnnouncementPayloadForm.Banner,
                Api.Admin.AnnouncementForm.Toast  => AnnouncementPayloadForm.Notice,
                _                                 => AnnouncementPayloadForm.Text,
            },
            Text = new AlteTor.Contracts.Realtime.LocalizedText
            {
                En    = announcement.Text.En,
                PtBR  = announcement.Text.PtBr,
            },
            StartsAt = announcement.StartsAt,
            EndsAt = announcement.EndsAt,
            ServerTime = announcement.StartsAt,
        };
    }

    /// <summary>Cancels a reading still on its way.</summary>
    public void Dispose()
    {
        // A second Dispose returns here, so the source is never cancelled after being disposed.
        if (_disposed) return;

        _disposed = true;
        _stop.Cancel();
        _stop.Dispose();
    }
}
