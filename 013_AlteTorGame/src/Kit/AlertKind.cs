/*
 * Four alert kinds, numbered 0 to 3 in declared order.
 */
namespace AlteTor.Game.Kit;

public enum AlertKind
{
    Info,
    Success,
    Warning,
    Error
}
