/*
 * Five placements; the default value 0 is Docked.
 */
namespace AlteTor.Game.Shell;

public enum GroupPlacement
{
    Docked,
    Sticky,
    Peek,
    Floating,
    Maximized
}
