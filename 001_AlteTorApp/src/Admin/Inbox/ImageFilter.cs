namespace AlteTor.App.Admin.Inbox;

/// <summary>Narrow the list by whether the submission carries an image.</summary>
public enum ImageFilter
{
    /// <summary>No filter.</summary>
    Any,
    /// <summary>Only submissions that have an image.</summary>
    With,
    /// <summary>Only submissions without one.</summary>
    Without,
}
