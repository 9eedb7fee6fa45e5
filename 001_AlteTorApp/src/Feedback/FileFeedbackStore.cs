using System.Text.Json;
using AlteTor.Api.Feedback;
using AlteTor.App.Diagnostics;
using AlteTor.Core;

namespace AlteTor.App.Feedback;

/// <summary>
/// The store on the player's disk, in <c>feedback/</c> under the folder it is given: the draft as a versioned
/// file with its older copies, each capture as <c>captures/&lt;id&gt;.png</c>, and each queued feedback as
/// <c>outbox/&lt;id&gt;.json</c> with its images beside it. Every file is written whole, so a crash or a closed
/// app leaves what was there before or what was asked, never half of it. A file that will not read is left out,
/// as if it had not been kept.
/// </summary>
public sealed class FileFeedbackStore : IFeedbackStore
{
    private const string Json = ".json";

    private readonly string _captures;
    private readonly string _outbox;
    private readonly VersionedFile _draft;

    public FileFeedbackStore(string folder, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        string root = Path.Combine(folder, "feedback");
        _captures = Path.Combine(root, "captures");
        _outbox = Path.Combine(root, "outbox");
        _draft = new VersionedFile(root, "draft", 1, time);
    }

    public SavedDraft? LoadDraft()
    {
        VersionedRead read = _draft.Load((_, text) => Parse(text, FeedbackFiles.Default.DraftFile, out DraftFile? _));
        return read.Text is not null && Parse(read.Text, FeedbackFiles.Default.DraftFile, out DraftFile? draft)
            ? draft?.ToDraft()
            : null;
    }

    public void SaveDraft(SavedDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        _draft.Save(JsonSerializer.Serialize(DraftFile.Of(draft), FeedbackFiles.Default.DraftFile));
    }

    /// <summary>A deleted draft is written as none, so an older copy of the file is not read back in its place.</summary>
    public void DeleteDraft() => _draft.Save("null");

    public void SaveCapture(Guid id, byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        AtomicFile.Write(CaptureOf(id), png);
    }

    public byte[]? LoadCapture(Guid id) => ReadBytes(CaptureOf(id));

    public void KeepCaptures(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        foreach (string path in Files(_captures, "*.png"))
        {
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out Guid id) || !ids.Contains(id))
                File.Delete(path);
        }
    }

    public IReadOnlyList<QueuedFeedback> LoadQueue()
    {
        List<QueuedFeedback> queue = [];
        foreach (string path in Files(_outbox, "*" + Json))
        {
            string? text = ReadText(path);
            if (text is null || !Parse(text, FeedbackFiles.Default.QueuedFile, out QueuedFile? file) || file is null)
                continue;

            // A line whose images are not all there would send less than was asked, so it is left out.
            List<FeedbackImageUpload> images = [];
            for (int position = 0; position < file.Images.Count; position++)
            {
                if (ReadBytes(ImageOf(file.Id, position)) is not { } data
                    || !Enum.TryParse(file.Images[position].Format, true, out FeedbackImageFormat format))
                    break;
                images.Add(new FeedbackImageUpload(data, format));
            }

            if (images.Count == file.Images.Count)
                queue.Add(new QueuedFeedback(file.Id, file.CreatedAt, FeedbackTexts.KindOf(file.Kind), file.Summary,
                    file.Payload, images, file.Anonymous, file.AccountId));
        }

        // Oldest first, the order they were asked in.
        return [.. queue.OrderBy(entry => entry.CreatedAt)];
    }

    public void Enqueue(QueuedFeedback feedback)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        // The images first: the line itself is written last, so a line on disk always has its images.
        for (int position = 0; position < feedback.Images.Count; position++)
            AtomicFile.Write(ImageOf(feedback.Id, position), feedback.Images[position].Data);

        QueuedFile file = new(feedback.Id, feedback.CreatedAt, feedback.Kind is { } kind ? FeedbackTexts.Code(kind) : "",
            feedback.Summary, feedback.Payload, [.. feedback.Images.Select(image => new QueuedImage(FactCodes.Of(image.Format)))],
            feedback.Anonymous, feedback.AccountId);
        AtomicFile.Write(Path.Combine(_outbox, feedback.Id + Json),
            JsonSerializer.SerializeToUtf8Bytes(file, FeedbackFiles.Default.QueuedFile));
    }

    public void Remove(Guid id)
    {
        // The line goes first, so images left by a failure here are never read as part of one.
        File.Delete(Path.Combine(_outbox, id + Json));
        foreach (string path in Files(_outbox, id + ".*"))
            File.Delete(path);
    }

    private string CaptureOf(Guid id) => Path.Combine(_captures, id + ".png");

    private string ImageOf(Guid id, int position) =>
        Path.Combine(_outbox, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{id}.{position}"));

    private static IEnumerable<string> Files(string folder, string pattern) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : [];

    private static byte[]? ReadBytes(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? ReadText(string path) => ReadBytes(path) is { } bytes ? System.Text.Encoding.UTF8.GetString(bytes) : null;

    private static bool Parse<T>(string text, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, out T? value)
    {
        try
        {
            value = JsonSerializer.Deserialize(text, type);
            return true;
        }
        catch (JsonException)
        {
            value = default;
            return false;
        }
    }
}

/// <summary>The draft as the store writes it: the kind by its code, the shots with their edits, the origin and the
/// snapshot's own JSON.</summary>
internal sealed record DraftFile(
    string Kind,
    string Summary,
    string Description,
    string ReplyEmail,
    IReadOnlyList<ShotFile> Shots,
    bool AfterCrash,
    string? ErrorCode,
    string? Snapshot)
{
    public static DraftFile Of(SavedDraft saved)
    {
        FeedbackDraft draft = saved.Draft;
        return new(draft.Kind is { } kind ? FeedbackTexts.Code(kind) : "", draft.Summary, draft.Description, draft.ReplyEmail,
            [.. draft.Shots.Select(shot => new ShotFile(shot.Id, shot.Size.Width, shot.Size.Height,
                shot.Edits.Crop is { } crop ? RectFile.Of(crop) : null, [.. shot.Edits.Covers.Select(RectFile.Of)]))],
            draft.Origin.AfterCrash, draft.Origin.ErrorCode, saved.Snapshot?.Json);
    }

    public SavedDraft ToDraft() => new(
        new FeedbackDraft(FeedbackTexts.KindOf(Kind), Summary, Description, ReplyEmail,
            [.. Shots.Select(shot => new FeedbackShot(shot.Id, new PixelSize(shot.Width, shot.Height),
                new ShotEdits(shot.Crop?.ToRect(), [.. shot.Covers.Select(cover => cover.ToRect())])))],
            new FeedbackOrigin(AfterCrash, ErrorCode)),
        Snapshot is null ? null : FeedbackSnapshot.Parse(Snapshot));
}

/// <summary>One shot of the draft as the store writes it: its size and edits, the picture kept apart.</summary>
internal sealed record ShotFile(Guid Id, int Width, int Height, RectFile? Crop, IReadOnlyList<RectFile> Covers);
