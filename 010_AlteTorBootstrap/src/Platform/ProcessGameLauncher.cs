using System.Diagnostics;
using System.IO.Pipes;
using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap.Platform;

/// <summary>Starts the game and waits for its hello on the named pipe, or until the process exits.</summary>
public sealed class ProcessGameLauncher(TimeProvider time, TimeSpan? helloTimeout = null) : IGameLauncher
{
	private readonly TimeSpan _timeout = helloTimeout ?? Bootstrapper.HelloTimeout;

	/// <inheritdoc />
	public async Task<LaunchOutcome> LaunchAsync(string executable, IReadOnlyList<string> arguments, string workingDirectory,
		string helloPipe, CancellationToken cancel)
	{
		using NamedPipeServerStream listener = LocalPipe.Listen(helloPipe);

		using Process? game = Process.Start(GameLauncher.Info(executable, arguments, workingDirectory));
		// The pipe server already exists here, so a game that connects at once finds it listening.
		if (game is null)
		{
			return LaunchOutcome.Failed("the game did not start");
		}

		using CancellationTokenSource guard = new();
		// Armed before the wait, so a game that never says hello fails the launch at the hello timeout.
		await using ITimer timer = time.RegisterTimerAt(guard.Cancel, _timeout);
		// The read ends on the guard's timer and on the caller's cancellation alike.
		Task<Hello> hello = HelloPipe.ReadAsync(listener, guard.Token).AsTask().WaitAsync(cancel);
		Task<string> exit = game.WaitForExitAsync(guard.Token).ContinueWith(_ => game.HasExited
			? $"the game exited with code {game.ExitCode}" : "the game did not say hello in time", TaskScheduler.Default);

		// Nothing leaks: the pipe dies with the game, and exiting loses to a hello at the same instant.
		Task finished = await Task.WhenAny(hello, exit).ConfigureAwait(false);
		if (finished == exit || hello.IsCanceled && guard.IsCancellationRequested)
		{
			return LaunchOutcome.Failed(await exit.ConfigureAwait(false));
		}

		// The acknowledgement gets five seconds of its own.
		if (!await HelloPipe.SendAsync(helloPipe, HelloResponse.Accepted, TimeSpan.FromSeconds(5), cancel).ConfigureAwait(false))
		{
			return LaunchOutcome.Failed("the game left without answering");
		}

		// The hello is already complete here, so this await returns at once.
		return LaunchOutcome.Started(await hello.ConfigureAwait(false));
	}
}
