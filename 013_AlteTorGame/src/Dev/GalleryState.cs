/*
 * Four states, numbered 0 to 3 in the order declared.
 */
namespace AlteTor.Game.Dev;

public enum GalleryState
{
    Normal,
    Hover,
    Pressed,
    Focus
}
