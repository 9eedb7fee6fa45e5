/*
 * Presents the staff list of game-data bundles, with the selected bundle's detail and its diff
 * against the active bundle, and lets staff schedule or cancel a publication. OpenAsync starts a
 * load: ReadAsync fetches the list and picks a bundle, then ShowAsync fetches that bundle's detail
 * and diff. Two counters discard stale results: _generation is bumped by OpenAsync and Clear, and
 * _selection is bumped by each ShowAsync. ScheduleAsync and CancelAsync re-check the gates against
 * the last loaded list, call the gateway, and reload under the generation they captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>The staff game-data bundle presenter. Gateway.cs owns network
/// work; this type owns the selected hash, stale-response guards, and the
/// reactive view.</summary>
public sealed class AdminGameData : IDisposable
{
    /// <summary>
    /// Used by LeadMinutes when the desk's lead text is blank.
    /// </summary>
    public const int DefaultLeadMinutes = 10;
    /// <summary>
    /// The smallest lead that LeadProblem accepts; 0 and negative leads are refused.
    /// </summary>
    public const int MinLeadMinutes = 1;

    /// <summary>
    /// The times from NowUt and ScheduledUt are in milliseconds, so this converts leads in minutes
    /// to and from them.
    /// </summary>
    private const long MillisecondsPerMinute = 60_000L;

    private readonly AdminGameDataOptions _options;
    private readonly State<GameDataView> _view;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Each async read captures this value and drops its result if OpenAsync or Clear has bumped it
    /// since.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Bumped by every ShowAsync, so only the most recent detail request writes to the view.
    /// </summary>
    private int _selection;
    /// <summary>
    /// Set first in Dispose, so reads cancelled by _stop skip their writes instead of failing.
    /// </summary>
    private bool _disposed;

    public AdminGameData(AdminGameDataOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(GameDataView.Idle);
        // Resets the view whenever admin mode clears; Dispose removes this handler.
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<GameDataView> View => _view;
    public StaffDecision May => _options.Admin.May(StaffPermission.DataPublish);
    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.DataPublish, May);
    /// <summary>
    /// Read from the last loaded list, so it is null before the first successful load or when no
    /// bundle is active.
    /// </summary>
    public GameDataBundleInfo? Active => _view.Value.Bundles.FirstOrDefault(
        bundle => bundle.State == GameDataBundleState.Active);

    public static HeavyAction PublishAction(string hash) =>
        new(true, ShortHash(hash), LinkRequired: true);
    public static HeavyAction CancelAction { get; } =
        new(true, LinkRequired: true);
    public static string ShortHash(string hash)
    {
        ArgumentNullException.ThrowIfNull(hash);
        // A 12-character hash returns its first 8 characters; a hash of 8 or fewer is returned
        // unchanged.
        return hash.Length <= 8 ? hash : hash[..8];
    }

    /// <summary>
    /// Returns null for unknown codes, and PublishCheck.Explain then shows the raw code instead.
    /// </summary>
    public static Msg? ValidatorName(string validator) => validator switch
    {
        "schema" => L.Admin.Data.Validator.Schema,
        "references" => L.Admin.Data.Validator.References,
        "massBalance" => L.Admin.Data.Validator.MassBalance,
        "orphans" => L.Admin.Data.Validator.Orphans,
        "valueCycles" => L.Admin.Data.Validator.ValueCycles,
        "geography" => L.Admin.Data.Validator.Geography,
        "physicalCost" => L.Admin.Data.Validator.PhysicalCost,
        "proportions" => L.Admin.Data.Validator.Proportions,
        "kitSufficiency" => L.Admin.Data.Validator.KitSufficiency,
        "kitShipsAndLogistics" => L.Admin.Data.Validator.KitShipsAndLogistics,
        "shipDesigns" => L.Admin.Data.Validator.ShipDesigns,
        "branchRules" => L.Admin.Data.Validator.BranchRules,
        "planLimits" => L.Admin.Data.Validator.PlanLimits,
        "newcomerViability" => L.Admin.Data.Validator.NewcomerViability,
        "weakSun" => L.Admin.Data.Validator.WeakSun,
        _ => null,
    };
    public static Msg StateName(GameDataBundleState state) => state switch
    {
        GameDataBundleState.Draft => L.Admin.Data.State.Draft,
        GameDataBundleState.Gated => L.Admin.Data.State.Gated,
        GameDataBundleState.Scheduled => L.Admin.Data.State.Scheduled,
        GameDataBundleState.Active => L.Admin.Data.State.Active,
        GameDataBundleState.Retired => L.Admin.Data.State.Retired,
        _ => L.Admin.Data.State.Unknown,
    };
    public long? MinutesLeft(GameDataBundleInfo bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Rounds up and clamps at zero: 90_000 ms left gives 1.5, so 2 minutes, and a time already
        // past gives 0. Null when no time is scheduled or the clock is unknown.
        return bundle.ScheduledUt is { } at && _options.NowUt() is { } now
            ? Math.Max(0, (long)Math.Ceiling((at - now)
                / (double)MillisecondsPerMinute))
            : null;
    }
    public static Msg? LeadProblem(int minutes) => minutes < MinLeadMinutes
        ? L.Admin.Data.LeadTooSoon(MinLeadMinutes) : null;
    /// <summary>The lead typed into the desk, in whole minutes: blank is the default lead, and
    /// text that is not a whole number reads as 0, which LeadProblem refuses.</summary>
    public int LeadMinutes(string? text) => string.IsNullOrWhiteSpace(text) ? DefaultLeadMinutes
        : int.TryParse(text.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int minutes) ? minutes : 0;

    /// <summary>
    /// Checks run in order and the first failure wins: staff permission, then bundle state, then
    /// another scheduled bundle, then the clock. Only a Draft bundle gets past the state check.
    /// </summary>
    public PublishCheck CanPublish(GameDataBundleInfo bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (Refusal is { } refusal)
        {
            return new PublishCheck(refusal, Array.Empty<string>());
        }
        // The Gated message is built with no names here, because PublishCheck.Explain rebuilds it
        // with the localized validator names.
        Msg? denial = bundle.State switch
        {
            GameDataBundleState.Gated => L.Admin.Data.BlockedByValidators(""),
            GameDataBundleState.Active => L.Admin.Data.AlreadyActive,
            GameDataBundleState.Scheduled => L.Admin.Data.AlreadyScheduled,
            GameDataBundleState.Retired => L.Admin.Data.UnknownState,
            _ => null,
        };
        if (denial is { } gate)
        {
            // Blockers come only from a loaded detail for this same bundle. Without one the list
            // is empty, and Explain returns the unnamed Gated message.
            IReadOnlyList<string> blockers =
                bundle.State == GameDataBundleState.Gated
                    ? FailedValidators(bundle)
                    : Array.Empty<string>();
            return new PublishCheck(gate, blockers);
        }
        // Only one bundle may be scheduled at a time, so any other scheduled hash blocks this one.
        if (_view.Value.Bundles.Any(other => other.State
                == GameDataBundleState.Scheduled && other.Hash != bundle.Hash))
        {
            return new PublishCheck(
                L.Admin.Data.OtherScheduled,
                Array.Empty<string>());
        }
        // Publishing needs the clock, because ScheduleAsync computes the publish time from NowUt.
        return _options.NowUt() is null
            ? new PublishCheck(L.Admin.Data.ClockUnknown,
                Array.Empty<string>())
            : new PublishCheck(null, Array.Empty<string>());
    }
    public Msg? CancelRefusal(GameDataBundleInfo bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // A missing permission takes precedence over the bundle's state.
        return Refusal
            ?? (bundle.State != GameDataBundleState.Scheduled
                ? L.Admin.Data.NotScheduled
                : null);
    }
    public async Task OpenAsync()
    {
        // Bumping here makes every earlier read or show still in flight drop its result.
        int generation = ++_generation;
        // The previous bundles and detail stay visible while the list loads.
        _view.Value = _view.Value with
        {
            Load = AdminLoad.Loading,
            Error = null,
        };
        await ReadAsync(generation, null);
    }
    public async Task SelectAsync(string hash)
    {
        ArgumentNullException.ThrowIfNull(hash);
        // Uses the current generation without bumping it, so a later Open or Clear still discards
        // this result.
        await ShowAsync(_generation, hash);
    }
    /// <summary>Checks current state/gates and the clock immediately before
    /// the call.</summary>
    public async Task ScheduleAsync(string hash, int minutes,
        HeavyActionRequest request, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(hash);
        ArgumentNullException.ThrowIfNull(request);
        // The bundle is looked up in the last loaded list, not fetched fresh from the server.
        GameDataBundleInfo bundle = _view.Value.Bundles
            .FirstOrDefault(entry => entry.Hash == hash)
            ?? throw new InvalidOperationException("No such bundle.");
        long? now = _options.NowUt();
        // Throws rather than returning a PublishCheck, because the desk is expected to have
        // checked CanPublish already.
        if (!CanPublish(bundle).Allowed
            || LeadProblem(minutes) is not null || now is null)
        {
            throw new InvalidOperationException(
                "The bundle may not be published now.");
        }
        // With now = 1_000_000 and minutes = 10, atUt is 1_000_000 + 600_000 = 1_600_000; the
        // product is computed as a long.
        long atUt = now.Value + minutes * MillisecondsPerMinute;
        int generation = _generation;
        // A gateway failure is not caught here, so it propagates to the caller and the reload
        // below does not run.
        await MainThreadHop.OnMainAsync(_options.Main,
            _options.Gateway.ScheduleAsync(hash, atUt,
                ReasonOf(request), cancel));
        // Reloads under the generation read before the call, so an Open or Clear that happens during
        // the call makes this reload a no-op. The scheduled hash stays selected.
        await ReadAsync(generation, hash);
    }
    public async Task CancelAsync(string hash, HeavyActionRequest request,
        CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(hash);
        ArgumentNullException.ThrowIfNull(request);
        // An unknown hash throws; a bundle that is not Scheduled, or missing permission, throws
        // the refusal below.
        if (CancelRefusal(_view.Value.Bundles
                .FirstOrDefault(bundle => bundle.Hash == hash)
                ?? throw new InvalidOperationException("No such bundle.")) is not null)
        {
            throw new InvalidOperationException(
                "The bundle may not be cancelled now.");
        }
        int generation = _generation;
        await MainThreadHop.OnMainAsync(_options.Main,
            _options.Gateway.CancelAsync(hash, ReasonOf(request), cancel));
        await ReadAsync(generation, hash);
    }
    private IReadOnlyList<string> FailedValidators(GameDataBundleInfo bundle) =>
        _view.Value.Detail is { } detail && detail.Bundle.Hash == bundle.Hash
            ? detail.Rows
                .Where(row => row.Blocks && row.State == ValidatorState.Failed)
                .Select(row => row.Validator).ToArray()
            : Array.Empty<string>();
    private static AdminReason ReasonOf(HeavyActionRequest request) => new(
        request.Reason, request.Link, request.TwoFactorCode);
    private async Task ReadAsync(int generation, string? selected)
    {
        (IReadOnlyList<GameDataBundleInfo>? bundles, AppError? error) =
            await AttemptAsync(_options.Gateway.ListAsync(_stop.Token));
        // Drops the result if an Open or Clear happened during the call, or if this presenter was
        // disposed.
        if (generation != _generation || _disposed)
        {
            return;
        }
        if (bundles is null)
        {
            // A failed reload over good data marks it Stale and keeps the bundles; a failed first
            // load marks it Failed.
            _view.Value = _view.Value with
            {
                Load = _view.Value.Load == AdminLoad.Ready
                    ? AdminLoad.Stale : AdminLoad.Failed,
                Error = error,
            };
            return;
        }
        _view.Value = _view.Value with
        {
            Load = AdminLoad.Ready,
            Bundles = bundles,
            Error = null,
        };
        // Selection order is the requested hash, then the scheduled bundle, then the first bundle.
        // A reload after cancelling keeps the cancelled hash if it is still listed.
        GameDataBundleInfo? pick = bundles.FirstOrDefault(
                bundle => bundle.Hash == selected)
            ?? bundles.FirstOrDefault(bundle => bundle.State
                == GameDataBundleState.Scheduled)
            ?? bundles.FirstOrDefault();
        if (pick is null)
        {
            // An empty list leaves nothing to show, so the previous detail and diff are removed.
            _view.Value = _view.Value with { Detail = null, Diff = null };
            return;
        }
        await ShowAsync(generation, pick.Hash);
    }
    private async Task ShowAsync(int generation, string hash)
    {
        int selection = ++_selection;
        // The active hash is read before the calls; diffing the active bundle itself passes null
        // as the base.
        string? active = Active?.Hash;
        var stop = _stop.Token;
        (GameDataBundleDetail? detail, AppError? bundleError) =
            await AttemptAsync(_options.Gateway.ShowAsync(hash,
                stop));
        (GameDataDiff? diff, AppError? diffError) =
            await AttemptAsync(_options.Gateway.DiffAsync(hash,
                active == hash ? null : active, stop));
        // Also drops the result if a newer ShowAsync has started since this one.
        if (generation != _generation || selection != _selection || _disposed)
        {
            return;
        }
        // If the detail fetch fails while the same bundle is already shown, the old detail and
        // diff are kept. A successful detail takes the new diff even if that is null, and a detail
        // error is reported over a diff error.
        bool kept = _view.Value.Detail?.Bundle.Hash == hash;
        _view.Value = _view.Value with
        {
            Detail = detail ?? (kept ? _view.Value.Detail : null),
            Diff = detail is null ? kept ? _view.Value.Diff : null : diff,
            Error = bundleError ?? diffError,
        };
    }
    private void Clear()
    {
        // The bump makes in-flight reads discard their results, so they cannot repopulate the Idle
        // view.
        _generation++;
        _view.Value = GameDataView.Idle;
    }
    /// <summary>
    /// Turns ApiRequestException into an error value. Cancellation is swallowed only after Dispose,
    /// and any other exception propagates.
    /// </summary>
    private async Task<(T? Value, AppError? Error)> AttemptAsync<T>(
        Task<T> call) where T : class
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
    public void Dispose()
    {
        // Set before cancelling, so the awaits that cancellation ends return empty results instead
        // of throwing.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }
}
