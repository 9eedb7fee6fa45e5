using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using AlteTor.Core.Logging;

namespace AlteTor.App.Feedback;

/// <summary>The scrubbed host-technical facts and newest diagnostics, fixed together at exactly one place.
/// </summary>
/// <remarks>
/// It is the editor's session snapshot as well as the submitted technical capture. Every host-technical
/// string is scrubbed when the snapshot is taken. Making the editor's rendering and the one serialized
/// payload read this single object guarantees the report and every character of its privacy preview are
/// the same text, because a harvest between two readings would otherwise show one thing and transmit
/// another. The logs are bounded, the newest kept, so a payload stays within its limits.
/// </remarks>
public sealed class FeedbackSnapshot
{
    /// <summary>The JSON drafting, and the JSON the host submits over the drafting's own contract.</summary>
    public string Json { get; }

    /// <summary>
    /// Only Take, Parse and WithLogLines construct a snapshot, so Json always holds an object with
    /// technicalData, place and logs, and logs holds lines and recentErrors arrays.
    /// </summary>
    private FeedbackSnapshot(string json) => Json = json;

    /// <summary>Records the technical capture and place, scrubbed, and the logs, scrubbed and
    /// bounded, as of now, which is the privacy preview itself.</summary>
    /// <param name="facts">Every technical value known now, not yet scrubbed.</param>
    /// <param name="place">The submission's place, with its own free-text values, not yet scrubbed.</param>
    /// <param name="logLines">The durable application logs of this session, oldest first, not yet scrubbed.
    /// </param>
    /// <param name="recentErrors">The newest error entries the memory sink holds now, oldest first, not yet
    /// scrubbed.</param>
    /// <returns>The snapshot, serialized exactly as the preview and, with its attachment, the payload show.
    /// </returns>
    public static FeedbackSnapshot Take(
        FeedbackFacts facts,
        FeedbackPlace place,
        IReadOnlyList<string> logLines,
        IReadOnlyList<string> recentErrors)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(place);
        ArgumentNullException.ThrowIfNull(logLines);
        ArgumentNullException.ThrowIfNull(recentErrors);

        var technical = new JsonObject
        {
            ["game"] = Node(facts.Game, FeedbackJson.Default.GameFacts),
            ["system"] = Node(facts.System, FeedbackJson.Default.SystemFacts),
            ["hardware"] = Node(facts.Hardware, FeedbackJson.Default.HardwareFacts),
            ["screens"] = Node(facts.Screens, FeedbackJson.Default.ScreenFacts),
            ["settings"] = Node(facts.Settings, FeedbackJson.Default.SettingsFacts),
            ["performance"] = Node(facts.Performance, FeedbackJson.Default.PerformanceFacts),
            ["network"] = Node(facts.Network, FeedbackJson.Default.NetworkFacts),
        };
        // Durable logs keep at most the newest 500 lines of 2,000 characters each, and recent
        // errors the newest 50 of 4,000. WithLogLines must apply the same 500 and 2,000.
        var value = new JsonObject
        {
            ["technicalData"] = Scrubbed(technical),
            ["place"] = Scrubbed(Node(place, FeedbackJson.Default.FeedbackPlace)),
            ["logs"] = new JsonObject
            {
                ["lines"] = Lines(logLines, FeedbackLimits.LogLinesMax, FeedbackLimits.LogLineMaxLength),
                ["recentErrors"] = Lines(recentErrors, FeedbackLimits.RecentErrorsMax, FeedbackLimits.RecentErrorMaxLength),
            },
        };
        // This single compact string is what both the preview renders and the payload parses, so
        // the two cannot differ.
        return new FeedbackSnapshot(value.ToJsonString(FeedbackJson.Compact));
    }

    /// <summary>Restores a snapshot from its JSON.</summary>
    /// <param name="json">The serialized snapshot.</param>
    /// <returns>The snapshot, or <see langword="null"/> when the text is absent or not a snapshot.</returns>
    public static FeedbackSnapshot? Parse(string json)
    {
        try
        {
            // Only the shape is checked. The original text is kept as given rather than
            // reserialized, so a restored snapshot shows exactly what was previewed. JSON null or
            // any non-object text yields null.
            return JsonNode.Parse(json) is JsonObject value
                && value["technicalData"] is JsonObject
                && value["place"] is JsonObject
                && value["logs"] is JsonObject logs
                && logs["lines"] is JsonArray
                && logs["recentErrors"] is JsonArray
                    ? new FeedbackSnapshot(json)
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Replaces the attached log lines with newer ones, bounded exactly as the snapshot is.
    /// </summary>
    /// <param name="lines">The newest lines, oldest first, on any thread.</param>
    /// <returns>A snapshot whose logs are these lines, scrubbed and bounded; technical data, place and
    /// recent errors are unchanged.</returns>
    public FeedbackSnapshot WithLogLines(IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // The cast holds because every instance has the shape Take writes. Only logs.lines is
        // replaced, and recentErrors keeps its earlier bounds.
        var value = (JsonObject)JsonNode.Parse(Json)!;
        value[LogsKey]!["lines"] = Lines(lines, FeedbackLimits.LogLinesMax, FeedbackLimits.LogLineMaxLength);
        return new FeedbackSnapshot(value.ToJsonString(FeedbackJson.Compact));
    }

    private const string LogsKey = "logs";

    private static JsonNode Node<T>(T value, JsonTypeInfo<T> type)
        => JsonSerializer.SerializeToNode(value, type)!;

    /// <summary>Scrubs and bounds the newest lines, oldest first, exactly as each stored line was.
    /// </summary>
    private static JsonArray Lines(IReadOnlyList<string> lines, int count, int length)
    {
        var values = new JsonArray();
        // Skips all but the newest count lines: 620 lines with count 500 skip the first 120.
        // Scrubbing runs before the cut, so a line is measured after scrubbing. A 2,500-character
        // result keeps its first 2,000 characters.
        foreach (var line in lines.Skip(Math.Max(0, lines.Count - count))
                     .Select(LogScrubber.Report)
                     .Select(line => JsonValue.Create(line.Length <= length ? line : line[..length])))
            values.Add(line);
        return values;
    }

    /// <summary>Scrubs every string value throughout the tree, and copies any other or missing value as
    /// is.</summary>
    private static JsonNode? Scrubbed(JsonNode? node) => node switch
    {
        null => null,
        JsonObject value => new JsonObject(value.Select(
            property => KeyValuePair.Create<string, JsonNode?>(property.Key, Scrubbed(property.Value)))),
        JsonArray value => new JsonArray([.. value.Select(Scrubbed)]),
        JsonValue value when value.GetValueKind() is JsonValueKind.String
            => JsonValue.Create(LogScrubber.Report(value.GetValue<string>())),
        _ => node.DeepClone(),
    };
}
