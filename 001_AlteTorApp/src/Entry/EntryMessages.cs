using AlteTor.Api.Auth;
using AlteTor.Api;
using AlteTor.Core;
using AlteTor.Session;
using AlteTor.Localization;
using AlteTor.App.Startup;

namespace AlteTor.App.Entry;

/// <summary>
/// Which server answer means what, in the panel's words. The words themselves are
/// LOC.cs's, so a language another launch already chose reaches this page too.
/// </summary>
public static class EntryMessages
{
    /// <summary>
    /// Resolved when asked rather than once, so the answer is always in the
    /// current language.
    /// </summary>
    /// <param name="error">What the server said.</param>
    /// <returns>The sentence for it.</returns>
    public static Msg Error(AppError error)
    {
        // A null error throws here instead of reaching the lookup.
        ArgumentNullException.ThrowIfNull(error);
        // Looked up on every call, so a language chosen after an earlier call is the one used.
        return L.Errors.ForCode(error.Code);
    }

    /// <summary>
    /// The sentence a page-ending notice carries. A mapping rather than the enum's
    /// own text, so reordering a language file can never change what is asked for.
    /// </summary>
    public static Msg Notice(EntryNotice notice) => notice switch
    {
        EntryNotice.PasswordChanged => L.Auth.Reset.Success,
        EntryNotice.SessionExpired => L.Auth.Notice.SessionExpired,
        EntryNotice.SessionEndedForSecurity => L.Auth.Notice.SessionEndedForSecurity,
        _ => throw new ArgumentOutOfRangeException(nameof(notice), notice, null)
    };

    /// <summary>
    /// The line shown while boot is in <paramref name="phase"/>. A blocked boot
    /// keeps the update line, since the update check is what stopped it.
    /// </summary>
    public static Msg Phase(StartupPhase phase) => phase switch
    {
        StartupPhase.CheckingUpdates or StartupPhase.Blocked => L.Boot.CheckingUpdates,
        StartupPhase.RestoringSession => L.Boot.RestoringSession,
        StartupPhase.SessionUnavailable => L.Boot.SessionUnavailable,
        _ => L.Common.Loading
    };
}
