using AlteTor.Api.Reports;
using AlteTor.Core.Logging;

namespace AlteTor.App.Diagnostics;

/// <summary>
/// Records an unexpected end of a run in a marker on disk, so the next start can find it,
/// queue a crash report and send the queued reports when sending is allowed.
/// </summary>
public sealed class CrashRecovery
{
    private readonly CrashRecoveryOptions _options;
    private readonly LastRun _lastRun;
    private readonly ReportQueue _queue;
    private RunMark? _previous;
    private RunMark? _current;

    public CrashRecovery(CrashRecoveryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _lastRun = new LastRun(options.DataFolder);
        _queue = new ReportQueue(options.DataFolder);
    }

    /// <summary>Synchronous, no network - the marker is written before anything else.</summary>
    public void Begin()
    {
        // Read before the new marker is written, because that write replaces the previous run's
        // marker.
        _previous = _lastRun.Read();
        var mark = new RunMark(_options.Version, _options.StartedAt, CrashedAt: null, Error: null);
        try
        {
            _lastRun.Write(mark);
            // Set only after the write succeeds. If the marker could not be written, RecordCrash
            // and End do nothing.
            _current = mark;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _options.Log.Warning("crash-report", "The clean-exit marker could not be written.", exception);
        }
    }

    /// <summary>Leaves the marker's crash time on disk; only the queueing waits for the next start.</summary>
    public void RecordCrash(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        var mark = _current;
        if (mark is null)
        {
            return;
        }

        // Runs inside the dying process: it must not throw.
        try
        {
            // Keeps this run's version and start time and adds the crash time and the trace.
            _lastRun.Write(mark with { CrashedAt = _options.Time.GetUtcNow(), Error = ExceptionTrace.Of(error) });
        }
        catch (Exception)
        {
            // Nothing to record the failure with now.
        }
    }

    public void End()
    {
        if (_current is null)
        {
            return;
        }

        // Cleared before the delete, so a RecordCrash after End writes nothing, even if the delete
        // fails.
        _current = null;
        try
        {
            _lastRun.Delete();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A leftover marker is not a message for the player.
        }
    }

    /// <summary>
    /// Turns the previous run's marker into a crash record and forgets it, returning what was
    /// recovered. Safe when there is nothing to recover.
    /// </summary>
    public Task<CrashRecord?> RecoverAsync(CancellationToken cancel)
    {
        // The exchange lets only one caller get the marker. A second or concurrent call gets null.
        var previous = Interlocked.Exchange(ref _previous, null);
        if (previous is null)
        {
            return Task.FromResult<CrashRecord?>(null);
        }

        return Task.Run(() => Recover(previous), cancel);
    }

    public Task SendPendingAsync(CancellationToken cancel) => Task.Run(async () =>
    {
        try
        {
            await SendAsync(cancel).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _options.Log.Warning("crash-report", "The crash reports could not be sent.", exception);
        }
    }, cancel);

    private CrashRecord? Recover(RunMark previous)
    {
        var record = CrashEvidence.Gather(previous, _options);
        _options.Log.Info("crash-report", "The previous run did not exit cleanly.",
            new LogField("version", record.Version));
        // Without permission or a platform, the record is still returned but nothing is queued.
        if (!_options.SendAllowed() || _options.Platform is not { } platform)
        {
            return record;
        }

        try
        {
            _queue.Add(CrashEvidence.Report(record, _options.Channel, platform), _options.Time.GetUtcNow());
            return record with { Reported = true };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _options.Log.Warning("crash-report", "The crash report could not be queued.", exception);
            return record;
        }
    }

    private async Task SendAsync(CancellationToken cancel)
    {
        // Checked before the queue is read, so reports are dropped rather than sent once sending
        // is off.
        if (!_options.SendAllowed())
        {
            // Queued before sending was switched off: the reports are not kept.
            _queue.Clear();
            return;
        }

        var pending = _queue.Pending();
        if (pending.Count == 0)
        {
            return;
        }

        // Read only when something is pending, because Get creates the id file when there is none.
        var installId = InstallId.Get(_options.DataFolder, _options.NewId);
        if (installId is not { } identifier)
        {
            _options.Log.Info("crash-report", "The installation's id could not be read; the crash reports wait for a later start.");
            return;
        }

        foreach (var queued in pending)
        {
            // Checked again for each report, because sending is awaited and the setting can change
            // between reports.
            if (!_options.SendAllowed())
            {
                // The policy changed while an earlier report was on the wire.
                _queue.Clear();
                return;
            }

            // The id goes only on the copy being sent, not on the report kept in the queue.
            var outcome = await _options.Gateway.SubmitAsync(queued.Report with { InstallId = identifier }, cancel).ConfigureAwait(false);
            switch (outcome)
            {
                case ClientReportOutcome.Accepted:
                    _queue.Remove(queued);
                    _options.Log.Info("crash-report", "A crash report was sent.");
                    break;
                // A refused report is removed so it is not tried again at each start.
                case ClientReportOutcome.Refused:
                    _queue.Remove(queued);
                    _options.Log.Warning("crash-report", "The API refused a crash report; it was dropped.");
                    break;
                default:
                    // Stop at the first failure; the rest waits for a later start.
                    _queue.Failed(queued);
                    _options.Log.Info("crash-report", "A crash report could not be sent; it waits for a later start.",
                        new LogField("attempts", queued.Attempts + 1));
                    return;
            }
        }
    }
}
