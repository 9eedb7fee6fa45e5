using AlteTor.Api;
using AlteTor.Api.Premium;
using AlteTor.Api.Auth;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using ApiPlan = AlteTor.Contracts.Api.PremiumPlan;
using RealtimePlan = AlteTor.Contracts.Realtime.PremiumPlan;

namespace AlteTor.App.Premium;

/// <summary>
/// Who the premium subsystem is following: none — signed out, or
/// an account that is not a logged one — or one logged account, by
/// id, so a switch reads like any other change.
/// </summary>
/// <remarks>
/// Every result is checked against the generation it was started
/// under, so a read that completes after the followed account
/// changed never writes into the new one.
/// </remarks>
public sealed class PremiumAccount : IDisposable
{
    /// <summary>
    /// How long after the account page was handed out the account
    /// counts as awaiting payment.
    /// </summary>
    public static readonly TimeSpan AwaitingFor = TimeSpan.FromMinutes(15);

    private readonly PremiumAccountOptions _options;
    private readonly State<PremiumBadge?> _badge;
    private readonly State<PremiumView> _view;

    // Released by Dispose.
    private readonly Effect _follow;

    // The followed account, by id; null is none.
    private string? _accountId;

    // Advanced by every account change and every forced read; a
    // result is honored only while it still matches.
    private int _generation;

    // Bumped by every badge write from a forced read or a heard
    // change, so a background read may write the badge only if
    // none landed since it started.
    private int _badgeVersion;

    private bool _disposed;

    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Follows the session's account and reads its plan whenever a
    /// signed-in logged account appears.
    /// </summary>
    public PremiumAccount(PremiumAccountOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _badge = options.Reactor.State<PremiumBadge?>(null);
        _view = options.Reactor.State(PremiumView.Idle);

        // Follow writes both states, so they are created before the effect.
        _follow = options.Reactor.Effect(Follow);
    }

    /// <summary>
    /// The followed account's premium badge.
    /// </summary>
    /// <remarks>
    /// <see cref="PremiumBadge.Free"/> for a followed account until
    /// its plan is read; null when no account is followed.
    /// </remarks>
    public IReadOnlyState<PremiumBadge?> Badge => _badge;

    /// <summary>
    /// The read state, the last plan, the kept failure, and the
    /// awaiting window.
    /// </summary>
    public IReadOnlyState<PremiumView> View => _view;

    /// <summary>
    /// Whether the account page was handed out less than
    /// <see cref="AwaitingFor"/> before <paramref name="now"/> and
    /// no change has been heard since.
    /// </summary>
    public bool AwaitingPayment(DateTimeOffset now) =>
        _view.Value.AwaitingSince is { } since && now - since < AwaitingFor;

    /// <summary>
    /// Forces a read of the followed account's plan and updates the
    /// view and the badge with it.
    /// </summary>
    public async Task OpenAsync()
    {
        if (_accountId is null)
        {
            return;
        }

        // Bumping the generation here makes any pending background read drop its result. An
        // earlier open or page request that settles afterwards is also treated as stale.
        var generation = ++_generation;
        _view.Value = _view.Value with { Load = PremiumLoad.Loading, Error = null };

        var (status, error) = await AttemptAsync(_options.Gateway.GetAsync(_stop.Token));

        // A superseded or disposed read leaves the view to whichever change replaced it.
        if (generation != _generation || _disposed)
        {
            return;
        }

        if (status is null)
        {
            // Status keeps the last successful plan, so a failed refresh does not blank it.
            _view.Value = _view.Value with { Load = PremiumLoad.Failed, Error = error };
            return;
        }

        _view.Value = _view.Value with { Load = PremiumLoad.Ready, Status = status };
        // The version is bumped before the write, so a background read started earlier cannot
        // overwrite this badge.
        _badgeVersion++;
        _badge.Value = new PremiumBadge(status.Plan, status.EndsAt);
    }

    /// <summary>
    /// Applies a plan change pushed by the server: the badge follows,
    /// the awaiting window closes, and a view already read is read
    /// again.
    /// </summary>
    public void Hear(PremiumChangedPayload change)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (_accountId is null)
        {
            return;
        }

        _badgeVersion++;
        // Any realtime plan other than Premium is shown as Free, with its end dropped.
        var premium = change.Plan == RealtimePlan.Premium;
        _badge.Value = new PremiumBadge(
            premium ? ApiPlan.Premium : ApiPlan.Free,
            premium ? change.EndsAt : null);
        _view.Value = _view.Value with { AwaitingSince = null };

        if (_view.Value.Load != PremiumLoad.Idle)
        {
            // A view that was never opened stays Idle; only an already-read view is read again.
            _ = OpenAsync();
        }
    }

    /// <summary>
    /// Reads the plan again after the connection came back, since
    /// changes may have been missed meanwhile.
    /// </summary>
    public void Reconnected()
    {
        if (_accountId is not null)
        {
            _ = OpenAsync();
        }
    }

    /// <summary>
    /// Asks the server for a link to the account page. A link handed
    /// out for any reason but a refund starts the awaiting window.
    /// </summary>
    /// <returns>The link, or null when none was given.</returns>
    public async Task<Uri?> AccountPageAsync(AccountPageReason reason)
    {
        if (_accountId is null || _view.Value.Opening)
        {
            return null;
        }

        var generation = _generation;
        _view.Value = _view.Value with { Opening = true, Error = null };

        var (url, error) = await AttemptAsync(_options.Gateway.SiteLinkAsync(_stop.Token));

        // After Dispose, the states are no longer written, but the caller still gets whatever link
        // arrived.
        if (_disposed)
        {
            return url;
        }

        // A forced read bumped the generation without resetting the view, so Opening must still be
        // cleared here. Otherwise every later page request would return null.
        if (generation != _generation)
        {
            _view.Value = _view.Value with { Opening = false };
            return url;
        }

        // A refund link or a failed request leaves the window as it was. For example, a link
        // handed out at 10:00 counts as awaiting until just before 10:15, because the comparison
        // is strict.
        _view.Value = _view.Value with
        {
            Opening = false,
            Error = error,
            AwaitingSince = url is not null && reason != AccountPageReason.Refund
                ? _options.Time.GetUtcNow()
                : _view.Value.AwaitingSince,
        };
        return url;
    }

    public void Dispose()
    {
        _disposed = true;
        _follow.Dispose();
        // The token is cancelled before its source is disposed, so in-flight calls end as disposal
        // cancellations.
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Follows the session's account. A change of account resets the
    /// view and the badge under a new generation and, when an account
    /// is followed, posts a read of its plan.
    /// </summary>
    private void Follow()
    {
        var account = _options.Account.Value;
        // Signed-out, missing or non-logged accounts all map to null, so they count as the same
        // "none".
        var accountId = _options.SignedIn.Value && account?.Kind == AccountKind.Player ? account.Id : null;
        // The same id, including none to none, leaves the view, badge and generation untouched.
        if (accountId == _accountId)
        {
            return;
        }

        _accountId = accountId;
        _generation++;

        // The previous account's view and awaiting window do not
        // carry over.
        _view.Value = PremiumView.Idle;
        _badge.Value = accountId is null ? null : PremiumBadge.Free;

        if (accountId is not null)
        {
            // The effect itself stays synchronous; the read is posted and runs later on the main
            // thread.
            _options.Main.Post(() => ReadBadgeAsync());
        }
    }

    /// <summary>
    /// Reads the followed account's plan for the badge only; the
    /// result is dropped if the account changed, a newer badge
    /// landed, or the owner was disposed meanwhile.
    /// </summary>
    private async Task ReadBadgeAsync()
    {
        if (_accountId is null)
        {
            return;
        }

        var generation = _generation;
        var version = _badgeVersion;
        var (status, _) = await AttemptAsync(_options.Gateway.GetAsync(_stop.Token));

        // Both the generation and the badge version must still match. A forced read or a heard
        // change that landed meanwhile wins over this older background result.
        if (status is not null && generation == _generation && version == _badgeVersion && !_disposed)
        {
            _badge.Value = new PremiumBadge(status.Plan, status.EndsAt);
        }
    }

    /// <summary>A settled call's value and failure, where at most
    /// one is present.</summary>
    /// <remarks>
    /// The result is hopped back onto the main thread. A cancellation
    /// caused by Dispose yields neither; an API failure yields its
    /// error.
    /// </remarks>
    private async Task<(T? Value, AppError? Failure)> AttemptAsync<T>(Task<T> call)
        where T : class
    {
        try
        {
            return (await MainThreadHop.OnMainAsync(_options.Main, call), null);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return (null, null);
        }
        catch (ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }
}
