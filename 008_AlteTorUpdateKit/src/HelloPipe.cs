using System.IO.Pipes;

namespace AlteTor.UpdateKit;

/// <summary>The hello exchange of one launch, both halves: the game says <see cref="Hello"/> on the pipe the
/// launcher named (<c>--hello=</c>), and the launcher answers on <see cref="ReplyName"/>, a pipe the game
/// serves. The answer needs a pipe of its own: the launcher's server still holds the hello pipe's name.</summary>
public static class HelloPipe
{
    /// <summary>The pipe the answer to a hello on <paramref name="hello"/> is sent to.</summary>
    public static string ReplyName(string hello) => hello + "-reply";

    /// <summary>The first hello written to <paramref name="pipe"/>. A writer that sends anything else is
    /// dropped, and the pipe waits for the next one.</summary>
    public static async ValueTask<Hello> ReadAsync(NamedPipeServerStream pipe, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        while (true)
        {
            if (Hello.Parse(await LocalPipe.ReadLineAsync(pipe, cancel).ConfigureAwait(false)) is { } hello)
            {
                return hello;
            }
            pipe.Disconnect();
        }
    }

    /// <summary>The launcher's answer to the hello said on <paramref name="pipe"/>; false when the game
    /// was not listening within <paramref name="timeout"/>.</summary>
    public static Task<bool> SendAsync(string pipe, HelloResponse response, TimeSpan timeout, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(response);
        return LocalPipe.SendAsync(ReplyName(pipe), response.Line, timeout, cancel);
    }

    /// <summary>The game's half: says <paramref name="hello"/> on <paramref name="pipe"/> and waits for the
    /// launcher's answer. Null when the launcher was not there or did not answer within <paramref name="timeout"/>.</summary>
    public static async Task<HelloResponse?> SayAsync(string pipe, Hello hello, TimeSpan timeout, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(hello);
        // Listening before the hello goes out, so the answer always finds the pipe.
        using NamedPipeServerStream reply = LocalPipe.Listen(ReplyName(pipe));
        if (!await LocalPipe.SendAsync(pipe, hello.ToLine(), timeout, cancel).ConfigureAwait(false))
        {
            return null;
        }

        using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        wait.CancelAfter(timeout);
        try
        {
            return HelloResponse.Parse(await LocalPipe.ReadLineAsync(reply, wait.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return null;
        }
    }
}

/// <summary>The launcher's one-line answer to a hello.</summary>
public sealed record HelloResponse(string Line)
{
    /// <summary>The hello was heard: the launch counts as started.</summary>
    public static readonly HelloResponse Accepted = new("accepted");

    /// <summary>The answer a line carries; null when it is none.</summary>
    public static HelloResponse? Parse(string? line) => line == Accepted.Line ? Accepted : null;
}
