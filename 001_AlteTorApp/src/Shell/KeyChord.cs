using System.Text;

namespace AlteTor.App.Shell;

/// <summary>
/// A key chord descriptor: a key's name and the modifiers held with it.
/// </summary>
/// <param name="Key">The key's name.</param>
/// <param name="Command">Whether the platform command modifier is held.</param>
/// <param name="Shift">Whether the shift modifier is held.</param>
/// <param name="Alt">Whether the alt/option modifier is held.</param>
public readonly record struct KeyChord(string Key, bool Command = false, bool Shift = false, bool Alt = false)
{
    /// <summary>The chord's menu/help wording: the platform command modifier's name (Cmd on
    /// Mac, Ctrl elsewhere), Option for alt on Mac, each modifier at most once and in the fixed
    /// order command, alt, shift. Shift with Equal reads as a plain <c>+</c>; named keys read
    /// in their short form.</summary>
    /// <param name="mac">Whether the platform spells the command modifier Cmd.</param>
    public string Label(bool mac)
    {
        // Shift with Equal drops the Shift+ word and shows +, so Command+Shift+Equal reads
        // "Ctrl++" or "Cmd++".
        var comboShift = Key is "Equal" && Shift;
        var text = new StringBuilder();
        if (Command) text.Append(mac ? "Cmd+" : "Ctrl+");
        if (Alt) text.Append(mac ? "Option+" : "Alt+");
        if (Shift && !comboShift) text.Append("Shift+");
        // The comboShift arm must stay above the plain Equal arm, since the first matching arm
        // wins. Minus is shown with the minus sign U+2212, not a hyphen.
        text.Append(Key switch
        {
            "Equal" when comboShift => "+",
            "PageDown" => "PgDn",
            "PageUp" => "PgUp",
            "Escape" => "Esc",
            "Comma" => ",",
            "Equal" => "=",
            "Minus" => "−",
            "KpAdd" => "Num +",
            "KpSubtract" => "Num −",
            "KpEnter" => "Num Enter",
            _ => Key
        });
        return text.ToString();
    }

    /// <summary>The storage-map key: modifiers in the fixed
    /// order command, alt, shift, then the key's name, <c>+</c>-joined. The stored keys
    /// are protocol data, so this spelling stays stable.</summary>
    public string ToText()
    {
        var text = new StringBuilder();
        if (Command) text.Append("Command").Append('+');
        if (Alt) text.Append("Alt").Append('+');
        if (Shift) text.Append("Shift").Append('+');
        return text.Append(Key).ToString();
    }

    /// <summary>Parses the storage-map key back to its chord; false for
    /// text that does not parse: an unknown modifier word, a repeated modifier, an empty key,
    /// or a key that is itself a modifier word. Never an exception.</summary>
    public static bool TryParse(string text, out KeyChord chord)
    {
        chord = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Splitting on + means a key cannot itself be spelled +: "Command++" leaves an empty last
        // part and is rejected.
        var parts = text.Split('+');
        var key = parts[^1];
        if (key.Length == 0 || key is "Command" or "Alt" or "Shift")
        {
            return false;
        }

        var command = false;
        var alt = false;
        var shift = false;
        foreach (var modifier in parts[..^1])
        {
            // flag starts bound to command and is rebound for Alt or Shift. Any other word,
            // including an empty part or a different case, returns false.
            ref var flag = ref command;
            switch (modifier)
            {
                case "Alt": flag = ref alt; break;
                case "Shift": flag = ref shift; break;
                case not "Command": return false;
            }

            if (flag)
            {
                return false;
            }

            flag = true;
        }

        // The constructor takes shift before alt, the reverse of the text order.
        chord = new KeyChord(key, command, shift, alt);
        return true;
    }
}
