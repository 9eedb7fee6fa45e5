/*
 * Four mark states; the default value 0 is Normal.
 */
namespace AlteTor.Game.Theme;

public enum MarkState
{
    Normal,
    Hover,
    Disabled,
    Error
}
