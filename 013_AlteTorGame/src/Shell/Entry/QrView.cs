/*
 * Turns text into a square grid of five-pixel cells. Show builds the module grid and sets the
 * control's minimum size, then _Draw paints that grid on the next redraw.
 */
using AlteTor.App.Admin;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Shell.Entry;

public partial class QrView : Control
{
    private const int ModulePixels = 5;

    private bool[,]? _modules;

    public void Show(string text)
    {
        _modules = string.IsNullOrEmpty(text) ? null : QrCode.Modules(text);
        // Only the first dimension is read, so the grid is taken as square. For example, 21
        // modules give a 105-pixel minimum side, and empty text collapses the control to zero.
        var side = _modules is null ? 0 : _modules.GetLength(0) * ModulePixels;
        CustomMinimumSize = new Vector2(side, side);
        QueueRedraw();
    }

    public bool HasCode => _modules is not null;

    public override void _Draw()
    {
        if (_modules is null)
        {
            return;
        }
        var count = _modules.GetLength(0);
        // The whole square is first filled with the text colour, and only set modules are then
        // painted over in the background colour, so unset cells keep the text colour.
        DrawRect(new Rect2(0, 0, count * ModulePixels, count * ModulePixels), GamePalette.Text);
        for (var row = 0; row < count; row++)
        {
            for (var column = 0; column < count; column++)
            {
                if (_modules[row, column])
                {
                    DrawRect(
                        new Rect2(column * ModulePixels, row * ModulePixels, ModulePixels, ModulePixels),
                        GamePalette.Background);
                }
            }
        }
    }
}
