using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace AlteTor.UpdateKit;

/// <summary>The Driver's <c>Hello</c> channel (<c>spec/bootstrap-updater.md §6</c>): per launch
/// a server the Bootstrap reads until it sees a <c>Hello</c> or has given up, and a server it
/// sends <see cref="FocusLine">focus</see> on. One line each way; the pipe is named by
/// <see cref="NewHelloName"/>.</summary>
public static class LocalPipe
{
    /// <summary>
    /// Upper bound on bytes read for one line. Longer input is cut at this length.
    /// </summary>
    public const int MaxLineBytes = 2048;

    /// <summary>What to a live driver means "dismiss your update prompt and restore your
    /// window".</summary>
    public const string FocusLine = "focus";

    /// <summary>One launch's hello pipe name, random per call.</summary>
    public static string NewHelloName() =>
        "ar-hello-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    public static NamedPipeServerStream Listen(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        // One instance, read-only, and connectable only by the current user.
        return new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
    }

    /// <summary>The first <c>\n</c>-terminated line — capped at <see cref="MaxLineBytes"/> —
    /// with the terminator dropped; <c>null</c> when the client left without writing one.</summary>
    public static async Task<string?> ReadLineAsync(NamedPipeServerStream pipe, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(pipe);

        await pipe.WaitForConnectionAsync(cancel).ConfigureAwait(false);

        var buffer = new byte[MaxLineBytes];
        var length = 0;
        // The loop stops at the first newline, at end of stream, or when the buffer is full. Bytes
        // after the newline in the same read are dropped.
        while (length < buffer.Length)
        {
            var read = await pipe.ReadAsync(buffer.AsMemory(length), cancel).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            length += read;
            if (Array.IndexOf(buffer, (byte)'\n', 0, length) >= 0)
            {
                break;
            }
        }
        // A cut at the byte limit can split a multi-byte character. GetString decodes it as U+FFFD
        // rather than throwing.
        var text = Encoding.UTF8.GetString(buffer, 0, length);
        var end = text.IndexOf('\n', StringComparison.Ordinal);
        // With no newline, this returns null when nothing was written, otherwise the partial text.
        // With a newline, it returns the text before it, minus a trailing \r.
        return end < 0 ? length == 0 ? null : text : text[..end].TrimEnd('\r');
    }

    /// <summary>One line to <paramref name="name"/>'s pipe, connected within
    /// <paramref name="timeout"/>; <b>false</b> when nothing is listening or the timeout passes.
    /// Never throws an ordinary failure.</summary>
    public static async Task<bool> SendAsync(string name, string line, TimeSpan timeout, CancellationToken cancel)
    {
        try
        {
            var pipe = new NamedPipeClientStream(".", name,
                PipeDirection.Out, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await using (pipe.ConfigureAwait(false))
            {
                // A connect timeout raises TimeoutException and cancellation raises
                // OperationCanceledException. Both are caught below and return false.
                await pipe.ConnectAsync(timeout, cancel).ConfigureAwait(false);
                // The newline terminates the line that ReadLineAsync waits for.
                var bytes = Encoding.UTF8.GetBytes(line + "\n");
                await pipe.WriteAsync(bytes, cancel).ConfigureAwait(false);
                await pipe.FlushAsync(cancel).ConfigureAwait(false);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or ObjectDisposedException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            return false;
        }
    }
}
