/*
 * Width and height pair; Area treats negative sides as zero, so (-5, 10) gives 0.
 */
namespace AlteTor.Workspace;

using System;

public readonly record struct LogicalSize(double Width, double Height)
{
    public double Area => Math.Max(0, Width) * Math.Max(0, Height);
}
