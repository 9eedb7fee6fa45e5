namespace AlteTor.Universe.Flight;

/// <summary>What a flight is optimised for.</summary>
public enum Criterion
{
  /// <summary>
  /// Members are numbered from zero in the order listed, so LeastTime is the default. Reordering
  /// members renumbers them.
  /// </summary>
  LeastTime,
  LeastFuel
}

/// <summary>The frame a record is reported in.</summary>
public enum FrameKind
{
  /// <summary>
  /// System is zero, so an unset FrameKind reads as the system frame.
  /// </summary>
  System,
  Lvlh,
  Surface,
  Body
}

/// <summary>Why a ship holds.</summary>
public enum HoldPurpose
{
  Charge,
  Cooldown,
  Window,
  HoldPoint,
  DeparturePoint
}

/// <summary>The phase of a flight.</summary>
public enum PhaseMode
{
  /// <summary>
  /// Prelaunch is zero and so is the default of an unset PhaseMode.
  /// </summary>
  Prelaunch,
  Ascent,
  Parking,
  Escape,
  Turning,
  Accelerating,
  Flip,
  Braking,
  Charging,
  Cooldown,
  Window,
  Capture,
  HoldPoint,
  Approach,
  Docking,
  Docked,
  Undocking,
  Descent,
  Landing,
  Landed,
  StationKeeping,
  Drifting
}

/// <summary>Whether a proximity is an arrival or a departure.</summary>
public enum ProximityKind
{
  Arrival,
  Departure
}

/// <summary>The kind of a route event.</summary>
public enum RouteEventKind
{
  Departed,
  Jumped,
  Arrived
}

/// <summary>Where a track's nose points.</summary>
public enum TrackNose
{
  Thrust,
  Knots,
  Prograde,
  Retrograde
}

/// <summary>Where a track's up points.</summary>
public enum TrackUp
{
  RadialOut,
  Ref,
  Ascent
}
