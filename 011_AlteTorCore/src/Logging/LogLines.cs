using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlteTor.Core.Logging;

/// <summary>
/// The two forms a line is written in: one JSON object per line for the files, and plain text
/// for a console. The time is always UTC to the millisecond, so every stamp has the same length.
/// </summary>
public static class LogLines
{
    private const string StampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    private static readonly JsonWriterOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// One JSON object without a line break: <c>time</c>, <c>level</c>, <c>category</c>,
    /// <c>message</c>, then <c>fields</c> when there are any and <c>error</c> when there is one.
    /// </summary>
    public static string Json(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArrayBufferWriter<byte> buffer = new();
        using (Utf8JsonWriter json = new(buffer, Options))
        {
            json.WriteStartObject();
            json.WriteString("time", Stamp(entry.Time));
            json.WriteString("level", Level(entry.Level));
            json.WriteString("category", entry.Category);
            json.WriteString("message", entry.Message);
            if (entry.Fields.Count > 0)
            {
                json.WriteStartObject("fields");
                foreach (LogField field in entry.Fields)
                {
                    json.WritePropertyName(field.Name);
                    WriteValue(json, field.Value);
                }

                json.WriteEndObject();
            }

            if (entry.Error is not null)
            {
                json.WriteString("error", entry.Error);
            }

            json.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// <c>time level [category] message name=value…</c>, with the error, when there is one, on the
    /// lines after it.
    /// </summary>
    public static string Text(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        StringBuilder text = new StringBuilder()
            .Append(Stamp(entry.Time)).Append(' ')
            .Append(Level(entry.Level)).Append(" [")
            .Append(entry.Category).Append("] ")
            .Append(entry.Message);
        foreach (LogField field in entry.Fields)
        {
            text.Append(' ').Append(field.Name).Append('=')
                .Append(Convert.ToString(field.Value, CultureInfo.InvariantCulture));
        }

        if (entry.Error is not null)
        {
            text.Append('\n').Append(entry.Error);
        }

        return text.ToString();
    }

    private static string Stamp(DateTimeOffset time) =>
        time.UtcDateTime.ToString(StampFormat, CultureInfo.InvariantCulture);

    private static string Level(LogLevel level) => level switch
    {
        LogLevel.Debug => "debug",
        LogLevel.Info => "info",
        LogLevel.Warning => "warning",
        _ => "error",
    };

    private static void WriteValue(Utf8JsonWriter json, object? value)
    {
        switch (value)
        {
            case null:
                json.WriteNullValue();
                break;
            case bool flag:
                json.WriteBooleanValue(flag);
                break;
            case string text:
                json.WriteStringValue(text);
                break;
            case int or long or short or byte or uint or ushort or sbyte:
                json.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
            case double number when double.IsFinite(number):
                json.WriteNumberValue(number);
                break;
            case float number when float.IsFinite(number):
                json.WriteNumberValue(number);
                break;
            case decimal number:
                json.WriteNumberValue(number);
                break;
            default:
                // Anything else, ulong and non-finite numbers included, is written as its invariant text.
                json.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }
}
