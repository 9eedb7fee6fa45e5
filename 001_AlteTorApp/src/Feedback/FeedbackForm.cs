/*
 * Keeps a feedback form's draft, screenshots and app snapshot in reactive states, saves them to a
 * store and hands a finished form to an outbox. Draft changes made through Change clear Restored
 * and schedule a delayed save, and WriteDraft later writes the draft and snapshot to the store on
 * the disk runner. TakeAsync takes screenshots, lists the ids still being taken in Preparing, and
 * keeps their PNG bytes in a dictionary beside the draft, keyed by shot id. SendAsync moves the
 * stage from Editing through Preparing to Sending, encodes the images and queues the item; it then
 * either clears the form or returns to Editing and saves again.
 */
using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Workspace;

namespace AlteTor.App.Feedback;

/// <summary>Holds the state of the feedback form and sends its content.</summary>
public sealed class FeedbackForm : IDisposable
{
    /// <summary>
    /// Delay between a change and the draft write; further changes within it go through the same
    /// timer.
    /// </summary>
    public static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1);

    private readonly FeedbackFormOptions _options;
    private readonly State<FeedbackDraft> _draft;
    private readonly State<FeedbackSnapshot?> _snapshot;
    private readonly State<FormStage> _stage;
    private readonly State<bool> _restored;
    private readonly State<IReadOnlySet<Guid>> _preparing;
    private readonly MainThreadTimer _save;
    /// <summary>
    /// PNG bytes of each screenshot, keyed by the shot's id; the draft holds only id, size and
    /// edits, and SendAsync reads the bytes from here when encoding.
    /// </summary>
    private readonly Dictionary<Guid, byte[]> _captures = [];

    /// <summary>
    /// Outbox id of the feedback being sent, set only while SendAsync runs, so CancelSending knows
    /// what to discard.
    /// </summary>
    private Guid? _sending;
    /// <summary>
    /// Set by CancelSending and checked in SendAsync once encoding and payload writing are done.
    /// </summary>
    private bool _cancelled;
    private bool _loaded;
    /// <summary>
    /// True between Save and the write, so SavePending can flush a scheduled write at once.
    /// </summary>
    private bool _savePending;

    /// <summary>Creates the form with the given options.</summary>
    public FeedbackForm(FeedbackFormOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _draft = options.Reactor.State(FeedbackDraft.Empty);
        _snapshot = options.Reactor.State<FeedbackSnapshot?>(null);
        _stage = options.Reactor.State(FormStage.Editing);
        _restored = options.Reactor.State(false);
        _preparing = options.Reactor.State<IReadOnlySet<Guid>>(new HashSet<Guid>());
        _save = new MainThreadTimer(options.Time, options.Main);
    }

    /// <summary>Gets the draft.</summary>
    public IReadOnlyState<FeedbackDraft> Draft => _draft;

    /// <summary>Gets the snapshot.</summary>
    public IReadOnlyState<FeedbackSnapshot?> Snapshot => _snapshot;

    /// <summary>Gets the stage.</summary>
    public IReadOnlyState<FormStage> Stage => _stage;

    /// <summary>Gets whether the draft was restored.</summary>
    public IReadOnlyState<bool> Restored => _restored;

    /// <summary>Gets the ids of the screenshots being taken.</summary>
    public IReadOnlyState<IReadOnlySet<Guid>> Preparing => _preparing;

    /// <summary>Gets whether no account is signed in.</summary>
    public bool Anonymous => _options.AccountId() is null;

    /// <summary>Gets whether the crashed run left log lines.</summary>
    public bool HasCrashedRunLog => CrashedRunLines().Count > 0;

    /// <summary>Returns the image of the screenshot with the given id.</summary>
    public byte[]? CaptureOf(Guid id) => _captures.GetValueOrDefault(id);

    /// <summary>Restores a saved draft plus its captures, once.</summary>
    public async Task LoadAsync()
    {
        if (_loaded)
            return;

        _loaded = true;
        SavedDraft? saved = null;
        Dictionary<Guid, byte[]> captures = [];

        // Store reads run on the disk runner, and the await resumes through Main, so the states
        // below are set from there.
        await _options.Main.OnMainAsync(_options.Disk.RunAsync(delegate
        {
            saved = _options.Store.LoadDraft();

            foreach (FeedbackShot shot in saved?.Draft.Shots ?? [])
            {
                byte[]? loaded = _options.Store.LoadCapture(shot.Id);
                if (loaded is not null)
                    captures[shot.Id] = loaded;
            }

            // Only ids whose capture actually loaded are passed on.
            _options.Store.KeepCaptures(captures.Keys.ToArray());
        }));

        // Applies the saved draft only if nothing was typed or captured before loading finished,
        // so it never overwrites newer work.
        if (saved is { } restored && _draft.Value.IsBlank && _draft.Value.Shots.Count == 0)
        {
            // Shots whose image could not be loaded are dropped, since they could not be encoded
            // when sending.
            FeedbackDraft draft = restored.Draft with
            {
                Shots = [.. restored.Draft.Shots.Where(shot => captures.ContainsKey(shot.Id))]
            };

            foreach (KeyValuePair<Guid, byte[]> capture in captures)
                _captures[capture.Key] = capture.Value;

            _draft.Value = draft;
            _snapshot.Value = restored.Snapshot;
            // Restored is true only if something remains, e.g. a saved draft with an empty text
            // and one shot whose capture is missing restores as false.
            _restored.Value = !draft.IsBlank || draft.Shots.Count > 0;
        }
    }

    /// <summary>Opens the form: applies the origin, then takes a screenshot when there is none or else refreshes the snapshot.</summary>
    public Task OpenAsync(FeedbackOrigin origin, IFeedbackScene scene) => OpenFromAsync(origin, scene, shown: false);

    /// <summary>Opens the form that is being shown: applies the origin, then refreshes the snapshot without taking a screenshot.</summary>
    public Task OpenWhileShownAsync(FeedbackOrigin origin, IFeedbackScene scene) => OpenFromAsync(origin, scene, shown: true);

    private Task OpenFromAsync(FeedbackOrigin origin, IFeedbackScene scene, bool shown)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(scene);

        FeedbackDraft from = _draft.Value.From(origin);
        // From may return the same instance when the origin changes nothing; skipping Change then
        // keeps Restored and avoids a needless save.
        if (!ReferenceEquals(from, _draft.Value))
            Change(from);

        if (_stage.Value != FormStage.Editing)
            return Task.CompletedTask;
        // With no screenshot yet and the form not already shown, a capture is taken, which also
        // refreshes the snapshot.
        if (_draft.Value.Shots.Count == 0 && !shown)
            return TakeAsync(scene, null);
        // An existing snapshot is kept when the origin carries nothing new.
        if (_snapshot.Value is not null && origin.IsNone)
            return Task.CompletedTask;

        return RefreshSnapshotAsync(scene);
    }

    /// <summary>Takes the screenshot with the given id again, where it is.</summary>
    public Task RetakeAsync(Guid id, IFeedbackScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // An unknown id does nothing; the replacement shot gets a new id in TakeAsync but keeps
        // its place in the list.
        return _draft.Value.Shots.Any(shot => shot.Id == id) ? TakeAsync(scene, id) : Task.CompletedTask;
    }

    /// <summary>Takes a new screenshot while there is room for one.</summary>
    public Task AddAsync(IFeedbackScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Shots still being taken count toward the limit of three, e.g. two shots plus one in
        // Preparing leave no room.
        return _draft.Value.Shots.Count + _preparing.Value.Count < 3 ? TakeAsync(scene, null) : Task.CompletedTask;
    }

    /// <summary>Removes the screenshot.</summary>
    public void Remove(Guid id)
    {
        if (_draft.Value.Shots.Any(shot => shot.Id == id))
            Change(_draft.Value with { Shots = [.. _draft.Value.Shots.Where(shot => shot.Id != id)] });
    }

    /// <summary>Sets the edits the person made to the screenshot.</summary>
    public void SetEdits(Guid id, ShotEdits edits)
    {
        ArgumentNullException.ThrowIfNull(edits);
        // Shots whose id does not match are kept unchanged, yet Change still runs, clearing
        // Restored and scheduling a save.
        Change(_draft.Value with { Shots = [.. _draft.Value.Shots.Select(shot => shot.Id == id ? shot with { Edits = edits } : shot)] });
    }

    /// <summary>Updates the form while the person can still edit it.</summary>
    public void Edit(Func<FeedbackDraft, FeedbackDraft> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        if (_stage.Value == FormStage.Editing)
            Change(change(_draft.Value));
    }

    /// <summary>Gets the payload text that would be sent.</summary>
    public string? PayloadText()
    {
        FeedbackSnapshot? snapshot = SnapshotToSend();
        // Null while no snapshot exists, matching the condition under which SendAsync refuses to
        // send.
        return snapshot is null ? null : FeedbackPayload.Write(_draft.Value, snapshot, Anonymous);
    }

    /// <summary>Prepares and hands the feedback to the sending queue.</summary>
    public async Task<SendResult?> SendAsync()
    {
        FeedbackSnapshot? snapshot;
        // The draft and sign-in state are read once, so the images, payload and queued item all
        // describe the same version.
        FeedbackDraft draft = _draft.Value;
        bool anonymous = Anonymous;

        // Nothing is sent while a screenshot is still being taken or no snapshot exists; null
        // means the call was refused, unlike a SendResult.
        if (_stage.Value != FormStage.Editing || !FeedbackRules.CanSend(draft, anonymous) || _preparing.Value.Count > 0 ||
            (snapshot = SnapshotToSend()) is null)
            return null;

        _stage.Value = FormStage.Preparing;
        _cancelled = false;
        // A scheduled save is dropped so the timer does not write the draft back while it is being
        // sent.
        _save.Cancel();
        _savePending = false;

        var id = _options.NewId();
        _sending = id;

        try
        {
            List<FeedbackImageUpload> images = [];
            foreach (FeedbackShot shot in draft.Shots)
                images.Add(await _options.Main.OnMainAsync(_options.Encoder.EncodeAsync(_captures[shot.Id], shot.Size, shot.Edits)));

            string payload = FeedbackPayload.Write(draft, snapshot, anonymous);
            // Cancellation is honoured only at this point, after encoding; later, CancelSending
            // works through the outbox discard instead.
            if (_cancelled)
            {
                _stage.Value = FormStage.Editing;
                return new SendResult(SendOutcome.Cancelled, null, null, null);
            }

            QueuedFeedback queued = new(id, _options.Time.GetUtcNow(), draft.Kind, draft.Summary.Trim(), payload, images, anonymous, _options.AccountId());

            // The saved draft is deleted before sending; on a failed or interrupted send, Save
            // below writes it again.
            _options.Disk.RunAsync(_options.Store.DeleteDraft);

            _stage.Value = FormStage.Sending;
            SendResult result = await _options.Main.OnMainAsync(_options.Outbox.SendAsync(queued));

            if (result.Outcome is SendOutcome.Interrupted or SendOutcome.Failed)
            {
                _stage.Value = FormStage.Editing;
                Save();
                return result;
            }

            // Any other outcome counts as handed off, so the form and stored captures are reset.
            Clear();
            return result;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _options.Log.Error("feedback", "Preparing a feedback failed.", error);
            _stage.Value = FormStage.Editing;
            Save();
            return new SendResult(SendOutcome.Failed, null, null, new AppError("UNKNOWN"));
        }
        finally
        {
            _sending = null;
        }
    }

    /// <summary>Cancels the form's sending.</summary>
    public void CancelSending()
    {
        // No-op when nothing is being sent.
        if (_sending is not { } id)
            return;

        _cancelled = true;
        _options.Outbox.Discard(id);
    }

    /// <summary>Discards the in-progress feedback and resets the form.</summary>
    public void Discard()
    {
        if (_stage.Value == FormStage.Editing)
            Clear();
    }

    /// <summary>Writes a pending save.</summary>
    public void SavePending()
    {
        // Writes at once instead of waiting for the timer; does nothing when no save is scheduled.
        if (_savePending)
        {
            _save.Cancel();
            WriteDraft();
        }
    }

    public void Dispose() => _save.Dispose();

    private FeedbackSnapshot? SnapshotToSend()
    {
        FeedbackSnapshot? snapshot = _snapshot.Value;

        // Log lines of the crashed run are added only for a draft opened after a crash, and only
        // if there are any.
        IReadOnlyList<string>? lines = snapshot is not null && _draft.Value.Origin.AfterCrash ? CrashedRunLines() : null;
        return snapshot is null || lines is not { Count: > 0 } ? snapshot : snapshot.WithLogLines(lines);
    }

    /// <summary>
    /// Empty when there is no crashed run.
    /// </summary>
    private IReadOnlyList<string> CrashedRunLines() => _options.CrashedRun?.LastLines() ?? [];

    private async Task TakeAsync(IFeedbackScene scene, Guid? replacing)
    {
        var id = _options.NewId();
        // A new set is assigned instead of mutating the old one, so the state's setter runs; the
        // same holds in the finally block.
        _preparing.Value = new HashSet<Guid>(_preparing.Value) { id };
        try
        {
            // Capture and snapshot are both started before either is awaited.
            Task<CapturedShot?> capture = scene.CaptureAsync();
            Task<FeedbackSnapshot> snapshot = scene.SnapshotAsync();
            CapturedShot? shot = await _options.Main.OnMainAsync(capture);
            FeedbackSnapshot taken = await _options.Main.OnMainAsync(snapshot);
            // The snapshot is kept even when no image came back, and then saved.
            _snapshot.Value = taken;

            if (shot is null)
            {
                Save();
                return;
            }

            _captures[id] = shot.Png;

            FeedbackShot added = new(id, shot.Size, ShotEdits.None);
            List<FeedbackShot> shots = _draft.Value.Shots.ToList();
            // If the replaced shot was removed meanwhile, at is -1 and the new shot is appended
            // only while there are fewer than three.
            int at = replacing is { } old ? shots.FindIndex(existing => existing.Id == old) : -1;
            if (at >= 0)
                shots[at] = added;
            else if (shots.Count < 3)
                shots.Add(added);

            _options.Disk.RunAsync(() => _options.Store.SaveCapture(id, shot.Png));
            Change(_draft.Value with { Shots = shots });
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _options.Log.Error("feedback", "Taking the feedback's image failed.", error);
        }
        finally
        {
            var preparing = new HashSet<Guid>(_preparing.Value);
            preparing.Remove(id);
            // Runs on success and failure, so a failed capture never blocks AddAsync or SendAsync.
            _preparing.Value = preparing;
        }
    }

    private async Task RefreshSnapshotAsync(IFeedbackScene scene)
    {
        try
        {
            _snapshot.Value = await _options.Main.OnMainAsync(scene.SnapshotAsync());
            Save();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // On failure the previous snapshot stays in place.
            _options.Log.Error("feedback", "Taking the feedback's data failed.", error);
        }
    }

    private void Change(FeedbackDraft next)
    {
        _draft.Value = next;
        // Any change made after loading means the form no longer shows the restored draft as it
        // was.
        _restored.Value = false;
        Save();
    }

    private void Save()
    {
        _savePending = true;
        _save.Start(SaveDelay, WriteDraft);
    }

    private void WriteDraft()
    {
        _savePending = false;
        // Draft and snapshot are copied into the record here, so the disk write stores the values
        // of this moment, not later ones.
        SavedDraft saved = new(_draft.Value, _snapshot.Value);
        _options.Disk.RunAsync(() => _options.Store.SaveDraft(saved));
    }

    private void Clear()
    {
        _save.Cancel();
        _savePending = false;
        _draft.Value = FeedbackDraft.Empty;
        _snapshot.Value = null;
        _restored.Value = false;
        _stage.Value = FormStage.Editing;
        _captures.Clear();
        _options.Disk.RunAsync(delegate
        {
            _options.Store.DeleteDraft();
            // An empty list is passed, so no stored capture is kept for the cleared form.
            _options.Store.KeepCaptures([]);
        });
    }
}
