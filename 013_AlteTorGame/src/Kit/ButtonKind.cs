/*
 * Six button kinds; the default value 0 is Secondary.
 */
namespace AlteTor.Game.Kit;

public enum ButtonKind
{
    Secondary,
    Primary,
    Ghost,
    Danger,
    Icon,
    Toggle
}
