using AlteTor.Localization;

namespace AlteTor.App.Kit;

/// <summary>How one number field behaves, and how its limits read back to the player (the measuring unit is the
/// consumer's km, Fe, m3, h and so on).</summary>
public sealed record NumberRules
{
    /// <summary>Inclusive, or null when unlimited.</summary>
    public double? Minimum { get; init; }

    /// <summary>Inclusive, or null when unlimited.</summary>
    public double? Maximum { get; init; }

    /// <summary>What one arrow press adds or removes. 1 when the field isn't stepped.</summary>
    public double Step { get; init; } = 1;

    /// <summary>Most decimals the field takes; 0 means whole numbers only.</summary>
    public int MaxFractionDigits
    {
        get;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            // Math.Round takes at most 15 decimals and throws beyond that, so this check keeps
            // Check and StepBy from throwing later.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 15);
            field = value;
        }
    }

    /// <summary>Reads the number out with its measuring unit (the consumer knows it). Null prints the bare number.</summary>
    public Func<double, Msg>? Unit { get; init; }

    /// <summary>Offers typing the maximum in: the field shows a hint naming the <c>Maximum</c>. A field with no
    /// <c>Maximum</c> offers nothing.</summary>
    public bool OffersMaximum { get; init; }
}

/// <summary>
/// One number field, held as what it means rather than its wording: <c>Value</c> reports the raw number, and the consumer
/// decides what nothing means.
///
/// The player's words stay in <c>Text</c> until they are understood, and a refusal says how the text was understood, so the
/// cause is seen rather than inferred.
/// </summary>
public sealed class NumberEntry
{
    /// <summary>
    /// Whole-number fields show this example truncated, as 1234.
    /// </summary>
    private const double Example = 1234.5;

    public NumberEntry(NumberRules rules, double? value = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        Rules = rules;
        Value = value;
    }

    public NumberRules Rules { get; }

    // Null while nothing is entered; a refused entry leaves the last accepted number in place.
    public double? Value { get; private set; }

    public string Text { get; private set; } = "";

    public NumberProblem Problem { get; private set; }

    // Read back only when a number came through; the unit is the consumer's to name.
    public string? Understood(Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        // This is what the text was read as, even when it was refused, so a number above the
        // maximum is still echoed back to the player.
        return _read is double number ? WithUnit(number, localizer) : null;
    }

    public string? Error(Localizer localizer) => ErrorMessage(localizer) is { } message ? localizer.Text(message) : null;

    /// <summary>
    /// Set whenever the text parsed, including a refused parse; null for empty or unreadable text.
    /// Value holds the last accepted number, which can differ from this.
    /// </summary>
    private double? _read;

    // The example in each refusal is a real one written in the current language's format, and the refusal names the
    // measuring unit only when the consumer supplied one.
    public Msg? ErrorMessage(Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        var format = localizer.Language.Numbers;
        // In a whole-number field a non-number and a fraction get the same message. BelowMinimum
        // and AboveMaximum only arise when that limit is set, because comparing with a null limit
        // is false.
        return Problem switch
        {
            NumberProblem.NotANumber when Rules.MaxFractionDigits == 0 =>
                L.Kit.Number.WholeNumber(format.Decimal(Math.Truncate(Example), 3)),
            NumberProblem.NotANumber => L.Kit.Number.NotANumber(format.Decimal(Example, 3)),
            NumberProblem.TooManyDecimals when Rules.MaxFractionDigits == 0 =>
                L.Kit.Number.WholeNumber(format.Decimal(Math.Truncate(Example), 3)),
            NumberProblem.TooManyDecimals => L.Kit.Number.TooManyDecimals(Rules.MaxFractionDigits),
            NumberProblem.BelowMinimum => L.Kit.Number.BelowMinimum(WithUnit(Rules.Minimum!.Value, localizer)),
            NumberProblem.AboveMaximum => L.Kit.Number.AboveMaximum(WithUnit(Rules.Maximum!.Value, localizer)),
            _ => null
        };
    }

    /// <summary>"Limits: 1 Fe to 555 Fe", or of the limited side only (null when neither limit is known).</summary>
    public string? Limits(Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        var message = Rules.Minimum is { } minimum
            ? Rules.Maximum is { } maximum
                ? L.Kit.Number.Range(WithUnit(minimum, localizer), WithUnit(maximum, localizer))
                : (Msg?)L.Kit.Number.AtLeast(WithUnit(minimum, localizer))
            : Rules.Maximum is { } bound
                ? L.Kit.Number.AtMost(WithUnit(bound, localizer))
                : null;
        return message is { } value ? localizer.Text(value) : null;
    }

    /// <summary>Takes what was typed: an empty text clears the number, a text that isn't a number or breaks the rules is
    /// refused and keeps what it was taken as for the refusal, and anything else becomes the number. One rule, in the kit,
    /// so every surface the player can type in behaves the same.</summary>
    public bool Edit(string text, Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        Text = text ?? "";
        // Text of only whitespace counts as empty and clears the number.
        if (Text.Trim().Length == 0)
        {
            _read = null;
            Problem = NumberProblem.None;
            Value = null;
            return true;
        }
        // An unreadable text leaves Value as it was.
        if (!localizer.Language.Numbers.TryParse(Text, out var number))
        {
            _read = null;
            Problem = NumberProblem.NotANumber;
            return false;
        }
        _read = number;
        Problem = Check(number);
        // The refused number stays in _read for the messages while Value keeps the last accepted
        // one.
        if (Problem is not NumberProblem.None) return false;
        Value = number;
        return true;
    }

    /// <summary>Shows the settled value (<see cref="Value"/>) formatted to the most decimals the field holds, or an empty
    /// text when there is none; nothing changes while a refusal stands.</summary>
    public void Show(Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        // A standing refusal keeps the player's own text, so they can see what was refused.
        if (Problem is NumberProblem.None)
        {
            Text = Value is { } number ? Format(number, localizer) : "";
            _read = Value;
        }
    }

    /// <summary>One arrow press: starts from the number, else from the minimum, else from zero, adds the step
    /// (<paramref name="large"/> steps ten times at a time), rounds to the decimals the field takes, clamps into the
    /// allowed range, and reports whether the number changed.</summary>
    public bool StepBy(int steps, bool large, Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        // An empty field counts from the minimum, so one press already moves past it. With Minimum
        // 5 and Step 2, an up press gives 7 and a large one gives 25.
        var current = Value ?? Rules.Minimum ?? 0;
        var next = current + steps * Rules.Step * (large ? 10 : 1);
        // Rounding drops floating drift before the clamp. With one decimal, 0.1 + 0.2 gives
        // 0.30000000000000004, which becomes 0.3.
        return Set(Clamp(Math.Round(next, Rules.MaxFractionDigits, MidpointRounding.AwayFromZero)), localizer);
    }

    /// <summary>Takes the maximum, when the field knows one. Reports whether the number changed.</summary>
    public bool FillMaximum(Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        return Rules.Maximum is { } maximum && Set(maximum, localizer);
    }

    /// <summary>The offer the field shows, or null where it doesn't offer one (<see cref="NumberRules.OffersMaximum"/>),
    /// so it reads the same everywhere rather than per consumer.</summary>
    public string? FillMaximumHint(Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        return Rules.OffersMaximum && Rules.Maximum is { } maximum
            ? localizer.Text(L.Kit.Number.FillMaximum(WithUnit(maximum, localizer)))
            : null;
    }

    private bool Set(double value, Localizer localizer)
    {
        // Clearing a refusal counts as a change even when the number is the same, so the caller
        // still redraws.
        var changed = Value != value || Problem is not NumberProblem.None;
        Value = value;
        _read = value;
        Problem = NumberProblem.None;
        Text = Format(value, localizer);
        return changed;
    }

    private NumberProblem Check(double number)
    {
        // A number with too many decimals differs from its own rounding. With 2 decimals, 1.234
        // rounds to 1.23 and is refused.
        if (Math.Round(number, Rules.MaxFractionDigits, MidpointRounding.AwayFromZero) != number)
        {
            return NumberProblem.TooManyDecimals;
        }
        // A null limit makes the comparison false, so an unlimited side never refuses.
        if (number < Rules.Minimum)
        {
            return NumberProblem.BelowMinimum;
        }
        return number > Rules.Maximum ? NumberProblem.AboveMaximum : NumberProblem.None;
    }

    /// <summary>
    /// A missing limit becomes an infinity, so it never pulls the value in.
    /// </summary>
    private double Clamp(double value) => Math.Min(Math.Max(value, Rules.Minimum ?? double.NegativeInfinity), Rules.Maximum ?? double.PositiveInfinity);

    private string Format(double value, Localizer localizer) => localizer.Language.Numbers.Decimal(value, Rules.MaxFractionDigits);

    private string WithUnit(double value, Localizer localizer) => Rules.Unit is { } unit ? localizer.Text(unit(value)) : Format(value, localizer);
}
