namespace AlteTor.Core.Logging;

/// <summary>One named value a line carries beside its message, such as a count or a code.</summary>
public readonly record struct LogField(string Name, object? Value);
