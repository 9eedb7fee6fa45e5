#nullable enable

using System;
using System.Globalization;
using System.Numerics;

namespace AlteTor.Localization;

/// <summary>A number broken into the decimal digits it is printed with, without building the string.</summary>
/// <remarks>
/// <see cref="Negative"/> is the sign and <see cref="IntegerLength"/> counts the digits before the decimal point: a
/// number below one such as 0.5 has a length of 0, and 0.05 has -1. The shortest round-trip
/// representation decides how many digits there are, exactly as the number prints itself. A zero keeps an integer
/// length of one.
/// </remarks>
internal readonly struct DecimalNumber
{
    private readonly string _digits;

    private DecimalNumber(bool negative, string digits, int integerLength)
    {
        // A zero has no digits, so its sign is dropped and minus zero never reads as negative.
        Negative = negative && digits.Length > 0;
        _digits = digits;
        IntegerLength = digits.Length == 0 ? 1 : integerLength;
    }

    /// <summary>Whether the number is below zero. Minus zero is not.</summary>
    public bool Negative { get; }

    /// <summary>The digits before the decimal point, counted out: 0.5 is 0, 12.75 is 2, 0.05 is -1.</summary>
    public int IntegerLength { get; }

    /// <summary>Whether the number is a zero of either sign.</summary>
    public bool IsZero => _digits == null || _digits.Length == 0;

    /// <summary>The power of ten of the first digit: 987 is 2, 0.5 is -1, and zero is 0.</summary>
    public int Magnitude => IntegerLength - 1;

    /// <summary>The integer part as digits: 12.75 is "12", 0.5 is "0" and zero is "0".</summary>
    public string IntegerDigits
    {
        get
        {
            if (IsZero || IntegerLength <= 0) return "0";
            // Trailing zeros were trimmed away, so an integer part that runs past the stored
            // digits is padded back: 1E+20 stores "1" with a length of 21.
            return IntegerLength <= _digits.Length
                ? _digits[..IntegerLength]
                : _digits + new string('0', IntegerLength - _digits.Length);
        }
    }

    /// <summary>The fraction as digits, with its leading zeros: 0.05 is "05", 12.75 is "75", and whole numbers are empty.</summary>
    public string FractionDigits
    {
        get
        {
            if (IsZero || IntegerLength >= _digits.Length) return "";
            // Below 0.1, the zeros between the point and the first digit are put back: a length of
            // -1 with "5" gives "05".
            return IntegerLength >= 0 ? _digits[IntegerLength..] : new string('0', -IntegerLength) + _digits;
        }
    }

    /// <summary>Breaks a finite number into its decimal digits.</summary>
    public static DecimalNumber From(double value)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value), value, "Only finite numbers are formatted.");

        var negative = value < 0;
        // Math.Abs keeps the sign out of the text. "R" gives the shortest text that reads back as
        // the same double, so 1.005 yields the digits 1005 even though the stored value lies just
        // below it, and rounding later works on those digits.
        var text = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);

        var exponent = 0;
        var marker = text.IndexOf('E', StringComparison.Ordinal);
        if (marker >= 0)
        {
            // Large and tiny values come back in E notation, such as "1E+20" or "1.5E-05", and the
            // exponent's sign is parsed with it.
            exponent = int.Parse(text.AsSpan(marker + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            text = text[..marker];
        }

        var point = text.IndexOf('.', StringComparison.Ordinal);
        // "1.5E-05" has one digit before its point and an exponent of -5, which gives -4: 0.000015
        // has four zeros after its point.
        var integerLength = (point < 0 ? text.Length : point) + exponent;
        var digits = point < 0 ? text : string.Concat(text.AsSpan(0, point), text.AsSpan(point + 1));

        // Zeros are trimmed from both ends, so the first stored digit is never zero. Each leading
        // zero moves the point one place: "0.05" gives "005", so the length is 1 - 2 = -1.
        // Trailing zeros go too, so 100 keeps the single digit "1" with a length of 3.
        var leading = digits.Length - digits.TrimStart('0').Length;
        return new DecimalNumber(negative, digits.Trim('0'), integerLength - leading);
    }

    /// <summary>The same digits, scaled by a power of ten. Zeros, which have no place, are not scaled.</summary>
    public DecimalNumber Scale(int power) => IsZero ? this : new DecimalNumber(Negative, _digits, IntegerLength + power);

    /// <summary>The same number rounded to that many digits after the decimal point.</summary>
    /// <remarks>Halves round up, so 1.234 keeps two fraction digits as 1.23 and 1.235 as 1.24.</remarks>
    public DecimalNumber RoundToFraction(int fractionDigits) => RoundAt(IntegerLength + fractionDigits);

    private DecimalNumber RoundAt(int keep)
    {
        // keep counts digits from the first one, and a keep at or past the end drops nothing.
        if (IsZero || keep >= _digits.Length) return this;

        // A tiny fraction rounds to nothing at all, which needs no digits to remember.
        if (keep < 0 || (keep == 0 && _digits[0] < '5')) return new DecimalNumber(false, "", 1);
        // The first digit is the one dropped and is at least five, so the result is a one at the
        // next higher place: 0.6 with no fraction digits becomes 1, and 0.05 with one becomes 0.1.
        if (keep == 0) return new DecimalNumber(Negative, "1", IntegerLength + 1);

        var kept = _digits.ToCharArray(0, keep);

        // Only the first digit past the point matters for rounding; the ones after it cannot change the answer.
        if (_digits[keep] >= '5')
        {
            // Halves are judged on the magnitude, so -1.235 rounds to -1.24, away from zero.
            var position = keep - 1;
            while (position >= 0 && kept[position] == '9')
            {
                kept[position] = '0';
                position--;
            }

            // Every kept digit was a 9: the round-up carried past the decimal point, and the number grew by a power of ten.
            if (position < 0) return new DecimalNumber(Negative, "1", IntegerLength + 1);

            kept[position]++;
        }

        // Neither the first digit nor an incremented one is zero, so trimming the freed trailing
        // zeros never empties the digits: 1.295 to two places carries to "130" and stores "13".
        return new DecimalNumber(Negative, new string(kept).TrimEnd('0'), IntegerLength);
    }

    /// <summary>The integer part as a number.</summary>
    public BigInteger Integer => BigInteger.Parse(IntegerDigits, NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>The fraction digits read as a number; their leading zeros do not count.</summary>
    public BigInteger Fraction =>
        FractionDigits.Length == 0 ? BigInteger.Zero : BigInteger.Parse(FractionDigits, NumberStyles.None, CultureInfo.InvariantCulture);
}
