/*
 * Checks the name rules in CompanyNames. NameIssues returns the issues found in a name of a given
 * NameKind, and an empty list when the name passes. TickerIssues does the same for a ticker after
 * NormalizeTicker. WireName and ParseIssue turn each NameIssue into a string and back.
 */
using AlteTor.Core.Names;
using Xunit;

namespace AlteTor.Tests.Core;

public sealed class CompanyNamesTests
{
    [Fact]
    public void A_good_name_passes_and_short_long_and_refused_names_give_their_issue()
    {
        // The spaces before, after and doubled inside this name do not stop it passing.
        Assert.Empty(CompanyNames.NameIssues("  Acme   Mining ", NameKind.CompanyName));
        Assert.Equal([NameIssue.TooShort], CompanyNames.NameIssues("Ab", NameKind.CompanyName));
        // A name of 33 letters already gives TooLong.
        Assert.Equal([NameIssue.TooLong], CompanyNames.NameIssues(new string('a', 33), NameKind.CompanyName));
        Assert.Equal([NameIssue.ReservedWord], CompanyNames.NameIssues("Admin Mining", NameKind.CompanyName));
    }

    [Fact]
    public void Name_rules_for_kinds_disguises_edges_tickers_and_wire_names()
    {
        // A two-letter Ceo name passes, while the two-letter company name above gives TooShort, so
        // the length floor depends on the kind.
        Assert.Empty(CompanyNames.NameIssues("Al", NameKind.Ceo));
        // Digits written in place of letters still match the reserved word.
        Assert.Equal([NameIssue.ReservedWord], CompanyNames.NameIssues("4dm1n Mining", NameKind.CompanyName));
        // A reserved word inside a longer word does not count, so this name passes.
        Assert.Empty(CompanyNames.NameIssues("Badminton Ltd.", NameKind.CompanyName));
        Assert.Equal([NameIssue.Edges], CompanyNames.NameIssues("-Acme", NameKind.CompanyName));
        Assert.Equal([NameIssue.Characters], CompanyNames.NameIssues("Acme #1", NameKind.CompanyName));
        Assert.Equal([NameIssue.NoLetter], CompanyNames.NameIssues("1234", NameKind.CompanyName));
        // Even with its padding, this ticker is still too short.
        Assert.Equal([NameIssue.TooShort], CompanyNames.TickerIssues(CompanyNames.NormalizeTicker(" ab ")));

        // Every issue has its own wire name, so a server's answer reads back as the same issue.
        foreach (NameIssue issue in Enum.GetValues<NameIssue>())
        {
            Assert.Equal(issue, CompanyNames.ParseIssue(CompanyNames.WireName(issue)));
        }
    }
}
