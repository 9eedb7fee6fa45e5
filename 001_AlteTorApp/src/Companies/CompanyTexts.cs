/*
 * Turns the result of checking a company field into a localized message, or null when there is
 * nothing to show. Check chooses the message from the check's state, with separate ticker and name
 * wording. For an invalid field it passes the first listed issue to Issue, which picks the length
 * limits that fit the field.
 */
using AlteTor.Api.Companies;
using AlteTor.Core.Names;
using AlteTor.Localization;

namespace AlteTor.App.Companies;

public static class CompanyTexts
{
    public static Msg? Check(CompanyField field, FieldCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);
        var ticker = field == CompanyField.Ticker;
        // An Invalid check with no issues, a Reserved check without FreeAt, and any state not
        // listed all fall through to null.
        return check.State switch
        {
            FieldState.Invalid when check.Issues.Count > 0 => Issue(field, check.Issues[0]),
            FieldState.Checking => L.Company.New.Checking,
            FieldState.Available => ticker ? L.Company.New.TickerAvailable : L.Company.New.NameAvailable,
            FieldState.Taken => ticker ? L.Company.New.TickerTaken : L.Company.New.NameTaken,
            FieldState.Reserved when check.FreeAt is { } at
                => ticker ? L.Company.New.TickerReserved(at) : L.Company.New.NameReserved(at),
            FieldState.Unchecked => L.Company.New.Unchecked,
            _ => null
        };
    }

    /// <summary>
    /// The ticker and name arms must come before the wildcard length arm. So a too-long Name gets
    /// Length(3, 32), while any other field gets Length(2, 32). Any issue not listed ends at
    /// Offensive.
    /// </summary>
    public static Msg Issue(CompanyField field, NameIssue issue)
        => (field, issue) switch
        {
            (CompanyField.Ticker, NameIssue.TooShort or NameIssue.TooLong) => L.Company.Issues.TickerLength(3, 5),
            (CompanyField.Ticker, NameIssue.Characters) => L.Company.Issues.TickerCharacters,
            (CompanyField.Name, NameIssue.TooShort or NameIssue.TooLong) => L.Company.Issues.Length(3, 32),
            (_, NameIssue.TooShort or NameIssue.TooLong) => L.Company.Issues.Length(2, 32),
            (_, NameIssue.Characters) => L.Company.Issues.Characters,
            (_, NameIssue.NoLetter) => L.Company.Issues.NoLetter,
            (_, NameIssue.Edges) => L.Company.Issues.Edges,
            (_, NameIssue.ReservedWord) => L.Company.Issues.ReservedWord,
            _ => L.Company.Issues.Offensive
        };
}
