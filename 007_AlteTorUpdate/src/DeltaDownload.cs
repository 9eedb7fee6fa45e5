using System.Collections.Generic;
using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>
/// What writing a patched game asks of this side, fetch what isn't on this PC and reuse
/// what is.
/// Paths here are relative to the game's own folder, the way the manifest names them,
/// and the implementation holds them against the folder being written or staged into.
/// </summary>
public sealed record DeltaDownload(
  IReadOnlyList<ReusedFile> Reused,
  IReadOnlyList<StagedFile> Staged,
  string Folder,
  long FetchedBytes,
  long ArchiveBytes
);
