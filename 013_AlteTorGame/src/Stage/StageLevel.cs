/*
 * Three levels declared Galaxy, System, Body, numbered 0 to 2.
 */
namespace AlteTor.Game.Stage;

public enum StageLevel
{
    Galaxy,
    System,
    Body
}
