/*
 * Holds the inbox filter's controls and turns them into an InboxFilter query or clears them.
 * Filter reads each control: a select gives at most one kind or status, text is trimmed, and a
 * date or Guid that fails to parse becomes null or a default. The selects and checkbox start null
 * and have setters, so they must be assigned before Filter or Reset runs. The text inputs are
 * created with the instance.
 */
namespace AlteTor.Game.Shell.Panels;

using System;
using AlteTor.Api.Admin;
using AlteTor.Api.Feedback;
using AlteTor.App.Admin.Inbox;
using AlteTor.App.Feedback;
using AlteTor.Game.Kit;
using Godot;

/// <summary>
/// The query fields of the inbox filter: kinds, statuses, images, assignee, a date window, the reporter's environment, the tag, and the account.
/// </summary>
public sealed class InboxFilterFields
{
    public KitSelect Kind { get; set; } = null!;
    public KitSelect Status { get; set; } = null!;
    public KitSelect Images { get; set; } = null!;
    /// <summary>
    /// Filter consults this only when AssigneeId does not parse as a Guid: "none" gives
    /// AssigneeFilter.Nobody, and any other value gives AssigneeFilter.Anyone.
    /// </summary>
    public KitSelect Assignee { get; set; } = null!;
    public KitCheckbox UnreadOnly { get; set; } = null!;

    /// <summary>Read back from what the player put down; anything malformed counts as unset.</summary>
    public InboxFilter Filter() => new()
    {
        Kinds = FeedbackTexts.KindOf(Kind.Selected) is { } kind ? [kind] : [],
        Statuses = InboxCodes.StatusOf(Status.Selected) is { } status ? [status] : [],
        GameVersion = GameVersion.Text.Trim(),
        Os = Os.Text.Trim(),
        GpuVendor = GpuVendor.Text.Trim(),
        From = DateOf(From.Text),
        To = DateOf(To.Text),
        Images = Enum.TryParse(Images.Selected, out ImageFilter image) ? image : ImageFilter.Any,
        UnreadOnly = UnreadOnly.ButtonPressed,
        Tag = Tag.Text.Trim(),
        Assignee = Guid.TryParse(AssigneeId.Text.Trim(), out Guid id) ? AssigneeFilter.Of(id)
            : Assignee.Selected == "none" ? AssigneeFilter.Nobody
            : AssigneeFilter.Anyone,
        Account = Guid.TryParse(Account.Text.Trim(), out Guid account) ? account : null
    };

    /// <summary>Clears every field back to its default.</summary>
    public void Reset()
    {
        Kind.Selected = "";
        Status.Selected = "";
        // "Any" is the name Filter parses back to ImageFilter.Any, which is also the value it
        // falls back to.
        Images.Selected = "Any";
        Assignee.Selected = "";
        UnreadOnly.ButtonPressed = false;
        foreach (KitTextInput input in new[] { GameVersion, Os, GpuVendor, From, To, Tag, AssigneeId, Account })
            input.Text = "";
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses after trimming. A single-digit month or day without
    /// its leading zero yields null.
    /// </summary>
    private static DateOnly? DateOf(string text) => DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly day) ? day : null;

    public KitTextInput GameVersion { get; } = new() { Name = "GameVersion" };
    public KitTextInput Os { get; } = new() { Name = "Os" };
    public KitTextInput GpuVendor { get; } = new() { Name = "GpuVendor" };
    public KitTextInput From { get; } = new() { Name = "From" };
    public KitTextInput To { get; } = new() { Name = "To" };
    public KitTextInput Tag { get; } = new() { Name = "Tag" };
    /// <summary>
    /// A valid Guid here overrides the Assignee select.
    /// </summary>
    public KitTextInput AssigneeId { get; } = new() { Name = "AssigneeId" };
    public KitTextInput Account { get; } = new() { Name = "Account" };
}
