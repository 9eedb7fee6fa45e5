using System.Text.Json;
using AlteTor.Contracts.Api;
using AlteTor.Core;

namespace AlteTor.Api;

/// <summary>
/// Runs every call of the gateways: each attempt under its own token with its own timeout, a transient
/// failure (no answer, a timed-out attempt, 502/503/504) tried again with the same inputs, and every
/// failure that is left turned into an <see cref="ApiRequestException"/> carrying the <see cref="AppError"/>
/// of the answer's <c>code</c>, or <c>NETWORK_ERROR</c> when no answer came.
/// </summary>
public sealed class ApiCaller(TimeProvider time)
{
    /// <summary>How long one attempt of an ordinary call may take.</summary>
    public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>The update check's own, shorter timeout: a start is not held up waiting for it.</summary>
    public static TimeSpan UpdateCheckTimeout { get; } = TimeSpan.FromSeconds(10);

    private const int Attempts = 3;

    private static readonly TimeSpan FirstBackoff = TimeSpan.FromMilliseconds(250);

    public async Task<T> CallAsync<T>(Func<CancellationToken, Task<T>> call, CancellationToken cancel, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(call);
        for (var attempt = 1; ; attempt++)
        {
            using var timer = new CancellationTokenSource(timeout ?? DefaultTimeout, time);
            using var perAttempt = CancellationTokenSource.CreateLinkedTokenSource(cancel, timer.Token);
            try
            {
                return await call(perAttempt.Token).ConfigureAwait(false);
            }
            catch (ApiException answer) when (attempt == Attempts || answer.StatusCode is not (502 or 503 or 504))
            {
                throw Refusal(answer);
            }
            catch (Exception failure) when (failure is HttpRequestException or IOException
                || (failure is OperationCanceledException && !cancel.IsCancellationRequested))
            {
                if (attempt == Attempts)
                    throw new ApiRequestException(new AppError("NETWORK_ERROR", null, failure.Message), null, failure);
            }
            catch (ApiException)
            {
                // a gateway or the server itself busy: asked again below
            }

            await Task.Delay(FirstBackoff * (1 << (attempt - 1)), time, cancel).ConfigureAwait(false);
        }
    }

    /// <summary>The same, for a call that answers nothing.</summary>
    public Task CallAsync(Func<CancellationToken, Task> call, CancellationToken cancel, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(call);
        return CallAsync(async token =>
        {
            await call(token).ConfigureAwait(false);
            return true;
        }, cancel, timeout);
    }

    /// <summary>The answer's own <c>code</c> and <c>message</c>, and its <c>error</c> as the problem; a body
    /// that names no code gives the one its status stands for.</summary>
    private static ApiRequestException Refusal(ApiException answer)
    {
        string? code = null, message = null, error = null;
        try
        {
            using var document = JsonDocument.Parse(answer.Response ?? "");
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                code = Text(document.RootElement, "code");
                message = Text(document.RootElement, "message");
                error = Text(document.RootElement, "error");
            }
        }
        catch (JsonException)
        {
        }

        code ??= answer.StatusCode switch
        {
            401 => "UNAUTHORIZED",
            403 => "FORBIDDEN",
            404 => "NOT_FOUND",
            429 => "RATE_LIMITED",
            >= 500 => "INTERNAL_ERROR",
            _ => "UNKNOWN",
        };
        return new ApiRequestException(
            new AppError(code, answer.StatusCode, message ?? answer.Message), new ApiProblem(answer.StatusCode, error), answer);
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
