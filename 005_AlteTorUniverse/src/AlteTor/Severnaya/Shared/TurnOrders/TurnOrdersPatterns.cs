/*
 * Holds a source-generated regex that splits an import action into a token, a letter and an
 * optional number.
 */
using System.Text.RegularExpressions;

namespace AlteTor.Severnaya.Shared.TurnOrders;

public static partial class TurnOrdersPatterns
{
    /// <summary>
    /// For "X C12", group 2 is "C" and group 3 is "12". A letter A matches but leaves group 2
    /// empty.
    /// </summary>
    [GeneratedRegex(@"^(\S+) (?:([B-Z])|A)([1-9][0-9]*)?\z", RegexOptions.CultureInvariant)]
    public static partial Regex TurnOrdersImportAction();
}
