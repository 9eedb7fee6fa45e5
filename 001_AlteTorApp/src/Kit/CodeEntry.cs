using System;
using System.Collections.Generic;
using System.Linq;

namespace AlteTor.App.Kit;

// One box per digit — shared by Connect and
// Settings -> Common so the one layout is one control.
public sealed class CodeEntry
{
    readonly char?[] _boxes;

    public CodeEntry(int length)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 1);
        _boxes = new char?[length];
    }

    public IReadOnlyList<char?> Boxes => _boxes;

    public int Cursor { get; private set; }

    /// <summary>
    /// Code stops at the first empty box, so digits after a gap are dropped. Boxes 1,2,_,4 give
    /// "12".
    /// </summary>
    public string Code => new([.. _boxes.TakeWhile(digit => digit != null).Select(digit => digit!.Value)]);

    // A code short of the box count never approves.
    public bool Complete => _boxes.All(digit => digit != null);

    // A focused code reads as selected, so Select all / cut / copy
    // apply to it and the next keystroke replaces it.
    public bool AllSelected { get; private set; }

    public void Focus(int index)
    {
        AllSelected = false;
        // The cursor is clamped to the last box. With 6 boxes, typing in box 5 leaves the cursor
        // on box 5, so the next digit overwrites it.
        Cursor = Math.Clamp(index, 0, _boxes.Length - 1);
    }

    public void SelectAll()
    {
        Cursor = 0;
        AllSelected = true;
    }

    public void Type(char character)
    {
        if (!char.IsAsciiDigit(character)) return;
        // A selected code is wiped and the cursor returned to box 0 before the digit lands.
        ReplaceSelection();
        _boxes[Cursor] = character;
        Focus(Cursor + 1);
    }

    // A paste with fewer digits lands where the cursor is; a
    // full one replaces the whole code.
    public void Paste(string text)
    {
        var digits = (text ?? "").Where(char.IsAsciiDigit).ToArray();
        if (digits.Length == 0) return;
        ReplaceSelection();
        // A paste at least as long as the box count restarts at box 0. Extra digits are dropped: 4
        // boxes with "123456" gives "1234".
        if (digits.Length >= _boxes.Length)
        {
            Cursor = 0;
        }
        var index = Cursor;
        // A shorter paste is cut off at the last box. With 6 boxes and the cursor on 4, "123"
        // fills boxes 4 and 5 with 1 and 2.
        foreach (var digit in digits.Take(_boxes.Length - index))
        {
            _boxes[index++] = digit;
        }
        Focus(index);
        if (Complete)
        {
            // A pasted code ends in the LAST box, so Enter submits.
            Cursor = _boxes.Length - 1;
        }
    }

    public void Delete()
    {
        if (!ReplaceSelection())
        {
            _boxes[Cursor] = null;
        }
    }

    public void Backspace()
    {
        if (ReplaceSelection()) return;
        // On an empty box, Backspace steps back and clears the previous box. On a filled box it
        // clears that box in place.
        if (_boxes[Cursor] == null && Cursor > 0)
        {
            Cursor--;
        }
        _boxes[Cursor] = null;
    }

    public void Move(int delta) => Focus(Cursor + delta);

    public void Home() => Focus(0);

    public void End() => Focus(_boxes.Length - 1);

    public void Clear()
    {
        Array.Clear(_boxes);
        Focus(0);
    }

    // false: there was nothing selected to replace.
    bool ReplaceSelection()
    {
        if (!AllSelected) return false;
        Clear();
        return true;
    }
}
