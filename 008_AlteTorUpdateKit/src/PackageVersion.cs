namespace AlteTor.UpdateKit;

public static partial class PackageVersion
{
    /// <summary>True when the text is a version this gate admits: the form <see cref="Compare"/> ranks.</summary>
    public static bool IsValid(string? text) => text is not null && Parse(text) is not null;
}
