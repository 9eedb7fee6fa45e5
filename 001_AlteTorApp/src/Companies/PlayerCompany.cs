/*
 * Keeps the signed-in player's company as reactive state. An effect watches sign-in, resets the
 * view to Idle and starts a fetch on sign-in. A generation counter lets late fetch results be
 * dropped once a newer change has happened. Dispose stops the effect and cancels any pending
 * request.
 */
using AlteTor.Api;
using AlteTor.Api.Companies;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Companies;

public sealed record CompanyView(
    CompanyLoad Load,
    Company? Company,
    AppError? Error)
{
    public static CompanyView Idle { get; } = new(CompanyLoad.Idle, null, null);

    /// <summary>
    /// Company is also null while Idle or Loading, so only a finished load with no company counts
    /// as None.
    /// </summary>
    public bool None => Load == CompanyLoad.Ready && Company is null;
}

public sealed record PlayerCompanyOptions(
    ICompanyGateway Gateway,
    IReadOnlyState<bool> SignedIn,
    Reactor Reactor,
    IMainThread Main);

public sealed class PlayerCompany : IDisposable
{
    private readonly PlayerCompanyOptions _options;
    private readonly State<CompanyView> _view;
    private readonly Effect _follow;
    private readonly CancellationTokenSource _stop = new();
    private bool _signedIn;
    /// <summary>
    /// Raised on every refresh, founding and sign-in change. A fetch writes its result only if the
    /// value still matches the one it captured.
    /// </summary>
    private int _generation;
    private bool _disposed;

    public PlayerCompany(PlayerCompanyOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(CompanyView.Idle);
        _follow = options.Reactor.Effect(Follow);
    }

    public IReadOnlyState<CompanyView> View => _view;

    public async Task RefreshAsync()
    {
        if (!_signedIn || _disposed)
            return;

        // If a fetch captures 4 and Founded raises the counter to 5 before the fetch returns, the
        // fetched company is dropped and the founded one stays.
        var generation = ++_generation;
        // The copy keeps the current Company on screen while loading.
        _view.Value = _view.Value with { Load = CompanyLoad.Loading, Error = null };
        try
        {
            var company = await _options.Main.OnMainAsync(_options.Gateway.MineAsync(_stop.Token));
            if (generation == _generation && !_disposed)
                _view.Value = new CompanyView(CompanyLoad.Ready, company, null);
        }
        catch (ApiRequestException failure)
        {
            if (generation == _generation && !_disposed)
                _view.Value = _view.Value with { Load = CompanyLoad.Failed, Error = failure.Error };
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
    }

    public void Founded(Company company)
    {
        ArgumentNullException.ThrowIfNull(company);
        _generation++;
        _view.Value = new CompanyView(CompanyLoad.Ready, company, null);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _follow.Dispose();
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Follow()
    {
        var signedIn = _options.SignedIn.Value;
        // Reruns with an unchanged sign-in value leave the view and the generation alone.
        if (signedIn == _signedIn)
            return;

        _signedIn = signedIn;
        _generation++;
        _view.Value = CompanyView.Idle;
        if (signedIn)
            _ = RefreshAsync();
    }
}
