/*
 * Keeps the admin server-status view as reactive state. ReadAsync asks the gateway for the status,
 * awaits it through the main-thread helper and writes the result into a StatusView. The admin
 * Cleared event resets the view to idle and bumps a generation counter so that reads already under
 * way are dropped. Also declares the options and view records for monthly transparency summaries.
 */
using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Admin;

public sealed class AdminStatus : IDisposable
{
    private readonly AdminStatusOptions _options;

    private readonly State<StatusView> _view;

    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Clear bumps this counter. ReadAsync notes it before awaiting and throws its result away if
    /// the value has changed, so a read begun before a clear cannot refill the reset view.
    /// </summary>
    private int _generation;

    private bool _reading;

    private bool _disposed;

    public AdminStatus(AdminStatusOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(StatusView.Idle);
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<StatusView> View => _view;

    public async Task ReadAsync()
    {
        // A second call while a read is pending returns at once instead of starting another
        // request.
        if (_reading)
            return;

        _reading = true;
        int generation = _generation;
        // Only an idle view switches to Loading, so a Ready or Failed view keeps its old content
        // on screen during a refresh.
        if (_view.Value.Load == AdminLoad.Idle)
            _view.Value = _view.Value with { Load = AdminLoad.Loading };

        ServerStatus? status = null;
        AppError? error = null;
        try
        {
            status = await _options.Main.OnMainAsync(
                _options.Gateway.StatusAsync(_stop.Token));
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (ApiRequestException thrown)
        {
            error = thrown.Error;
        }
        finally
        {
            _reading = false;
        }

        if (generation != _generation || _disposed)
            return;

        // A failed refresh keeps any earlier status: the view then stays Ready and only takes the
        // error, and with no earlier status it becomes Failed.
        _view.Value = status is not null
            ? new StatusView(AdminLoad.Ready, status, null)
            : _view.Value with
            {
                Load = _view.Value.Status is null
                    ? AdminLoad.Failed
                    : AdminLoad.Ready,
                Error = error,
            };
    }

    public void Dispose()
    {
        // This is set before cancelling so that ReadAsync swallows the cancellation raised by the
        // aborted request instead of passing it to its caller.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Clear()
    {
        _generation++;
        _view.Value = StatusView.Idle;
    }
}

public sealed record AdminTransparencyOptions(
    IAdminTransparencyGateway Gateway,
    AdminMode Admin,
    Reactor Reactor,
    IMainThread Main);

public sealed record TransparencyView(
    AdminLoad Load,
    IReadOnlyList<MonthlySummary> Summaries,
    string? Selected,
    bool Saving,
    AppError? Error)
{
    public static TransparencyView Idle { get; } =
        new(
            AdminLoad.Idle,
            Array.Empty<MonthlySummary>(),
            null,
            false,
            null);

    /// <summary>
    /// This is null when Selected is null or matches no month. If months repeat, the first one in
    /// list order wins.
    /// </summary>
    public MonthlySummary? Current =>
        Summaries.FirstOrDefault(one => one.Month == Selected);
}
