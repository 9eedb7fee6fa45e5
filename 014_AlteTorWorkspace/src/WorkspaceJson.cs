using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using static AlteTor.Workspace.LayoutLibrary;

namespace AlteTor.Workspace;

/// <summary>
/// A workspace as JSON, the one form the layout file and share codes hold it in. Names are
/// camel case; enumerations are written by name, rectangles as [x, y, width, height] and
/// nodes as objects of kind "group" or "split".
/// </summary>
public static class WorkspaceJson
{
    /// <summary>The workspace as one JSON value at the writer's position.</summary>
    public static void Write(Utf8JsonWriter writer, WorkspaceSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(workspace);
        writer.WriteStartObject();
        writer.WriteStartArray("windows");
        foreach (var window in workspace.Windows) WriteWindow(writer, window);
        writer.WriteEndArray();
        writer.WriteStartArray("closed");
        foreach (var entry in workspace.Closed)
        {
            writer.WriteStartObject();
            writer.WriteString("closedAt", entry.ClosedAt);
            switch (entry)
            {
                case ClosedTab tab:
                    writer.WriteString("kind", "tab");
                    writer.WriteString("address", tab.Address.ToString());
                    writer.WriteBoolean("pinned", tab.Pinned);
                    writer.WriteStartObject("place");
                    writer.WriteNumber("group", tab.Place.Group.Value);
                    writer.WriteNumber("index", tab.Place.Index);
                    WriteName(writer, "side", tab.Place.Side);
                    writer.WritePropertyName("floatingBounds");
                    if (tab.Place.FloatingBounds is { } bounds) WriteRect(writer, bounds);
                    else writer.WriteNullValue();
                    WriteName(writer, "floatingHome", tab.Place.FloatingHome);
                    writer.WriteNumber("window", tab.Place.Window.Value);
                    writer.WriteEndObject();
                    break;
                case ClosedWindow closed:
                    writer.WriteString("kind", "window");
                    writer.WritePropertyName("window");
                    WriteWindow(writer, closed.Saved);
                    break;
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>The workspace as JSON text.</summary>
    public static string Write(WorkspaceSnapshot workspace)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer flushes it before the buffer is read.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            Write(writer, workspace);
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>The workspace a JSON value holds, or null when it does not read as one.</summary>
    public static WorkspaceSnapshot? Read(JsonElement element)
    {
        try
        {
            var windows = Elements(Property(element, "windows")).Select(ReadWindow).ToList();
            // A workspace always has its main window, and each window once.
            Require(windows.Any(window => window.IsMain) && windows.Select(window => window.Id).Distinct().Count() == windows.Count);
            var closed = Elements(Property(element, "closed")).Select(ReadClosed).ToList();
            return new WorkspaceSnapshot(windows, closed);
        }
        catch (FormatException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>The workspace JSON text holds, or null when it is not JSON or not a workspace.</summary>
    public static WorkspaceSnapshot? Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            using var document = JsonDocument.Parse(text);
            return Read(document.RootElement);
        }
        catch (JsonException) { return null; }
    }

    // -------- writing --------

    private static void WriteWindow(Utf8JsonWriter writer, SavedWindow window)
    {
        writer.WriteStartObject();
        writer.WriteNumber("id", window.Id.Value);
        writer.WriteStartArray("bounds");
        writer.WriteNumberValue(window.Bounds.X);
        writer.WriteNumberValue(window.Bounds.Y);
        writer.WriteNumberValue(window.Bounds.Width);
        writer.WriteNumberValue(window.Bounds.Height);
        writer.WriteEndArray();
        WriteName(writer, "mode", window.Mode);
        WriteName(writer, "stage", window.Stage);
        writer.WriteBoolean("stageOnly", window.StageOnly);
        if (window.InspectIn is { } inspectIn) writer.WriteNumber("inspectIn", inspectIn.Value);
        else writer.WriteNull("inspectIn");
        WriteName(writer, "stageLink", window.StageLink);
        writer.WriteBoolean("keepInFront", window.KeepInFront);
        WriteState(writer, "stageView", window.StageView);
        WriteState(writer, "stageCamera", window.StageCamera);
        writer.WritePropertyName("layout");
        WriteLayout(writer, window.Layout);
        writer.WriteEndObject();
    }

    private static void WriteLayout(Utf8JsonWriter writer, SavedLayout layout)
    {
        writer.WriteStartObject();
        writer.WriteStartArray("zones");
        foreach (var zone in layout.Zones)
        {
            writer.WriteStartObject();
            WriteName(writer, "side", zone.Side);
            writer.WriteNumber("size", zone.Size);
            writer.WriteBoolean("collapsed", zone.Collapsed);
            writer.WritePropertyName("root");
            // An empty zone has no root.
            if (zone.Root is null) writer.WriteNullValue();
            else WriteNode(writer, zone.Root);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray("floating");
        foreach (var floating in layout.Floating)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("group");
            WriteNode(writer, floating.Group);
            writer.WritePropertyName("bounds");
            WriteRect(writer, floating.Bounds);
            writer.WriteBoolean("collapsed", floating.Collapsed);
            WriteName(writer, "home", floating.Home);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        WriteGroupId(writer, "focused", layout.Focused);
        WriteGroupId(writer, "maximized", layout.Maximized);
        // Left out unless everything was collapsed at once.
        if (layout.Collapse is { } collapse)
        {
            writer.WriteStartObject("collapse");
            writer.WriteStartArray("zones");
            foreach (var side in collapse.Zones) writer.WriteStringValue(Name(side));
            writer.WriteEndArray();
            writer.WriteStartArray("floating");
            foreach (var id in collapse.Floating) writer.WriteNumberValue(id.Value);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    private static void WriteNode(Utf8JsonWriter writer, SavedNode node)
    {
        writer.WriteStartObject();
        switch (node)
        {
            case SavedGroup group:
                writer.WriteString("kind", "group");
                writer.WriteNumber("id", group.Id.Value);
                WriteName(writer, "role", group.Role);
                WriteName(writer, "link", group.Link);
                writer.WriteNumber("active", group.Active);
                writer.WriteStartArray("tabs");
                foreach (var tab in group.Tabs)
                {
                    writer.WriteStartObject();
                    writer.WriteString("address", tab.Address.ToString());
                    writer.WriteBoolean("pinned", tab.Pinned);
                    writer.WriteBoolean("preview", tab.Preview);
                    WriteState(writer, "state", tab.State is { } state ? new StageState(state.Version, state.Json) : null);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                break;
            case SavedSplit split:
                writer.WriteString("kind", "split");
                WriteName(writer, "axis", split.Axis);
                writer.WriteStartArray("sizes");
                foreach (var size in split.Sizes) writer.WriteNumberValue(size);
                writer.WriteEndArray();
                writer.WriteStartArray("children");
                foreach (var child in split.Children) WriteNode(writer, child);
                writer.WriteEndArray();
                break;
        }
        writer.WriteEndObject();
    }

    private static void WriteRect(Utf8JsonWriter writer, LogicalRect rect)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(rect.X);
        writer.WriteNumberValue(rect.Y);
        writer.WriteNumberValue(rect.Width);
        writer.WriteNumberValue(rect.Height);
        writer.WriteEndArray();
    }

    /// <summary>A version and opaque JSON text; left out when there is none.</summary>
    private static void WriteState(Utf8JsonWriter writer, string name, StageState? state)
    {
        if (state is null) return;
        writer.WriteStartObject(name);
        writer.WriteNumber("version", state.Version);
        writer.WriteString("json", state.Json);
        writer.WriteEndObject();
    }

    private static void WriteGroupId(Utf8JsonWriter writer, string name, GroupId? id)
    {
        if (id is { } value) writer.WriteNumber(name, value.Value);
        else writer.WriteNull(name);
    }

    private static void WriteName(Utf8JsonWriter writer, string name, Enum? value)
    {
        if (value is not null) writer.WriteString(name, Name(value));
        else writer.WriteNull(name);
    }

    /// <summary>The member name with its first letter lowered: "inspector", "stageOnly".</summary>
    private static string Name(Enum value)
    {
        var text = value.ToString();
        return string.Concat(char.ToLowerInvariant(text[0]).ToString(), text[1..]);
    }

    // -------- reading --------

    private static SavedWindow ReadWindow(JsonElement element)
    {
        var bounds = Elements(Property(element, "bounds")).Select(Whole).ToList();
        Require(bounds.Count == 4);
        return new SavedWindow(
            new WindowId(Whole(Property(element, "id"))),
            new ScreenRect(bounds[0], bounds[1], bounds[2], bounds[3]),
            ReadName<StageSetting>(Property(element, "stage")),
            Flag(Property(element, "stageOnly")),
            Property(element, "inspectIn") is { ValueKind: JsonValueKind.Null } ? null : new WindowId(Whole(Property(element, "inspectIn"))),
            ReadName<LinkGroup>(Property(element, "stageLink")),
            Flag(Property(element, "keepInFront")),
            ReadLayout(Property(element, "layout")),
            ReadName<WindowMode>(Property(element, "mode")),
            ReadState(element, "stageView"),
            ReadState(element, "stageCamera"));
    }

    private static SavedLayout ReadLayout(JsonElement element)
    {
        var zones = Elements(Property(element, "zones")).Select(zone => new SavedZone(
            ReadName<ZoneSide>(Property(zone, "side")),
            Number(Property(zone, "size")),
            Flag(Property(zone, "collapsed")),
            Property(zone, "root") is { ValueKind: JsonValueKind.Null } ? null! : ReadNode(Property(zone, "root")))).ToList();
        var floating = Elements(Property(element, "floating")).Select(entry => new SavedFloating(
            ReadNode(Property(entry, "group")) as SavedGroup ?? throw new FormatException("A floating group is a group."),
            ReadRect(Property(entry, "bounds")),
            Flag(Property(entry, "collapsed")),
            OptionalName<ZoneSide>(Property(entry, "home")))).ToList();
        SavedCollapse? collapse = null;
        if (element.TryGetProperty("collapse", out var collapsed))
        {
            collapse = new SavedCollapse(
                Elements(Property(collapsed, "zones")).Select(ReadName<ZoneSide>).ToList(),
                Elements(Property(collapsed, "floating")).Select(id => new GroupId(Whole(id))).ToList());
        }
        return new SavedLayout(zones, floating, OptionalGroup(Property(element, "focused")),
            OptionalGroup(Property(element, "maximized")), collapse);
    }

    private static SavedNode ReadNode(JsonElement element)
    {
        switch (Text(Property(element, "kind")))
        {
            case "group":
                var tabs = Elements(Property(element, "tabs")).Select(tab => new SavedTab(
                    PanelAddress.TryParse(Text(Property(tab, "address")), out var address) ? address : throw new FormatException("Not a panel address."),
                    Flag(Property(tab, "pinned")),
                    Flag(Property(tab, "preview")),
                    ReadState(tab, "state") is { } state ? new PanelState(state.Version, state.Json) : null)).ToList();
                return new SavedGroup(new GroupId(Whole(Property(element, "id"))), ReadName<GroupRole>(Property(element, "role")),
                    tabs, Whole(Property(element, "active")), ReadName<LinkGroup>(Property(element, "link")));
            case "split":
                var sizes = Elements(Property(element, "sizes")).Select(Number).ToList();
                var children = Elements(Property(element, "children")).Select(ReadNode).ToList();
                // A split shares its space among two or more children, each with a share.
                Require(children.Count >= 2 && sizes.Count == children.Count && sizes.All(size => size > 0));
                return new SavedSplit(ReadName<SplitAxis>(Property(element, "axis")), children, sizes);
            default:
                throw new FormatException("Not a node.");
        }
    }

    private static ClosedEntry ReadClosed(JsonElement element)
    {
        Require(Property(element, "closedAt").TryGetDateTimeOffset(out var closedAt));
        switch (Text(Property(element, "kind")))
        {
            case "tab":
                var place = Property(element, "place");
                return new ClosedTab(
                    PanelAddress.TryParse(Text(Property(element, "address")), out var address) ? address : throw new FormatException("Not a panel address."),
                    Flag(Property(element, "pinned")),
                    new ClosedPlace(
                        new GroupId(Whole(Property(place, "group"))),
                        Whole(Property(place, "index")),
                        OptionalName<ZoneSide>(Property(place, "side")),
                        Property(place, "floatingBounds") is { ValueKind: JsonValueKind.Null } ? null : ReadRect(Property(place, "floatingBounds")),
                        OptionalName<ZoneSide>(Property(place, "floatingHome")),
                        new WindowId(Whole(Property(place, "window")))),
                    closedAt);
            case "window":
                return new ClosedWindow(ReadWindow(Property(element, "window")), closedAt);
            default:
                throw new FormatException("Not a closed entry.");
        }
    }

    private static StageState? ReadState(JsonElement element, string name) =>
        element.TryGetProperty(name, out var state)
            ? new StageState(Whole(Property(state, "version")), Text(Property(state, "json")))
            : null;

    private static LogicalRect ReadRect(JsonElement element)
    {
        var numbers = Elements(element).Select(Number).ToList();
        Require(numbers.Count == 4);
        return new LogicalRect(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    private static GroupId? OptionalGroup(JsonElement element) =>
        element.ValueKind == JsonValueKind.Null ? null : new GroupId(Whole(element));

    private static T? OptionalName<T>(JsonElement element) where T : struct, Enum =>
        element.ValueKind == JsonValueKind.Null ? null : ReadName<T>(element);

    /// <summary>A member of the enumeration by its name, in any case; numbers are refused.</summary>
    private static T ReadName<T>(JsonElement element) where T : struct, Enum
    {
        var text = Text(element);
        Require(Enum.GetNames<T>().Contains(text, StringComparer.OrdinalIgnoreCase));
        return Enum.Parse<T>(text, ignoreCase: true);
    }

    private static string Text(JsonElement element) =>
        element.ValueKind == JsonValueKind.String ? element.GetString()! : throw new FormatException("Not a string.");

    private static bool Flag(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new FormatException("Not true or false."),
    };

    /// <summary>JSON has no NaN or infinity, so every number read is finite.</summary>
    private static double Number(JsonElement element) =>
        element.ValueKind == JsonValueKind.Number ? element.GetDouble() : throw new FormatException("Not a number.");

    private static void Require(bool condition)
    {
        if (!condition) throw new FormatException("Not a workspace.");
    }
}
