/*
 * Tests the two main-thread helpers. In MainThreadQueue, Post from any thread only queues the
 * work, and Drain runs it on the calling thread within a time budget, handing exceptions to the
 * onError callback. In ManualMainThread, code that awaits OnMainAsync resumes only when RunPending
 * runs.
 */
using AlteTor.Core;
using Xunit;

namespace AlteTor.Tests.Core;

public sealed class MainThreadTests
{
    [Fact]
    public async Task Work_posted_from_a_worker_runs_at_Drain_and_a_throwing_action_reaches_onError()
    {
        List<Exception> errors = [];
        MainThreadQueue queue = new(TimeProvider.System, errors.Add);
        int ranOn = -1;

        await Task.Run(() =>
        {
            queue.Post(() => throw new InvalidOperationException("broken"));
            queue.Post(() => ranOn = Environment.CurrentManagedThreadId);
        });
        // Posting ran nothing yet; both actions wait for Drain.
        Assert.Equal(-1, ranOn);
        int drainer = Environment.CurrentManagedThreadId;

        // The count of two includes the action that threw, so the second one still ran after the
        // first failed.
        Assert.Equal(2, queue.Drain(TimeSpan.FromMinutes(1)));
        Assert.Equal(drainer, ranOn);
        Assert.Equal("broken", Assert.Single(errors).Message);
    }

    [Fact]
    public async Task A_spent_budget_stops_the_drain_and_an_await_continues_only_at_the_pump()
    {
        MainThreadQueue queue = new(TimeProvider.System, error => throw error);
        queue.Post(() => { });
        queue.Post(() => { });
        // A zero budget still runs one action before stopping, which leaves the other pending.
        Assert.Equal(1, queue.Drain(TimeSpan.Zero));
        Assert.Equal(1, queue.Pending);

        ManualMainThread main = new();
        bool continued = false;
        Task hop = Continue();
        Assert.False(continued);
        // The continuation after the await is the one pending item, and it runs here on the
        // calling thread.
        Assert.Equal(1, main.RunPending());
        await hop;
        Assert.True(continued);

        async Task Continue()
        {
            Assert.Equal(5, await main.OnMainAsync(Task.FromResult(5)));
            continued = true;
        }
    }
}
