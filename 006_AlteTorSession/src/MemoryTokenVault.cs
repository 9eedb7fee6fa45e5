namespace AlteTor.Session;

/// <summary>
/// Keeps the refresh token in memory for the life of the process.
/// </summary>
public sealed class MemoryTokenVault : ITokenVault
{
	private string? _token;
	private readonly System.Threading.Lock _gate = new();

	/// <summary>Optionally primes the vault with a token.</summary>
	public MemoryTokenVault(string? stored = null)
	{
		// Null means an empty vault. An empty string is rejected rather than stored.
		if (stored is not null)
		{
			ArgumentException.ThrowIfNullOrEmpty(stored);
		}

		_token = stored;
	}

	public Task<string?> ReadAsync(CancellationToken cancellationToken)
	{
		// The lock keeps reads, writes and clears from different threads from seeing a
		// half-finished change.
		using (_gate.EnterScope())
		{
			return Task.FromResult(_token);
		}
	}

	public Task WriteAsync(string refreshToken, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrEmpty(refreshToken);

		using (_gate.EnterScope())
		{
			_token = refreshToken;
		}

		return Task.CompletedTask;
	}

	public Task ClearAsync(CancellationToken cancellationToken)
	{
		using (_gate.EnterScope())
		{
			_token = null;
		}

		return Task.CompletedTask;
	}
}
