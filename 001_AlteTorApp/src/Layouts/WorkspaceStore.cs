using AlteTor.Core;
using AlteTor.Workspace;
using System;

namespace AlteTor.App.Layouts;

// `Data/workspace.json`: every account's slots, their last layouts, their
// named layouts, and which account is signed in. Saved on Refresh and
// Exit, never while the user is typing into a window.
public sealed class WorkspaceStore
{
    readonly VersionedFile _file;

    public WorkspaceStore(string folder, TimeProvider time)
        => _file = new VersionedFile(folder, "workspace", 1, time);

    public bool Recovered { get; private set; }

    public LayoutLibrary Load()
    {
        // A stored text is accepted only when LayoutLibrary.Read parses it at that version.
        var read = _file.Load((version, text) => LayoutLibrary.Read(text, version) != null);
        Recovered = read.Recovered;
        // With no readable text the library starts empty. An accepted text is parsed twice: once
        // to check it and once here.
        return read.Text == null ? LayoutLibrary.Empty : LayoutLibrary.Read(read.Text, read.Version);
    }

    // A file that cannot be saved right now keeps the exact last-good layout:
    // losing a position beats blocking logout.
    public void Save(LayoutLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        _file.Save(library.Write());
    }
}
