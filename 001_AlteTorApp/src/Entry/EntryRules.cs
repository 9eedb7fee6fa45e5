using AlteTor.Localization;
using AlteTor.Session;

namespace AlteTor.App.Entry;

/// <summary>
/// The same validation the account server gives, mirrored so a mistake is caught
/// while it is being typed instead of after a round trip.
///
/// Returns what is wrong with a value rather than a yes or no, so the window can
/// say which field is the problem.
/// </summary>
public static class EntryRules
{
    /// <summary>
    /// Whether an e-mail address is worth sending to.
    /// </summary>
    public static Msg? Email(string value)
        => AuthRules.IsPlausibleEmail(value ?? "") ? null : L.Validation.EmailInvalid;

    /// <summary>
    /// Whether a password meets the account server's length rule.
    /// </summary>
    public static Msg? Password(string value)
        => AuthRules.IsAcceptablePassword(value ?? "")
            ? null
            : L.Validation.PasswordLength(10, 128);

    /// <summary>
    /// Whether a sign-in has a password to send. The server is what decides whether
    /// it is right, which is not something to report while the words are still
    /// being typed.
    /// </summary>
    public static Msg? SignInPassword(string value) => string.IsNullOrEmpty(value)
        ? L.Validation.PasswordRequired
        : null;

    /// <summary>
    /// What a new password has to be, for the hint above the field before anything
    /// has been typed.
    /// </summary>
    public static Msg PasswordHint
        => L.Auth.Register.PasswordHint(10);

    /// <summary>
    /// Whether a verification or reset code is in the shape those codes have.
    /// </summary>
    public static Msg? Code(string value)
        => AuthRules.IsVerificationCode(value ?? "")
            ? null
            : L.Validation.CodeInvalid;

    /// <summary>
    /// A recovery code is given away at creation and can never be shown again, so
    /// there is no shape to check: only that something was entered.
    /// </summary>
    public static Msg? RecoveryCode(string value)
        => string.IsNullOrWhiteSpace(value)
            ? L.Validation.CodeInvalid
            : null;

    /// <summary>
    /// Asked for only when registration is closed, so filling it in before that
    /// is not in the way and checking it early costs nothing. The server's word is
    /// all that counts, so this is only what the button waits for.
    /// </summary>
    public static Msg? AccessCode(string value)
        => string.IsNullOrWhiteSpace(value)
            ? L.Validation.AccessCodeRequired
            : null;

    /// <summary>
    /// The documents a new account does not exist without agreeing to.
    /// </summary>
    public static Msg? Terms(string value)
        => string.IsNullOrEmpty(value)
            ? L.Validation.TermsRequired
            : null;
}
