/*
 * Tells whether a grant gives something or takes it away.
 */
namespace AlteTor.Api.Admin;

public enum GrantDirection { Give, Take }
