namespace AlteTor.Api.Admin;

/// <summary>What a script token reads as right now.</summary>
public enum ScriptTokenState
{
    /// <summary>
    /// Valid is the zero value, so a default or unset state reads as valid.
    /// </summary>
    Valid,
    Expired,
    Revoked,
}
