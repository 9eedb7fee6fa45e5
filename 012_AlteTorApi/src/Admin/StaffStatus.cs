/*
 * Lists a staff member's three states: invited, active or deactivated.
 */
namespace AlteTor.Api.Admin;

public enum StaffStatus { Invited, Active, Deactivated }
