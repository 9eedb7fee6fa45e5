using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlteTor.Api.Feedback;

namespace AlteTor.App.Feedback;

/// <summary>
/// Assembles the one document a host submits: the user's words as text, and the scrubbed technical snapshot
/// and logs as an attachment.
/// </summary>
public static class FeedbackPayload
{
    /// <summary>Assembles the document from the drafted words and the already scrubbed snapshot.</summary>
    /// <param name="draft">The user's words, as edited.</param>
    /// <param name="snapshot">Every scrubbed technical fact and log, after the editor's one preview.</param>
    /// <param name="anonymous">
    /// Whether the submission is anonymous (signed out). Then the reply email the user entered travels: it is
    /// the only way back to an anonymous sender. Signed in, the account is the way back and no email is written.
    /// </param>
    /// <returns>
    /// The document as JSON: every text trimmed, and the snapshot nested whole as
    /// <c>technicalData</c>, <c>place</c> and <c>logs</c>.
    /// </returns>
    public static string Write(FeedbackDraft draft, FeedbackSnapshot snapshot, bool anonymous)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(snapshot);

        var parsed = (JsonObject)JsonNode.Parse(snapshot.Json)!;
        // A whitespace-only email counts as not entered and is written as null.
        var email = draft.ReplyEmail.Trim();
        var value = new JsonObject
        {
            ["type"] = draft.Kind is { } kind ? FactCodes.Of(kind) : null,
            ["summary"] = draft.Summary.Trim(),
            ["description"] = draft.Description.Trim(),
            ["replyEmail"] = anonymous && email.Length > 0 ? email : null,
            ["technicalData"] = parsed["technicalData"]!.DeepClone(),
            ["place"] = Place(draft.Origin, parsed["place"]!.AsObject()),
            ["logs"] = parsed["logs"]!.DeepClone(),
        };
        var document = value.ToJsonString(FeedbackJson.Readable);
        // This is the live array inside value, so removing from it shrinks the next serialization.
        // The DeepClone leaves the snapshot's own JSON untouched.
        var lines = (JsonArray)value["logs"]!["lines"]!;

        // The exact, indented, UTF-8 body the host receives, re-measured after every batch of removed
        // lines, oldest first.
        while (Encoding.UTF8.GetByteCount(document) > 1_048_576 && lines.Count > 0)
        {
            var excess = Encoding.UTF8.GetByteCount(document) - 1_048_576;
            // For example, 300,000 bytes over with 500 lines in 900,000 compact bytes gives a mean
            // of 1,800, so 83 lines go. At least one line goes per pass, so the loop always
            // progresses.
            var mean = Math.Max(
                1, Encoding.UTF8.GetByteCount(lines.ToJsonString()) / lines.Count);

            // Removed in batches of half the estimated excess, never one line per body written, so that
            // not far more lines are dropped than needed.
            for (var remove = Math.Max(1, excess / mean / 2); remove > 0 && lines.Count > 0; remove--)
                lines.RemoveAt(0);

            document = value.ToJsonString(FeedbackJson.Readable);
        }

        return document;
    }

    /// <summary>Keeps every programmatic place fact and the HUD's already nested origin object.</summary>
    private static JsonObject Place(FeedbackOrigin origin, JsonObject place)
    {
        // The origin always comes from the draft and replaces any origin the snapshot held. Every
        // other place property is copied.
        var value = new JsonObject
        {
            ["origin"] = JsonSerializer.SerializeToNode(OriginPlace.Of(origin), FeedbackJson.Default.OriginPlace),
        };
        foreach (var (property, node) in place.Where(property => property.Key != "origin"))
            value[property] = node?.DeepClone();

        return value;
    }
}
