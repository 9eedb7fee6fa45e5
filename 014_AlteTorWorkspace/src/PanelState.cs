namespace AlteTor.Workspace;

/// <summary>A panel's state after save, stamped with the version the panel reports for it.</summary>
public sealed record PanelState(int Version, string Json);

/// <summary>The opaque stage state of the targeted stage, stamped with its version.</summary>
public sealed record StageState(int Version, string Json)
{
    /// <summary>The version this client writes its stage states at.</summary>
    public const int CurrentVersion = 1;
}
