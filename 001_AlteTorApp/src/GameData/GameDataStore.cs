using AlteTor.Api;
using AlteTor.Api.GameData;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.GameData;

/// <summary>
/// Reads game definitions and their streamed catalog: the question, then its bundle by content
/// hash. Deterministic content gives up. With only the update line, restating an event must reach
/// nobody while fresher content always does.
/// </summary>
public sealed class GameDataStore : IDisposable
{
    private const string LogCategory = "game-data";

    private readonly GameDataStoreOptions _options;
    private readonly State<BranchesView> _branches;
    private readonly State<CatalogView> _catalog;
    private readonly CancellationTokenSource _stop = new();

    // Each read names its place in its line. Only the latest reaches the view. Two lines because a
    // question may be only a label refresh, which must never stand a swap aside.
    private int _branchesTurn;
    private int _catalogTurn;
    private bool _disposed;

    public GameDataStore(GameDataStoreOptions options)
    {
        // Both views start Idle, which the refresh paths read as "never asked" and skip.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _branches = options.Reactor.State(BranchesView.Idle);
        _catalog = options.Reactor.State(CatalogView.Idle);
    }

    /// <summary>Cards by branch, for the switcher's question. Empty before anyone has asked.</summary>
    public IReadOnlyState<BranchesView> Branches => _branches;

    /// <summary>The catalog the client is serving and the index it was built from.</summary>
    public IReadOnlyState<CatalogView> Catalog => _catalog;

    /// <summary>
    /// Reads the index unless a usable copy already sits in memory. A switcher's every opening asks
    /// still, because a label read after login may have improved on a pre-login answer. Quiet on
    /// failure, which is what the dialog's "Try again" is for.
    /// </summary>
    public Task OpenBranchesAsync()
    {
        BranchesView shown = _branches.Value;
        return shown is { Load: GameDataLoad.Ready, Error: null } ? Task.CompletedTask : ReadBranchesAsync();
    }

    /// <summary>Reads the current catalog unless one is already in memory, index and all.</summary>
    public Task OpenCatalogAsync()
    {
        CatalogView shown = _catalog.Value;
        return shown is { Load: GameDataLoad.Ready, Error: null } ? Task.CompletedTask : ReadCurrentAsync();
    }

    /// <summary>
    /// Regenerating the same content advances the update line while leaving the files untouched,
    /// and restarting a viewer that never moved answers the same question again.
    /// </summary>
    public async Task HearAsync(GameDataVersion version)
    {
        ArgumentNullException.ThrowIfNull(version);

        // After Dispose every event is ignored, so nothing writes to the views any more.
        if (_disposed)
        {
            return;
        }

        // Absence stays absence: the next open asks. A label is re-read, a static bundle never.
        Task branches = _branches.Value.Load is GameDataLoad.Idle ? Task.CompletedTask : ReadBranchesAsync();
        Task catalog = _catalog.Value.Load is GameDataLoad.Idle ? Task.CompletedTask : ShowAsync(version);
        await Task.WhenAll(branches, catalog);
    }

    /// <summary>
    /// Asks the server where everything stands. After a regenerated catalog got broadcast or a
    /// reconnect found the update line changed. The widening counterpart of hearing one question.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed)
        {
            return;
        }

        Task branches = _branches.Value.Load is GameDataLoad.Idle ? Task.CompletedTask : ReadBranchesAsync();
        Task catalog = _catalog.Value.Load is GameDataLoad.Idle ? Task.CompletedTask : ReadCurrentAsync();
        await Task.WhenAll(branches, catalog);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // _disposed is set before Cancel, so the cancellation this raises in flight is swallowed
        // by AttemptAsync's filter instead of failing the view.
        _stop.Cancel();
        _stop.Dispose();
    }

    // A failed question keeps the cards it last had, so a flicker of the server reads as the list
    // not moving rather than as the list emptying.
    private async Task ReadBranchesAsync()
    {
        // Taken before the await, so any read started later outranks this one.
        int turn = ++_branchesTurn;

        BranchesView shown = _branches.Value;
        // A Ready list keeps its cards on screen while the fresh read runs.
        if (shown.Load is GameDataLoad.Idle or GameDataLoad.Failed)
        {
            _branches.Value = shown with { Load = GameDataLoad.Loading, Error = null };
        }

        (IReadOnlyList<BranchCard>? cards, AppError? error) = await AttemptAsync(() => _options.Gateway.BranchesAsync(_stop.Token));

        // A superseded or disposed read drops its answer.
        if (turn != _branchesTurn || _disposed)
        {
            return;
        }

        // Failure with cards stays Ready but keeps the error, so the next OpenBranchesAsync asks
        // again.
        _branches.Value = cards is not null
            ? new BranchesView(GameDataLoad.Ready, cards, Error: null)
            : _branches.Value with { Load = _branches.Value.Cards.Count > 0 ? GameDataLoad.Ready : GameDataLoad.Failed, Error = error };
    }

    private async Task ReadCurrentAsync()
    {
        // ShowAsync takes its own turn after this, so this turn only guards the version question.
        int turn = ++_catalogTurn;
        MarkLoading();

        (GameDataVersion? version, AppError? error) = await AttemptAsync(() => _options.Gateway.CurrentAsync(_stop.Token));

        if (turn != _catalogTurn || _disposed)
        {
            return;
        }

        if (version is null)
        {
            Fail(error);
            return;
        }

        await ShowAsync(version);
    }

    private async Task ShowAsync(GameDataVersion version)
    {
        // A separate turn, so a HearAsync or RefreshAsync started later supersedes this one.
        int turn = ++_catalogTurn;

        // Re-announced, or already current and well-formed. A catalog we could not read must be
        // able to heal itself by hearing that same hash once more, so its absence is not a reason
        // to believe the matter settled.
        CatalogView shown = _catalog.Value;
        if (shown.Index is not null && shown.Version?.Hash == version.Hash)
        {
            // Version is replaced even on a matching hash, since the record may carry more than
            // the hash.
            _catalog.Value = shown with { Load = GameDataLoad.Ready, Version = version, Error = null };
            return;
        }

        MarkLoading();

        // The disk copy comes first. Null here covers a miss, an unparseable file and a disk error
        // alike.
        CatalogIndex? index = await FromDiskAsync(version.Hash);
        if (turn != _catalogTurn || _disposed)
        {
            return;
        }

        if (index is null)
        {
            (string? bundle, AppError? error) = await AttemptAsync(() => _options.Gateway.BundleAsync(version.Hash, _stop.Token));
            if (turn != _catalogTurn || _disposed)
            {
                return;
            }

            if (bundle is null)
            {
                Fail(error);
                return;
            }

            try
            {
                // Only a FormatException is handled here; any other parse exception reaches the
                // caller.
                index = CatalogIndex.Parse(bundle);
            }
            catch (FormatException malformed)
            {
                // The server named a bundle and then sent bytes that are not one. Trying other
                // content cannot restate that wrongness, so this line gives up like the rest.
                _options.Log.Error(LogCategory, $"The bundle {version.Hash} is not a catalog.", malformed);
                Fail(new AppError("UNKNOWN", null, malformed.Message));
                return;
            }

            // Saved only after a parse succeeded, so the cache holds nothing this client could not
            // read.
            await DiskAsync(() => _options.Cache.Save(version.Hash, bundle));
        }

        // Under the old client copy, so a mismatched pair can never outlive this client.
        string? previous = shown.Version?.Hash;
        // Keeps the new hash and the one it replaces, for example [b, a] when b follows a; on
        // first load only [b].
        await DiskAsync(() => _options.Cache.Keep(previous is null ? [version.Hash] : new[] { version.Hash, previous }));

        // The disk may have answered after a superseding event. Its copy is older, and showing it
        // would undo what the SSE just taught us.
        if (turn != _catalogTurn || _disposed)
        {
            return;
        }

        // The index and its hash land together, so a subscriber that reacts to the server's intent
        // still answers the content the files actually hold.
        _catalog.Value = new CatalogView(GameDataLoad.Ready, version, index, Error: null);
    }

    private async Task<CatalogIndex?> FromDiskAsync(string hash)
    {
        CatalogIndex? index = null;
        await DiskAsync(() =>
        {
            string? cached = _options.Cache.Load(hash);
            if (cached is not null)
            {
                try
                {
                    index = CatalogIndex.Parse(cached);
                }
                catch (FormatException)
                {
                    // Disk content is never trusted over the network.
                    index = null;
                }
            }
        });

        return index;
    }

    // A disk trouble never decides the line: the network may still carry it.
    private async Task DiskAsync(Action work)
    {
        try
        {
            await MainThreadHop.OnMainAsync(_options.Main, _options.OffMain(work));
        }
        catch (Exception error)
        {
            _options.Log.Warning(LogCategory, $"The game-data cache failed: {error.Message}");
        }
    }

    private void MarkLoading()
    {
        // An existing catalog stays Ready and visible while its successor loads.
        if (_catalog.Value.Index is null)
        {
            _catalog.Value = _catalog.Value with { Load = GameDataLoad.Loading, Error = null };
        }
    }

    private void Fail(AppError? error)
    {
        // With an index in hand a failure only records the error. Without one the view fails, and
        // a null error becomes "UNKNOWN".
        _catalog.Value = _catalog.Value with
        {
            Load = _catalog.Value.Index is null ? GameDataLoad.Failed : GameDataLoad.Ready,
            Error = error ?? new AppError("UNKNOWN"),
        };
    }

    // Disposed mid-call decides nothing and fails nobody. The line ends silently.
    private async Task<(T? Value, AppError? Error)> AttemptAsync<T>(Func<Task<T>> call)
        where T : class
    {
        try
        {
            // call() runs inside the try, so an exception it throws before returning its task is
            // handled too.
            return (await MainThreadHop.OnMainAsync(_options.Main, call()), null);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            // The caller's _disposed check returns before Fail, so this pair is never shown.
            return (null, null);
        }
        catch (ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }
}
