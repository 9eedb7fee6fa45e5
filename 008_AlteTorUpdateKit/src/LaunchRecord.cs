using System.Text;
using System.Text.Json;

namespace AlteTor.UpdateKit;

/// <summary>What the Bootstrap has observed of one <c>(Version, Driver)</c> pair: the launches
/// not yet answered, and whether a <c>Hello</c> came.</summary>
public sealed record LaunchRecord(string Version, string Driver, int Attempts, bool Hello);

/// <summary>The launch records of one install, kept at <see cref="InstallLayout.LaunchRecords"/>:
/// one record per pair, and the last driver seen <c>Hello</c>.</summary>
public sealed class LaunchRecords
{
    /// <summary>
    /// At most one record per (Version, Driver) pair, because every change goes through Replace.
    /// Pairs are matched by ordinal string equality.
    /// </summary>
    private readonly List<LaunchRecord> _records = [];

    /// <summary>The driver most recently seen <c>Hello</c>.</summary>
    public string? Driver { get; private set; }
    public IReadOnlyList<LaunchRecord> Records => _records;

    /// <summary>The record of one <c>(Version, Driver)</c> pair; unseen when none is recorded.</summary>
    public LaunchRecord Of(string version, string driver) =>
        _records.Find(r => r.Version == version && r.Driver == driver) ?? new LaunchRecord(version, driver, 0, false);

    public bool EverHelloed(string version) => _records.Exists(r => r.Version == version && r.Hello);

    /// <summary>Charges one unanswered launch to a pair.</summary>
    public void Attempted(string version, string driver)
    {
        // For a pair not yet recorded, Of gives an unseen record, so the first launch stores
        // Attempts 1.
        var record = Of(version, driver);
        Replace(record with { Attempts = record.Attempts + 1 });
    }

    /// <summary>A driver's <c>Hello</c>: its pair's attempts are cleared, the pair is marked as
    /// answered, and the driver becomes <see cref="Driver"/>.</summary>
    public void Helloed(string version, string driver)
    {
        // Hello is set even on a pair never attempted, so EverHelloed can be true for a version
        // with no recorded launch.
        Replace(Of(version, driver) with { Attempts = 0, Hello = true });
        Driver = driver;
    }

    /// <summary>Drops every pair of one version — one whose Files are being removed — so a
    /// reinstalled one starts from nothing.</summary>
    public void Forget(string version) => _records.RemoveAll(r => r.Version == version);

    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            // Driver is written only when set. Parse leaves it null when the property is absent.
            if (Driver != null) writer.WriteString("driver", Driver);
            writer.WriteStartArray("launches");
            foreach (var record in _records)
            {
                writer.WriteStartObject();
                writer.WriteString("version", record.Version);
                writer.WriteString("driver", record.Driver);
                writer.WriteNumber("attempts", record.Attempts);
                writer.WriteBoolean("hello", record.Hello);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer is disposed, which flushes it, before the stream is read. Reading inside the
        // using block could return an incomplete document.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Never <c>null</c>: text that is not a well-formed record file gives empty
    /// records.</summary>
    public static LaunchRecords Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var records = new LaunchRecords();
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return records;
            }
            if (root.TryGetProperty("launches", out var launches))
            {
                // EnumerateArray throws InvalidOperationException when "launches" is not an array.
                // The catch below turns that into empty records.
                foreach (var launch in launches.EnumerateArray())
                {
                    var version = launch.GetProperty("version").GetString() ?? "";
                    var driver = launch.GetProperty("driver").GetString() ?? "";
                    var attempts = launch.GetProperty("attempts").GetInt32();
                    // One invalid entry discards the whole file, not just that entry, so no
                    // partial set of records is ever returned.
                    if (!PackageVersion.IsValid(version) || driver.Length == 0 || attempts < 0)
                    {
                        return new LaunchRecords();
                    }
                    records._records.Add(new LaunchRecord(version, driver, attempts, launch.GetProperty("hello").GetBoolean()));
                }
            }
            if (root.TryGetProperty("driver", out var driverProperty))
            {
                // The driver is taken as written. It is not checked as entry drivers are, and a
                // non-string value throws and empties the records.
                records.Driver = driverProperty.GetString();
            }
            return records;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException)
        {
            // A missing property raises KeyNotFoundException, a wrongly typed one
            // InvalidOperationException, and an out-of-range number FormatException. Each of these
            // gives empty records instead of an error.
            return new LaunchRecords();
        }
    }

    /// <summary>A missing or unreadable file gives empty records.</summary>
    public static LaunchRecords Load(InstallLayout layout, IInstallFiles files)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(files);

        try
        {
            // The file can vanish between Exists and ReadText. The IOException that follows is
            // caught below.
            return !files.Exists(layout.LaunchRecords)
                ? new LaunchRecords()
                : Parse(files.ReadText(layout.LaunchRecords));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LaunchRecords();
        }
    }

    public void Save(InstallLayout layout, IInstallFiles files)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(files);

        // The new content is written and flushed to a side file first, then moved into place. The
        // record file is therefore replaced only by a complete write.
        var temp = layout.LaunchRecords + ".tmp";
        files.CreateFolder(layout.Root);
        files.WriteFlushed(temp, ToJson());
        files.Move(temp, layout.LaunchRecords);
    }

    private void Replace(LaunchRecord record)
    {
        // Replacing at the found index keeps each pair's position in the saved order.
        var index = _records.FindIndex(r => r.Version == record.Version && r.Driver == record.Driver);
        if (index < 0)
        {
            _records.Add(record);
        }
        else
        {
            _records[index] = record;
        }
    }
}
