using AlteTor.Api;
using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Feedback;

/// <summary>
/// One feedback: the conversation thread, the screenshots, and the reply box. It remembers the last
/// detail it read and the images it has already shown. Opening it again reads the feedback afresh but
/// never blanks what is already there.
/// </summary>
public sealed class FeedbackThread : IDisposable
{
    private readonly FeedbackThreadOptions _options;
    private readonly State<ThreadView> _view;
    private readonly Dictionary<int, byte[]> _images = new();
    private readonly CancellationTokenSource _stop = new();
    private int _reads;
    private bool _disposed;

    /// <param name="options">What the thread reads through, shows on and reports to.</param>
    /// <param name="id">Which feedback it is.</param>
    public FeedbackThread(FeedbackThreadOptions options, Guid id)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        Id = id;
        _view = options.Reactor.State(new ThreadView(ThreadLoad.Loading, null, null, false, null));
    }

    /// <summary>Which feedback it is.</summary>
    public Guid Id { get; }


    /// <summary>The thread, its load state, any error, and the state of the comment box.</summary>
    public IReadOnlyState<ThreadView> View
    {
        get { return _view; }
    }

    /// <summary>The feedback took the player's comment. Carries the feedback as it now is.</summary>
    public event Action<FeedbackDetail>? Commented;

    /// <summary>Fired once, when the thread is disposed.</summary>
    internal event Action<FeedbackThread>? Closed;

    #region Reading

    /// <summary>
    /// Reads the feedback and shows it. A read overtaken by a newer one, or one that finishes after the
    /// thread was disposed, is dropped.
    /// </summary>
    public async Task LoadAsync()
    {
        // Each read takes a number, and only the newest may change the view. A successful comment
        // also raises the count, so a read started before it is dropped.
        var read = Interlocked.Increment(ref _reads);

        // Only a thread with nothing on screen yet shows that it is loading
        if (_view.Value.Detail is null)
        {
            _view.Value = _view.Value with { Load = ThreadLoad.Loading, Error = null };
        }

        FeedbackDetail detail;
        try
        {
            // The gateway result comes back on the main thread before the view is touched.
            detail = await _options.Main.OnMainAsync(_options.Gateway.GetAsync(Id, _stop.Token));
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (ApiRequestException error)
        {
            // A newer read or a comment has already taken over, or the thread is gone, so this
            // failure would only overwrite fresher state.
            if (read != _reads || _disposed)
            {
                return;
            }

            _options.Log.Info("feedback",
                "A feedback could not be read.", new LogField("code", error.Error.Code));

            // A feedback that is gone is shown as gone, whatever was on screen before
            if (error.Status == 404)
            {
                _view.Value = _view.Value with { Load = ThreadLoad.NotFound, Detail = null };
            }
            else if (_view.Value.Detail is null)
            {
                // Any other failure is shown only when nothing is on screen yet. A thread already
                // showing its feedback keeps it and hides the error.
                _view.Value = _view.Value with { Load = ThreadLoad.Failed, Error = error.Error };
            }

            return;
        }
        // Same check as on failure: a result overtaken by a newer read must not replace the view.
        if (read != _reads || _disposed)
        {
            return;
        }

        Show(detail);
    }

    /// <summary>One reply's screenshot, read once and kept, or <c>null</c> for a reply that is text only or one that will not read. Failure is not shown: the reply is still there, without its picture.</summary>
    public async Task<byte[]?> ImageAsync(int position)
    {
        // An image already read is not read again, however often its row is rebound while the thread is open
        if (_images.TryGetValue(position, out var image))
        {
            return image;
        }

        var current = _view.Value.Detail;
        // Only positions the current detail lists as having an image are requested; anything else,
        // including before the first read, gives null.
        if (current is null || !current.Images.Any(item => item.Position == position))
        {
            return null;
        }

        try
        {
            var data = await _options.Main.OnMainAsync(_options.Gateway.GetImageAsync(Id, position, _stop.Token));

            // Keep the first read, not this one: rebinding a row during the await would otherwise show two
            // copies of the same screenshot
            return _images.TryAdd(position, data) ? data : _images[position];
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return null;
        }
        catch (ApiRequestException error)
        {
            _options.Log.Info("feedback", "A feedback's image could not be read.",
                new LogField("code", error.Error.Code));
            return null;
        }
    }
    #endregion
    #region The comment box
    /// <summary>Sends the player's comment. True once the feedback has taken it.</summary>
    public async Task<bool> CommentAsync(string? text)
    {
        var comment = (text ?? "").Trim();
        // The comment is rejected without changing the view if the rules refuse it, one is already
        // sending, or the feedback has not been read.
        if (FeedbackRules.Comment(comment) is not null
            || _view.Value.Commenting
            || _view.Value.Detail is null)
        {
            return false;
        }

        // Commenting stays true until the send ends, which blocks a second send.
        _view.Value = _view.Value with { Commenting = true, CommentError = null };
        try
        {
            var detail = await _options.Main.OnMainAsync(
                _options.Gateway.CommentAsync(Id, comment, _stop.Token));
            if (_disposed)
            {
                // The feedback took the comment, so this still counts as sent, but a disposed
                // thread's view is left alone.
                return true;
            }

            // The feedback has taken it: a read still in the air is older than this, so it is dropped
            _reads++;
            Show(detail);
            _view.Value = _view.Value with { Commenting = false };
            Commented?.Invoke(detail);
            return true;
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return false;
        }
        catch (ApiRequestException error)
        {
            _options.Log.Info("feedback", "A comment could not be sent.",
                new LogField("code", error.Error.Code));
            _view.Value = _view.Value with { Commenting = false, CommentError = error.Error };
            return false;
        }
    }
    #endregion
    #region Lifetime
    /// <summary>Reads the feedback again.</summary>
    public void Updated()
    {
        _ = LoadAsync();
    }

    /// <summary>Fires <see cref="Closed"/> and stops the requests in the air.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Closed?.Invoke(this);
        // Set before Cancel so the catch filters that check it see the thread as disposed and
        // swallow the cancellation.
        _disposed = true;
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>Shows a read feedback and tells the player's own list that it changed.</summary>
    private void Show(FeedbackDetail detail)
    {
        _view.Value = _view.Value with { Load = ThreadLoad.Ready, Detail = detail, Error = null };
        _options.Mine.Changed(detail);
    }
    #endregion
}
