using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Admin;

/// <summary>What the <c>/admin</c> card shows (14.N).</summary>
public sealed record HomeView(AdminLoad Load, AdminHomeSnapshot? Home, AppError? Error)
{
    public static HomeView Idle { get; } = new(AdminLoad.Idle, null, null);

    /// <summary>The items of a block in the order the server gave (W56). Empty while no snapshot has been read: a block that was not read is not a block that is clear.</summary>
    public IReadOnlyList<AdminHomeItem> In(AdminHomeBlock block) =>
        Home is null ? [] : [.. Home.Items.Where(item => item.Block == block)];
}

public sealed record AdminHomeOptions(IAdminHomeGateway Gateway, AdminMode Admin, Reactor Reactor, IMainThread Main);

/// <summary>The reading of the admin home snapshot (14.N). Reading takes no reason, no Link and no second factor.</summary>
public sealed class AdminHome : IDisposable
{
    /// <summary>How often the card re-reads itself while it is open.</summary>
    public const double PollSeconds = 5;

    private readonly AdminHomeOptions _options;
    private readonly State<HomeView> _view;
    private int _generation;
    private bool _reading;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public AdminHome(AdminHomeOptions options)
    {
        _options = options ?? throw new System.ArgumentNullException(nameof(options));
        _view = options.Reactor.State(HomeView.Idle);
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<HomeView> View => _view;

    /// <summary>One read at a time: the card's timer calls this every <see cref="PollSeconds"/>, and a slow call must not stack a second request behind itself.</summary>
    public async System.Threading.Tasks.Task ReadAsync()
    {
        if (_reading)
        {
            return;
        }
        // The finally clears this on every path, disposal included, so polling is never left
        // blocked.
        _reading = true;
        var generation = _generation;
        // Only the first read shows Loading, so later polls do not flicker over a snapshot already
        // on screen.
        if (_view.Value.Load == AdminLoad.Idle)
        {
            _view.Value = _view.Value with { Load = AdminLoad.Loading };
        }
        AdminHomeSnapshot? snapshot = null;
        AppError? error = null;
        try
        {
            snapshot = await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.HomeAsync(_stop.Token));
        }
        catch (System.OperationCanceledException) when (_disposed)
        {
            // Disposed: nothing is written to the view.
            return;
        }
        catch (AlteTor.Api.ApiRequestException failure)
        {
            error = failure.Error;
        }
        finally
        {
            _reading = false;
        }
        if (generation != _generation || _disposed)
        {
            return;
        }
        // A failed read over a snapshot already on screen keeps it rather than emptying the page; a first read that failed says so.
        _view.Value = snapshot is not null
            ? HomeView.Idle with { Load = AdminLoad.Ready, Home = snapshot }
            : _view.Value with { Load = _view.Value.Home is null ? AdminLoad.Failed : AdminLoad.Ready, Error = error };
    }

    public void Dispose()
    {
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Clear()
    {
        // A read in flight keeps the old generation and is dropped instead of showing data from
        // before the clear.
        _generation++;
        _view.Value = HomeView.Idle;
    }
}
