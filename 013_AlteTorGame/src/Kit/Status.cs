/*
 * Five status values; the default value 0 is Positive.
 */
namespace AlteTor.Game.Kit;

public enum Status
{
    Positive,
    Warning,
    Negative,
    Info,
    Neutral
}
