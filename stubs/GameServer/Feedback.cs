// A stand-in for the game's backend: the player's own feedback — a submission with its screenshots, the
// player's list, one item with its history, its pictures, and the player's comments on it.
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlteTor.Stubs.GameServer;

/// <summary>One feedback item as the stand-in keeps it.</summary>
public sealed class FeedbackItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid? AccountId { get; init; }
    public required string Document { get; init; }
    public string? Kind { get; init; }
    public required string Summary { get; init; }
    public required string Description { get; init; }
    public string Status { get; set; } = "received";
    public string? StatusNote { get; set; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
    public List<(string Format, byte[] Data)> Images { get; } = [];
    public List<JsonObject> Timeline { get; } = [];
}

public sealed partial class GameState
{
    /// <summary>Every feedback item, oldest first.</summary>
    public List<FeedbackItem> Feedback { get; } = [];
}

public sealed partial class GameServerApp
{
    private const int FeedbackPageSize = 20;

    private static void MapFeedback(WebApplication app, GameState state)
    {
        var feedback = app.MapGroup("/v1/feedback");

        feedback.MapPost("/", async (HttpContext http) =>
        {
            if (!http.Request.HasFormContentType)
                return Refuse(400, "VALIDATION_FAILED", "A submission is multipart form data.");
            var form = await http.Request.ReadFormAsync();
            var images = new List<(string, byte[])>();
            foreach (var file in form.Files.GetFiles("images"))
            {
                using var bytes = new MemoryStream();
                await file.CopyToAsync(bytes);
                images.Add((file.ContentType.Replace("image/", ""), bytes.ToArray()));
            }
            JsonObject document;
            try { document = JsonNode.Parse(form["feedback"].ToString())!.AsObject(); }
            catch (Exception error) when (error is JsonException or InvalidOperationException or NullReferenceException)
            {
                return Refuse(400, "VALIDATION_FAILED", "The feedback document is not a JSON object.");
            }
            lock (state.Gate)
            {
                // A signed-out player's feedback comes anonymous, without a bearer.
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null && form["anonymous"] != "true") return refusal;
                var item = new FeedbackItem
                {
                    AccountId = form["anonymous"] == "true" ? null : owner!.Id,
                    Document = document.ToJsonString(),
                    Kind = document["type"]?.GetValue<string>(),
                    Summary = document["summary"]?.GetValue<string>() ?? "",
                    Description = document["description"]?.GetValue<string>() ?? "",
                    CreatedAt = state.Now,
                    UpdatedAt = state.Now,
                };
                item.Images.AddRange(images);
                item.Timeline.Add(Event("status_changed", state.Now, status: item.Status));
                state.Feedback.Add(item);
                state.Log.LogInformation("Feedback {Id}: {Summary} with {Images} image(s)", item.Id, item.Summary, images.Count);
                return Json(Detail(item), 201);
            }
        });

        feedback.MapGet("/", (Guid? after, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                var (page, more) = Page(state.Feedback.Where(item => item.AccountId == owner!.Id).Reverse()
                    .SkipWhile(item => after is { } cursor && item.Id != cursor).Skip(after is null ? 0 : 1), null, FeedbackPageSize);
                return Json(new JsonObject
                {
                    ["items"] = new JsonArray([.. page.Select(item => (JsonNode)new JsonObject
                    {
                        ["id"] = item.Id, ["kind"] = item.Kind, ["summary"] = item.Summary, ["status"] = item.Status,
                        ["createdAt"] = item.CreatedAt, ["updatedAt"] = item.UpdatedAt,
                        ["unreadReplies"] = item.Timeline.Count(entry => entry["kind"]?.GetValue<string>() == "reply"),
                    })]),
                    ["nextCursor"] = more ? page[^1].Id : null,
                });
            }
        });

        feedback.MapGet("/{id:guid}", (Guid id, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (item, refusal) = Own(state, http, id);
                return refusal ?? Json(Detail(item!));
            }
        });

        feedback.MapGet("/{id:guid}/images/{position:int}", (Guid id, int position, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (item, refusal) = Own(state, http, id);
                return refusal ?? Picture(item, position);
            }
        });

        feedback.MapPost("/{id:guid}/comments", (Guid id, JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (item, refusal) = Own(state, http, id);
                if (refusal is not null) return refusal;
                if (body["text"]?.GetValue<string>() is not { Length: > 0 } text)
                    return Refuse(400, "VALIDATION_FAILED", "A comment has text.");
                item!.Timeline.Add(Event("comment", state.Now, text: text));
                item.UpdatedAt = state.Now;
                return Json(Detail(item));
            }
        });
    }

    private static (FeedbackItem? Item, IResult? Refusal) Own(GameState state, HttpContext http, Guid id)
    {
        var (owner, _, refusal) = state.Caller(http);
        if (refusal is not null) return (null, refusal);
        return state.Feedback.FirstOrDefault(item => item.Id == id && item.AccountId == owner!.Id) is { } item
            ? (item, null)
            : (null, Refuse(404, "NOT_FOUND", "No such feedback of yours."));
    }

    /// <summary>An item's picture at a position, or the refusal when it has none there.</summary>
    private static IResult Picture(FeedbackItem? item, int position) =>
        item is not null && position >= 0 && position < item.Images.Count
            ? Results.Bytes(item.Images[position].Data, $"image/{item.Images[position].Format}")
            : Refuse(404, "NOT_FOUND", "No image at this position.");

    private static JsonObject Event(string kind, DateTimeOffset at, string? status = null, string? text = null) =>
        new() { ["kind"] = kind, ["at"] = at, ["status"] = status, ["note"] = null, ["text"] = text };

    /// <summary>The item as the player's page shows it.</summary>
    private static JsonObject Detail(FeedbackItem item) => new()
    {
        ["id"] = item.Id, ["kind"] = item.Kind, ["summary"] = item.Summary, ["description"] = item.Description,
        ["status"] = item.Status, ["statusNote"] = item.StatusNote, ["createdAt"] = item.CreatedAt, ["updatedAt"] = item.UpdatedAt,
        ["images"] = new JsonArray([.. item.Images.Select((image, position) => (JsonNode)new JsonObject
        {
            ["position"] = position, ["format"] = image.Format,
            ["width"] = PngSize(image.Data).Width, ["height"] = PngSize(image.Data).Height,
            ["sizeBytes"] = image.Data.Length,
        })]),
        ["timeline"] = new JsonArray([.. item.Timeline.Select(entry => entry.DeepClone())]),
    };

    /// <summary>A PNG's width and height, read from its header; zero for any other picture.</summary>
    private static (int Width, int Height) PngSize(byte[] data) =>
        data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])
            ? (BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)))
            : (0, 0);
}
