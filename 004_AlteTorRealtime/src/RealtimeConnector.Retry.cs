using AlteTor.Core.Logging;

namespace AlteTor.Realtime;

public sealed partial class RealtimeConnector
{
    private sealed partial class Connection
    {
        /// <summary>
        /// Logs why this attempt ended and schedules the next one after the backoff for the failures
        /// so far: the status reads Reconnecting and <see cref="NextAttemptAt"/> says when, until the
        /// timer fires and attempts as <see cref="ReconnectNow"/> does.
        /// </summary>
        private void RetryLater(LogLevel level, string reason)
        {
            var delay = ReconnectBackoff.Delay(_retries++, _owner._random());
            var message = reason + "; retrying in " + Seconds(delay) + " s.";
            if (level == LogLevel.Error) _owner._log.Error(LogCategory, message);
            else _owner._log.Warning(LogCategory, message);

            NextAttemptAt = _owner._time.GetUtcNow() + delay;
            SetStatus(RealtimeStatus.Reconnecting);
            _retry.Start(delay, AttemptNow);
        }
    }
}
