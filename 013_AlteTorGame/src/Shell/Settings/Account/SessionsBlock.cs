/*
 * Lists the account's sessions from the shared AccountSessions store and lets the user end one
 * session or all the others. Compose builds the row container and the end-all section, then starts
 * a load without awaiting it. Sync compares the store's list and error by reference with what it
 * last handled. It rebuilds the rows or shows the error only when a different object arrives, and
 * disables every ending button while the store is busy. EndAsync and EndAllAsync await the store
 * and report back through a toast or the error display.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Godot;

using AlteTor.Api.Auth;
using AlteTor.App.Accounts;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;

using L = AlteTor.Localization.L;

namespace AlteTor.Game.Shell.Settings.Account;

/// <summary>
/// The sessions on the account: each one's device, sign-in time and last use, the current one marked, the others endable;
/// and ends every other session at once, keeping this one.
/// </summary>
public partial class SessionsBlock : AccountBlock
{

    /// <summary>
    /// One row per session; emptied and refilled by Rebuild.
    /// </summary>
    private VBoxContainer _rows = null!; // Composed.

    /// <summary>
    /// The list instance last rendered; compared by reference, so a new list object always rebuilds
    /// and the same one never does.
    /// </summary>
    private IReadOnlyList<AccountSession>? _shown;

    /// <summary>
    /// The store error last handed to ShowError, kept so the same error object is not shown again
    /// on every Sync.
    /// </summary>
    private AppError? _readError;



    /// <summary>The ending button of every session not current, by the id it ends.</summary>
    public Dictionary<Guid, KitButton> EndButtons { get; } = new();

    /// <summary>The current session's tag, set when the list was built.</summary>
    public KitTag? CurrentTag { get; private set; }

    /// <summary>Ends every session but this one at once; the last section in the block.</summary>
    public KitButton EndAllButton { get; private set; } = null!;
    
    /// <summary>The rows currently built, one per session.</summary>
    public int RowCount => this._rows.GetChildCount();

    private AccountSessions Sessions => this.Shell.Host.AccountSessions;



    protected override void Compose()
    {
        this._rows = new() { Name = "Rows", ThemeTypeVariation = Variations.GapXs, MouseFilter = Control.MouseFilterEnum.Pass };
        this.AddChild(this._rows);

        var endAll = new VBoxContainer { Name = "EndAll", ThemeTypeVariation = Variations.GapXs, MouseFilter = Control.MouseFilterEnum.Pass };

        this.EndAllButton = new KitButton(ButtonKind.Secondary, () => L.Panels.Settings.Account.Sessions.EndAll, Icon.Power)
        {
            Name = "Button",
            SizeFlagsHorizontal = 0,
        };
        // The returned task is discarded; EndAllAsync reports its own outcome.
        this.EndAllButton.Pressed += () => this.EndAllAsync();
        endAll.AddChild(this.EndAllButton);

        var hint = KitText.Make(TextStyle.Caption, () => L.Panels.Settings.Account.Sessions.EndAllHint, wrap: true);
        hint.Name = "Hint";
        hint.ThemeTypeVariation = Variations.TextHint;
        endAll.AddChild(hint);
        this.AddChild(endAll);

        // Not awaited: results reach the block through the store's List and Error values, which
        // Sync reads.
        this.Sessions.LoadAsync();
    }


    protected override void Sync()
    {
        var sessions = this.Sessions.List.Value;
        var busy = this.Sessions.Busy.Value;
        var error = this.Sessions.Error.Value;

        if (!ReferenceEquals(error, this._readError))
        {
            // If both old and new are null nothing is called; a change from an error to null still
            // calls ShowError with null.
            if (error is not null || this._readError is not null) this.ShowError(error);
            this._readError = error;
        }

        if (!ReferenceEquals(sessions, this._shown))
        {
            this._shown = sessions;
            // A null list is treated as empty, so rows from the previous list are removed.
            this.Rebuild(sessions ?? System.Array.Empty<AccountSession>());
        }

        // Runs on every Sync after any rebuild, so freshly built buttons also take the current
        // busy state.
        foreach (var button in this.EndButtons.Values) button.Off = busy;
        this.EndAllButton.Off = busy;
    }



    /// <summary>Remakes the rows from the latest list, refreshing the ending buttons.</summary>
    private void Rebuild(IReadOnlyList<AccountSession> sessions)
    {
        foreach (var child in this._rows.GetChildren())
        {
            // Removing before QueueFree drops the child count at once, so RowCount is right before
            // the deferred frees run.
            this._rows.RemoveChild(child);
            child.QueueFree();
        }

        // The map and tag refer to the rows just removed, so they are reset along with them.
        this.EndButtons.Clear();
        this.CurrentTag = null;

        foreach (var session in sessions)
        {
            var row = new HBoxContainer { Name = $"Session{session.Id:N}", ThemeTypeVariation = Variations.GapSm, MouseFilter = Control.MouseFilterEnum.Pass };

            // A session with no user agent shows the localized unknown label in its place.
            var text = KitText.Make(TextStyle.Caption, () => L.Panels.Settings.Account.Sessions.Row(session.UserAgent ?? this.Shell.Text(L.Panels.Settings.Account.Sessions.Unknown), session.CreatedAt, session.LastActiveAt), wrap: true);
            text.Name = "Text";
            text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(text);

            // The current session gets a tag instead of an end button, so it never appears in
            // EndButtons and cannot be ended from its row.
            if (session.Current)
            {
                this.CurrentTag = new KitTag(() => L.Panels.Settings.Account.Sessions.Current) { Name = "Current" };
                row.AddChild(this.CurrentTag);
            }
            else
            {
                var id = session.Id;

                var end = new KitButton(ButtonKind.Secondary, () => L.Panels.Settings.Account.Sessions.End)
                {
                    Name = "End",
                    Small = true,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                };
                end.Pressed += () => this.EndAsync(id);
                this.EndButtons[id] = end;
                row.AddChild(end);
            }

            this._rows.AddChild(row);
        }
    }



    private async Task EndAsync(Guid id)
    {
        var outcome = await this.Sessions.EndAsync(id);

        // Skip all reporting if the block was freed during the request.
        if (!GodotObject.IsInstanceValid(this)) return;

        // A null outcome is success.
        if (outcome is null) this.Toast(L.Panels.Settings.Account.Sessions.Ended);
        else this.ShowError(outcome);
    }



    private async Task EndAllAsync()
    {
        // Loading stays set for the whole request; the reset below is skipped if the block was
        // freed meanwhile.
        this.EndAllButton.Loading = true;

        var outcome = await this.Sessions.EndAllAsync();

        if (!GodotObject.IsInstanceValid(this)) return;

        this.EndAllButton.Loading = false;
        // Called with the outcome whether or not it is null; unlike EndAsync, no toast confirms
        // success.
        this.ShowError(outcome);
    }
}
