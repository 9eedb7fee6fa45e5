using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>The form an admin fills to write a grant, as plain text: the one place a quantity's text is cut back into a number the server counts against its ledger bound (W103).</summary>
public sealed partial class GrantDraft
{
    /// <summary>
    /// The ledger's upper bound on quanta; Quanta returns null above it rather than sending a
    /// larger number.
    /// </summary>
    private const long MaxQuanta = 9007199254740991L;

    public GrantDirection Direction { get; set; }
    public string Company { get; set; } = "";
    public string Container { get; set; } = "";
    public string Item { get; set; } = "";
    public string Quantity { get; set; } = "";
    public GrantMeasure Measure { get; set; } = GrantMeasure.Tonnes;
    public GrantReasonCategory Category { get; set; }

    /// <summary>The amount as the admin typed it; a comma is read as a decimal point (W103). <see langword="null"/> while the text is not a number.</summary>
    public decimal? Amount =>
        decimal.TryParse(JsText.Trim(Quantity).Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;

    /// <summary>The ledger's quantity — whole quanta, at most <see cref="MaxQuanta"/> — or <see langword="null"/> while the draft cannot be a grant. A whole tonne is a thousand quanta; a unit is one, and a unit's fraction has none (W12).</summary>
    public long? Quanta()
    {
        // Signs are not allowed by the parse, so "-5" is null here, not negative. A comma is never
        // a thousands separator: "1,000" reads as 1.
        var amount = Amount;
        if (amount is null or <= 0m)
        {
            return null;
        }
        // Tonnes: "2,5" gives 2.5 × 1000 = 2500 quanta; "0.0001" gives 0.1, which is not whole, so
        // null. Units: "2.5" is not whole, so null.
        var quanta = Measure == GrantMeasure.Tonnes ? amount.Value * 1000 : amount.Value;
        return quanta == decimal.Truncate(quanta) && quanta <= MaxQuanta ? (long)quanta : null;
    }

    /// <summary>What keeps the form from being a grant, in the order of its fields.</summary>
    public IReadOnlyList<Msg> Problems()
    {
        // Null stands for a field with no problem. OfType drops the nulls and keeps the order of
        // the fields.
        Msg?[] problems =
        [
            Guid.TryParse(JsText.Trim(Company), out _) ? null : L.Admin.Grants.BadCompany,
            Guid.TryParse(JsText.Trim(Container), out _) ? null : L.Admin.Grants.BadContainer,
            ItemCode().IsMatch(JsText.Trim(Item)) ? null : L.Admin.Grants.BadItem,
            Quanta() is not null ? null : L.Admin.Grants.BadQuantity,
        ];
        return [.. problems.OfType<Msg>()];
    }

    public bool Ready => Problems().Count == 0;

    public GrantRequest Request()
    {
        // Request always throws before any call on a draft that is not Ready, so Quanta() below is
        // never null.
        if (!Ready)
        {
            throw new System.InvalidOperationException("The grant's form has problems.");
        }
        return new GrantRequest(
            Direction,
            System.Guid.Parse(JsText.Trim(Company)),
            System.Guid.Parse(JsText.Trim(Container)),
            JsText.Trim(Item),
            Quanta()!.Value,
            Category);
    }

    /// <summary>What the amount means in words, so neither direction is ever a guess about the unit (W12).</summary>
    public Msg AmountText() => Measure == GrantMeasure.Tonnes
        ? L.Admin.Grants.AmountTonnes((double)(Amount ?? 0m))
        : L.Admin.Grants.AmountUnits((double)(Amount ?? 0m));

    /// <summary>
    /// Item codes are 1 to 64 characters and must start with a letter or digit.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_.:-]{0,63}$")]
    private static partial Regex ItemCode();
}

/// <summary>The grants this case has written and may write (14.Q): the feed, a request, and the answer, under one heavy action.</summary>
public sealed class AdminGrants : IDisposable
{
    public const int PageSize = 50;

    /// <summary>The heavy action a grant is confirmed under.</summary>
    public static HeavyAction GrantAction { get; } = new(false, null, true, true);

    private readonly AdminLedgerOptions _options;
    private readonly State<GrantsView> _view;
    private int _generation;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>The cursor the server gave for the page after the last one shown.</summary>
    private long? _next;

    public AdminGrants(AdminLedgerOptions options)
    {
        _options = options ?? throw new System.ArgumentNullException(nameof(options));
        _view = options.Reactor.State(GrantsView.Idle);
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<GrantsView> View => _view;
    public StaffDecision May => _options.Admin.May(StaffPermission.ItemsGrant);
    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.ItemsGrant, May);

    public Msg? ListRefusal(System.Guid? company) =>
        AdminTexts.Refusal(StaffPermission.LedgerRead, _options.Admin.May(StaffPermission.LedgerRead, new StaffActionFacts { ManyCompanies = company is null }));

    public System.Threading.Tasks.Task OpenAsync() => ApplyAsync(_view.Value.Company);

    /// <summary>Shows the grants of one company, or of all while <paramref name="company"/> is <see langword="null"/>, from the first page.</summary>
    public async System.Threading.Tasks.Task ApplyAsync(System.Guid? company)
    {
        // A newer Apply, LoadMore or Clear moves _generation on, and an older answer that returns
        // later is then dropped.
        var generation = ++_generation;
        _view.Value = _view.Value with { Company = company, Load = AdminLoad.Loading };
        var (page, error) = await AttemptAsync(_options.Grants.ListAsync(company, null, PageSize, _stop.Token));
        if (generation != _generation || _disposed)
        {
            return;
        }
        // On failure the list is emptied and there is no next page, so LoadMore stays idle until
        // the next Apply.
        _next = page?.NextBefore;
        _view.Value = _view.Value with
        {
            Load = error is null ? AdminLoad.Ready : AdminLoad.Failed,
            Error = error,
            Grants = page is null ? [] : [.. page.Grants],
            HasMore = _next is not null,
        };
    }

    public async System.Threading.Tasks.Task LoadMoreAsync()
    {
        var before = _view.Value;
        // Only one page load at a time, and none once the server has given no next page.
        if (before.Load is AdminLoad.Loading || before.LoadingMore || !before.HasMore || _next is not { } next)
        {
            return;
        }
        var generation = ++_generation;
        _view.Value = before with { LoadingMore = true };
        var (page, error) = await AttemptAsync(_options.Grants.ListAsync(before.Company, next, PageSize, _stop.Token));
        if (generation != _generation || _disposed)
        {
            return;
        }
        // On failure the grants already shown and the cursor are kept, so LoadMore can be tried
        // again. A grant already listed, matched by TransactionId, is not added twice.
        _next = page is null ? _next : page.NextBefore;
        _view.Value = page is null
            ? before with { Load = error is null ? before.Load : AdminLoad.Failed, Error = error }
            : before with
            {
                Load = AdminLoad.Ready,
                Error = null,
                Grants = [.. before.Grants, .. page.Grants.Where(grant => _view.Value.Grants.All(known => known.TransactionId != grant.TransactionId))],
                HasMore = _next is not null,
            };
    }

    public async System.Threading.Tasks.Task GrantAsync(GrantDraft draft, HeavyActionRequest request, System.Threading.CancellationToken cancel)
    {
        System.ArgumentNullException.ThrowIfNull(draft);
        System.ArgumentNullException.ThrowIfNull(request);
        // The generation is read, not bumped, so an Apply or Clear during the grant drops this
        // result.
        var generation = _generation;
        var result = await MainThreadHop.OnMainAsync(
            _options.Main,
            _options.Grants.GrantAsync(draft.Request(), new AdminReason(request.Reason, request.Link, request.TwoFactorCode), cancel));
        if (generation != _generation || _disposed)
        {
            return;
        }
        _view.Value = _view.Value with { LastResult = result };
        // After a grant the list is read again from the first page.
        await ApplyAsync(_view.Value.Company);
    }

    public void Dispose()
    {
        // This must be set before Cancel, so the cancellation that follows is caught as disposal
        // and not thrown.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Clear()
    {
        // Answers still in flight carry the old generation and are dropped.
        _generation++;
        _view.Value = GrantsView.Idle;
    }

    private async System.Threading.Tasks.Task<(T? Value, AppError? Error)> AttemptAsync<T>(System.Threading.Tasks.Task<T> call)
        where T : class
    {
        try
        {
            return (await MainThreadHop.OnMainAsync(_options.Main, call), null);
        }
        catch (System.OperationCanceledException) when (_disposed)
        {
            return (null, null);
        }
        catch (AlteTor.Api.ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }
}
