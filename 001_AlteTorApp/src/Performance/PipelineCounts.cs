namespace AlteTor.App.Performance;

/// <summary>
/// How many times each stage of the GPU pipeline was created.
/// </summary>
/// <remarks>
/// A pipeline is created once and then held, so that a wake changes only the data the GPU reads and never the
/// pipeline it reads it through. Of these five, only <see cref="Specialization"/> - the count of distinct region
/// surface shaders - is expected to rise with the world rather than hold at one.
/// <para>
/// The canvas, mesh and surface profiles are fixed, so their counts must not move at all: a single non-zero reading
/// on any of those means a profile stopped describing what the shader declares, and rebuilding was resumed as the
/// price of correcting it.
/// </para>
/// </remarks>
public readonly record struct PipelineCounts(long Canvas, long Mesh, long Surface, long Draw, long Specialization);
