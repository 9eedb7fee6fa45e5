namespace AlteTor.Universe.Flight;

/// <summary>Everything a flight needs from the world: each body's gravity and state, and each station's
/// ports.</summary>
public interface IFlightWorld
{
  /// <summary>The star of a system.</summary>
  string Star(string system);

  /// <summary>The bodies a system's gravity comes from.</summary>
  IReadOnlyList<string> GravitySources(string system);

  /// <summary>A body's gravitational parameter.</summary>
  double Mu(string body);

  /// <summary>A body's radius.</summary>
  double Radius(string body);

  /// <summary>A body's state at time <c>t</c>.</summary>
  StateVector BodyState(string body, double t);

  /// <summary>The surface frame of a body at time <c>t</c>.</summary>
  SurfaceFrame SurfaceFrame(string body, double t);

  /// <summary>The body a station belongs to.</summary>
  string StationBody(string station);

  /// <summary>A station's state at time <c>t</c>.</summary>
  StateVector StationState(string station, double t);

  /// <summary>A port on a station.</summary>
  Double3 Port(string station, int port);

  /// <summary>A knot shape by id.</summary>
  KnotShape Shape(string id);
}
