/*
 * Lists four roadmap statuses: done, in progress, next and planned.
 */
namespace AlteTor.Api.Admin;

public enum RoadmapStatus { Done, InProgress, Next, Planned }
