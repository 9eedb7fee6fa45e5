namespace AlteTor.Universe.Flight;

/// <summary>The flight-spec grammar version.</summary>
public static class FlightSpec
{
  /// <summary>The grammar version of a flight spec document.</summary>
  public const int Version = 1;
}
