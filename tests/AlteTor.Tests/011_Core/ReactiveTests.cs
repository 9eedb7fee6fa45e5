/*
 * Tests Reactor, which builds State values, Computed values derived from them, and Effects that
 * run when they are created and again when something they read changes. A write only schedules the
 * affected effects; they run at Flush, and any exception they throw goes to the onError callback.
 * A write from a thread other than the one the reactor was built on throws.
 */
using AlteTor.Core;
using AlteTor.Core.Reactive;
using Xunit;

namespace AlteTor.Tests.Core;

public sealed class ReactiveTests
{
    [Fact]
    public void Effects_see_a_new_value_after_Flush_and_a_throwing_one_reaches_onError()
    {
        List<Exception> errors = [];
        Reactor reactor = new(errors.Add, new ThreadAffinity());
        State<int> count = reactor.State(1);
        Computed<int> doubled = reactor.Computed(() => count.Value * 2);
        int seen = 0;
        using Effect shown = reactor.Effect(() => seen = doubled.Value);
        using Effect failing = reactor.Effect(() =>
        {
            if (count.Value > 2) throw new InvalidOperationException("too many");
        });

        count.Value = 3;
        // Before Flush the effect has not rerun, so seen still holds 1 * 2 = 2 from its first run.
        Assert.Equal(2, seen);
        reactor.Flush();

        // After Flush, doubled is 3 * 2 = 6; the failing effect's exception went to errors without
        // stopping the other effect.
        Assert.Equal(6, seen);
        Assert.Equal("too many", Assert.Single(errors).Message);
    }

    [Fact]
    public void Graph_rules_writes_from_other_threads_endless_effects_and_self_reads()
    {
        List<Exception> errors = [];
        Reactor reactor = new(errors.Add, new ThreadAffinity());
        State<int> count = reactor.State(0);

        // Another thread may not write, whatever the value.
        Exception? elsewhere = null;
        // The new value equals the old one and the write still throws, so the thread check is made
        // before any equality check.
        Thread writer = new(() => elsewhere = Record.Exception(() => count.Value = 0));
        writer.Start();
        writer.Join();
        // The exception's message names IMainThread.Post.
        Assert.Contains("IMainThread.Post", Assert.IsType<InvalidOperationException>(elsewhere).Message);

        // An effect that keeps changing what it reads stops after MaxRounds, reported once.
        using Effect endless = reactor.Effect(() => count.Value++);
        reactor.Flush();
        reactor.Flush();
        // One report whose message names the MaxRounds limit, even after the second Flush.
        Assert.Contains($"{Reactor.MaxRounds} rounds", Assert.Single(errors).Message);

        Computed<int> self = null!;
        self = reactor.Computed(() => self.Value + 1);
        // A computed value that reads itself throws when read.
        Assert.Throws<InvalidOperationException>(() => self.Value);
    }

    [Fact]
    public void A_disposed_effect_runs_no_more_and_an_equal_write_schedules_nothing()
    {
        // Built with only the error callback, which rethrows so that any effect error fails the
        // test.
        Reactor reactor = new(error => throw error);
        State<string> name = reactor.State("a");
        int runs = 0;
        Effect effect = reactor.Effect(() => { _ = name.Value; runs++; });

        name.Value = "a";
        // Writing an equal string leaves no effect pending.
        Assert.Equal(0, reactor.Pending);
        effect.Dispose();
        name.Value = "b";
        reactor.Flush();

        // Only the run at creation counted: the equal write scheduled nothing, and the disposed
        // effect did not run after "b" was written.
        Assert.Equal(1, runs);
    }
}
