using AlteTor.Workspace;

namespace AlteTor.App.Kit;

/// <summary>What the hover timer asks of a menu: open the submenu of an entry, or close the one that is open.</summary>
public readonly record struct MenuHoverAction(MenuHoverKind Kind, int Item);

/// <summary>
/// When hovering a menu opens or closes a submenu. The pointer has to rest on an entry for <see cref="Dwell"/> before
/// anything happens, so sweeping across the list opens nothing. While a submenu is open, a pointer on its way to it (inside
/// the corridor: the triangle from where the pointer was to the submenu's near edge) keeps it open, however many entries it
/// crosses; a pointer that rests elsewhere closes it, or opens the entry's own submenu in its place.
/// </summary>
public sealed class MenuHover(TimeProvider time)
{
    /// <summary>How long the pointer rests on an entry before its submenu opens or the open one closes.</summary>
    public static readonly TimeSpan Dwell = TimeSpan.FromMilliseconds(300);

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private LogicalPoint? _last;
    private int? _item;
    private bool _itemHasSubmenu;
    private DateTimeOffset _since;
    private int? _open;
    private LogicalRect _submenu;

    /// <summary>Called on every pointer move over the menu, with the entry under the pointer (null between entries).</summary>
    public void Move(LogicalPoint at, int? item, bool hasSubmenu)
    {
        var last = _last;
        _last = at;
        if (_open is not null && (_submenu.Contains(at) || (last is { } from && InCorridor(from, at))))
        {
            // On the way to the open submenu: nothing is decided until the pointer rests.
            _item = null;
            return;
        }
        if (item != _item)
        {
            _item = item;
            _itemHasSubmenu = hasSubmenu;
            _since = _time.GetUtcNow();
        }
    }

    /// <summary>A submenu opened for <paramref name="item"/>, by hover or by key, and where it stands.</summary>
    public void Opened(int item, LogicalRect submenu)
    {
        _open = item;
        _submenu = submenu;
        _item = item;
    }

    /// <summary>The open submenu went away.</summary>
    public void Closed()
    {
        _open = null;
        _submenu = default;
    }

    /// <summary>What the rest of the pointer asks for now, once; null while nothing is due.</summary>
    public MenuHoverAction? Poll()
    {
        if (_item is not int item || _item == _open || _time.GetUtcNow() - _since < Dwell)
        {
            return null;
        }
        // Answered once: the pointer has to move on and rest again to ask anew.
        _item = null;
        if (_itemHasSubmenu)
        {
            // The menu closes the open submenu itself before it opens this one.
            return new MenuHoverAction(MenuHoverKind.Open, item);
        }
        return _open is int open ? new MenuHoverAction(MenuHoverKind.Close, open) : null;
    }

    /// <summary>Whether the move from <paramref name="from"/> to <paramref name="to"/> heads for the submenu: the new point
    /// lies in the triangle between the old one and the submenu's near edge.</summary>
    private bool InCorridor(LogicalPoint from, LogicalPoint to)
    {
        var edge = from.X <= _submenu.X ? _submenu.X : _submenu.Right;
        var top = new LogicalPoint(edge, _submenu.Y);
        var bottom = new LogicalPoint(edge, _submenu.Bottom);
        var a = Cross(from, top, to);
        var b = Cross(top, bottom, to);
        var c = Cross(bottom, from, to);
        return (a >= 0 && b >= 0 && c >= 0) || (a <= 0 && b <= 0 && c <= 0);
    }

    private static double Cross(LogicalPoint a, LogicalPoint b, LogicalPoint p) =>
        ((b.X - a.X) * (p.Y - a.Y)) - ((b.Y - a.Y) * (p.X - a.X));
}
