namespace AlteTor.Bootstrap;

/// <summary>Yes or no, owned by the platform.</summary>
public interface INativeDialogs
{
	/// <summary>Shows the message and the question; true when the user chose yes.</summary>
	bool Ask(string title, string message, string question, string yes, string no);
}
