using System.Text.RegularExpressions;

namespace AlteTor.App.Harness;

/// <summary>
/// One test case's verdict, laid down with any produced file as its record [§A8.9.2].
/// </summary>
/// <remarks>
/// Its files sit under the bundle root: the capture, the version on record and the picture of
/// the difference; a missing or size-changed case has no picture of the difference.
/// <c>Name</c> is a portable relative path from the bundle root [§A8.8].
/// </remarks>
public sealed partial record GoldenResult
{
    /// <summary>The version of the record a run this build writes lays down.</summary>
    public const int SchemaVersion = 1;

    /// <summary>The test case's name.</summary>
    public required string Name { get; init; }

    /// <summary>How it went.</summary>
    public required GoldenStatus Status { get; init; }

    /// <summary>The size of the actual rendering.</summary>
    public required PixelSize Size { get; init; }

    /// <summary>The size of the version on record, Null when there was none.</summary>
    public PixelSize? GoldenSize { get; init; }

    /// <summary>The difference from the version on record, Null when there was none.</summary>
    public ImageDifference? Difference { get; init; }

    /// <summary>The tolerance the case was compared within.</summary>
    public required GoldenTolerance Tolerance { get; init; }

    /// <summary>
    /// A result from comparing with the version on record.
    /// </summary>
    public static GoldenResult Of(string name, PixelSize size, PixelSize goldenSize,
        ImageDifference difference, GoldenTolerance tolerance)
    {
        // This is checked before SameSize is read.
        ArgumentNullException.ThrowIfNull(difference);
        // A size change overrides Passed, so only a same-size comparison can pass or fail.
        return new()
        {
            Name = CheckName(name),
            Status = difference.SameSize ? difference.Passed ? GoldenStatus.Passed : GoldenStatus.Failed : GoldenStatus.SizeChanged,
            Size = size,
            GoldenSize = goldenSize,
            Difference = difference,
            Tolerance = tolerance,
        };
    }

    /// <summary>A case with no version on record to compare with.</summary>
    public static GoldenResult Missing(string name, PixelSize size, GoldenTolerance? tolerance = null) =>
        new()
        {
            Name = CheckName(name),
            Status = GoldenStatus.Missing,
            Size = size,
            Tolerance = tolerance ?? GoldenTolerance.Default,
        };

    /// <summary>
    /// Whether the name is a portable relative path.
    /// </summary>
    /// <remarks>
    /// Every part is of letters, digits, dots, hyphens and underscores and starts with a letter
    /// or digit; the parts are joined by slashes.
    /// </remarks>
    public static bool IsValidName(string name) => name is not null && NamePattern().IsMatch(name);

    /// <summary>The path of the actual rendering, under the bundle root.</summary>
    public string CaptureFile => "capture/" + Name + ".png";

    /// <summary>The path of the version on record, absent when there is no golden version.</summary>
    public string? GoldenFile => Status == GoldenStatus.Missing ? null : "golden/" + Name + ".png";

    /// <summary>The path of the picture of the difference, when one was laid down.</summary>
    public string? DiffFile => Status is GoldenStatus.Passed or GoldenStatus.Failed ? "diff/" + Name + ".png" : null;

    /// <summary>The path of this case's recorded entry.</summary>
    public string ResultFile => "results/" + Name + ".json";

    /// <summary>The entry the run lays down, as the cross-platform record [§A8.9.2].</summary>
    public string ToJson() => HandJson.Write(json =>
    {
        json.WriteStartObject();
        // The renderer record is written and parsed with this same number.
        json.WriteNumber("schemaVersion", SchemaVersion);
        json.WriteString("name", Name);
        // Any status beyond the three named falls to size-changed.
        json.WriteString("status", Status switch
        {
            GoldenStatus.Passed => "passed",
            GoldenStatus.Failed => "failed",
            GoldenStatus.Missing => "missing",
            _ => "size-changed",
        });
        WriteSize(json, "size", Size);
        // goldenSize is always present, as null for a missing case, whereas the difference fields
        // below are left out altogether.
        if (GoldenSize is { } reference)
        {
            WriteSize(json, "goldenSize", reference);
        }
        else
        {
            json.WriteNull("goldenSize");
        }

        if (Difference is { } measured)
        {
            json.WriteNumber("compared", measured.Compared);
            json.WriteNumber("offPixels", measured.OffPixels);
            // The value is rounded before writing, so an off share of 0.0001234567891 is written
            // as 0.000123456789.
            json.WriteNumber("offShare", Math.Round(measured.OffShare, 9));
            json.WriteNumber("maxDelta", measured.MaxDelta);
            json.WriteNumber("meanDelta", Math.Round(measured.MeanDelta, 4));
        }

        json.WriteStartObject("tolerance");
        json.WriteNumber("channelLevels", Tolerance.ChannelLevels);
        json.WriteNumber("maxOffShare", Tolerance.MaxOffShare);
        json.WriteEndObject();
        json.WriteStartObject("files");
        json.WriteString("capture", CaptureFile);
        // The golden and diff keys are always written, as null when absent, so every entry has the
        // same keys.
        WriteOptional(json, "golden", GoldenFile);
        WriteOptional(json, "diff", DiffFile);
        json.WriteEndObject();
        json.WriteEndObject();
    });

    /// <summary>
    /// Both factories pass the name through here. A part can't start with a dot, so "." and ".."
    /// are refused. So are empty parts, leading or trailing slashes, backslashes and null.
    /// </summary>
    private static string CheckName(string name) =>
        IsValidName(name) ? name
            : throw new ArgumentException(
                $"'{name}' is not a portable capture name (parts of letters, digits, '.', '-' and '_', joined by '/').",
                nameof(name));

    private static void WriteSize(System.Text.Json.Utf8JsonWriter json, string name, PixelSize size)
    {
        json.WriteStartObject(name);
        json.WriteNumber("width", size.Width);
        json.WriteNumber("height", size.Height);
        json.WriteEndObject();
    }

    private static void WriteOptional(System.Text.Json.Utf8JsonWriter json, string name, string? value)
    {
        if (value is null)
        {
            json.WriteNull(name);
        }
        else
        {
            json.WriteString(name, value);
        }
    }

    /// <summary>Parts joined by slashes, every part starting with a letter or digit.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*(/[A-Za-z0-9][A-Za-z0-9._-]*)*$")]
    private static partial Regex NamePattern();
}
