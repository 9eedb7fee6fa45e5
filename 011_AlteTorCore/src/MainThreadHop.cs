using System.Runtime.CompilerServices;

namespace AlteTor.Core;

/// <summary>
/// Continues work on the game's main thread with ordinary <c>await</c>.
///
/// The continuation is always posted through <see cref="IMainThread"/>, whatever thread the
/// work ran on, and whether or not the work had already finished when it was awaited.
/// </summary>
public static class MainThreadHop
{
    /// <summary>
    /// Awaiting the result continues on the game's main thread. The work is not restarted: a
    /// task that has already failed re-raises its own failure at the continuation.
    /// </summary>
    public static MainThreadAwaitable<T> OnMainAsync<T>(this IMainThread main, Task<T> work)
    {
        // The arguments are checked here, at the call, and not later at the await.
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(work);

        return new MainThreadAwaitable<T>(main, work);
    }

    /// <inheritdoc cref="OnMainAsync{T}(IMainThread, Task{T})"/>
    public static MainThreadAwaitable OnMainAsync(this IMainThread main, Task work)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(work);

        return new MainThreadAwaitable(main, work);
    }

    /// <summary>
    /// Runs the factory as its one turn on the game's main thread and hands back a task settled
    /// with the body's outcome.
    /// </summary>
    public static Task<T> RunOnMainAsync<T>(this IMainThread main, Func<Task<T>> work)
    {
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(work);

        // Continuations run asynchronously, so whoever awaits the returned task is not resumed
        // inline inside TrySetResult on the main thread.
        var outcome = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The factory itself is called on the main thread, so its part before the first await runs
        // there.
        main.Post(() => ForwardAsync(work, outcome));
        return outcome.Task;
    }

    private static async Task ForwardAsync<T>(Func<Task<T>> work, TaskCompletionSource<T> outcome)
    {
        try
        {
            // Calling work() inside the try means a factory that throws before returning a task
            // also lands on the returned task.
            outcome.TrySetResult(await work().ConfigureAwait(false));
        }
        catch (OperationCanceledException cancelled)
        {
            // Cancellation settles the task as cancelled, keeping its token, rather than as
            // faulted.
            outcome.TrySetCanceled(cancelled.CancellationToken);
        }
        catch (Exception error)
        {
            outcome.TrySetException(error);
        }
    }
}

/// <summary>The awaitable a task returns when asked for the game's main thread.</summary>
public readonly struct MainThreadAwaitable<T> : ICriticalNotifyCompletion
{
    private readonly IMainThread _main;
    private readonly Task<T> _work;

    internal MainThreadAwaitable(IMainThread main, Task<T> work)
    {
        _main = main;
        _work = work;
    }

    /// <summary>Always false: the continuation runs on the game's main thread whether or not the task beat it there.</summary>
    public bool IsCompleted => false;

    /// <summary>The awaitable is its own awaiter.</summary>
    public MainThreadAwaitable<T> GetAwaiter() => this;

    /// <summary>The work's outcome, re-raised exactly as the task itself would.</summary>
    public T GetResult()
    {
        // Called only after the continuation was posted, so the task is complete. This awaiter
        // rethrows the first exception itself, not an AggregateException.
        return _work.GetAwaiter().GetResult();
    }

    /// <inheritdoc/>
    public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

    /// <inheritdoc/>
    public void UnsafeOnCompleted(Action continuation)
    {
        ArgumentNullException.ThrowIfNull(continuation);

        // A finished task is posted at once; otherwise the post waits for it to finish.
        if (_work.IsCompleted)
        {
            // Even a task already complete is posted and never run inline, which is what
            // IsCompleted being false promises.
            _main.Post(continuation);
            return;
        }

        // A lambda in a struct cannot capture the struct's own fields, so the field is copied to a
        // local first.
        var main = _main;
        // ConfigureAwait(false) means only the post happens on the completing thread, and no
        // context of the caller is captured to get there.
        _work.ConfigureAwait(false).GetAwaiter().UnsafeOnCompleted(() => main.Post(continuation));
    }
}

/// <summary>The awaitable a task returns when asked for the game's main thread.</summary>
public readonly struct MainThreadAwaitable : ICriticalNotifyCompletion
{
    private readonly IMainThread _main;
    private readonly Task _work;

    internal MainThreadAwaitable(IMainThread main, Task work)
    {
        _main = main;
        _work = work;
    }

    /// <summary>Always false: the continuation runs on the game's main thread whether or not the task beat it there.</summary>
    public bool IsCompleted => false;

    /// <summary>The awaitable is its own awaiter.</summary>
    public MainThreadAwaitable GetAwaiter() => this;

    /// <summary>The work's outcome, re-raised exactly as the task itself would.</summary>
    public void GetResult()
    {
        _work.GetAwaiter().GetResult();
    }

    /// <inheritdoc/>
    public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

    /// <inheritdoc/>
    public void UnsafeOnCompleted(Action continuation)
    {
        ArgumentNullException.ThrowIfNull(continuation);

        // A finished task is posted at once; otherwise the post waits for it to finish.
        if (_work.IsCompleted)
        {
            // The same rule as the generic awaiter: a completed task is posted, never run inline.
            _main.Post(continuation);
            return;
        }

        // Copied to a local for the same reason as in the generic awaiter.
        var main = _main;
        _work.ConfigureAwait(false).GetAwaiter().UnsafeOnCompleted(() => main.Post(continuation));
    }
}
