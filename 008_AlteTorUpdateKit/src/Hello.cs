namespace AlteTor.UpdateKit;

/// <summary>A driver's one line on its hello pipe: <c>hello {version} {driver}</c>.</summary>
public sealed record Hello(string Version, string Driver)
{
    public string ToLine() => "hello " + Version + " " + Driver;

    /// <summary>The <c>Hello</c> a line carries; <c>null</c> when the line is not one.</summary>
    public static Hello? Parse(string? line)
    {
        // Splitting on single spaces makes a doubled space an empty part. The count then differs
        // from 3 and the line is refused.
        var parts = (line ?? "").Trim().Split(' ');
        return parts.Length == 3 && parts[0] == "hello" && PackageVersion.IsValid(parts[1])
            && parts[2].Length is > 0 and <= 32
            ? new Hello(parts[1], parts[2])
            : null;
    }
}
