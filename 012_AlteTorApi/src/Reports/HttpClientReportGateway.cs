using System.Text.Json;
using AlteTor.Contracts.Api;


namespace AlteTor.Api.Reports;


/// <summary>Sends client reports to the report service over the anonymous HTTP client.</summary>
public sealed class HttpClientReportGateway : IClientReportGateway
{
    /// <summary>What a report may carry as its stack, in UTF-16 units; a longer stack is cut before sending.</summary>
    public const int MaxStackLength = 32_000;

    /// <summary>What the serialized report's UTF-8 bytes stay under; a larger body has its stack trimmed further.</summary>
    public const int MaxBodyBytes = 102_400;

    /// <summary>What a trimmed stack ends with, so the operator reads the report as clipped rather than whole; its
    /// length is counted inside <see cref="MaxStackLength"/>.</summary>
    public const string CutMark = "\n[cut to fit the report]";

    private readonly ClientReportsClient _client;
    private readonly ApiCaller _caller;


    /// <summary>Over the anonymous client — the report rides none of the admin's headers — and the shared caller.</summary>
    public HttpClientReportGateway(HttpClient anonymous, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(anonymous);
        ArgumentNullException.ThrowIfNull(caller);
        _client = new ClientReportsClient(anonymous);
        _caller = caller;
    }


    /// <inheritdoc/>
    public async Task<ClientReportOutcome> SubmitAsync(ClientReport report, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(report);

        ClientReportRequestDto body;
        // An unknown wire name would fail the same way on every resend, so the report is refused
        // rather than retried.
        try { body = Request(report); }
        // a name the wire enums do not know
        catch (ArgumentException) { return ClientReportOutcome.Refused; }

        try
        {
            await _caller
                .CallAsync(token => _client.SubmitClientReportAsync(body, token), cancel)
                .ConfigureAwait(false);

            // Exceptions other than ApiRequestException are not caught here and reach the caller.
            return ClientReportOutcome.Accepted;
        }
        catch (ApiRequestException error)
        {
            // no status, a server error or too many requests: worth sending again later
            return error.Status is not { } status || status >= 500 || status == 429
                ? ClientReportOutcome.Later
                : ClientReportOutcome.Refused;
        }
    }



    /// <summary>Maps the report to the wire request and trims the stack so the serialized body stays within
    /// <see cref="MaxBodyBytes"/>.</summary>
    private static ClientReportRequestDto Request(ClientReport report)
    {
        var body = new ClientReportRequestDto
        {
            Kind = report.Kind switch
            {
                ClientReportKind.Crash => ClientReportRequestDtoKind.Field0,
                _ => ClientReportRequestDtoKind.Field1,
            },
            InstallId = report.InstallId,
            Version = report.Version,
            Channel = WireValue<ClientReportRequestDtoChannel>(report.Channel),
            Target = WireValue<ClientReportRequestDtoTarget>(report.Target),
            Arch = WireValue<ClientReportRequestDtoArch>(report.Arch),
            OccurredAt = report.OccurredAt,
            Stack = report.Stack is { Length: > MaxStackLength } too_long
                ? Keep(too_long, MaxStackLength - CutMark.Length)
                : report.Stack,
            Metrics = report.Metrics?.ToDictionary(StringComparer.Ordinal),
        };

        // When the stack was over MaxStackLength, this is the already cut copy, ending in its
        // mark.
        var stack = body.Stack;
        // Without a stack there is nothing to trim, so such a body is sent whatever its size.
        if (stack is null || Bytes(body) <= MaxBodyBytes) return body;

        // binary search for the longest kept length whose serialized body still fits
        var low = 0;
        var high = stack.Length;
        // High is always a length known not to fit, and low the longest found to fit, or zero.
        // Each round halves the gap, so a 32,000-unit stack takes about 15 serializations.
        while (high - low > 1)
        {
            var guess = low + (high - low) / 2;
            body.Stack = Keep(stack, guess);
            if (Bytes(body) <= MaxBodyBytes) low = guess;
            else high = guess;
        }

        // The loop leaves its last guess in the body, which may be a length that did not fit, so
        // the stack is set again from low.
        body.Stack = Keep(stack, low);
        return body;
    }



    /// <summary>Keeps at most <paramref name="length"/> UTF-16 units, never ending on a surrogate half, marked as
    /// cut.</summary>
    private static string Keep(string stack, int length)
    {
        // A high surrogate at the cut would be split from its low half, so it is dropped and the
        // text stays valid UTF-16. Length zero keeps only the mark.
        if (length > 0 && char.IsHighSurrogate(stack[length - 1])) length--;
        return stack[..length] + CutMark;
    }


    /// <summary>The length of the body serialized as UTF-8 JSON.</summary>
    private static int Bytes(ClientReportRequestDto body)
        => JsonSerializer.SerializeToUtf8Bytes(body).Length;


    /// <summary>The wire member a client reports under its own name, so the enums are read by their wire names
    /// rather than by position.</summary>
    /// <exception cref="ArgumentException">The name is no member of the enum.</exception>
    private static TEnum WireValue<TEnum>(string wireName) where TEnum : struct, Enum
    {
        foreach (var value in Enum.GetValues<TEnum>())
        {
            // Names must match exactly, case included.
            if (TolerantEnumConverter<TEnum>.WireName(value) == wireName) return value;
        }

        throw new ArgumentException($"'{wireName}' is not a {typeof(TEnum).Name} of the API.", nameof(wireName));
    }
}
