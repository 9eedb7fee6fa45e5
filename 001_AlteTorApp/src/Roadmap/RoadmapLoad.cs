/*
 * Roadmap load phases, with Empty kept apart from Ready and Failed.
 */
namespace AlteTor.App.Roadmap;

public enum RoadmapLoad { Idle, Loading, Ready, Empty, Failed }
