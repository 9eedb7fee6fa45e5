namespace AlteTor.UpdateKit;

/// <summary>A zip archive in a form that is not supported.</summary>
public sealed class ZipUnsupportedException : Exception
{
    /// <summary>
    /// Standard exception constructors, with and without a message or cause.
    /// </summary>
    public ZipUnsupportedException() : base() { }

    public ZipUnsupportedException(string message) : base(message) { }

    public ZipUnsupportedException(string message, Exception inner) : base(message, inner) { }
}
