using AlteTor.Api;
using AlteTor.Api.GameData;
using AlteTor.Api.Planner;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Planner;

public enum PlannerLoad
{
    Idle,
    /// <summary>The last click is still being answered. The pane keeps what it showed, greyed, with
    /// a spinner — never a blank panel, and never two answers racing to land after you changed your
    /// mind.</summary>
    Loading,
    Ready,
    /// <summary>The region has no data in the picked slot, or a planning rule said no. Not an error
    /// anyone here can fix by trying again the same way.</summary>
    Refused,
    Failed,
}

/// <summary>The planner pane as state: what is loading, what answered, whether the form moved while
/// the answer travelled, what to say where nothing worked. No widgets, no MAUI types — the window
/// binds to <see cref="State"/> and nothing else, so the whole of this can be tested without one.</summary>
public sealed class PlannerSession : IDisposable
{
    private readonly IPlannerGateway _gateway;
    private readonly IMainThread _main;
    private readonly State<PlannerState> _state;

    /// <summary>Counts what the player asked for, not what came back. An answer lands only if it
    /// still answers the latest ask — so clicking ×15, then ×30, cannot end with whichever reply the
    /// server finished last being the number on the screen.</summary>
    private int _turn;

    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>The inputs the form on screen was last computed for. A click may have changed the
    /// inputs since while the answer travelled; the sketch then shown greyed is this tree at these
    /// inputs, and marking a different form's rows would say it agrees with both — nodes line up by
    /// where they are, so the same mark would land on both sketches.</summary>
    private PlannerForm? _shownForm;

    /// <summary>The picked routes the shown tree was computed with — what the greyed rows keep
    /// marked while their answer travels.</summary>
    private IReadOnlyDictionary<string, string> _shownRoutes = new Dictionary<string, string>();

    public PlannerSession(IPlannerGateway gateway, Reactor reactor, IMainThread main)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        ArgumentNullException.ThrowIfNull(reactor);
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _state = reactor.State(PlannerState.Idle);
    }

    public IReadOnlyState<PlannerState> State => _state;

    /// <summary>Plans the form the player has written, exactly as written — other routes where the
    /// last tree offered alternatives for things in it, the server's choice where a tree is new to
    /// this question (a different count of miners is a different question, not the same one with new
    /// numbers). Resolves when an answer has landed or been discarded.</summary>
    public Task PlanAsync(PlannerForm form)
    {
        ArgumentNullException.ThrowIfNull(form);
        // A form that keeps the last tree carries over the routes picked in it. Any other form
        // starts with no picks, so the server chooses every route.
        return SendAsync(form, form.SameTreeAs(_state.Value.Form)
            ? _state.Value.Routes
            : new Dictionary<string, string>());
    }

    /// <summary>Switches one choice in the last tree and asks again, at the same inputs — the choices
    /// already made stay made, which is what a route switch has to mean: changing your mind about what
    /// to make from self-grown water must not also change what you make from the ore, and it must not
    /// forget the sun you had just set. Does nothing without a form to switch in.</summary>
    public Task SwitchRouteAsync(string item, string recipe)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(recipe);
        var form = _state.Value.Form;
        if (form is null) return Task.CompletedTask;

        // This builds a new ordinal-keyed copy, so the routes held in the current state are never
        // mutated. Only this item's pick changes; every other pick is sent again unchanged.
        var routes = new Dictionary<string, string>(_state.Value.Routes, StringComparer.Ordinal)
        {
            [item] = recipe,
        };
        return SendAsync(form, routes);
    }

    /// <summary>Asks the question again exactly as it was last asked — what the button reads "Try
    /// again" means, and what a re-appraisal when offers arrive is. Does nothing before anything has
    /// been asked.</summary>
    public Task RetryAsync()
    {
        var form = _state.Value.Form;
        return form is null ? Task.CompletedTask : SendAsync(form, _state.Value.Routes);
    }

    /// <summary>Stops waiting rather than being waited on — a planner left behind when its sign-in
    /// ends must not keep answering questions into a window that is gone. A failure that lands after
    /// this is dropped (`_disposed`), not shown over someone else's account.</summary>
    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call cancels, because cancelling a
        // source that is already disposed throws.
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        _stop.Dispose();
    }

    private async Task SendAsync(PlannerForm form, IReadOnlyDictionary<string, string> routes)
    {
        // Nothing is sent after Dispose. Reading the token of the disposed source would throw.
        if (_disposed) return;
        // This turn is taken before the request goes out. Any call after this one moves _turn past
        // it, so this answer is then dropped at the check below.
        var turn = ++_turn;
        // While loading, the previous plan stays on screen (greyed), and any old refusal or error
        // is cleared. Form and Routes already hold the new question.
        _state.Value = new PlannerState(PlannerLoad.Loading, form, routes,
            _state.Value.Plan, null, null);
        // The gateway wraps a refusal it does not read as a plan answer in a
        // GameDataUnavailableException. If neither an answer nor a refusal arrives, the result
        // below is Failed with UNKNOWN. Other exceptions, and a cancellation that comes before
        // Dispose, leave this method.
        PlanAnswer? answered = null;
        AppError? failure = null;
        try
        {
            // On the main thread, on purpose. The plan is a chain of completions — the server finds
            // the tree, then asks the station for the other half of what every item costs — and the
            // station's connection frames land on the thread one socket calls back on (the same
            // rule the planetary radio keeps). Continuations run where the completion ran, so a
            // reply arriving on the thread pool is planned there too, one recipe's lookup at a time
            // among a dozen, with a foreign item's worth still missing — showing the player every
            // number one will fall to. Here the whole chain runs on the thread everything else in
            // the app waits on, and lands as one complete answer.
            answered = await MainThreadHop
                .OnMainAsync(_main, _gateway.PlanAsync(form.Request(routes), _stop.Token));
        }
        catch (OperationCanceledException) when (_disposed) { return; }
        catch (ApiRequestException error) { failure = error.Error; }
        catch (GameDataUnavailableException error) { failure = (error.InnerException as ApiRequestException)?.Error; }

        if (turn != _turn || _disposed) return; // a later click, or gone with the window
        // Only a plan moves the shown form and routes. A refusal or failure leaves them on the
        // last tree that was actually computed.
        if (answered?.Plan is not null)
        {
            // Both inputs and pick set exactly what this tree answers for: what is still in flight and
            // what was last asked — the greyed rows' marks are these routes' at these inputs, and
            // nothing else.
            _shownForm = form;
            _shownRoutes = routes;
        }
        // This turn is still the latest, so the current state is exactly the Loading state written
        // above. It has the same form and routes, and no refusal or error.
        var keep = _state.Value;
        // An answer that has a plan wins even if it also carries a refusal. A failure keeps the
        // form and routes, so Retry asks the same question again.
        _state.Value = answered switch
        {
            { Plan: { } plan } => keep with { Load = PlannerLoad.Ready, Plan = plan },
            { Plan: null, Refusal: { } refusal } => keep with
            {
                Load = PlannerLoad.Refused,
                // When the form has moved since the shown tree was computed, its marks are
                // meaningless at the new inputs, so show none rather than misleading ones.
                Routes = form.SameTreeAs(_shownForm) ? _shownRoutes : new Dictionary<string, string>(),
                Plan = null,
                Refusal = refusal,
            },
            _ => keep with
            {
                Load = PlannerLoad.Failed,
                Plan = null,
                Error = failure ?? new AppError("UNKNOWN", null, null),
            },
        };
    }
}
