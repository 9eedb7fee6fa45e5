namespace AlteTor.UpdateKit;

/// <summary>A windowing backend, as it is named to SDL and to a person.</summary>
/// <remarks>Value equality, so records carrying one stay comparable.</remarks>
public sealed record DisplayDriver(string Name)
{
    /// <summary>The X11 driver.</summary>
    public static readonly DisplayDriver X11 = new("x11");

    /// <summary>The Wayland driver.</summary>
    public static readonly DisplayDriver Wayland = new("wayland");

    /// <summary>The driver with that name, or <see langword="null"/> when this client knows none.</summary>
    /// <remarks>Unknown names are dropped rather than passed on.</remarks>
    public static DisplayDriver? Named(string? name) => name switch
    {
        "x11"     => X11,
        "wayland" => Wayland,
        _         => null
    };

    /// <summary>This driver where it is honoured, and <see langword="null"/> where it is not.</summary>
    /// <remarks>Only a Linux target honours a windowing driver.</remarks>
    public DisplayDriver? On(string target) => target == "linux" ? this : null;
}
