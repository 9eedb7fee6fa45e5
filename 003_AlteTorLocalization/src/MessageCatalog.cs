namespace AlteTor.Localization;

/// <summary>
/// A message as data: its key and the named pieces it is filled with. The
/// program says what happened; the culture says it.
/// </summary>
/// <param name="Key">The message's key.</param>
/// <param name="Args">The named pieces the message is filled with; none when null.</param>
public readonly record struct Msg(string Key, IReadOnlyList<MsgArg>? Args = null);

/// <summary>One named piece of a message.</summary>
/// <param name="Name">The name the message itself uses for this piece.</param>
/// <param name="Value">The piece's value.</param>
public readonly record struct MsgArg(string Name, object? Value);
