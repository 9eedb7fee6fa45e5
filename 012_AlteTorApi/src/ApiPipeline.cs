using System.Net;
using System.Net.Http.Headers;

namespace AlteTor.Api;

/// <summary>
/// What the pipeline is built from: where the API lives, the gate that hears a version refusal, where
/// access tokens come from, and the clock and jitter it runs on.
/// </summary>
/// <param name="ApiOrigin">The public API's origin; every path is resolved against it.</param>
/// <param name="VersionGate">Hears every HTTP 426, and names the version each request reports.</param>
/// <param name="Tokens">Hands out the bearer of the authenticated client; null means the request goes without one.</param>
/// <param name="Time">The clock latency is measured on.</param>
/// <param name="Random">The composition's jitter, a value in <c>[0, 1)</c>; the pipeline itself waits on nothing, the retries are the caller's.</param>
public sealed record ApiPipelineOptions(
    Uri ApiOrigin,
    ClientVersionGate VersionGate,
    IAccessTokenSource Tokens,
    TimeProvider Time,
    Func<double> Random)
{
    /// <summary>The handler requests go over; null for the platform's own. Tests put the server in memory here.</summary>
    public HttpMessageHandler? Transport { get; init; }
}

/// <summary>
/// The client's two HTTP clients over one transport. Both report this client's version, hand an HTTP 426
/// to the version gate and feed the latency; only <see cref="Authenticated"/> carries the bearer, and when
/// the server refuses one that still looked valid it asks for a fresh token and sends once more.
/// Timeouts and retries are the caller's (<see cref="ApiCaller"/>), so neither client times out by itself.
/// </summary>
public sealed class ApiPipeline : IDisposable
{
    /// <summary>The header each request reports the client's version in, as the realtime upgrade does.</summary>
    private const string ClientVersionHeader = "X-Client-Version";

    private readonly HttpMessageHandler _transport;
    private readonly bool _ownsTransport;

    public ApiPipeline(ApiPipelineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _ownsTransport = options.Transport is null;
        _transport = options.Transport ?? new SocketsHttpHandler();
        Authenticated = Client(options, new BearerHandler(options.Tokens) { InnerHandler = new GateHandler(options, Latency) { InnerHandler = _transport } });
        Anonymous = Client(options, new GateHandler(options, Latency) { InnerHandler = _transport });
    }

    /// <summary>The client for the account's own calls: it carries the bearer.</summary>
    public HttpClient Authenticated { get; }

    /// <summary>The client that carries no header of the account's: public reads, sign-in, reports.</summary>
    public HttpClient Anonymous { get; }

    /// <summary>How long the answers of both clients took.</summary>
    public ApiLatency Latency { get; } = new();

    /// <summary>The transport handed in stays its owner's.</summary>
    public void Dispose()
    {
        Authenticated.Dispose();
        Anonymous.Dispose();
        if (_ownsTransport) _transport.Dispose();
    }

    // The clients never dispose their handlers: the transport under both is shared.
    private static HttpClient Client(ApiPipelineOptions options, HttpMessageHandler handler) =>
        new(handler, disposeHandler: false) { BaseAddress = options.ApiOrigin, Timeout = Timeout.InfiniteTimeSpan };

    private sealed class BearerHandler(IAccessTokenSource tokens) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = await tokens.GetValidAccessTokenAsync(false, cancellationToken).ConfigureAwait(false);
            var response = await SendWithAsync(request, token, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Unauthorized || token is null)
                return response;

            // The token looked valid and was refused anyway: one fresh token, one more try.
            var fresh = await tokens.GetValidAccessTokenAsync(true, cancellationToken).ConfigureAwait(false);
            if (fresh is null)
                return response;
            response.Dispose();
            return await SendWithAsync(request, fresh, cancellationToken).ConfigureAwait(false);
        }

        private Task<HttpResponseMessage> SendWithAsync(HttpRequestMessage request, string? token, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
            return base.SendAsync(request, cancellationToken);
        }
    }

    private sealed class GateHandler(ApiPipelineOptions options, ApiLatency latency) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Remove(ClientVersionHeader);
            request.Headers.TryAddWithoutValidation(ClientVersionHeader, options.VersionGate.ClientVersion);
            var started = options.Time.GetTimestamp();
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            latency.Add(options.Time.GetElapsedTime(started));

            // The body is buffered by this read, so the caller still reads the refusal after the gate.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                options.VersionGate.Report(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return response;
        }
    }
}

/// <summary>The median time the last answers took, for the facts a feedback report carries.</summary>
public sealed class ApiLatency
{
    private const int Kept = 64;

    private readonly Lock _gate = new();
    private readonly Queue<double> _recent = new();

    /// <summary>The median of the last answers in milliseconds; null until one has come.</summary>
    public double? MedianMilliseconds
    {
        get
        {
            lock (_gate)
            {
                if (_recent.Count == 0) return null;
                var sorted = _recent.Order().ToArray();
                var middle = sorted.Length / 2;
                return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
            }
        }
    }

    internal void Add(TimeSpan took)
    {
        lock (_gate)
        {
            if (_recent.Count == Kept) _recent.Dequeue();
            _recent.Enqueue(took.TotalMilliseconds);
        }
    }
}
