namespace AlteTor.App;

/// <summary>Which kind of crash is planted.</summary>
public enum PlantedCrash
{
    /// <summary>A crash in managed code.</summary>
    Managed,

    /// <summary>A crash in native code.</summary>
    Native,
}
