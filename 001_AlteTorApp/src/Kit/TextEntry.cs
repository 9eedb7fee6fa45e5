using AlteTor.Session;

namespace AlteTor.App.Kit;

/// <summary>
/// Turns a paste into one entry's value: the clipboard's lines become words, joined with single spaces, the whole trimmed,
/// so a value copied from several lines still lands in one field.
/// </summary>
public static class TextEntry
{
    /// <summary>
    /// Only line breaks split, so spaces and tabs inside a line stay. "AB12\r\n CD34 \n" becomes
    /// "AB12 CD34", and null becomes "".
    /// </summary>
    public static string Pasted(string clipboard) =>
        string.Join(' ', (clipboard ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.Length > 0)).Trim();

    /// <summary>An e-mail as typed or pasted: trimmed, nothing more, so the form check is left to the server.</summary>
    public static string Email(string text) => (text ?? "").Trim();
}

/// <summary>Tracks whether Caps Lock holds, from what was typed: a letter arrives upper-case exactly while Caps Lock and
/// Shift disagree. Unknown until a letter is read; the caller can surface it before the player submits.</summary>
public sealed class CapsLockGuess
{
    public bool? On { get; private set; }

    public void Typed(char character, bool shift)
    {
        // Letters without case pass IsLetter but say nothing about Caps Lock, so they are skipped
        // and the guess stays as it was.
        if (char.IsLetter(character) && char.ToUpperInvariant(character) != char.ToLowerInvariant(character))
        {
            // 'A' without Shift means on, and 'A' with Shift means off.
            On = char.IsUpper(character) != shift;
        }
    }

    /// <summary>Caps Lock pressed: a known state flips, an unknown one stays unknown.</summary>
    public void CapsLockPressed() => On = On is { } known ? !known : null;
}
