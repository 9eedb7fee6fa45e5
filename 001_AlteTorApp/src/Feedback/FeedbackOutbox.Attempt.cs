using AlteTor.Api;
using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;

namespace AlteTor.App.Feedback;

public sealed partial class FeedbackOutbox
{
    /// <summary>
    /// Sends one line with its upload's progress, and settles it: sent and refused lines leave the queue, a rate
    /// limit holds every line until it ends, and any other failure backs off. False stops the pump.
    /// </summary>
    private async Task<bool> AttemptAsync(QueuedFeedback entry)
    {
        using CancellationTokenSource cancel = new();
        _cancel = cancel;
        _sending = entry.Id;
        _progress = 0;
        Refresh();
        try
        {
            FeedbackDetail sent = await _options.Main.OnMainAsync(
                _options.Gateway.SubmitAsync(entry.Upload, new MainProgress(this, entry.Id), cancel.Token));
            _failures = 0;
            Leave(entry);
            Sent?.Invoke(entry, sent);
            Complete(entry.Id, new SendResult(SendOutcome.Sent, sent));
            return true;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Discard already took the line off the queue and the disk; on Dispose the line stays for the
            // next start and the pump's end answers its waiter.
            if (_disposed)
            {
                return false;
            }

            Complete(entry.Id, new SendResult(SendOutcome.Interrupted));
            return true;
        }
        catch (ApiRequestException error) when (error.Status == 429)
        {
            // The loop sees the limit, answers every waiter with it and starts again when it ends.
            _limitedUntil = _options.Time.GetUtcNow() + DefaultRateLimitWait;
            return true;
        }
        catch (ApiRequestException error) when (IsTransient(error))
        {
            _options.Log.Info(LogCategory, "A feedback could not be sent; it waits for the next try.",
                new LogField("code", error.Error.Code));
            return WaitAfterFailure(entry);
        }
        catch (ApiRequestException error)
        {
            // Sending the same line again would be refused the same way.
            _options.Log.Warning(LogCategory, "The service refused a feedback.", new LogField("code", error.Error.Code));
            Leave(entry);
            Refused?.Invoke(entry, error.Error);
            Complete(entry.Id, new SendResult(SendOutcome.Refused, Error: error.Error));
            return true;
        }
        finally
        {
            _cancel = null;
            _sending = null;
            _progress = 0;
            Refresh();
        }
    }
}
