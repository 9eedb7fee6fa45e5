/*
 * Two overlay kinds; the default value 0 is Popup.
 */
namespace AlteTor.Game.Kit;

public enum OverlayKind
{
    Popup,
    Modal
}
