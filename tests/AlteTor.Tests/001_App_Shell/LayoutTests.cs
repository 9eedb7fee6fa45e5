/*
 * Exercises named layouts end to end: a LayoutSession over a WorkspaceModel and a library loaded
 * from WorkspaceStore, with LayoutAutosave writing changes back. Autosave runs on a test clock and
 * a manual main thread, with background work run inline and errors rethrown, so the test decides
 * exactly when the save happens. Workspace changes and library changes both feed the same
 * autosave.
 */
using AlteTor.App.Layouts;
using AlteTor.Core;
using AlteTor.Workspace;

namespace AlteTor.Tests.App.Shell;

public sealed class LayoutTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("altetor-layouts-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Named_layouts_save_rename_duplicate_delete_share_and_import_and_autosave_writes_them()
    {
        var workspace = new WorkspaceModel(TimeProvider.System, null);
        workspace.Main.Layout.SetWindowSize(new LogicalSize(1600, 900));
        workspace.Main.Layout.ApplyPreset(LayoutPresets.Trade);
        var store = new WorkspaceStore(_folder, TimeProvider.System);
        var session = new LayoutSession(workspace, store.Load());
        var clock = new TestClock();
        var main = new ManualMainThread();
        using var autosave = new LayoutAutosave(new LayoutAutosaveOptions(
            clock, main, session.Keep, store.Save, error => throw error) { Background = work => work() });
        workspace.Changed += autosave.Changed;
        session.LibraryChanged += autosave.Changed;

        // Layouts are kept per player id, here player-1.
        session.SignIn("player-1");
        session.SaveAs("Market", camera: false);
        session.Rename("Market", "Bourse");
        // CopyName takes a naming rule; here the copy comes out as Bourse copy.
        session.Duplicate("Bourse", session.CopyName("Bourse", name => name + " copy"));
        session.Delete("Bourse");
        Assert.Equal(["Bourse copy"], session.Named.Select(layout => layout.Name));

        var shared = session.Share();
        session.ApplyPreset(LayoutPresets.Logistics);
        // Share captures the current layout, so a different preset shares differently.
        Assert.NotEqual(shared, session.Share());
        Assert.Equal(ShareProblem.None, session.Import(shared));
        // Importing the earlier share restores a layout that shares identically.
        Assert.Equal(shared, session.Share());

        // The burst of changes waits for one timer; its delay passing writes the library once.
        clock.Advance(LayoutAutosave.Delay);
        // Running the pending main-thread work performs the save.
        main.RunPending();
        var reopened = new WorkspaceStore(_folder, TimeProvider.System);
        var library = reopened.Load();
        // Recovered false means the saved file was read without repair.
        Assert.False(reopened.Recovered);
        Assert.Equal(["Bourse copy"], library.Named("player-1").Select(layout => layout.Name));
        // The layout last in use is stored for the player along with the named ones.
        Assert.NotNull(library.Last("player-1"));
    }
}
