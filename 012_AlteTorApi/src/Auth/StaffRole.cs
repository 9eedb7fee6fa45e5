/*
 * Lists the four staff roles: owner, admin, moderator and support.
 */
namespace AlteTor.Api.Auth;

public enum StaffRole { Owner, Admin, Moderator, Support }
