namespace AlteTor.Bootstrap;

/// <summary>Bootstrap only: opens a link in the system's handler. The game opens links itself, through
/// Godot.</summary>
public interface IUrlOpener
{
	/// <summary>
	/// In the platform implementation, a missing handler writes the address to stderr rather than
	/// throwing.
	/// </summary>
	void Open(string url);
}
