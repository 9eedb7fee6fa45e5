// Stand-in for Godot 4.5 API that GodotSharp 4.4.1 lacks: DisplayServer.AccessibilityShouldReduceAnimation,
// as a C# 14 static extension member on 4.4.1's DisplayServer. 4.4.1 cannot ask the OS, so this asks
// Windows itself (its "show animations" setting) and answers "unknown" on every other system. The
// extension stands in the global namespace so that, like an engine member, it is there wherever DisplayServer is.
using System.Runtime.InteropServices;
using Godot;

/// <summary>The OS's wish for less motion.</summary>
public static class DisplayServerAccessibility
{
    private const uint GetClientAreaAnimation = 0x1042;

    extension(DisplayServer)
    {
        /// <summary>1 when the OS asks for reduced animation, 0 when it does not, -1 when that is not known.</summary>
        public static int AccessibilityShouldReduceAnimation()
        {
            if (!OperatingSystem.IsWindows())
            {
                return -1;
            }

            return SystemParametersInfo(GetClientAreaAnimation, 0, out int animated, 0) ? (animated == 0 ? 1 : 0) : -1;
        }
    }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);
}
