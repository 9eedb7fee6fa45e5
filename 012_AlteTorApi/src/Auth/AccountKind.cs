/*
 * Tells whether an account belongs to a player or to staff.
 */
namespace AlteTor.Api.Auth;

public enum AccountKind { Player, Staff }
