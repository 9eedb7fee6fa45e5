using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AlteTor.App.Diagnostics;

/// <summary>
/// The shape .NET's own <see cref="Exception.ToString"/> gives an exception, held as
/// one string for the crash record.
/// </summary>
internal static class ExceptionTrace
{
    /// <summary>
    /// An exception type name followed by ": " and its message, up to the next " ---> "
    /// marker or the end of the line. The type name is captured so it can be kept.
    /// </summary>
    private static readonly Regex MessageHead = new(
        @"((?:[A-Za-z_][A-Za-z0-9_]*\.)+[A-Za-z_][A-Za-z0-9_]*Exception): (?:(?! ---> ).)*");

    public static string Of(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        var text = new StringBuilder();
        Append(text, error);
        return text.ToString();
    }

    /// <summary>
    /// The text of <see cref="Of"/> with the message removed from the head of each
    /// exception line. The stack frames stay.
    /// </summary>
    public static string WithoutMessages(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only namespace-qualified names ending in "Exception" match. "$1" keeps the name. "."
        // does not match a newline, so the removal stops at the end of the line. Example:
        // "System.IO.IOException: disk full ---> x" becomes "System.IO.IOException ---> x".
        return MessageHead.Replace(text, "$1");
    }

    /// <summary>
    /// Writes the type name, the message, the inner exceptions, and the stack the runtime recorded, if any.
    /// </summary>
    private static void Append(StringBuilder text, Exception error)
    {
        // FullName is nullable, so Name is the fallback.
        text.Append(error.GetType().FullName ?? error.GetType().Name);
        if (!string.IsNullOrEmpty(error.Message))
        {
            text.Append(": ").Append(error.Message);
        }
        if (error is AggregateException aggregate)
        {
            // Each inner exception is numbered. The else branch is skipped here, so the first
            // inner exception is not written twice.
            for (var i = 0; i < aggregate.InnerExceptions.Count; i++)
            {
                text.Append(CultureInfo.InvariantCulture, $" ---> (Inner Exception #{i}) ");
                Inner(text, aggregate.InnerExceptions[i]);
            }
        }
        else if (error.InnerException is { } inner)
        {
            text.Append(" ---> ");
            Inner(text, inner);
        }

        // Null for an exception that was never thrown.
        if (error.StackTrace is { } stack)
        {
            text.Append('\n').Append(stack);
        }
    }

    private static void Inner(StringBuilder text, Exception inner)
    {
        Append(text, inner);
        text.Append("\n   --- End of inner exception stack trace ---");
    }
}
