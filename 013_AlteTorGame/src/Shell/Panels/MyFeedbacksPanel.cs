/*
 * Shows the player's feedback as one rebuilt list: outbox entries still waiting to be sent come
 * first, followed by either a spinner, a signed-out or empty state, an error, or the sent reports
 * with an optional load-more button. Compose creates the content box, starts loading, renders
 * once, and then binds a reactor effect that calls Sync for as long as the panel is bound. Sync
 * compares the current view and outbox lines with what was last shown. When something other than
 * send progress changed, it has Build tear down and recreate every row, then puts focus back by
 * node path. Lines, Waiting and LoadMore are cleared on each rebuild, so they only ever refer to
 * the rows currently in the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

/// <summary>The player's own feedback: what they sent, what still waits to be sent, and any replies.</summary>
public partial class MyFeedbacksPanel : PanelView
{
    /// <summary>The sent-report rows, by id.</summary>
    public Dictionary<Guid, Button> Lines { get; } = new();

    /// <summary>The waiting rows, by id.</summary>
    public Dictionary<Guid, Control> Waiting { get; } = new();

    /// <summary>
    /// Resolved through Shell on every access rather than cached in a field.
    /// </summary>
    MyFeedbacks Mine => Shell.Host.Feedback.Service.Mine;
    /// <summary>
    /// The effect subscription exists only while the panel is bound; the unbind callback disposes
    /// it and clears the field.
    /// </summary>
    Effect? _follow;
    VBoxContainer _content = null!;
    /// <summary>
    /// These hold the last rendered state for Sync's skip check; the view is compared by reference,
    /// the waiting list element by element.
    /// </summary>
    MineView? _shownView;
    IReadOnlyList<OutboxLine>? _shownWaiting;

    /// <summary>The control behind loading the next page — only when there are more to load.</summary>
    public KitButton? LoadMore { get; private set; }

    protected override void Compose()
    {
        _content = new VBoxContainer
        {
            Name = "Content",
            ThemeTypeVariation = Variations.GapMd,
        };
        _content.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        Body.AddChild(_content);
        // The returned task is not awaited, so this Sync renders whatever state the view holds at
        // this moment.
        Mine.OpenAsync();
        Sync();
        this.Bind(
            () => _follow = Shell.Host.Reactor.Effect(Sync),
            () => { _follow?.Dispose(); _follow = null; });
    }

    protected override void OnLocaleChanged()
    {
        // Dates inside the rows are written in the language they were built in — forget the shown view and rebuild.
        _shownView = null;
        // A null container means Compose has not run yet, so there is nothing to rebuild.
        if (_content != null)
            Sync();
    }

    void Sync()
    {
        var view = Mine.View.Value;
        var waiting = Shell.Host.Feedback.Service.Outbox.Lines.Value;
        // Waiting rows that differ only in their send progress show nothing new, so the tree that is there stays.
        if (ReferenceEquals(view, _shownView) && _shownWaiting is { } shown
            && shown.Select(Unmoving).SequenceEqual(waiting.Select(Unmoving)))
            return;
        _shownView = view;
        _shownWaiting = waiting;
        // Focus inside the list is put back on the control at the same path once the rows are rebuilt.
        NodePath? claim = GetViewport()?.GuiGetFocusOwner() is { } owner && _content.IsAncestorOf(owner)
            ? _content.GetPathTo(owner) : null;
        // Rows are named from their ids, so a path such as the one to a given row's button still
        // resolves to that same report after Build.
        Build(view, waiting);
        if (claim != null)
            _content.GetNodeOrNull<Control>(claim)?.GrabFocus();
    }

    /// <summary>
    /// Makes a copy with Progress zeroed, so two lines that differ only in send progress compare
    /// equal and Sync returns early.
    /// </summary>
    static OutboxLine Unmoving(OutboxLine line) => line with { Progress = 0 };

    void Build(MineView view, IReadOnlyList<OutboxLine> waiting)
    {
        foreach (Node child in _content.GetChildren())
        {
            // The child is removed before it is freed, so the new rows can take the same names at
            // once and are not renamed by Godot, which would break the focus path.
            _content.RemoveChild(child);
            child.QueueFree();
        }
        Lines.Clear();
        Waiting.Clear();
        LoadMore = null;
        // Reports not yet sent sit above the sent ones.
        if (waiting.Count > 0)
        {
            _content.AddChild(Text(() => L.Feedback.Mine.Pending, Variations.TextLabel));
            foreach (OutboxLine line in waiting)
                _content.AddChild(WaitingLine(line));
        }
        // Idle and Loading both show the spinner, while every other load state falls through to
        // the list of sent reports.
        switch (view.Load)
        {
            case MineLoad.Idle:
            case MineLoad.Loading:
                _content.AddChild(new KitSpinner { Name = "Loading" });
                break;
            case MineLoad.SignedOut:
                _content.AddChild(Empty(Icon.Inbox, () => L.Feedback.Mine.Title, () => L.Feedback.Mine.SignedOut));
                break;
            case MineLoad.Failed:
                ShowError(view.Error);
                break;
            default:
                // The empty state appears only when both lists are empty; otherwise the waiting
                // rows above already give the panel content.
                if (view.Items.Count == 0 && waiting.Count == 0)
                {
                    _content.AddChild(Empty(Icon.Inbox, () => L.Feedback.Mine.Title, () => L.Feedback.Mine.Empty));
                    break;
                }
                foreach (var item in view.Items)
                {
                    var line = SentLine(item);
                    Lines[item.Id] = line;
                    _content.AddChild(line);
                }
                // In a loaded state an error is added below the rows that are already shown, so
                // earlier pages stay visible.
                if (view.Error != null)
                    ShowError(view.Error);
                if (view.HasMore)
                {
                    var more = new KitButton(ButtonKind.Primary, () => L.Feedback.Mine.LoadMore)
                    {
                        Name = "LoadMore",
                        Loading = view.LoadingMore,
                        SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                    };
                    LoadMore = more;
                    more.Pressed += () => Mine.LoadMoreAsync();
                    _content.AddChild(more);
                }
                break;
        }
    }

    void ShowError(AppError? error)
    {
        // The code is read once, but the alert text is a lambda, so it follows language changes; a
        // null code falls back to the "UNKNOWN" message.
        string? code = error?.Code;
        _content.AddChild(new KitAlert(AlertKind.Error,
            () => code == null ? L.Errors.ForCode("UNKNOWN") : L.Errors.ForCode(code),
            (() => L.Common.Retry, () => Mine.OpenAsync()))
        {
            Name = "Error",
        });
        // The problem report is given the same error code as the alert above it.
        _content.AddChild(ReportProblem.Button(Shell, () => code));
    }

    EmptyState Empty(Icon icon, Func<Msg> title, Func<Msg> body)
    {
        var state = new EmptyState();
        state.Build(Shell, icon, title, body);
        return state;
    }

    /// <summary>A report still in the outbox: its summary, how it waits, and a discard unless it is being sent.</summary>
    Control WaitingLine(OutboxLine line)
    {
        var row = new HBoxContainer
        {
            Name = $"Waiting {line.Id:N}",
            ThemeTypeVariation = Variations.GapSm,
        };
        var texts = new VBoxContainer
        {
            ThemeTypeVariation = Variations.GapHair,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        texts.AddChild(KitText.Make(TextStyle.Body, () => UiText.Verbatim(line.Summary)));
        var state = KitText.Make(TextStyle.Caption, () => FeedbackTexts.Waiting(line));
        state.ThemeTypeVariation = Variations.TextHint;
        texts.AddChild(state);
        row.AddChild(new KitIcon(Icon.Unsent, 16, ThemeKeys.Accent) { SizeFlagsVertical = SizeFlags.ShrinkCenter });
        row.AddChild(texts);
        // A line that is being sent gets no discard button, so it cannot be discarded mid-send
        // from here.
        if (line.Status != OutboxStatus.Sending)
        {
            var discard = new KitButton(ButtonKind.Ghost, () => L.Feedback.Mine.Discard, Icon.Trash)
            {
                Name = "Discard",
                Small = true,
            };
            discard.Pressed += () => Shell.Host.Feedback.Service.Outbox.Discard(line.Id);
            row.AddChild(discard);
        }
        Waiting[line.Id] = row;
        return row;
    }

    /// <summary>One sent report: summary, kind and send time, a badge for unread replies, and its status,
    /// with the summary and status as the row's accessible name and description. Opens the feedback's page.</summary>
    Button SentLine(Api.Feedback.FeedbackLine item)
    {
        var line = new Button
        {
            Name = $"Feedback {item.Id:N}",
            ThemeTypeVariation = Variations.MenuItem,
            FocusMode = Control.FocusModeEnum.All,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        var row = new HBoxContainer
        {
            ThemeTypeVariation = Variations.GapSm,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The row is anchored to fill the button and ignores the mouse, so clicks anywhere on it
        // reach the button.
        row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        var texts = new VBoxContainer
        {
            ThemeTypeVariation = Variations.GapHair,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        texts.AddChild(KitText.Make(TextStyle.Body, () => UiText.Verbatim(item.Summary)));
        // The kind and the send time are joined with a middle dot in one caption.
        var meta = KitText.Make(TextStyle.Caption,
            () => UiText.Verbatim(Shell.Text(FeedbackTexts.Kind(item.Kind)) + " · "
                                  + Shell.Text(L.Feedback.Mine.SentAt(item.CreatedAt))));
        meta.ThemeTypeVariation = Variations.TextHint;
        texts.AddChild(meta);
        row.AddChild(texts);
        if (item.UnreadReplies > 0)
        {
            row.AddChild(new KitBadge(() => L.Feedback.Mine.Replies(item.UnreadReplies))
            {
                Name = "Replies",
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
        }
        row.AddChild(FeedbackStatusView.Make(item.Status));
        line.AddChild(row);
        // A Button does not size itself from child controls, so the row's height is set here at
        // 1.6 times the spec's control height.
        line.CustomMinimumSize = new Vector2(0, Shell.Spec.ControlHeight * 1.6f);
        // Unlike the lambda texts, this string is fixed at build time; OnLocaleChanged clears the
        // shown view so a rebuild translates it again.
        string status = Shell.Text(FeedbackTexts.Status(item.Status));
        line.AccessibilityName = item.Summary;
        line.AccessibilityDescription = status;
        // The press opens the report's own page in the workspace, using the address built from its
        // id.
        line.Pressed += () => Shell.Workspace.Open(FeedbackAddresses.Of(item.Id));
        return line;
    }
}
