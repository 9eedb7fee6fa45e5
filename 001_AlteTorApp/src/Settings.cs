using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AlteTor.App.Notifications;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Localization;
using AlteTor.Stage;
using AlteTor.Workspace;

namespace AlteTor.App;

/// <summary>Reads and writes <c>settings.json</c> through the shared envelope (§15.1, §15.8.1).</summary>
/// <remarks>
/// An unreadable or schema-incompatible file is discarded and rebuilt and the client opens
/// normally — settings never block launch (§15.7.1).
/// </remarks>
public sealed class SettingsStore(string folder, TimeProvider time)
{
    /// <summary>
    /// This is written into every file and must match exactly on read. Raising it makes every
    /// existing file fail Parse and be rebuilt.
    /// </summary>
    public const int SchemaVersion = 1;

    private readonly VersionedFile _file = new(folder, "settings", SchemaVersion, time);

    /// <summary>Whether the file on disk was discarded and rebuilt — reported as Settings should
    /// say if that happens (§15.7.1); the client itself just continues.</summary>
    public bool Recovered { get; private set; }

    /// <summary>Fallbacks for everything not stored — an empty file, a missing file, or a
    /// damaged one all give the same.</summary>
    public ClientSettings Load()
    {
        // Parse runs once here as the file's check and again below. The null-forgiving operator
        // relies on returned text having passed that check.
        VersionedRead read = _file.Load((_, text) => Parse(text) is not null);
        Recovered = read.Recovered;
        return read.Text is null ? new ClientSettings() : Parse(read.Text)!;
    }

    /// <summary>Writes every setting — unknown fields never reach the file (§15.1.5).</summary>
    public void Save(ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using MemoryStream buffer = new();
        using Utf8JsonWriter json = new(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", SchemaVersion);
        // Null optional values are left out. A missing key reads back as null, so the round trip
        // keeps them unset.
        if (settings.Locale is { } locale)
        {
            json.WriteString("locale", locale);
        }

        if (settings.LastEmail is { } lastEmail)
        {
            json.WriteString("lastEmail", lastEmail);
        }

        if (settings.Clock is { } clock)
        {
            json.WriteString("clock", Name(clock));
        }

        json.WriteNumber("uiScale", settings.UiScale);
        json.WriteString("density", Name(settings.Density));
        json.WriteBoolean("reduceTransparency", settings.ReduceTransparency);
        if (settings.ReducedMotion is { } reducedMotion)
        {
            json.WriteBoolean("reducedMotion", reducedMotion);
        }

        json.WriteString("colorVision", Name(settings.ColorVision));
        json.WriteString("tier", Name(settings.Tier));
        json.WriteBoolean("vsync", settings.Vsync);
        json.WriteNumber("fpsCap", settings.FpsCap);
        json.WriteNumber("cameraOrbit", settings.Camera.Orbit);
        json.WriteNumber("cameraPan", settings.Camera.Pan);
        json.WriteNumber("cameraZoom", settings.Camera.Zoom);
        json.WriteBoolean("invertVertical", settings.Camera.InvertVertical);
        json.WriteBoolean("invertHorizontal", settings.Camera.InvertHorizontal);
        json.WriteBoolean("invertWheel", settings.Camera.InvertWheel);
        json.WriteString("popOutStage", Name(settings.PopOutStage));
        json.WriteString("cameraSmoothing", Name(settings.Comfort.Smoothing));
        json.WriteString("cameraMaximumSpeed", Name(settings.Comfort.MaximumSpeed));
        json.WriteNumber("fieldOfView", settings.Comfort.FieldOfView);
        WriteBindings(json, settings.Bindings);
        json.WriteBoolean("sendDiagnostics", settings.SendDiagnostics);
        json.WriteBoolean("doNotDisturb", settings.DoNotDisturb);
        json.WriteStartObject("notices");
        // Every category is written with both channels, so a file saved now carries an explicit
        // answer for each one.
        foreach (NotificationCategory category in Enum.GetValues<NotificationCategory>())
        {
            json.WriteStartObject(Name(category));
            json.WriteBoolean("toast", settings.NoticeToasts.Contains(category));
            json.WriteBoolean("centre", settings.NoticeCentre.Contains(category));
            json.WriteEndObject();
        }

        json.WriteEndObject();
        json.WriteEndObject();
        // The writer buffers output, so without this flush the stream would lack the tail of the
        // document.
        json.Flush();
        _file.Save(Encoding.UTF8.GetString(buffer.ToArray()));
    }

    private static ClientSettings? Parse(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            // Only an integer schemaVersion equal to SchemaVersion is accepted. A missing, string
            // or different version returns null, so the whole file is treated as damaged rather
            // than read field by field.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schemaVersion", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int found) || found != SchemaVersion)
            {
                return null;
            }

            // From here each field falls back on its own. A bad or missing value takes its
            // default, so one damaged field never discards the rest.
            ClientSettings fallback = new();
            // Camera sensitivities fall back to 1.0 and the invert flags to false, not to
            // fallback, and comfort fields fall back to CameraComfort.Default. FpsCap and
            // FieldOfView must be whole numbers in their fixed lists, so a stored 60.5 takes the
            // default. A player's tier is Low, Medium or High; a detected tier's name takes the default.
            ClientSettings settings = new()
            {
                Locale = Text(root, "locale"),
                LastEmail = Text(root, "lastEmail"),
                Clock = Choice<HourCycle>(root, "clock"),
                UiScale = Number(root, "uiScale") is double scale && ClientSettings.Scales.Contains(scale) ? scale : fallback.UiScale,
                Density = Choice<DensityAdjustment>(root, "density") ?? fallback.Density,
                ReduceTransparency = Flag(root, "reduceTransparency") ?? fallback.ReduceTransparency,
                ReducedMotion = Flag(root, "reducedMotion"),
                ColorVision = Choice<ColorVision>(root, "colorVision") ?? fallback.ColorVision,
                Tier = Choice<QualityTier>(root, "tier") is QualityTier tier && tier <= QualityTier.High ? tier : fallback.Tier,
                Vsync = Flag(root, "vsync") ?? fallback.Vsync,
                FpsCap = Number(root, "fpsCap") is double cap && cap == (int)cap && ClientSettings.FpsCaps.Contains((int)cap) ? (int)cap : fallback.FpsCap,
                Camera = new CameraControls
                {
                    Orbit = Sensitivity(root, "cameraOrbit"),
                    Pan = Sensitivity(root, "cameraPan"),
                    Zoom = Sensitivity(root, "cameraZoom"),
                    InvertVertical = Flag(root, "invertVertical") == true,
                    InvertHorizontal = Flag(root, "invertHorizontal") == true,
                    InvertWheel = Flag(root, "invertWheel") == true,
                },
                PopOutStage = Choice<StageSetting>(root, "popOutStage") ?? fallback.PopOutStage,
                Comfort = new CameraComfort
                {
                    Smoothing = Choice<CameraSmoothing>(root, "cameraSmoothing") ?? CameraComfort.Default.Smoothing,
                    MaximumSpeed = Choice<CameraSpeed>(root, "cameraMaximumSpeed") ?? CameraComfort.Default.MaximumSpeed,
                    FieldOfView = Number(root, "fieldOfView") is double fov && fov == (int)fov && CameraComfort.FieldsOfView.Contains((int)fov) ? (int)fov : CameraComfort.Default.FieldOfView,
                },
                Bindings = ReadBindings(root),
                SendDiagnostics = Flag(root, "sendDiagnostics") ?? fallback.SendDiagnostics,
                DoNotDisturb = Flag(root, "doNotDisturb") ?? fallback.DoNotDisturb,
                NoticeToasts = NoticeColumn(root, "toast", fallback.NoticeToasts),
                NoticeCentre = NoticeColumn(root, "centre", fallback.NoticeCentre),
            };
            return settings;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here. It gives the same null as a wrong schema
            // version.
            return null;
        }
    }

    /// <summary>One <c>{ action, context, keys[] }</c> record per entry, written inside
    /// the settings object (§14.3.3).</summary>
    private static void WriteBindings(Utf8JsonWriter json, ShortcutBindings bindings)
    {
        json.WriteStartArray("bindings");
        foreach (ShortcutBinding binding in bindings.Entries)
        {
            json.WriteStartObject();
            json.WriteString("action", Name(binding.Action));
            json.WriteString("context", Name(binding.Context));
            json.WriteStartArray("keys");
            foreach (KeyChord chord in binding.Keys)
            {
                json.WriteStringValue(chord.ToText());
            }

            json.WriteEndArray();
            json.WriteEndObject();
        }

        json.WriteEndArray();
    }

    /// <summary>Entries kept only when the action and context parse and every key token parses —
    /// a damaged entry is dropped rather than run as something else (§15.2.5).</summary>
    private static ShortcutBindings ReadBindings(JsonElement root)
    {
        ShortcutBindings bindings = ShortcutBindings.None;
        if (!root.TryGetProperty("bindings", out JsonElement entries) || entries.ValueKind != JsonValueKind.Array)
        {
            return bindings;
        }

        foreach (JsonElement entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object
                || Choice<ShellAction>(entry, "action") is not { } action
                || Choice<ShortcutScope>(entry, "context") is not { } scope
                || !entry.TryGetProperty("keys", out JsonElement tokens) || tokens.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            List<KeyChord> keys = [];
            foreach (JsonElement token in tokens.EnumerateArray())
            {
                if (token.ValueKind != JsonValueKind.String || !KeyChord.TryParse(token.GetString(), out KeyChord chord))
                {
                    // A null list marks the entry as rejected, so one bad token drops the whole
                    // binding instead of keeping the keys before it. An empty keys array still
                    // yields an entry with no keys.
                    keys = null!;
                    break;
                }

                keys.Add(chord);
            }

            if (keys is not null)
            {
                bindings = bindings.With(action, scope, keys);
            }
        }

        return bindings;
    }

    /// <summary>The stored sensitivity when it is one of the fixed steps, else <c>1.0</c>
    /// (§14.2.5, P2).</summary>
    private static double Sensitivity(JsonElement root, string name)
    {
        return Number(root, name) is { } value && CameraControls.Sensitivities.Contains(value) ? value : 1.0;
    }

    /// <summary>Reads one channel of the notification grid: every stored category's tick
    /// replaces the default for that category, and any category without a stored answer keeps
    /// the default — a settings file written before a category existed still opens sensibly.</summary>
    private static CategorySet NoticeColumn(JsonElement root, string channel, CategorySet defaults)
    {
        CategorySet result = defaults;
        // Without a notices object, both columns keep their defaults.
        if (!root.TryGetProperty("notices", out JsonElement notices) || notices.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (NotificationCategory category in Enum.GetValues<NotificationCategory>())
        {
            if (notices.TryGetProperty(Name(category), out JsonElement row)
                && row.ValueKind == JsonValueKind.Object
                && Flag(row, channel) is { } tick)
            {
                result = result.With(category, tick);
            }
        }

        return result;
    }

    /// <summary>
    /// Only the first character is lower-cased, so a member ReducedMotion is stored as
    /// "reducedMotion". Choice depends on this exact spelling when reading back.
    /// </summary>
    private static string Name<T>(T value) where T : struct, Enum
    {
        string text = value.ToString();
        return char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Matching is exact and case-sensitive over defined members. An unknown, differently cased or
    /// absent name gives null, and the caller then uses its default.
    /// </summary>
    private static T? Choice<T>(JsonElement root, string name) where T : struct, Enum
    {
        string? stored = Text(root, name);
        foreach (T value in Enum.GetValues<T>())
        {
            if (Name(value) == stored)
            {
                return value;
            }
        }

        return null;
    }

    private static bool? Flag(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

    private static double? Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double result) ? result : null;

    /// <summary>
    /// An empty string counts as absent, so an empty locale reads back as null.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null;
}

/// <summary>The locale the client opens in (§10.1.3).</summary>
/// <remarks>
/// A locale from the command line wins when it is shipped or named in the switch-only list.
/// Otherwise the saved locale is used if it is shipped; failing that, the system's locales are
/// matched against what is shipped in <paramref name="shipped"/>, and the person is asked once.
/// </remarks>
public readonly record struct StartupLocale(string Locale, bool AskOnFirstRun)
{
    /// <summary>See the type remarks.</summary>
    /// <remarks>
    /// <paramref name="switchOnly"/> holds locales the command line may ask for even though they
    /// are not shipped.
    /// </remarks>
    public static StartupLocale Resolve(string? switchLocale, ClientSettings saved, IEnumerable<string> systemLocales,
        IReadOnlyList<string> shipped, IReadOnlyCollection<string>? switchOnly = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(systemLocales);
        ArgumentNullException.ThrowIfNull(shipped);

        // This is taken from the saved locale before the command line is checked. A switch locale
        // therefore still leaves the first-run question pending when no shipped locale was saved.
        bool askOnFirstRun = !IsShipped(saved.Locale);

        // The command line wins over the saved locale (§10.1.3.3, §15.3.4), also for a locale
        // only the switch-only list names.
        if (IsShipped(switchLocale) || switchLocale is not null && switchOnly?.Contains(switchLocale) == true)
        {
            return new StartupLocale(switchLocale, askOnFirstRun);
        }

        // saved.Locale is non-null here because IsShipped accepted it.
        return new StartupLocale(
            askOnFirstRun ? Locales.Match(systemLocales, shipped) : saved.Locale!,
            askOnFirstRun);

        // The comparison is ordinal, so "en-us" does not match "en-US".
        bool IsShipped([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? locale) => locale is not null && shipped.Contains(locale, StringComparer.Ordinal);
    }
}
