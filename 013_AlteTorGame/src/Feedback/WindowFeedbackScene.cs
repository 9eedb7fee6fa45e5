using Godot;

using AlteTor.App;
using AlteTor.App.Feedback;
using AlteTor.Core.Logging;
using AlteTor.Game.Shell;

namespace AlteTor.Game.Feedback;

/// <summary>
/// What a window node takes of the feedback pipeline: the picture of the window itself, taken and
/// savable on whatever thread the caller runs it on, and the facts and the log gathered from the main
/// thread before that.
/// </summary>
/// <param name="feedback">The one feedback pipeline for this client.</param>
/// <param name="shell">The shell a dictation using this scene is open in.</param>
internal sealed class WindowFeedbackScene(GameFeedback feedback, ShellContext shell) : IFeedbackScene
{
    /// <inheritdoc />
    public Task<CapturedShot?> CaptureAsync()
    {
        // headless never renders, so it has no picture of anything - and no viewport that could give one
        if (DisplayServer.GetName() == "headless" || !shell.Stage.IsInsideTree())
        {
            // Null means no picture, not a failure. The report goes on without one.
            return Task.FromResult<CapturedShot?>(null);
        }

        // anything captured afterwards would show the dictation, not what went wrong - so the image is
        // copied here, then encoded somewhere that may block for longer than a frame
        var image = shell.Stage.GetWindow().GetTexture()?.GetImage();
        // GetTexture can be null, and an image with no pixels is treated as no picture at all.
        if (image is null || image.IsEmpty())
        {
            // an empty image disposes nothing on its own
            image?.Dispose();
            return Task.FromResult<CapturedShot?>(null);
        }

        // The size is read here on the calling thread, before the image is handed to the pool.
        var size = new PixelSize(image.GetWidth(), image.GetHeight());
        // From here the task owns the image and disposes it after encoding. Nothing on the calling
        // thread touches it again.
        return Task.Run<CapturedShot?>(() =>
        {
            using (image)
            {
                return new CapturedShot(size, image.SavePngToBuffer());
            }
        });
    }

    /// <inheritdoc />
    public Task<FeedbackSnapshot> SnapshotAsync()
    {
        // both have to be read here: the window is a node and the log's buffer is one thread's while
        // logging is on. How they are dealt with away from the main thread is the pipeline's business.
        var facts = feedback.Facts(shell);
        // Both reads happen on the calling thread; only the assembly of the snapshot is moved to
        // the pool.
        var place = feedback.Place();
        var log = shell.Host.RecentLog;
        var lines = log.Lines();
        var errors = log.Errors();

        return Task.Run<FeedbackSnapshot>(() => FeedbackSnapshot.Take(facts, place, lines, errors));
    }
}
