using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlteTor.Contracts.Api;

namespace AlteTor.Contracts;

/// <summary>
/// The wire every client of the backend speaks: JSON with camelCase names, enums by their wire
/// names, paths under <c>/v1/</c>. A non-2xx answer, or a 204 where a body was expected, is an
/// <see cref="ApiException"/> carrying the status and the answer's text.
/// </summary>
internal sealed class Wire(HttpClient http)
{
    /// <summary>The one set of options both sides of the wire use.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new TolerantEnumConverterFactory() },
    };

    /// <summary>Reads a success as text first, then parses it, rather than parsing the stream.</summary>
    public bool AsString { get; set; }

    /// <summary>A path with its query; null values are left out, the rest written as the wire writes them.</summary>
    public static string Path(string path, params (string Name, object? Value)[] query)
    {
        var text = new StringBuilder(path);
        var separator = '?';
        foreach (var (name, value) in query)
        {
            if (value is null) continue;
            text.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(Text(value)));
            separator = '&';
        }
        return text.ToString();
    }

    /// <summary>A value as a path segment or query value.</summary>
    public static string Text(object value) => value switch
    {
        string text => text,
        bool flag => flag ? "true" : "false",
        DateTimeOffset instant => instant.ToString("O", CultureInfo.InvariantCulture),
        Enum member => JsonSerializer.Serialize(member, member.GetType(), Options).Trim('"'),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    public static string Segment(object value) => Uri.EscapeDataString(Text(value));

    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancel, params (string Name, string Value)[] headers)
    {
        using var response = await AnswerAsync(method, path, body, cancel, headers).ConfigureAwait(false);
        if (AsString)
        {
            var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            try { return JsonSerializer.Deserialize<T>(text, Options) ?? throw new JsonException("The answer is null."); }
            catch (JsonException error) { throw new ApiException("The answer could not be read.", (int)response.StatusCode, text, error); }
        }
        return await response.Content.ReadFromJsonAsync<T>(Options, cancel).ConfigureAwait(false)
            ?? throw new ApiException("The answer is null.", (int)response.StatusCode, null, null);
    }

    /// <summary>A success that carries a body; a 204 is a failure like any refusal.</summary>
    public async Task<HttpResponseMessage> AnswerAsync(HttpMethod method, string path, object? body, CancellationToken cancel, params (string Name, string Value)[] headers)
    {
        var response = await SendRawAsync(method, path, body, headers, cancel).ConfigureAwait(false);
        if (response.StatusCode != System.Net.HttpStatusCode.NoContent) return response;
        using (response) throw await FailureAsync(response, cancel).ConfigureAwait(false);
    }

    public async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken cancel)
    {
        using var response = await SendRawAsync(method, path, body, [], cancel).ConfigureAwait(false);
    }

    public async Task<Admin.FileResponse> FileAsync(string path, CancellationToken cancel)
    {
        var response = await SendRawAsync(HttpMethod.Get, path, null, [], cancel, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        var headers = response.Headers.Concat(response.Content.Headers)
            .ToDictionary(header => header.Key, header => header.Value, StringComparer.OrdinalIgnoreCase);
        return new Admin.FileResponse(headers, await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false), response);
    }

    private async Task<HttpResponseMessage> SendRawAsync(
        HttpMethod method, string path, object? body, (string Name, string Value)[] headers, CancellationToken cancel,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, new Uri(path, UriKind.Relative));
        if (body is not null) request.Content = body as HttpContent ?? JsonContent.Create(body, body.GetType(), options: Options);
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        var response = await http.SendAsync(request, completion, cancel).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        using (response) throw await FailureAsync(response, cancel).ConfigureAwait(false);
    }

    private static async Task<ApiException> FailureAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        return new ApiException($"The server answered {(int)response.StatusCode}.", (int)response.StatusCode, text, null);
    }
}
