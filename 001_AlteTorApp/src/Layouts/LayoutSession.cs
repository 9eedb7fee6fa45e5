using AlteTor.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using Monitor = AlteTor.Workspace.Monitor;

namespace AlteTor.App.Layouts;

// A layout the SHELL put on a window.
//
// The shell, not the origin server, is the authority on the monitor set:
//     "the shell ... fits into the monitors the machine HAS" (REPORT VIS §1.4.1)
// so the shell decides which monitor each window is on, whatever the last save
// said. Everything else is driven through here, so the rule lives once.
public sealed class LayoutSession
{
    readonly WorkspaceModel _workspace;
    /// <summary>
    /// Until SetMonitors runs, the monitor list and Setup are both empty, so placement has no
    /// monitors to fit windows into.
    /// </summary>
    IReadOnlyList<Monitor> _monitors = [];

    public LayoutSession(WorkspaceModel workspace, LayoutLibrary library)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(library);
        _workspace = workspace;
        Library = library;
        Setup = MonitorSetup.Of([]);
    }

    // Everything the session puts down is restricted to one account's slots.
    // No account is signed in until Sign in.
    public LayoutLibrary Library { get; private set; }
    public string Account { get; private set; }

    // Whether the signed-in account is staff; it picks the default and the presets.
    public bool Staff { get; private set; }

    public LayoutPreset DefaultPreset => Staff ? LayoutPresets.AdminOverview : LayoutPresets.Explore;

    public IReadOnlyList<LayoutPreset> Presets => Staff ? LayoutPresets.Admin : LayoutPresets.All;

    // Owns START's placement too, once monitors are known.
    public MonitorSetup Setup { get; private set; }

    // The wiring captures the live windows before anything that will REPLACE
    // them.
    public Action Capture { get; set; }

    public event Action Applied;
    public event Action LibraryChanged;

    // The named layouts the signed-in account has.
    public IReadOnlyList<NamedLayout> Named => Account == null ? [] : Library.Named(Account);

    public bool HasLast => Account != null && Library.Last(Account) != null;

    public void SetMonitors(IReadOnlyList<Monitor> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // The list is copied, so later changes to the caller's list do not move windows.
        _monitors = [.. monitors];
        Setup = MonitorSetup.Of(monitors.Select(monitor => monitor.Bounds));
    }

    // The monitor set changed: fit what just opened, AND put down what is
    // already open where those windows now fit.
    //
    // Placing the current window changes what the NEXT save writes down, so
    // the unsaved change is marked every time it actually moves.
    public IReadOnlyList<WindowMove> ScreensChanged(IReadOnlyList<Monitor> monitors)
    {
        var before = Setup;
        SetMonitors(monitors);
        // An unchanged monitor setup moves nothing and reports an empty list. This relies on
        // MonitorSetup's equality.
        if (Setup.Equals(before))
        {
            return [];
        }

        var moved = new List<WindowMove>();
        foreach (var window in MonitorSetup.Place(_workspace.Snapshot(), _monitors).Windows)
        {
            // The main window is never moved here. Only other windows the workspace still holds
            // can move.
            var now = window.IsMain ? null : _workspace.Window(window.Id);
            // A window whose placed bounds equal its live bounds is neither moved nor reported.
            if (now != null && now.Bounds != window.Bounds)
            {
                // The docked mode survives a move to the monitor it is docked on.
                _workspace.SetBounds(window.Id, window.Bounds, now.Mode);
                moved.Add(new WindowMove(window.Id, window.Bounds));
            }
        }
        return moved;
    }

    // The window START opens, or null to start empty. It LOOKS
    // where it opens while intent keeps the monitor it was saved
    // for, so quitting here still saves the layout the account wanted.
    public SavedWindow StartWindow()
    {
        var window = Library.MainWindow(Setup);
        return window == null
            ? null
            : MonitorSetup.Place(new WorkspaceSnapshot([window], []), _monitors).Main;
    }

    // Signing in makes the account's last layout the start.
    // A staff account with nothing saved starts on the staff default.
    public bool SignIn(string account, bool staff = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(account);
        // Signing in the account that is already signed in does nothing: no reset, no events, and
        // it returns false.
        if (Account == account)
        {
            return false;
        }

        if (Account != null)
        {
            // SignOut keeps the previous account's layout and puts Explore down before the new
            // account takes over.
            SignOut();
        }
        Account = account;
        Staff = staff;
        LibraryChanged?.Invoke();

        // Current is looked up for the present Setup, so monitors should be set before signing in.
        var start = Library.Current(account, Setup);
        if (start == null)
        {
            if (staff)
            {
                _workspace.Reset(DefaultPreset);
                Applied?.Invoke();
            }
            // True only when a saved layout was restored. A staff default and an unchanged
            // non-staff workspace both return false.
            return false;
        }

        _workspace.Restore(Fit(start));
        Applied?.Invoke();
        return true;
    }

    // Back to the shell default: the account's layout is kept
    // for the account before the default is put down.
    public void SignOut()
    {
        if (Account == null)
        {
            return;
        }
        // Keep reads Account, so it must run before Account is cleared.
        Keep();
        Account = null;
        Staff = false;
        _workspace.Reset(LayoutPresets.Explore);
        Applied?.Invoke();
        LibraryChanged?.Invoke();
    }

    // The account's CURRENT slot. This is what EXIT saves and what
    // logging in restores.
    public LayoutLibrary Keep()
    {
        var account = Account;
        if (account != null)
        {
            Library = Library.Keep(account, Setup, Snapshot());
        }
        return Library;
    }

    // --- what gets put down --------------------------------------------------

    public void ApplyPreset(LayoutPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // The current layout becomes "last" before the preset lands, so ReopenLast can return to
        // it.
        KeepLast();
        _workspace.Main.Layout.ApplyPreset(preset);
    }

    public void ApplyNamed(string name)
    {
        // Names match exactly. When signed out, Named is empty, so this always throws.
        var named = Named.FirstOrDefault(named => named.Name == name)
            ?? throw new ArgumentException($"No layout named '{name}'.", nameof(name));
        Switch(named.Workspace);
    }

    // Both directions, and each one reopens where its own start is.
    // False when there is no other layout to go back to.
    public bool ReopenLast()
    {
        var last = Account == null ? null : Library.Last(Account);
        if (last == null)
        {
            return false;
        }
        // Switch records the current layout as last first, so calling this twice toggles between
        // the two layouts.
        Switch(last);
        return true;
    }

    // --- the account's layouts -----------------------------------------------

    public LayoutNameProblem Check(string name, string renaming = null) =>
        Library.Check(Required(), name, renaming);

    public void SaveAs(string name, bool camera) =>
        Change(library => library.SaveNamed(Required(), name, Snapshot(), camera));

    public void Overwrite(string name) =>
        Change(library => library.Overwrite(Required(), name, Snapshot()));

    public void Rename(string name, string newName) =>
        Change(library => library.Rename(Required(), name, newName));

    public string CopyName(string name, Func<string, string> copyOf) =>
        Library.CopyName(Required(), name, copyOf);

    public void Duplicate(string name, string copyName) =>
        Change(library => library.Duplicate(Required(), name, copyName));

    public void Delete(string name) =>
        Change(library => library.Delete(Required(), name));

    // Logged out, Restore default puts the default down but leaves "Reopen last
    // layout" alone: the last layout belongs to an account that is
    // no longer connected.
    public LayoutUndo RestoreDefault()
    {
        var before = Snapshot();
        // The previous last is read before KeepLast overwrites it, so Undo can put it back.
        var last = Account == null ? null : Library.Last(Account);
        var undo = new LayoutUndo(before, last);
        // The snapshot already taken is passed in, so Capture does not run a second time.
        KeepLast(undo.Workspace);
        // A fresh model with the same clock and rules supplies the default. Only the window size
        // carries over from the live layout.
        var cleared = new WorkspaceModel(_workspace.Clock, _workspace.Rules);
        cleared.Main.Layout.SetWindowSize(_workspace.Main.Layout.WindowSize);
        cleared.Main.Layout.ApplyPreset(DefaultPreset);
        _workspace.Apply(cleared.Snapshot());
        Applied?.Invoke();
        return undo;
    }

    public void Undo(LayoutUndo undo)
    {
        ArgumentNullException.ThrowIfNull(undo);
        // Fit lets the live main window's bounds and mode win over the ones saved in the undo.
        _workspace.Apply(Fit(undo.Workspace));
        Applied?.Invoke();
        var account = Account;
        if (account != null)
        {
            // A null Last means the account had no last layout before, so it is forgotten rather
            // than left pointing at the pre-default layout.
            Library = undo.Last is { } last
                ? Library.KeepLast(account, last)
                : Library.ForgetLast(account);
            LibraryChanged?.Invoke();
        }
    }

    // --- import & export -----------------------------------------------------

    public string Share() => LayoutShare.Write(Snapshot());

    // `null` when there is nothing to read. A layout that does not fit reads as
    // wall-only, so a malformed one is already caught here.
    public ShareProblem Import(string text)
    {
        var shared = LayoutShare.Read(text);
        // A problem can come back together with a workspace. The workspace is still applied and
        // the problem is returned.
        if (shared.Workspace is { } workspace)
        {
            Switch(workspace);
        }
        return shared.Problem;
    }

    // --- helpers -------------------------------------------------------------

    // Capture the window BEFORE the state is replaced.
    WorkspaceSnapshot Snapshot()
    {
        Capture?.Invoke();
        return _workspace.Snapshot();
    }

    void Switch(WorkspaceSnapshot workspace)
    {
        KeepLast();
        _workspace.Apply(Fit(workspace));
        Applied?.Invoke();
    }

    void KeepLast(WorkspaceSnapshot current = null)
    {
        if (Account != null)
        {
            // Without a given snapshot, Snapshot runs Capture before reading the workspace.
            Library = Library.KeepLast(Account, current ?? Snapshot());
            LibraryChanged?.Invoke();
        }
    }

    // The account's name slots change through here.
    void Change(Func<LayoutLibrary, LayoutLibrary> change)
    {
        // If the change throws, Library stays as it was and no event fires.
        Library = change(Library);
        LibraryChanged?.Invoke();
    }

    // There is no "no account" slot.
    string Required() => Account
        ?? throw new InvalidOperationException("Named layouts need an account signed in.");

    // The live (focused) window's on-screen rectangle and mode win over the saved
    // snapshot's; frames and z-order are untouched.
    WorkspaceSnapshot Fit(WorkspaceSnapshot saved)
    {
        var live = _workspace.Main;
        // The saved main window takes the live main window's rectangle and mode. The whole set is
        // then fitted to the current monitors.
        return MonitorSetup.Place(saved with
        {
            Windows =
            [
                .. saved.Windows.Select(window => window.IsMain
                    ? window with { Bounds = live.Bounds, Mode = live.Mode }
                    : window)
            ]
        }, _monitors);
    }
}
