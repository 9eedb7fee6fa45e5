/*
 * Seven marks, numbered 0 to 6 in the order declared.
 */
namespace AlteTor.Game.Theme;

public enum Mark
{
    CheckboxOff,
    CheckboxOn,
    RadioOff,
    RadioOn,
    SwitchOff,
    SwitchOn,
    Grabber
}
