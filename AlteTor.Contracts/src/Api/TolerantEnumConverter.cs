using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Api;

/// <summary>
/// Reads and writes an enum by its wire name: the member's <see cref="JsonStringEnumMemberNameAttribute"/>
/// where it has one, else its name in snake_case; an alias reads too. A name this build does not know
/// reads as -1, a value no member names, so every mapping's fallback arm takes it instead of the read
/// failing.
/// </summary>
public sealed class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    // Every member name reads; a value several names share is written under the first declared.
    private static readonly Dictionary<string, T> Values = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(
        field => field.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name ?? JsonNamingPolicy.SnakeCaseLower.ConvertName(field.Name),
        field => (T)field.GetValue(null)!,
        StringComparer.Ordinal);

    private static readonly Dictionary<T, string> Names = Values.DistinctBy(pair => pair.Value).ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>The wire spelling of a member; null for a value no member names.</summary>
    public static string? WireName(T value) => Names.GetValueOrDefault(value);

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.String
            ? Values.TryGetValue(reader.GetString()!, out var value) ? value : (T)Enum.ToObject(typeof(T), -1)
            : throw new JsonException($"A {typeof(T).Name} is a string on the wire.");

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(WireName(value) ?? throw new JsonException($"{value} has no wire name in {typeof(T).Name}."));
}

/// <summary>Hands every enum the wire meets to its <see cref="TolerantEnumConverter{T}"/>.</summary>
internal sealed class TolerantEnumConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(TolerantEnumConverter<>).MakeGenericType(typeToConvert))!;
}
