/*
 * Runs vault reads, writes and deletes one at a time through a one-slot semaphore, giving each its
 * own deadline of Limit on the injected TimeProvider. RunAsync counts pending operations under a
 * lock, and the idle event that WaitUntilIdle waits on is set only when that count is zero. Write,
 * Replace and Clear start RunAsync without awaiting it, so their failures only reach the log. An
 * operation that outlives its deadline keeps the slot until it actually ends.
 */
using System.Threading;
using AlteTor.Core.Logging;

namespace AlteTor.Session;

/// Runs one vault operation at a time, each bounded by a deadline. Failures are logged, not thrown.
internal sealed class VaultQueue(ITokenVault vault, TimeProvider time, ClientLog log)
{
   /// Deadline for a single vault operation.
   public static readonly TimeSpan Limit = TimeSpan.FromSeconds(35);

   private readonly SemaphoreSlim _turn = new(1, 1);
   /// <summary>
   /// Starts set because nothing is pending.
   /// </summary>
   private readonly ManualResetEventSlim _idle = new(true);
   private readonly Lock _gate = new();
   /// <summary>
   /// Counts operations that entered RunAsync and have not finished, including those still waiting
   /// for the slot; guarded by _gate.
   /// </summary>
   private int _pending;

   public async Task<string?> ReadAsync()
   {
      string? stored = null;
      // If the read throws or times out, RunAsync logs it and stored stays null, so a failure
      // looks the same as an empty vault.
      await RunAsync(async token => { stored = await vault.ReadAsync(token).ConfigureAwait(false); }, "read")
         .ConfigureAwait(false);
      return stored;
   }

   public void Write(string refreshToken) =>
      RunAsync(token => vault.WriteAsync(refreshToken, token), "store");

   /// Like Write, but first reads the stored session and reports one that was displaced.
   public void Replace(string refreshToken, Action<string> replaced) =>
      RunAsync(async token =>
      {
         string? stored = null;
         try
         {
            stored = await vault.ReadAsync(token).ConfigureAwait(false);
         }
         catch (Exception error) when (!token.IsCancellationRequested)
         {
            log.Warning("session", $"Could not read the stored session it replaces: {SessionLog.Describe(error)}");
         }

         await vault.WriteAsync(refreshToken, token).ConfigureAwait(false);
         // Stored "A" with new "B" reports "A"; rewriting the same token reports nothing.
         if (stored is not null && stored != refreshToken)
         {
            replaced(stored);
         }
      }, "store");

   public void Clear() => RunAsync(vault.ClearAsync, "delete");

   public bool WaitUntilIdle(TimeSpan limit) => _idle.Wait(limit);

   private async Task RunAsync(Func<CancellationToken, Task> operation, string what)
   {
      lock (_gate)
      {
         // Post-increment: only the 0 to 1 step resets the event.
         if (_pending++ == 0)
         {
            _idle.Reset();
         }
      }

      // The wait for the slot is unbounded, and the deadline is created only afterwards, so time
      // spent queued does not count against Limit.
      await _turn.WaitAsync(CancellationToken.None).ConfigureAwait(false);
      Task? running = null;
      try
      {
         using var deadline = new CancellationTokenSource(Limit, time);
         running = operation(deadline.Token);
         // WaitAsync stops waiting at the deadline even if the operation ignores its token,
         // leaving running incomplete.
         await running.WaitAsync(deadline.Token).ConfigureAwait(false);
      }
      catch (Exception error)
      {
         log.Warning("session", $"Could not {what} the stored session: {SessionLog.Describe(error)}");
      }
      finally
      {
         // running is null when operation threw before returning a task.
         if (running is null || running.IsCompleted)
         {
            Finish();
         }
         else
         {
            // The turn is held until a late operation ends, so the next one cannot overlap it.
            _ = running.ContinueWith(_ => Finish(), CancellationToken.None,
               TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }
      }
   }

   private void Finish()
   {
      // The slot is released before the count drops, so the next queued operation can start.
      _turn.Release();
      lock (_gate)
      {
         if (--_pending == 0)
         {
            _idle.Set();
         }
      }
   }
}
