using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using AlteTor.Core.Logging;

namespace AlteTor.Session.Instance;

/// <summary>The named pipe one game instance listens on and other launches send an
/// <see cref="InstanceRequest"/> through.</summary>
/// <remarks>
/// One message per connection, newline-terminated. The pipe is per user and per
/// installation (its name), inbound, and not remotely reachable; the instance lock
/// is the claim, this is the way in.
/// </remarks>
public sealed class InstanceChannel : IDisposable
{
    /// <summary>How long a sender waits to reach the listener before concluding there is none.</summary>
    public static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(2);

    /// <summary>How long a connected sender may take to write its request.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The longest request the listener reads.</summary>
    public const int MaxRequestBytes = 2048;
    const string Category = "instance";

    readonly string _pipeName;
    readonly Action<InstanceRequest> _onRequest;
    readonly ClientLog _log;
    readonly TimeProvider _time;
    readonly CancellationTokenSource _stop = new();

    InstanceChannel(string pipeName, Action<InstanceRequest> onRequest, ClientLog log, TimeProvider time)
    {
        _pipeName = pipeName;
        _onRequest = onRequest;
        _log = log;
        _time = time;
        // Listening begins before Listen returns. The task is discarded, which is why AcceptAsync
        // logs every fault itself.
        _ = Task.Run(() => AcceptAsync(_stop.Token));
    }

    /// <summary>The pipe an installation's instances and its launches share.</summary>
    /// <remarks>
    /// Derived from the user data directory, so it is per user and per installation and
    /// stays inside the OS's default pipe permissions. Eight bytes of a SHA-256 are plenty
    /// to tell two directories apart and far from the 104-byte unix socket limit.
    /// The directory is normalised first, so two notations of one directory name one pipe.
    /// </remarks>
    public static string PipeName(string userDataDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(userDataDir);
        // Relative paths resolve against the current directory, and a trailing separator is
        // dropped, so "data/" and "data" give one name.
        var normalized = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(userDataDir));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Eight bytes give 16 lowercase hex digits, so every name is "ar-" plus 16 characters, 19
        // in all.
        return "ar-" + Convert.ToHexStringLower(hash, 0, 8);
    }

    /// <summary>Starts listening. This instance is the new launch's receiver afterwards.</summary>
    public static InstanceChannel Listen(string pipeName, Action<InstanceRequest> onRequest, ClientLog log, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);
        ArgumentNullException.ThrowIfNull(onRequest);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);
        return new InstanceChannel(pipeName, onRequest, log, time);
    }

    /// <summary>Sends one request to the instance listening on the pipe.</summary>
    /// <remarks>
    /// False answers with no receiver at all: nobody is listening, the launch is not
    /// answered, or the pipe stayed busy past the timeout. All three leave the launch
    /// free to do whatever a launch with no running instance does.
    /// </remarks>
    public static async Task<bool> SendAsync(string pipeName, InstanceRequest request, CancellationToken cancellationToken = default, TimeSpan? timeout = null)
    {
        // Out pairs with the listener's In. With CurrentUserOnly a pipe owned by another user is
        // rejected, surfacing as UnauthorizedAccessException below.
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync((int)(timeout ?? SendTimeout).TotalMilliseconds, cancellationToken).ConfigureAwait(false);
            // The listener keeps only what precedes the first newline within its first
            // MaxRequestBytes bytes. An encoding without one, or longer, is dropped there.
            var bytes = Encoding.UTF8.GetBytes(request.Encode());
            await pipe.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
            // True means the bytes were written, not that the listener parsed or acted on them.
            return true;
        }
        // A busy pipe, an absent one and a receiver that stopped between two of its
        // connections are the same answer to the sender: there is no instance left
        // to ask. None of them must take the sender with it or fail its launch.
        catch (Exception error) when (error is IOException
                                           or TimeoutException
                                           or UnauthorizedAccessException
                                           or OperationCanceledException)
        {
            // Includes cancellation through the caller's token, which is reported as false instead
            // of thrown.
            return false;
        }
    }

    /// <summary>Stops listening. Instances already handed a request carry on with it.</summary>
    public void Dispose() => _stop.Cancel();

    async Task AcceptAsync(CancellationToken stop)
    {
        NamedPipeServerStream? next = null;
        try
        {
            next = CreatePipe();
            while (true)
            {
                var current = next;
                // Cleared once the using owns it, so the finally never disposes the same pipe
                // twice.
                next = null;
                // Disposed once handled: the server is not pooled, and a dead client would
                // otherwise keep its end listed and its memory held.
                await using (current.ConfigureAwait(false))
                {
                    await current.WaitForConnectionAsync(stop).ConfigureAwait(false);
                    // Armed before handling, so two launches arriving back to back are two
                    // connections rather than one waiting on the accept that is reading the first.
                    next = CreatePipe();
                    // Awaited, so requests are handled one at a time. An exception from _onRequest
                    // ends this loop and is only logged, and the channel stops listening.
                    await HandleAsync(current, stop).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Not the accept loop alone: creating the server pipe, the dispose and reading
            // its end all run here, and a fault in any of them must not become an
            // unobserved task.
            _log.Warning(Category, $"The instance channel stopped: {error.GetType().Name}: {error.Message}");
        }
        finally
        {
            if (next != null) await next.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// MaxAllowedServerInstances lets the armed pipe exist beside the one being handled. Byte mode
    /// keeps no message boundaries, hence the newline framing.
    /// </summary>
    NamedPipeServerStream CreatePipe() => new(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    async Task HandleAsync(Stream pipe, CancellationToken stop)
    {
        // Bounded by a deadline, not only by the stream length: the request is read to its
        // first newline, and a sender that connects and never writes must not hold the
        // listener forever.
        InstanceRequest? request;
        try
        {
            var line = await ReadLineAsync(pipe, stop).ConfigureAwait(false);
            request = line is null ? null : InstanceRequest.Parse(line);
        }
        catch (IOException error)
        {
            // The sender went away midway: its launch is not answered by this instance.
            _log.Warning(Category, $"A launch hung up mid-request: {error.Message}");
            return;
        }
        if (request != null)
        {
            _onRequest(request);
        }
        else
        {
            _log.Warning(Category, "Ignored a request from another launch that is not one.");
        }
    }

    // Only has to stop a connection that never writes from holding its reader.
    async Task<string?> ReadLineAsync(Stream stream, CancellationToken stop)
    {
        // The timeout source runs on _time rather than the real clock, so a test driving
        // TimeProvider drives it too. The disposes stay because a linked token holds its
        // parents' registrations until the linked source is disposed.
        using var timeout = new CancellationTokenSource(ReadTimeout, _time);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop, timeout.Token);
        var buffer = new byte[MaxRequestBytes];
        var length = 0;
        try
        {
            // The newline must fall within the first MaxRequestBytes bytes. A full buffer without
            // one ends the read as no request.
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), deadline.Token).ConfigureAwait(false);
                // The stream closed before a request could be constructed.
                if (read == 0) break;
                // Searches only the bytes this read added: after a 10-byte read and then a 5-byte
                // one, positions 10 to 14.
                var end = Array.IndexOf(buffer, (byte)'\n', length, read);
                length += read;
                // The newline and anything after it are dropped. A 0x0A byte never occurs inside a
                // multi-byte UTF-8 sequence, so the cut cannot split a character.
                if (end >= 0) return Encoding.UTF8.GetString(buffer, 0, end);
            }
        }
        // A request that expired is no request: this instance goes back to listening.
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // Only the deadline lands here. When the listener is stopping, the exception
            // propagates to AcceptAsync, which ends quietly.
            return null;
        }
        // Closed without a newline, or over the cap: no request.
        return null;
    }
}
