using System.Collections.Immutable;

namespace AlteTor.App.Entry;

/// <summary>Where the remembered email comes from and goes to.</summary>
public interface IRememberedEmail
{
    /// <summary>
    /// Declared non-nullable, so implementations return a string rather than null.
    /// </summary>
    string Email { get; }
    void Remember(string email);
}
