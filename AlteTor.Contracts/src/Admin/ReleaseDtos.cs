/*
 * Shapes of the admin release views: a release listing with its artifacts per target and
 * architecture, and counts of online clients by version.
 */
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Admin;

public enum ReleaseTarget { Windows, Linux, Darwin }

/// <summary>
/// JsonStringEnumMemberName gives X86_64 the wire name x86_64 when the enum is written as a string;
/// Aarch64 has no such attribute.
/// </summary>
public enum ReleaseArch { [JsonStringEnumMemberName("x86_64")] X86_64, Aarch64 }

public enum ListedReleaseArtifactDtoKind { Updater, Installer, GamePackage, GameArchive }

public sealed class ClientReleaseListingDto
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTimeOffset EnforceAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public ICollection<ListedReleaseArtifactDto> Artifacts { get; set; } = [];
}

public sealed class ListedReleaseArtifactDto
{
    public ReleaseTarget Target { get; set; }
    public ReleaseArch Arch { get; set; }
    public ListedReleaseArtifactDtoKind Kind { get; set; }
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool Signed { get; set; }
}

public sealed class OnlineClientsDto
{
    public ICollection<OnlineVersionDto> Versions { get; set; } = [];
    /// <summary>
    /// Total is a separate long from the per-version counts; nothing here keeps it equal to their
    /// sum.
    /// </summary>
    public long Total { get; set; }
    public DateTimeOffset ServerTime { get; set; }
}

public sealed class OnlineVersionDto
{
    public string Version { get; set; } = "";
    public long Count { get; set; }
}
