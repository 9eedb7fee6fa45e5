using AlteTor.Core.Logging;
using AlteTor.Session.Instance;

namespace AlteTor.Tests.Session;

/// <summary>One running game per user data directory, as AppHost claims it and hands over to it.</summary>
public sealed class InstanceTests : IDisposable
{
    private readonly string _userData = Directory.CreateTempSubdirectory("altetor-instance-").FullName;
    private readonly ClientLog _log = new(TimeProvider.System, []);

    [Fact]
    public async Task A_second_run_finds_the_lock_held_and_its_request_reaches_the_first()
    {
        var received = new TaskCompletionSource<InstanceRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (InstanceLock.TryAcquire(_userData))
        using (InstanceChannel.Listen(InstanceChannel.PipeName(_userData), request => received.TrySetResult(request), _log, TimeProvider.System))
        {
            Assert.Null(InstanceLock.TryAcquire(_userData));
            // Another notation of the same directory names the same pipe.
            Assert.True(await InstanceChannel.SendAsync(InstanceChannel.PipeName(_userData + "/"), new InstanceRequest.Open("altetor://company/42")));
            Assert.Equal(new InstanceRequest.Open("altetor://company/42"), await received.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        // Once the first run is gone, the directory is free again.
        using var next = InstanceLock.TryAcquire(_userData);
        Assert.NotNull(next);
        // Where no run listens, the sender hears no rather than failing its launch.
        Assert.False(await InstanceChannel.SendAsync(InstanceChannel.PipeName(Path.Combine(_userData, "other")), new InstanceRequest.Focus(), default, TimeSpan.FromMilliseconds(200)));
    }

    public void Dispose()
    {
        _log.Dispose();
        Directory.Delete(_userData, recursive: true);
    }
}
