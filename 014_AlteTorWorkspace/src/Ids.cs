namespace AlteTor.Workspace;

/// <summary>A tab's id, unique across every window of the workspace.</summary>
public readonly record struct PanelId(int Value)
{
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A tab group's id, unique across every window of the workspace.</summary>
public readonly record struct GroupId(int Value)
{
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A window of the workspace. The main window is the default id, so a place recorded
/// without a window belongs to it.</summary>
public readonly record struct WindowId(int Value)
{
    public static WindowId Main => default;

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
