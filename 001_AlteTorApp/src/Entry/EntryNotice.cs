/*
 * Three notices: password changed, session expired, or session ended for security.
 */
namespace AlteTor.App.Entry;

public enum EntryNotice
{
    PasswordChanged,
    SessionExpired,
    SessionEndedForSecurity,
}
