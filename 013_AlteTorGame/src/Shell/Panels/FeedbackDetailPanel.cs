/*
 * Shows one feedback thread in a panel. It reads the thread id from the tab address, starts
 * loading a thread view-model, and repaints from that model's View value through a reactive effect
 * that lives while the panel is in the tree. Sync updates the comment controls on every run but
 * rebuilds the content pane only when the load state or the detail reference changes, choosing
 * between a spinner, not-found, an error with retry, or the full detail. Image previews are
 * fetched and decoded asynchronously, and their textures are kept in a list so each redraw and the
 * panel's deletion dispose them. Comments go through a form whose submit calls the thread's
 * CommentAsync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlteTor.Api.Feedback;
using AlteTor.App.Feedback;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Panels;

/// <summary>One feedback thread: its facts, its status and its timeline, with a box to add
/// a comment to it.</summary>
public partial class FeedbackDetailPanel : PanelView
{
    /// <summary>The longest side of a decoded preview.</summary>
    public const int ThumbnailSide = 480;

    /// <summary>
    /// Textures made for the previews, owned here and disposed by FreeTextures on each Clear and on
    /// predelete.
    /// </summary>
    private readonly List<ImageTexture> _textures = [];
    private FeedbackThread? _thread;
    /// <summary>
    /// Effect that reruns Sync; it is set only while the panel is bound in the tree.
    /// </summary>
    private Effect? _follow;
    private VBoxContainer _content = null!;
    private VBoxContainer _comment = null!;
    /// <summary>
    /// The inline comment error alert, rebuilt on each Sync.
    /// </summary>
    private KitAlert? _commentError;
    /// <summary>
    /// The detail last drawn, compared by reference in Sync.
    /// </summary>
    private FeedbackDetail? _shownDetail;

    // The load state this screen last drew, so a change that leaves it and the detail alone
    // redraws nothing.
    private ThreadLoad? _shownLoad;

    /// <summary>Where the comment is written.</summary>
    public KitTextArea CommentBox { get; private set; } = null!;

    /// <summary>Posts it.</summary>
    public KitButton SendComment { get; private set; } = null!;

    public FeedbackThread? Thread => _thread;

    protected override void Compose()
    {
        // The content pane is what Clear empties and rebuilds; the comment section is a sibling of
        // it, so a redraw keeps the typed text.
        _content = new()
        {
            Name = "Content",
            ThemeTypeVariation = Variations.GapMd,
        };
        Body.AddChild(_content);

        _comment = new()
        {
            Name = "Comment",
            ThemeTypeVariation = Variations.GapSm,
        };
        CommentBox = new(lines: 3) { Name = "CommentText" };
        SendComment = new(ButtonKind.Primary, () => L.Feedback.Detail.SendComment, Icon.Send)
        {
            Name = "SendComment",
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
        };
        // The form is given SendComment and CommentAsync, and its one field pairs CommentBox with
        // FeedbackRules.Comment and a hint.
        var form = new KitForm(SendComment, CommentAsync)
            .Add(new KitFormField(() => L.Feedback.Detail.CommentLabel, CommentBox,
                FeedbackRules.Comment, () => L.Feedback.Detail.CommentHint));
        _comment.AddChild(form);
        _comment.AddChild(SendComment);
        // Hidden until a detail exists; Sync shows it when view.Detail is non-null.
        _comment.Visible = false;
        Body.AddChild(_comment);

        // An address without a thread id shows not-found and leaves _thread null, so Sync,
        // OnLocaleChanged, image loads and CommentAsync all return early.
        if (FeedbackAddresses.IdOf(Tab.Address) is not { } id)
        {
            ShowNotFound();
            return;
        }

        _thread = Shell.Host.Feedback.Service.Thread(id);
        // The load is not awaited; its progress reaches the panel through View changes, and this
        // first Sync draws the starting state.
        _ = _thread.LoadAsync();
        Sync();

        // Repaints on every change of the view-model while the panel is in the tree.
        NodeBindings.Bind(this,
            subscribe: () => _follow = Shell.Host.Reactor.Effect(Sync),
            unsubscribe: () =>
            {
                _follow?.Dispose();
                _follow = null;
            });
    }

    public override void _Notification(int what)
    {
        // On predelete the thread is disposed and set to null, which also stops pending image
        // loads and comments from using it, and the previews are freed.
        if (what == NotificationPredelete)
        {
            _thread?.Dispose();
            _thread = null;
            FreeTextures();
        }
    }

    // Forgets what was drawn so the next sync redraws it; the typed comment stays.
    protected override void OnLocaleChanged()
    {
        // Clearing both fields defeats the early return in Sync, so the whole pane is rebuilt with
        // text in the new locale.
        _shownDetail = null;
        _shownLoad = null;
        if (_thread is not null)
            Sync();
    }

    /// <summary>Paints what the view-model holds; runs again whenever it changes.</summary>
    private void Sync()
    {
        if (_thread is null) return;

        var view = _thread.View.Value;
        // The comment controls are set before the redraw check because Commenting and CommentError
        // can change while the load state and detail stay the same.
        SendComment.Loading = view.Commenting;
        CommentBox.Off = view.Commenting;

        // The old alert is freed on every run; a new one is moved to index 0 so it sits above the
        // form.
        _commentError?.QueueFree();
        _commentError = null;
        if (view.CommentError is { } failed)
        {
            _commentError = new(AlertKind.Error, () => L.Errors.ForCode(failed.Code))
            {
                Name = "CommentError",
            };
            _comment.AddChild(_commentError);
            _comment.MoveChild(_commentError, 0);
        }

        // The load state is compared by value and the detail by reference, so a new detail object
        // with the same content still rebuilds the pane.
        if (view.Load == _shownLoad && ReferenceEquals(view.Detail, _shownDetail)) return;
        _shownLoad = view.Load;
        _shownDetail = view.Detail;

        Clear();
        // The comment section stays visible whenever a detail is held, even while a reload is
        // Loading or Failed.
        _comment.Visible = view.Detail is not null;
        switch (view.Load)
        {
            // Loading and Failed replace the pane only when no detail is held; otherwise the
            // switch falls through and the held detail is shown. NotFound always replaces it.
            case ThreadLoad.Loading when view.Detail is null:
                _content.AddChild(new KitSpinner { Name = "Loading" });
                return;
            case ThreadLoad.NotFound:
                ShowNotFound();
                return;
            case ThreadLoad.Failed when view.Detail is null:
                // "UNKNOWN" stands in when the view has no error; the same code feeds the alert
                // and the report button, and Retry starts LoadAsync again without awaiting it.
                var code = view.Error?.Code ?? "UNKNOWN";
                _content.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(code),
                    (() => L.Common.Retry, () => _ = _thread.LoadAsync())) { Name = "Error" });
                _content.AddChild(ReportProblem.Button(Shell, () => code));
                return;
        }

        if (view.Detail is { } detail) Show(detail);
    }

    /// <summary>Empties the pane and frees the previews it held.</summary>
    private void Clear()
    {
        foreach (var child in _content.GetChildren())
        {
            // Removed first so the child leaves the container at once; QueueFree frees it later.
            _content.RemoveChild(child);
            child.QueueFree();
        }

        // The textures belonged to the previews just removed.
        FreeTextures();
    }

    private void FreeTextures()
    {
        foreach (var texture in _textures) texture.Dispose();
        _textures.Clear();
    }

    private void ShowNotFound()
    {
        Clear();
        var empty = new EmptyState();
        empty.Build(Shell, Icon.Unavailable, () => L.Feedback.Detail.Title,
            () => L.Feedback.Detail.NotFound);
        _content.AddChild(empty);
        // Also hides the comment section when called from Compose, before any thread exists.
        _comment.Visible = false;
    }

    /// <summary>The loaded thread: its facts, its images and its timeline.</summary>
    private void Show(FeedbackDetail detail)
    {
        var about = new HBoxContainer
        {
            Name = "About",
            ThemeTypeVariation = Variations.GapSm,
        };
        about.AddChild(new KitTag(() => FeedbackTexts.Kind(detail.Kind)) { Name = "Kind" });
        // An expanding spacer pushes the status to the far end of the row.
        about.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        about.AddChild(FeedbackStatusView.Make(detail.Status));
        _content.AddChild(about);

        if (detail.StatusNote is { Length: > 0 } why) _content.AddChild(
            Paragraph("StatusNote", why, TextStyle.Caption));

        _content.AddChild(Paragraph("Summary", detail.Summary, TextStyle.Label));
        _content.AddChild(Paragraph("Description", detail.Description, TextStyle.Body));

        var images = new HFlowContainer
        {
            Name = "Images",
            ThemeTypeVariation = Variations.FlowGap,
        };
        // Each image gets an empty rect at once; its bytes load in the background and fill it
        // later, or never if the decode fails.
        foreach (var info in detail.Images)
        {
            var view = new TextureRect
            {
                Name = $"Image {info.Position}",
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(160f, 100f),
            };
            images.AddChild(view);
            _ = LoadImageAsync(view, info);
        }

        _content.AddChild(images);
        // The empty image container is still added; a hint then says there are none.
        if (detail.Images.Count == 0)
            _content.AddChild(Text(() => L.Feedback.Detail.NoImages, Variations.TextHint, false));

        _content.AddChild(Text(() => L.Feedback.Detail.Timeline, Variations.TextLabel, false));
        var timeline = new VBoxContainer
        {
            Name = "Timeline",
            ThemeTypeVariation = Variations.GapSm,
        };
        // The timeline opens with the sent event at CreatedAt, without text, then lists events in
        // the given order; kinds outside the three cases are skipped.
        timeline.AddChild(Event(() => L.Feedback.Detail.Sent, detail.CreatedAt, null));
        foreach (var item in detail.Timeline)
        {
            switch (item.Kind)
            {
                case FeedbackEventKind.StatusChanged:
                    // The status text is resolved here once; a locale change rebuilds the pane
                    // through OnLocaleChanged, which resolves it again.
                    var status = Shell.Text(FeedbackTexts.Status(item.Status));
                    timeline.AddChild(Event(() => L.Feedback.Detail.StatusChanged(status), item.At,
                        item.Note));
                    break;
                case FeedbackEventKind.Reply:
                    timeline.AddChild(Event(() => L.Feedback.Detail.Reply, item.At, item.Text));
                    break;
                case FeedbackEventKind.Comment:
                    timeline.AddChild(Event(() => L.Feedback.Detail.Comment, item.At, item.Text));
                    break;
            }
        }

        _content.AddChild(timeline);
    }

    /// <summary>One event: what it was, when, and its own text if it has one.</summary>
    private Control Event(System.Func<Msg> what, System.DateTimeOffset at, string? text)
    {
        var row = new VBoxContainer
        {
            Name = "Event",
            ThemeTypeVariation = Variations.GapHair,
        };
        var head = new HBoxContainer { ThemeTypeVariation = Variations.GapSm };
        var title = Text(what, Variations.TextLabel, false);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        head.AddChild(Text(() => L.Feedback.Mine.SentAt(at), Variations.TextHint, false));
        row.AddChild(head);

        // Null or empty text adds no paragraph.
        if (text is { Length: > 0 }) row.AddChild(Paragraph("Text", text, TextStyle.Body));
        return row;
    }

    private static Label Paragraph(string name, string text, TextStyle style)
    {
        // User-written text is shown verbatim, not looked up as a message.
        var label = Kit.KitText.Make(style, () => UiText.Verbatim(text), wrap: true);
        label.Name = name;
        return label;
    }

    private async Task LoadImageAsync(TextureRect view, FeedbackImageInfo info)
    {
        // The thread is captured so a later dispose of the panel does not null it mid-call.
        if (_thread is not { } thread) return;
        var bytes = await thread.ImageAsync(info.Position);
        // A redraw during the fetch can free the rect, so it is checked before decoding.
        if (bytes is null || !GodotObject.IsInstanceValid(view)) return;

        // Decoded off the main thread, turned into a texture back on it. A failed decode
        // leaves the view empty.
        var image = await Shell.Host.MainThread.OnMainAsync(Task.Run(() => Thumbnail(bytes, info.Format)));
        // Checked again because a Clear or removal during decoding can free the rect or take it
        // out of the tree; the decoded image is then disposed instead of leaking.
        if (image is null || !GodotObject.IsInstanceValid(view) || !view.IsInsideTree())
        {
            image?.Dispose();
            return;
        }
        var texture = ImageTexture.CreateFromImage(image);
        image.Dispose();
        // Listed so the next Clear or predelete disposes it.
        _textures.Add(texture);
        view.Texture = texture;
    }

    /// <summary>Decodes one stored image for the preview, no bigger than
    /// <see cref="ThumbnailSide"/> pixels a side.</summary>
    private static Image? Thumbnail(byte[] bytes, string format) => Decode(bytes, format, ThumbnailSide);

    /// <summary>Decodes a stored image no bigger than <paramref name="longest"/> pixels a side.
    /// <c>null</c> on bytes that do not decode.</summary>
    internal static Image? Decode(byte[] bytes, string format, int longest)
    {
        var image = new Image();
        // Anything other than webp or jpeg is read as PNG.
        var error = format switch
        {
            "webp" => image.LoadWebpFromBuffer(bytes),
            "jpeg" => image.LoadJpgFromBuffer(bytes),
            _ => image.LoadPngFromBuffer(bytes),
        };
        if (error != Error.Ok)
        {
            image.Dispose();
            return null;
        }

        // The longer of width and height decides the scale.
        var side = image.GetWidth() > image.GetHeight() ? image.GetWidth() : image.GetHeight();
        // Images at or under the limit are not enlarged. For 1920×1080 with a limit of 480, scale
        // is 0.25 and the result 480×270.
        if (side > longest)
        {
            var scale = (double)longest / side;
            image.Resize(
                System.Math.Max(1, (int)System.Math.Round(image.GetWidth() * scale)),
                System.Math.Max(1, (int)System.Math.Round(image.GetHeight() * scale)),
                Image.Interpolation.Lanczos);
        }

        return image;
    }

    private async Task CommentAsync()
    {
        if (_thread is null) return;
        // The box is cleared only when the comment succeeded and the panel still exists; on
        // failure the text stays for another try.
        if (await _thread.CommentAsync(CommentBox.Text) && GodotObject.IsInstanceValid(this))
            CommentBox.Text = "";
    }
}
