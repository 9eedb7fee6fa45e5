namespace AlteTor.App.CommandPalette;

public enum PaletteGroup { Recent, Common, Results }

/// <summary>A command's kind; drives the glyph.</summary>
public enum PaletteKind
{
    Command,
    Panel,
    Tab,
    Layout,
    Setting,
    Address,
    Link,
}

/// <summary>Where a command puts its result.</summary>
public enum PaletteOpening
{
    /// <summary>
    /// Here is the zero value, so an unset opening puts the result in place.
    /// </summary>
    Here,
    NewTab,
    NewWindow,
}
