// Stand-in for Godot 4.5 API that GodotSharp 4.4.1 lacks: Control.AccessibilityName,
// AccessibilityDescription and AccessibilityLive, as C# 14 extension properties on 4.4.1's Control.
// 4.4.1 has no screen-reader bridge, so each value is kept as the control's metadata, where it
// reads back and where a screen reader's binding can find it. The extensions stand in the global
// namespace so that, like engine members, they are there wherever Control is, with or without `using Godot;`.
using Godot;

/// <summary>What a screen reader says for a control, kept on the control itself.</summary>
public static class ControlAccessibility
{
    private static readonly StringName NameKey = "accessibility_name";
    private static readonly StringName DescriptionKey = "accessibility_description";
    private static readonly StringName LiveKey = "accessibility_live";

    extension(Control control)
    {
        /// <summary>The name a screen reader reads for the control; empty when none was given.</summary>
        public string AccessibilityName
        {
            get => control.GetMeta(NameKey, "").AsString();
            set => control.SetMeta(NameKey, value);
        }

        /// <summary>The longer text read after the name; empty when none was given.</summary>
        public string AccessibilityDescription
        {
            get => control.GetMeta(DescriptionKey, "").AsString();
            set => control.SetMeta(DescriptionKey, value);
        }

        /// <summary>Whether changes of the control's text are announced; Off unless set.</summary>
        public AccessibilityServer.AccessibilityLiveMode AccessibilityLive
        {
            get => (AccessibilityServer.AccessibilityLiveMode)control.GetMeta(LiveKey, (long)AccessibilityServer.AccessibilityLiveMode.Off).AsInt64();
            set => control.SetMeta(LiveKey, (long)value);
        }
    }
}
