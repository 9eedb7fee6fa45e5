namespace AlteTor.Universe;

/// <summary>The make-up of a body's atmosphere.</summary>
public enum Atmosphere
{
  /// <summary>
  /// None is zero, so an unset Atmosphere reads as no atmosphere.
  /// </summary>
  None,
  Co2,
  N2O2,
  So2,
  N2Ch4,
  H2He
}

/// <summary>The kind of a body within a system.</summary>
public enum BodyPartKind
{
  /// <summary>
  /// Planet is zero and so is the default. Reordering any of these enums renumbers its members.
  /// </summary>
  Planet,
  Moon,
  Belt,
  BeltBody
}

/// <summary>The environment class of a body.</summary>
public enum EnvironmentClass
{
  Garden,
  Fertile,
  Airless,
  Icy,
  Hostile,
  Gas,
  Minor
}

/// <summary>The part of the galaxy a star lies in; the values are the density grid's tags.</summary>
public enum GalaxyComponent
{
  Core,
  Bar,
  Arm,
  Disk
}

/// <summary>The lighting at a point on a surface.</summary>
public enum Light
{
  Day,
  Terminator,
  Night
}

/// <summary>The kind of a moon.</summary>
public enum MoonKind
{
  Inner,
  Captured,
  Major,
  Mid,
  Irregular
}

/// <summary>The type of a planet.</summary>
public enum PlanetType
{
  Rocky,
  Desert,
  Volcanic,
  Ocean,
  Ice,
  Gas,
  Belt
}

/// <summary>The class of a star.</summary>
public enum StarClass
{
  OB,
  G,
  K,
  M
}

/// <summary>The terrain at a point on a surface.</summary>
public enum Terrain
{
  /// <summary>
  /// Plain is zero, so an unset Terrain reads as plain.
  /// </summary>
  Plain,
  Mountain,
  Ice,
  Ocean,
  Lava
}
