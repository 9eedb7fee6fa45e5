/*
 * Marks a roadmap entry's design as either decided or still open.
 */
namespace AlteTor.Api.Admin;

public enum RoadmapDesign { Decided, Open }
