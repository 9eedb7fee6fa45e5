/*
 * Lists eight internal statuses, from New through CannotReproduce.
 */
namespace AlteTor.Api.Admin;

public enum InternalStatus
{
    New, Triaged, WaitingForInfo, Planned, Fixed, WontFix, Duplicate, CannotReproduce,
}
