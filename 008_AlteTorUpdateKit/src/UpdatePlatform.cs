using System.Runtime.InteropServices;

namespace AlteTor.UpdateKit;

/// <summary>The platform a machine looks for in a manifest's per-platform lines: a target
/// (<c>windows</c>, <c>linux</c>, <c>darwin</c>) and an architecture (<c>x86_64</c>, <c>aarch64</c>)
/// — the manifest's own <c>{target}-{arch}</c> scheme.</summary>
public sealed record UpdatePlatform(string Target, string Arch)
{
    public const string WindowsTarget = "windows";
    public const string LinuxTarget = "linux";
    public const string MacTarget = "darwin";

    /// <summary>The names, in the manifest's own vocabulary and in lookup order, that select this
    /// platform's build lines.</summary>
    /// <remarks>A Mac also takes the combined build, <c>darwin-universal</c>, after its own
    /// architecture's.</remarks>
    public IReadOnlyList<string> ManifestNames => Target == MacTarget
        ? ["darwin-" + Arch, "darwin-universal"]
        : [Target + "-" + Arch];

    /// <summary>The manifest's platform vocabulary for one OS/architecture pairing; <c>null</c>
    /// when the pairing is no target this kit looks for.</summary>
    public static UpdatePlatform? Of(OSPlatform os, Architecture architecture)
    {
        // Any other OS gives a null target, and so a null platform.
        var target = os == OSPlatform.Windows ? WindowsTarget
            : os == OSPlatform.Linux ? LinuxTarget
            : os == OSPlatform.OSX ? MacTarget
            : null;
        // Only 64-bit x86 and Arm64 are named. Any other architecture gives null.
        var arch = architecture switch
        {
            Architecture.X64 => "x86_64",
            Architecture.Arm64 => "aarch64",
            _ => null,
        };
        return target is null || arch is null ? null : new UpdatePlatform(target, arch);
    }

    /// <summary>
    /// Computed once. FreeBSD stands for every unsupported OS, because Of maps it to null. The
    /// architecture is the operating system's, not the process's.
    /// </summary>
    public static UpdatePlatform? Current { get; } = Of(
        OperatingSystem.IsWindows() ? OSPlatform.Windows
        : OperatingSystem.IsMacOS() ? OSPlatform.OSX
        : OperatingSystem.IsLinux() ? OSPlatform.Linux
        : OSPlatform.FreeBSD,
        RuntimeInformation.OSArchitecture);
}
