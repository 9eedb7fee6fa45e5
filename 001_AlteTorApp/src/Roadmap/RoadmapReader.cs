using AlteTor.Api;
using AlteTor.Api.Site;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Roadmap;

/// <summary>
/// What the community's roadmap looks like at this moment.
/// </summary>
/// <param name="Load">Where this read is.</param>
/// <param name="Roadmap">What came back, when it did.</param>
/// <param name="Error">Why it did not, when it did not.</param>
public sealed record RoadmapReading(RoadmapLoad Load, PublicRoadmap? Roadmap, AppError? Error)
{
    public static RoadmapReading Idle { get; } = new(RoadmapLoad.Idle, null, null);
}

/// <summary>
/// Reads the public roadmap for the panel that shows it.
///
/// The reader holds the answer; when a second read starts before the first finished,
/// only the newest one settles the view, so the panel meets only the settled state.
/// </summary>
public sealed class RoadmapReader : IDisposable
{
    private readonly IPublicContentGateway _gateway;
    private readonly IMainThread _main;
    private readonly State<RoadmapReading> _view;

    // Cancelled by Dispose; _disposed flags that a wound-down read should settle nothing.
    private readonly CancellationTokenSource _stop = new();
    private int _generation;
    private bool _disposed;

    public RoadmapReader(IPublicContentGateway gateway, Reactor reactor, IMainThread main)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        ArgumentNullException.ThrowIfNull(reactor);
        _main = main ?? throw new ArgumentNullException(nameof(main));

        _view = reactor.State(RoadmapReading.Idle);
    }

    /// <summary>The roadmap as of the last read. Always settles.</summary>
    public IReadOnlyState<RoadmapReading> View => _view;

    /// <summary>
    /// Read it now. A read already in flight is superseded: its answer is dropped when it
    /// arrives. The view stays on the previous reading until this one arrives, so a
    /// refresh does not blank the phases that were on screen a moment ago.
    /// </summary>
    public async Task OpenAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Each read takes a number, and only the read holding the newest number may write its
        // result.
        var mine = ++_generation;

        // The previous Roadmap is kept while loading so its phases stay shown; only the old error
        // is cleared.
        _view.Value = _view.Value with { Load = RoadmapLoad.Loading, Error = null };

        PublicRoadmap? roadmap = null;
        AppError? error = null;

        try
        {
            roadmap = await _main.OnMainAsync(_gateway.RoadmapAsync(_stop.Token));
        }
        catch (OperationCanceledException) when (_disposed)
        {
            // Cancellation caused by Dispose ends quietly. Any other cancellation, and any
            // exception but ApiRequestException, reaches the caller.
            return;
        }
        catch (ApiRequestException ex)
        {
            error = ex.Error;
        }

        // A superseded or disposed read drops its answer and leaves the view as the newer read set
        // it.
        if (mine != _generation || _disposed)
        {
            return;
        }

        // An empty roadmap is Empty, not Ready. A failure keeps the last roadmap beside the error,
        // and a null answer with no exception is also Failed, with a null Error.
        _view.Value = roadmap is not null
            ? new RoadmapReading(roadmap.Empty ? RoadmapLoad.Empty : RoadmapLoad.Ready, roadmap, null)
            : _view.Value with { Load = RoadmapLoad.Failed, Error = error };
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This is set before cancelling so the catch filter in OpenAsync already sees it.
        _disposed = true;
        _stop.Cancel();
        _stop.Dispose();
    }
}
