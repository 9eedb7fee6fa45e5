namespace AlteTor.App.Shell;

/// <summary>
/// Login email display: the address is private by default and shown hidden, unless
/// the Settings privacy choice reveals it. Pure logic the tests cover on their own.
/// </summary>
public static class PrivateEmail
{
    private const char Dot = '\u2022';

    /// <summary>The address with its local part hidden: the first character stays (unless the local
    /// part is a single character) and every other character before the last <c>@</c> becomes a
    /// bullet. An address with no local part hides entirely.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="email"/> is null.</exception>
    public static string Hidden(string email)
    {
        ArgumentNullException.ThrowIfNull(email);
        // The last @ is taken, so an @ inside the local part is hidden with the rest. No @, or
        // nothing before it, gives four bullets and hides the domain too.
        var at = email.LastIndexOf('@');
        if (at <= 0)
        {
            return new string(Dot, 4);
        }

        var keep = at == 1 ? 0 : 1;
        return string.Concat(email.AsSpan(0, keep), new string(Dot, at - keep), email.AsSpan(at));
    }
}
