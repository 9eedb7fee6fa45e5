// Stand-in for Godot 4.5 API that GodotSharp 4.4.1 lacks: the live-region modes a control's
// AccessibilityLive takes. 4.4.1 has no screen-reader bridge; the mode is kept on the control
// (ControlAccessibility) for the engine that has one.
namespace Godot;

/// <summary>The screen-reader side of the engine: here only its vocabulary.</summary>
public static class AccessibilityServer
{
    /// <summary>How a screen reader announces a change of a control's text.</summary>
    public enum AccessibilityLiveMode : long
    {
        /// <summary>Changes are not announced.</summary>
        Off = 0,

        /// <summary>Changes are announced when the reader is idle.</summary>
        Polite = 1,

        /// <summary>Changes are announced at once, interrupting the reader.</summary>
        Assertive = 2,
    }
}
