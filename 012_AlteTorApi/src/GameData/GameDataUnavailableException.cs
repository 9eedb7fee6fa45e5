namespace AlteTor.Api.GameData;

/// <summary>The game data, or an answer computed from it, could not be had; the API's own refusal is the inner exception.</summary>
public sealed class GameDataUnavailableException(string message, Exception? innerException)
    : Exception(message, innerException);
