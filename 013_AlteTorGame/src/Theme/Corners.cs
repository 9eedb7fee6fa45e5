/*
 * Bit flags that combine with OR; all four corners together equal 15.
 */
using System;

namespace AlteTor.Game.Theme;

[Flags]
public enum Corners
{
    None = 0,
    TopLeft = 1,
    TopRight = 2,
    BottomRight = 4,
    BottomLeft = 8
}
