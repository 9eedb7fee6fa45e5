namespace AlteTor.Core.Logging;

/// <summary>How much a line matters, least first: the log compares levels by order.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
