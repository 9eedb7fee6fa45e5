using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlteTor.App.Feedback;
using AlteTor.App.Kit;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using static AlteTor.Game.Theme.Variations;

namespace AlteTor.Game.Shell.Feedback;

/// <summary>The report form: a kind, a summary, a description, a mail address for the answer, up to
/// three images, and the send. Keeps its draft, says so when it reopens one, and lets the player look
/// at exactly what is about to leave before anything leaves.
/// </summary>
public partial class FeedbackFormView : VBoxContainer
{
    private ShellContext _shell = null!;
    private System.Action _close = null!;
    private System.Action<bool>? _dirty;
    private Effect? _follow;
    private KitAlert? _restored;
    private KitAlert? _refusal;

    private VBoxContainer _alerts = null!;
    private Label _signedOut = null!;
    private HBoxContainer _origin = null!;
    private KitTag? _errorTag;
    private string? _errorCode;
    private Label _crashNote = null!;
    private KitFormField _summaryField = null!;
    private KitFormField _descriptionField = null!;
    private KitFormField _replyField = null!;
    private VBoxContainer _shots = null!;
    private KitButton _add = null!;
    private Label _noImages = null!;
    private Label _warning = null!;
    private KitButton _payload = null!;
    private HBoxContainer _actions = null!;
    private HBoxContainer _sendingRow = null!;
    private KitProgress _progress = null!;
    private RetakeOverlay? _retake;

    private readonly List<(FeedbackShot, ShotView)> _views = [];
    private readonly Dictionary<Guid, ShotRow> _rows = [];
    // What the image row was last lined up from, so Sync does not rebuild it on every change of the
    // draft - the draft changes a letter at a time, and rebuilding would throw the players spot away.
    private IReadOnlyList<FeedbackShot>? _shownShots;
    /// <summary>
    /// The preparing count and the editing flag the rows were last built with.
    /// </summary>
    private (int, bool) _shownState;
    private bool _restoredDismissed;
    private bool _syncing;

    private FeedbackForm Form => _shell.Host.Feedback.Service.Form;

    /// <summary>The kind picker: none, or one of the kinds the server accepts. Persisted as the
    /// code, translated where it is drawn.</summary>
    public KitSelect Kind { get; private set; } = null!;

    public KitTextInput Summary { get; private set; } = null!;
    public KitTextArea Description { get; private set; } = null!;
    public KitTextInput ReplyEmail { get; private set; } = null!;
    public KitFormField ReplyField => _replyField;
    public KitButton SendButton { get; private set; } = null!;
    public KitButton CancelButton { get; private set; } = null!;
    public KitButton DiscardButton { get; private set; } = null!;
    public KitButton AddButton => _add;
    public KitButton PayloadButton => _payload;
    /// <summary>
    /// A new list is built on each read.
    /// </summary>
    public IReadOnlyList<ShotView> Shots => [.. _views.Select(pair => pair.Item2)];
    /// <summary>The open camera screen; there is one at a time.</summary>
    public RetakeOverlay? Retake => _retake is not null && GodotObject.IsInstanceValid(_retake) ? _retake : null;

    /// <summary>The form's fields in order, checked together before the send.</summary>
    public KitForm Submit { get; private set; } = null!;

    public void Build(ShellContext shell, System.Action close, System.Action<bool>? dirty = null)
    {
        // Compose reaches Form through _shell when wiring the cancel button, so _shell has to be
        // set before Compose runs.
        _shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
        _close = close ?? throw new System.ArgumentNullException(nameof(close));
        _dirty = dirty;
        Name = "FeedbackForm";
        ThemeTypeVariation = GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Sync reads the controls Compose creates, so Compose has to run first.
        Compose();
        Sync();
        // The effect exists only between the two callbacks. Leaving disposes it and clears the
        // field, so a later bind starts a fresh one.
        NodeBindings.Bind(this, () => _follow = shell.Host.Reactor.Effect(Sync), () =>
        {
            _follow?.Dispose();
            _follow = null;
        });
    }

    /// <summary>Puts the cursor in the first field of the form.</summary>
    public void FocusFirst() => Submit.FocusFirst();

    private void Compose()
    {
        _alerts = new VBoxContainer { Name = "Alerts", ThemeTypeVariation = GapSm };
        // The dismissal is remembered, so later syncs keep the notice hidden even while the draft
        // still counts as restored.
        _restored = new KitAlert(AlertKind.Info, () => L.Feedback.Form.DraftRestored,
            dismissed: () => { _restoredDismissed = true; _restored!.Visible = false; })
        { Name = "Restored", Visible = false };
        _alerts.AddChild(_restored);
        AddChild(_alerts);

        _signedOut = Text(() => L.Feedback.Form.SignedOut, TextLabel, wrap: true);
        _signedOut.Name = "SignedOut";
        AddChild(_signedOut);

        _origin = new HBoxContainer { Name = "Origin", ThemeTypeVariation = GapSm };
        AddChild(_origin);
        _crashNote = Text(() => L.Feedback.Form.AfterCrash, TextLabel, wrap: true);
        _crashNote.Name = "AfterCrash";
        AddChild(_crashNote);

        SendButton = new KitButton(ButtonKind.Primary, () => L.Feedback.Form.Send, Icon.Send) { Name = "Send" };
        Submit = new KitForm(SendButton, SendAsync);

        Kind = new KitSelect([.. FeedbackTexts.Kinds.Select(kind => new ChoiceOption(FeedbackTexts.Code(kind), () =>
            FeedbackTexts.Kind(kind)))], null) { Name = "Kind" };
        Kind.Changed += () => Edit(draft => draft with { Kind = FeedbackTexts.KindOf(Kind.Selected) });
        Field(() => L.Feedback.Form.Kind, Kind, code => FeedbackRules.Kind(FeedbackTexts.KindOf(code)));

        Summary = new KitTextInput { Name = "Summary" };
        Summary.Changed += () =>
        {
            Edit(draft => draft with { Summary = Summary.Text });
            _summaryField.Refresh();
        };
        _summaryField = Field(() => L.Feedback.Form.Summary, Summary, FeedbackRules.Summary, () => Counter(Summary.Text, 120));

        Description = new KitTextArea(() => L.Feedback.Form.DescriptionHint, 6) { Name = "Description" };
        Description.Changed += () =>
        {
            Edit(draft => draft with { Description = Description.Text });
            _descriptionField.Refresh();
        };
        _descriptionField = Field(() => L.Feedback.Form.Description, Description, FeedbackRules.Description, () => Counter(Description.Text, 5000));

        ReplyEmail = new KitTextInput { Name = "ReplyEmail", VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.EmailAddress };
        ReplyEmail.Changed += () =>
        {
            Edit(draft => draft with { ReplyEmail = ReplyEmail.Text });
            _replyField.Refresh();
        };
        // An address of only spaces counts as no reply for the hint.
        _replyField = Field(() => L.Feedback.Form.ReplyEmail, ReplyEmail, FeedbackRules.ReplyEmail,
            () => ReplyEmail.Text.Trim().Length == 0 ? L.Feedback.Form.NoReply : L.Feedback.Form.WithReply);

        var images = Text(() => L.Feedback.Form.Images, TextLabel);
        images.Name = "ImagesTitle";
        AddChild(images);
        // A list, filled from the draft: the images belong to the form the way the text does -
        // opening one edits it, removing one removes it.
        _shots = new VBoxContainer { Name = "Shots", ThemeTypeVariation = GapMd };
        AddChild(_shots);
        _noImages = Text(() => L.Feedback.Form.NoImages, TextLabel, wrap: true);
        _noImages.Name = "NoImages";
        AddChild(_noImages);
        _warning = Text(() => L.Feedback.Form.ImagesWarning, TextHint, wrap: true);
        _warning.Name = "Warning";
        AddChild(_warning);
        _add = new KitButton(ButtonKind.Secondary, () => L.Feedback.Form.Add, Icon.Camera)
        { Name = "Add", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        _add.Pressed += () => TakeAgain(null);
        AddChild(_add);

        var technical = Text(() => L.Feedback.Form.Technical, TextHint, wrap: true);
        technical.Name = "Technical";
        AddChild(technical);
        _payload = new KitButton(ButtonKind.Ghost, () => L.Feedback.Form.ShowPayload, Icon.Code)
        { Name = "ShowPayload", SizeFlagsHorizontal = SizeFlags.ShrinkBegin, DisabledReason = () => L.Feedback.Form.Preparing };
        _payload.Pressed += ShowPayload;
        AddChild(_payload);

        _sendingRow = new HBoxContainer { Name = "Sending", ThemeTypeVariation = GapSm };
        _progress = new KitProgress(0) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _sendingRow.AddChild(_progress);
        CancelButton = new KitButton(ButtonKind.Secondary, () => L.Feedback.Form.CancelSending) { Name = "CancelSending" };
        CancelButton.Pressed += Form.CancelSending;
        _sendingRow.AddChild(CancelButton);
        AddChild(_sendingRow);

        _actions = new HBoxContainer { Name = "Actions", ThemeTypeVariation = GapSm };
        DiscardButton = new KitButton(ButtonKind.Ghost, () => L.Feedback.Form.Discard, Icon.Trash) { Name = "Discard" };
        DiscardButton.Pressed += AskToDiscard;
        _actions.AddChild(DiscardButton);
        _actions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _actions.AddChild(SendButton);
        AddChild(_actions);
    }

    // Each field joins the form's checks and is named after its input.
    private KitFormField Field(System.Func<UiText> label, IKitField input,
        System.Func<string, Msg?> rule, System.Func<UiText>? hint = null)
    {
        var field = Submit.Add(new KitFormField(label, input, rule, hint));
        // For example, the input "Summary" gives a field named "SummaryField".
        field.Name = $"{((Control)input).Name}Field";
        AddChild(field);
        return field;
    }

    private Label Text(System.Func<Msg> message, StringName variation, bool wrap = false)
    {
        var label = new Label { ThemeTypeVariation = variation };
        label.AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        label.MouseFilter = MouseFilterEnum.Pass;
        NodeBindings.BindText(label, _shell.Localizer, message);
        return label;
    }

    /// <summary>
    /// When the rule reports nothing, the hint is the default and nothing is shown.
    /// </summary>
    private static UiText Counter(string text, int max) => FeedbackRules.Counter(text, max) is { } over ? UiText.From(over) : default;

    private void Edit(System.Func<FeedbackDraft, FeedbackDraft> change)
    {
        if (!_syncing) Form.Edit(change);
    }

    private void Sync()
    {
        var draft = Form.Draft.Value;
        var stage = Form.Stage.Value;
        var preparing = Form.Preparing.Value;
        var restored = Form.Restored.Value;
        var snapshot = Form.Snapshot.Value;
        var lines = _shell.Host.Feedback.Service.Outbox.Lines.Value;
        bool signedOut = _shell.Host.Online.Session.Account.Value is null;
        // While this is set, the Changed handlers' writes back into the draft are dropped, so
        // assigning the inputs from the draft does not echo the same value back into Form.Edit
        // from inside the sync.
        _syncing = true;
        try
        {
            var code = draft.Kind is { } kind ? FeedbackTexts.Code(kind) : null;
            // Each input is assigned only when it differs, so a sync caused by the player's own
            // typing leaves the text, and the place being typed in, as it is.
            if (Kind.Selected != code) Kind.Selected = code;
            if (Summary.Text != draft.Summary) Summary.Text = draft.Summary;
            if (Description.Text != draft.Description) Description.Text = draft.Description;
            if (ReplyEmail.Text != draft.ReplyEmail) ReplyEmail.Text = draft.ReplyEmail;
        }
        finally
        {
            _syncing = false;
        }
        var editing = stage == FormStage.Editing;
        // Outside the editing stage the text and kind inputs are switched off, so sending and
        // uploading cannot change the draft.
        Kind.Off = Summary.Off = Description.Off = ReplyEmail.Off = !editing;
        // Signed out, the address is the way back - so the form asks for it and the draft holds it.
        // Signed in, the account is the way back and nothing is asked.
        _replyField.Visible = signedOut;
        _signedOut.Visible = signedOut;
        _restored!.Visible = restored && !_restoredDismissed;
        ShowOrigin(draft.Origin);
        ShowShots(draft, preparing, editing);
        // The technical view needs the snapshot, so it waits until there is one.
        _payload.Off = snapshot is null;
        SendButton.Loading = stage == FormStage.Preparing;
        // The send waits for every capture to finish preparing and for a snapshot to exist. Both
        // cases give the same reason.
        SendButton.Off = preparing.Count > 0 || snapshot is null;
        SendButton.DisabledReason = () => L.Feedback.Form.Preparing;
        // While uploading, the action row gives way to the progress row with its cancel button.
        // During Preparing the actions stay, with the send button loading.
        _actions.Visible = stage != FormStage.Sending;
        DiscardButton.Off = !editing;
        _sendingRow.Visible = stage == FormStage.Sending;
        // Progress only moves while some outbox line is uploading. Otherwise the bar keeps its
        // last value.
        if (lines.FirstOrDefault(line => line.Status == OutboxStatus.Sending) is { } uploading)
            _progress.Value = uploading.Progress;
        _dirty?.Invoke(draft.HasUnsentWork);
    }

    private void ShowOrigin(FeedbackOrigin origin)
    {
        var code = origin.ErrorCode;
        // The tag is remade only when the code changes. A null code removes it and hides the
        // origin row.
        if (_errorCode != code)
        {
            _errorTag?.QueueFree();
            _errorTag = null;
            _errorCode = code;
            if (code is not null)
            {
                _errorTag = new KitTag(() => L.Feedback.Form.ErrorCode(code)) { Name = "ErrorCode" };
                _origin.AddChild(_errorTag);
            }
        }
        _origin.Visible = code is not null;
        // The crash note needs both a crash origin and a crashed run log to show.
        _crashNote.Visible = origin.AfterCrash && Form.HasCrashedRunLog;
    }

    // Until the third there is a button to add more; from the third on the button is gone, so a fourth
    // image cannot be added.
    private void ShowShots(FeedbackDraft draft, IReadOnlySet<Guid> preparing, bool editing)
    {
        // Captures still being prepared count toward the three. With 2 shots and 1 preparing,
        // there is no room, and the add button hides.
        var room = draft.Shots.Count + preparing.Count < 3;
        _add.Visible = room;
        _add.Off = !editing;
        _noImages.Visible = draft.Shots.Count == 0 && preparing.Count == 0;
        _warning.Visible = draft.Shots.Count > 0;
        // Rebuild only when the list changed (for example a removal) - every keystroke syncs, and
        // rebuilding on each would free the image under the finger.
        var state = (preparing.Count, editing);
        // Same shots in the same order, with the same preparing count and editing flag, means
        // nothing is rebuilt. A change in any of the three rebuilds the whole row list.
        if (_shownShots is not null && _shownShots.SequenceEqual(draft.Shots) && _shownState == state) return;
        _shownShots = draft.Shots;
        _shownState = state;
        // QueueFree leaves a node - and its name - in the tree until the end of the frame, so
        // reusing a freed row's name is not an option: the row is kept by its shot's identity and
        // only updated with the count it is numbered against and its place in the list.
        foreach (Node child in _shots.GetChildren())
        {
            _shots.RemoveChild(child);
            if (child is not ShotRow row || !draft.Shots.Any(shot => shot.Id == row.Id)) child.QueueFree();
        }
        _views.Clear();
        var count = draft.Shots.Count;
        for (var index = 0; index < count; index++)
        {
            var shot = draft.Shots[index];
            var place = index + 1;
            // A row held in the map may already be freed; it is then replaced by a new one.
            var row = _rows.TryGetValue(shot.Id, out var kept) && GodotObject.IsInstanceValid(kept) ? kept : NewRow(shot);
            _rows[shot.Id] = row;
            row.Place = place;
            row.Count = count;
            // Place and Count have just been set, so the caption is written again from them here.
            row.Caption.Text = _shell.Text(row.CaptionText());
            row.Edit.Off = row.Retake.Off = row.Remove.Off = !editing;
            row.View.Edits = shot.Edits;
            // The row's handlers read row.Shot when pressed, so this keeps edit, retake and remove
            // working on the shot's current edits rather than the ones the row was made with.
            row.Shot = shot;
            _shots.AddChild(row);
            _views.Add((shot, row.View));
        }
        // Entries for shots that left the draft are dropped. The keys are copied first because the
        // dictionary cannot be changed while its keys are being enumerated.
        foreach (var id in _rows.Keys.Where(id => draft.Shots.All(shot => shot.Id != id)).ToList()) _rows.Remove(id);
        if (preparing.Count > 0)
        {
            var row = new HBoxContainer { Name = "Preparing", ThemeTypeVariation = GapSm };
            row.AddChild(new KitSpinner());
            row.AddChild(Text(() => L.Feedback.Form.Preparing, TextLabel));
            _shots.AddChild(row);
        }
    }

    private ShotRow NewRow(FeedbackShot shot)
    {
        var row = new ShotRow(shot) { Name = $"Shot {shot.Id:N}" };
        NodeBindings.BindText(row.Caption, _shell.Localizer, row.CaptionText);
        row.View.CustomMinimumSize = new Vector2(0, 180);
        var png = Form.CaptureOf(shot.Id);
        if (png is not null) row.View.ShowAsync(png, shot.Size, shot.Edits, _shell.Host.MainThread);
        row.View.GuiInput += input =>
        {
            // Opens on release of the left button, not on press.
            if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
                OpenEditor(row.Shot);
        };
        row.Edit.Pressed += () => OpenEditor(row.Shot);
        row.Retake.Pressed += () => TakeAgain(row.Shot.Id);
        row.Remove.Pressed += () => Form.Remove(row.Shot.Id);
        return row;
    }

    private void OpenEditor(FeedbackShot shot)
    {
        // Outside editing, or without a capture for the shot, the editor does not open.
        var png = Form.Stage.Value == FormStage.Editing ? Form.CaptureOf(shot.Id) : null;
        if (png is null) return;
        ShotEditorDialog.Open(this, shot, png, _shell.Host.MainThread,
            edits => Form.SetEdits(shot.Id, edits));
    }

    private void TakeAgain(Guid? replacing)
    {
        // One camera at a time: a second one would be opened behind the first.
        if (Retake is not null || Form.Stage.Value != FormStage.Editing) return;
        var scene = _shell.FeedbackScene;
        // The add or retake task is started and not awaited here.
        _retake = RetakeOverlay.Start(this, () => _ = replacing is { } id
            ? Form.RetakeAsync(id, scene)
            : Form.AddAsync(scene));
    }

    private void ShowPayload()
    {
        // Without payload text nothing opens.
        if (Form.PayloadText() is { } text) PayloadDialog.Open(this, text, Form.Draft.Value.Shots.Count);
    }

    // Leaving with something in it asks first; leaving an empty form is just leaving.
    private void AskToDiscard()
    {
        // A draft with no unsent work closes without asking.
        if (!Form.Draft.Value.HasUnsentWork) { Discarded(); return; }
        KitConfirmDialog.Ask(this, () => L.Feedback.Form.Discard, () => L.Feedback.Form.DiscardConfirm,
            () => L.Tab.Unsent.Discard, DialogRole.Danger, confirmed => { if (confirmed) Discarded(); });
    }

    private void Discarded()
    {
        Form.Discard();
        _close();
    }

    // Closes when the draft is out of the editable stage - saved to the outbox, queued for a
    // retry, or sent. A refusal stays open and says why, so the player can change it.
    private async Task SendAsync()
    {
        // An earlier refusal is removed before the new attempt, so at most one is shown.
        _refusal?.QueueFree();
        _refusal = null;
        var send = await _shell.Host.Feedback.Service.SendAsync();
        // The send can finish after the form was closed and freed. In that case, and when there is
        // no result, nothing more is touched.
        if (!GodotObject.IsInstanceValid(this) || send is null) return;
        switch (send.Outcome)
        {
            // Sent and queued (saved to the outbox) both end the form's part, so it closes.
            case SendOutcome.Sent:
            case SendOutcome.Queued:
                _close();
                break;
            case SendOutcome.Refused:
                // A refusal without an error adds no alert, and the form stays open as it is.
                if (send.Error is { } error)
                {
                    _refusal = new KitAlert(AlertKind.Error, () =>
                        L.Feedback.Form.Refused(_shell.Text(L.Errors.ForCode(error.Code))))
                    { Name = "Refused" };
                    _alerts.AddChild(_refusal);
                }
                break;
        }
    }

    private sealed partial class ShotRow : VBoxContainer
    {
        public int Place { get; set; } = 1;
        public int Count { get; set; } = 1;

        public ShotRow(FeedbackShot shot)
        {
            Shot = shot;
            Id = shot.Id;
            ThemeTypeVariation = GapXs;
            View = new ShotView
            {
                Name = "Image",
                MouseFilter = MouseFilterEnum.Stop,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            AddChild(View);
            var line = new HBoxContainer { Name = "Line", ThemeTypeVariation = GapSm };
            Caption = new Label
            {
                Name = "Caption",
                ThemeTypeVariation = TextLabel,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center,
            };
            line.AddChild(Caption);
            Edit = new KitButton(ButtonKind.Icon, () => L.Feedback.Form.Edit, Icon.Crop) { Name = "Edit" };
            Retake = new KitButton(ButtonKind.Icon, () => L.Feedback.Form.Retake, Icon.Camera) { Name = "Retake" };
            Remove = new KitButton(ButtonKind.Icon, () => L.Feedback.Form.Remove, Icon.Trash) { Name = "Remove" };
            line.AddChild(Edit);
            line.AddChild(Retake);
            line.AddChild(Remove);
            AddChild(line);
        }

        /// <summary>
        /// Godot creates script nodes through a parameterless constructor. This one gives the row
        /// an empty shot.
        /// </summary>
        public ShotRow() : this(new FeedbackShot(Guid.Empty, default, ShotEdits.None))
        {
        }

        public Guid Id { get; }
        public FeedbackShot Shot { get; set; }

        public Msg CaptionText() => L.Feedback.Form.ImageOf(Place, Count);

        public ShotView View { get; }
        public Label Caption { get; }
        public KitButton Edit { get; }
        public KitButton Retake { get; }
        public KitButton Remove { get; }
    }
}
