/*
 * Converts the address records into text codes and back. A sector's three coordinates are
 * bit-interleaved into one 30-bit value written as six base-32 digits. A system code appends a
 * padded number, a body code appends a space and a letter with an optional number, and a cell code
 * appends a colon and a cell number. Each parser removes its own suffix with a regex and passes
 * the rest to the next coarser parser, so ParseCellCode runs all four in turn. Writers throw on
 * out-of-range input, while parsers answer null.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AlteTor.Universe;

/// <summary>
/// Writes and reads the text codes for sectors, systems, bodies and cells.
/// Parsing ignores the case of ASCII letters and answers null for text that
/// is not a valid code.
/// </summary>
public static partial class Codes
{
    /// <summary>
    /// Each character is one 5-bit digit whose value is its position here, so parsing inverts it
    /// with IndexOf.
    /// </summary>
    public const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int SectorsAcross = 2048;
    public const int SectorLayers = 256;
    /// <summary>
    /// Upper bound for system, moon, belt-body and cell numbers, both when writing and when
    /// reading.
    /// </summary>
    public const long MaxNumber = 9007199254740991L;

    /// <summary>
    /// Sx and Sz take 11 bits each (levels 10 to 0) and Sy takes 8 (levels 7 to 0), 30 bits in all,
    /// which fills exactly six digits.
    /// </summary>
    private const int TopLevel = 10;
    private const int YLevels = 8;
    private const int CodeBits = 30;
    /// <summary>
    /// Letters B through Z, one for each planet index 0 to 24; A stands for the belt.
    /// </summary>
    private const int PlanetLetters = 25;

    /// <summary>
    /// Only the alphabet's own characters match, so I, L, O and U fail; \z rejects even a trailing
    /// newline.
    /// </summary>
    [GeneratedRegex(@"^([0-9A-HJKMNP-TV-Z]{3})-([0-9A-HJKMNP-TV-Z]{3})\z", RegexOptions.CultureInvariant)]
    private static partial Regex SectorPattern();

    /// <summary>
    /// The sector part is only shaped here and is checked by ParseSectorCode. The number must look
    /// exactly as SystemNumber writes it, so 007 and 123 match, while 7, 0007 and 000 fail.
    /// </summary>
    [GeneratedRegex(@"^([^-]{3}-[^-]{3})-([1-9][0-9]{2,}|0[1-9][0-9]|00[1-9])\z", RegexOptions.CultureInvariant)]
    private static partial Regex SystemPattern();

    /// <summary>
    /// The system code holds no whitespace and is followed by one space. Group 2 captures a planet
    /// letter, and when it is absent the letter was A, the belt. A trailing number may not start
    /// with 0.
    /// </summary>
    [GeneratedRegex(@"^(\S+) (?:([B-Z])|A)([1-9][0-9]*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex BodyPattern();

    [GeneratedRegex(@"^(.+):([1-9][0-9]*)\z", RegexOptions.CultureInvariant)]
    private static partial Regex CellPattern();

    /// <summary>
    /// The sector's code: the bits of its coordinates interleaved from the
    /// top level down, written as two groups of three Crockford digits.
    /// </summary>
    public static string SectorCode(SectorIndex index)
    {
        InRange("Sx", index.Sx, 0L, SectorsAcross - 1);
        InRange("Sz", index.Sz, 0L, SectorsAcross - 1);
        InRange("Sy", index.Sy, 0L, SectorLayers - 1);

        int bits = 0;
        // Example: Sx=1 alone sets the third-from-last bit, so bits is 4 and the code is 000-004;
        // Sz=1 alone gives 000-002, and Sy=1 alone gives 000-001.
        for (int level = TopLevel; level >= 0; level--)
        {
            bits = bits << 1 | index.Sx >> level & 1;
            bits = bits << 1 | index.Sz >> level & 1;
            if (level < YLevels)
            {
                bits = bits << 1 | index.Sy >> level & 1;
            }
        }

        var code = new StringBuilder(7);
        // Takes the 30 bits five at a time from the top; the dash goes in before the fourth digit.
        for (int shift = CodeBits - 5; shift >= 0; shift -= 5)
        {
            if (code.Length == 3)
            {
                code.Append('-');
            }
            code.Append(Crockford[bits >> shift & 31]);
        }
        return code.ToString();
    }

    public static SectorIndex? ParseSectorCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        Match match = SectorPattern().Match(AsciiUpperCase(text));
        if (!match.Success)
        {
            return null;
        }

        int bits = 0;
        foreach (char digit in match.Groups[1].Value + match.Groups[2].Value)
        {
            // The regex admits only alphabet characters, so IndexOf finds every digit here.
            bits = bits << 5 | Crockford.IndexOf(digit, StringComparison.Ordinal);
        }

        int sx = 0, sy = 0, sz = 0;
        // NextBit decrements position before reading, so bits come out from bit 29 down, in the
        // order SectorCode wrote them.
        int position = CodeBits;
        for (int level = TopLevel; level >= 0; level--)
        {
            sx += NextBit() << level;
            sz += NextBit() << level;
            if (level < YLevels)
            {
                sy += NextBit() << level;
            }
        }
        return new SectorIndex(sx, sy, sz);

        int NextBit() => bits >> --position & 1;
    }

    public static string SystemCode(SectorIndex sector, long number) => SectorCode(sector) + "-" + SystemNumber(number);

    /// <summary>The system's number, padded to at least three digits.</summary>
    public static string SystemNumber(long number)
    {
        InRange("number", number, 1L, MaxNumber);
        // D3 pads only up to three digits: 7 gives 007, and 1234 stays 1234.
        return number.ToString("D3", CultureInfo.InvariantCulture);
    }

    public static SystemAddress? ParseSystemCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        Match match = SystemPattern().Match(AsciiUpperCase(text));
        if (match.Success
            && ParseSectorCode(match.Groups[1].Value) is SectorIndex sector
            && ReadNumber(match.Groups[2].Value) is long number)
        {
            return new SystemAddress(sector, number);
        }
        return null;
    }

    public static string BodyCode(BodyAddress address) => SystemCode(address.System.Sector, address.System.Number) + " " + BodySuffix(address.Body);

    public static BodyAddress? ParseBodyCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        Match match = BodyPattern().Match(AsciiUpperCase(text));
        if (!match.Success || ParseSystemCode(match.Groups[1].Value) is not SystemAddress system)
        {
            return null;
        }

        long? number = null;
        if (match.Groups[3].Success)
        {
            // Read before the letter is examined, so an oversized number rejects the code for
            // belts and planets alike.
            number = ReadNumber(match.Groups[3].Value);
            if (number is null)
            {
                return null;
            }
        }

        if (!match.Groups[2].Success)
        {
            return new BodyAddress(system, number is long body ? BodyPart.OfBeltBody(body) : BodyPart.Belt);
        }

        // The text was uppercased, so 'C' gives planet 1; PlanetLetter writes it lowercase, and
        // parsing accepts either case.
        int planet = match.Groups[2].Value[0] - 'B';
        return new BodyAddress(system, number is long moon ? BodyPart.OfMoon(planet, moon) : BodyPart.OfPlanet(planet));
    }

    public static string CellCode(CellAddress address)
    {
        if (!address.Body.IsPlanetOrMoon)
        {
            throw new ArgumentException($"A {address.Body.Body.Kind} has no hex grid.", nameof(address));
        }
        InRange("Cell", address.Cell, 1L, MaxNumber);
        return BodyCode(address.Body) + ":" + address.Cell.ToString(CultureInfo.InvariantCulture);
    }

    public static CellAddress? ParseCellCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // No uppercasing is needed here, since ParseBodyCode does it and the cell number is digits
        // only. A belt code parses as a body but is refused, just as CellCode throws for it.
        Match match = CellPattern().Match(text);
        if (match.Success
            && ParseBodyCode(match.Groups[1].Value) is BodyAddress body
            && body.IsPlanetOrMoon
            && ReadNumber(match.Groups[2].Value) is long cell)
        {
            return new CellAddress(body, cell);
        }
        return null;
    }

    private static string BodySuffix(BodyPart body)
    {
        switch (body.Kind)
        {
            case BodyPartKind.Planet:
                return PlanetLetter(body.Planet).ToString();
            case BodyPartKind.Moon:
                return PlanetLetter(body.Planet) + Number("Number", body.Number);
            case BodyPartKind.Belt:
                return "A";
            case BodyPartKind.BeltBody:
                return "A" + Number("Number", body.Number);
            default:
                throw new ArgumentOutOfRangeException(nameof(body));
        }
    }

    private static char PlanetLetter(int planet)
    {
        InRange("planet", planet, 0L, PlanetLetters - 1);
        return (char)('b' + planet);
    }

    private static string Number(string name, long number)
    {
        InRange(name, number, 1L, MaxNumber);
        return number.ToString(CultureInfo.InvariantCulture);
    }

    private static long? ReadNumber(string digits)
    {
        // NumberStyles.None allows bare digits only. Text beyond the range of long makes TryParse
        // fail, and values above MaxNumber are refused as well.
        if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long value) || value > MaxNumber)
        {
            return null;
        }
        return value;
    }

    private static string AsciiUpperCase(string text) => string.Create(text.Length, text, (span, source) =>
    {
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            // Only a to z move by 32 to A to Z, and every other character stays as it is, so no
            // culture's casing rules apply.
            span[i] = c >= 'a' && c <= 'z' ? (char)(c - 32) : c;
        }
    });

    /// <summary>
    /// Takes long so that int coordinates and long numbers share one check; both bounds are
    /// inclusive.
    /// </summary>
    private static void InRange(string name, long value, long min, long max)
    {
        if (value < min || value > max)
        {
            throw new ArgumentOutOfRangeException(name, value, $"{name} must be a whole number from {min} to {max}.");
        }
    }
}
