namespace AlteTor.Stage.Probes;

using AlteTor.Universe;

/// <summary>One of a ship design's hull-space meshes: the mesh index, the remembered
/// cell-relative offset and the remembered size - everything composition reads, no
/// live reference into the renderer's instance lists.</summary>
public readonly record struct ModulePart(int Mesh, Double3 Offset, Double3 Size);
