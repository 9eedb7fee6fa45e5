/*
 * Builds the Godot admin panel for staff accounts. It shows either a member list with an invite
 * row, or, once a member is selected, that member's detail with role change, deactivation, session
 * and token controls. Sync tears down and rebuilds all content from the reactive view held by
 * AdminStaff, and while the node is in the tree a reactor effect reruns it as that view changes.
 * Buttons either call AdminStaff operations directly or open a HeavyActionForm that wraps the call
 * in a step-up confirmation. The public control properties and dictionaries point at widgets from
 * the latest rebuild only.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

public sealed partial class StaffTeamView : VBoxContainer
{
    /// <summary>
    /// Sets the option order of every role select; a role missing from this array cannot be picked.
    /// </summary>
    static readonly StaffRole[] Roles =
    [
        StaffRole.Owner,
        StaffRole.Admin,
        StaffRole.Moderator,
        StaffRole.Support,
    ];
    readonly ShellContext _shell;
    readonly AdminStaff _staff;
    readonly AdminMode _admin;
    readonly Reactor _reactor;
    readonly VBoxContainer _content;
    Effect? _follow;
    /// <summary>
    /// Last view rendered; Sync compares the current view against it by equality to skip needless
    /// rebuilds.
    /// </summary>
    StaffView? _shown;
    public KitTextInput? InviteEmail { get; private set; }
    public KitSelect? InviteRole { get; private set; }
    public KitSelect? InviteLocale { get; private set; }
    public KitButton? Invite { get; private set; }
    public KitSelect? NewRole { get; private set; }
    public KitButton? ChangeRole { get; private set; }
    public KitButton? Deactivate { get; private set; }
    /// <summary>
    /// Member rows keyed by member id; EndButtons is keyed by session id and RevokeButtons by token
    /// id, filled only for valid tokens.
    /// </summary>
    public System.Collections.Generic.Dictionary<Guid, Button> Members { get; } = [];
    public System.Collections.Generic.Dictionary<Guid, KitButton> EndButtons { get; } = [];
    public System.Collections.Generic.Dictionary<Guid, KitButton> RevokeButtons { get; } = [];
    /// <summary>
    /// Non-null while a heavy action form is open; its Done event resets it.
    /// </summary>
    public HeavyActionForm? Form { get; private set; }
    /// <summary>
    /// True only while the content holds the notice that Sync adds under the name OwnerOnly.
    /// </summary>
    public bool ShowsOwnerOnly => _content.GetNodeOrNull("OwnerOnly") is not null;
    public StaffTeamView(ShellContext shell, AdminStaff staff, AdminMode admin, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _staff = staff ?? throw new ArgumentNullException(nameof(staff));
        _admin = admin ?? throw new ArgumentNullException(nameof(admin));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        Name = "Staff";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _content = new VBoxContainer { Name = "Content", ThemeTypeVariation = Variations.GapMd };
        AddChild(_content);
        // The effect exists only while attached, so a detached view stops rebuilding; OpenAsync
        // starts loading each time the node enters the tree.
        TreeEntered += () => { _follow = _reactor.Effect(Sync); _staff.OpenAsync(); };
        TreeExiting += () => { _follow?.Dispose(); _follow = null; };
    }
    /// <summary>
    /// Builds content once at ready, independent of when the effect first runs.
    /// </summary>
    public override void _Ready() => Sync();
    void Sync()
    {
        var view = _staff.View.Value;
        // The skip applies only when content already exists, so the first call with empty content
        // always builds.
        if (view == _shown && _content.GetChildCount() > 0) return;
        _shown = view;
        // Keeps any typed invite email so the recreated input shows it after the rebuild.
        var email = InviteEmail?.Text ?? "";
        foreach (var node in _content.GetChildren())
        {
            // QueueFree only frees at frame end, so removing first keeps GetChildCount and the
            // OwnerOnly lookup from seeing old nodes.
            _content.RemoveChild(node);
            node.QueueFree();
        }
        Members.Clear();
        EndButtons.Clear();
        RevokeButtons.Clear();
        // Cleared so callers do not keep controls that are being freed; only the branch that
        // builds a control sets it again.
        InviteEmail = null;
        InviteRole = null;
        InviteLocale = null;
        Invite = null;
        NewRole = null;
        ChangeRole = null;
        Deactivate = null;
        // When OwnerOnly is false, the notice is the only content and nothing below is built.
        if (!_staff.OwnerOnly)
        {
            var ownerOnly = KitText.Make(TextStyle.Body, () => L.Admin.Only.Owner, true);
            ownerOnly.Name = "OwnerOnly";
            _content.AddChild(ownerOnly);
            return;
        }
        // The error alert goes above whatever follows, so an error can appear next to a spinner, a
        // list or a detail; Retry calls OpenAsync again.
        if (view.Error is { } error)
        {
            _content.AddChild(new KitAlert(
                AlertKind.Error,
                () => L.Errors.ForCode(error.Code),
                (() => L.Common.Retry, () => _staff.OpenAsync())) { Name = "Error" });
        }
        // Idle and Loading show a spinner and nothing else after any error alert.
        if (view.Load is AdminLoad.Idle or AdminLoad.Loading)
        {
            _content.AddChild(new KitSpinner { Name = "Loading" });
            return;
        }
        // A selected member replaces both the invite row and the list.
        if (view.Selected is { } detail)
        {
            ShowAccount(detail, view.Busy);
            return;
        }
        AddInvite(email);
        foreach (var member in view.Members)
        {
            var line = MemberLine(member);
            Members[member.Id] = line;
            _content.AddChild(line);
        }
    }
    void AddInvite(string email)
    {
        var row = new HBoxContainer { Name = "Invite", ThemeTypeVariation = Variations.GapSm };
        InviteEmail = new KitTextInput(() => L.Admin.Staff.Email)
        {
            Name = "InviteEmail",
            Text = email,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        InviteRole = RoleSelect(StaffRole.Support);
        InviteRole.Name = "InviteRole";
        // Options are the shipped languages, with the tag as value and the name shown verbatim,
        // untranslated; the current UI locale starts selected.
        InviteLocale = new KitSelect(_shell.Localizer.Shipped.Select(language => new ChoiceOption(language.Tag, () => UiText.Verbatim(language.Name))).ToArray(), _shell.Localizer.Locale)
        {
            Name = "InviteLocale",
            TooltipText = _shell.Text(L.Admin.Staff.Language),
            CustomMinimumSize = new Vector2(_shell.Spec.ControlHeight * 5f, 0)
        };
        Invite = new KitButton(ButtonKind.Primary, () => L.Admin.Staff.Invite) { Name = "InviteButton" };
        Invite.Pressed += OpenInvite;
        row.AddChild(InviteEmail);
        row.AddChild(InviteRole);
        row.AddChild(InviteLocale);
        row.AddChild(Invite);
        _content.AddChild(row);
    }
    /// <summary>
    /// Option values are the enum names, which RoleOf parses back.
    /// </summary>
    KitSelect RoleSelect(StaffRole selected) =>
        new(Roles.Select(role => new ChoiceOption(role.ToString(), () => AdminTexts.Role(role))).ToArray(), selected.ToString())
        {
            TooltipText = _shell.Text(L.Admin.Staff.Role),
            CustomMinimumSize = new Vector2(_shell.Spec.ControlHeight * 4f, 0)
        };
    /// <summary>
    /// A null or unparsable selection falls back to Support, the same default the invite select
    /// starts on.
    /// </summary>
    static StaffRole RoleOf(KitSelect select) =>
        Enum.TryParse<StaffRole>(select.Selected, out var role) ? role : StaffRole.Support;
    void OpenInvite()
    {
        // An empty or whitespace-only email marks the input invalid and focuses it instead of
        // opening a form.
        var email = InviteEmail!.Text.Trim();
        if (email.Length == 0)
        {
            InviteEmail.Invalid = true;
            InviteEmail.GrabFocus();
            return;
        }
        var role = RoleOf(InviteRole!);
        // Without a selection the current UI locale is sent.
        var locale = InviteLocale!.Selected ?? _shell.Localizer.Locale;
        // Resolved once here, so the form shows the role name localized at the moment it opens.
        var roleName = _shell.Text(AdminTexts.Role(role));
        OpenForm(
            new HeavyAction(false, null, StepUp: true, LinkRequired: false),
            () => L.Admin.Staff.InviteTitle,
            () => L.Admin.Staff.InviteEffect(email, roleName),
            () => L.Admin.Staff.InviteAction(email),
            (request, cancel) => _staff.InviteAsync(email, role, locale, request, cancel));
    }
    void OpenForm(
        HeavyAction action,
        Func<UiText> title,
        Func<UiText> effect,
        Func<UiText> label,
        Func<HeavyActionRequest, System.Threading.CancellationToken, Task> send)
    {
        // Each call replaces Form; Done sets it back to null.
        Form = new HeavyActionForm(_admin, action, title, effect, label, send);
        Form.Done += () => Form = null;
        Form.Open(this);
    }
    Button MemberLine(StaffMember member)
    {
        var row = new Button
        {
            Name = $"Member {member.Id:N}",
            ThemeTypeVariation = Variations.MenuItem,
            FocusMode = FocusModeEnum.All,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        // Ignoring the mouse lets clicks fall through to the row button, and full-rect anchors lay
        // the text stack over the button.
        var content = new VBoxContainer { ThemeTypeVariation = Variations.GapHair, MouseFilter = MouseFilterEnum.Ignore };
        content.SetAnchorsPreset(LayoutPreset.FullRect);
        content.AddChild(KitText.Make(TextStyle.Body, () => L.Admin.Staff.Member(member.Email, RoleText(member.Role)), false));
        var about = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(About(member)), false);
        about.ThemeTypeVariation = Variations.TextHint;
        content.AddChild(about);
        row.AddChild(content);
        // Height is 1.6 control heights, for example 40 gives 64 pixels.
        row.CustomMinimumSize = new Vector2(0, _shell.Spec.ControlHeight * 1.6f);
        row.AccessibilityName = member.Email;
        // SelectAsync changes the view; Sync then rebuilds into the detail layout.
        row.Pressed += () => _staff.SelectAsync(member.Id);
        return row;
    }
    /// <summary>
    /// Joins status, two-factor and last sign-in texts with " · ", using the never-signed-in text
    /// when LastSignInAt is null.
    /// </summary>
    string About(StaffMember member) =>
        string.Join(" · ", [
            _shell.Text(StatusText(member.Status)),
            _shell.Text(member.TwoFactorEnabled ? L.Admin.Staff.TwoFactorOn : L.Admin.Staff.TwoFactorOff),
            _shell.Text(member.LastSignInAt is { } last ? L.Admin.Staff.LastSignIn(last) : L.Admin.Staff.NeverSignedIn)
        ]);
    void ShowAccount(StaffMemberDetail detail, bool busy)
    {
        var member = detail.Member;
        var back = new KitButton(ButtonKind.Ghost, () => L.Admin.Staff.Back, Icon.ChevronLeft) { Name = "Back", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        // Deselect changes the view and the following Sync rebuilds the list.
        back.Pressed += _staff.Deselect;
        _content.AddChild(back);
        _content.AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Staff.Member(member.Email, RoleText(member.Role)), false));
        var about = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(About(member)), true);
        about.ThemeTypeVariation = Variations.TextHint;
        _content.AddChild(about);
        // Deactivated members get no actions row, so NewRole, ChangeRole and Deactivate stay null.
        if (member.Status != StaffStatus.Deactivated)
        {
            var actions = new HBoxContainer { Name = "Actions", ThemeTypeVariation = Variations.GapSm };
            NewRole = RoleSelect(member.Role);
            NewRole.Name = "NewRole";
            ChangeRole = new KitButton(ButtonKind.Secondary, () => L.Admin.Staff.ChangeRole) { Name = "ChangeRole" };
            ChangeRole.Pressed += () => OpenChangeRole(member);
            Deactivate = new KitButton(ButtonKind.Danger, () => L.Admin.Staff.Deactivate) { Name = "Deactivate" };
            Deactivate.Pressed += () => OpenForm(
                new HeavyAction(true, member.Email, StepUp: true, LinkRequired: false),
                () => L.Admin.Staff.DeactivateTitle,
                () => L.Admin.Staff.DeactivateEffect(member.Email),
                () => L.Admin.Staff.DeactivateAction(member.Email),
                (request, cancel) => _staff.DeactivateAsync(member.Id, request, cancel));
            actions.AddChild(NewRole);
            actions.AddChild(ChangeRole);
            actions.AddChild(Deactivate);
            _content.AddChild(actions);
        }
        _content.AddChild(KitText.Make(TextStyle.Title, () => L.Admin.Staff.Sessions, false));
        if (detail.Sessions.Count == 0) _content.AddChild(KitText.Make(TextStyle.Body, () => L.Admin.Staff.NoSessions, false));
        foreach (var session in detail.Sessions)
        {
            // Disabled while busy; the controls are only re-enabled by a rebuild from a later
            // view.
            var end = new KitButton(ButtonKind.Secondary, () => L.Admin.Staff.End) { Name = "End", Small = true, Disabled = busy };
            end.Pressed += () => _staff.EndSessionsAsync(session.Id);
            EndButtons[session.Id] = end;
            _content.AddChild(Row($"Session {session.Id:N}", () => L.Admin.Staff.Session(session.UserAgent ?? _shell.Text(L.Admin.Staff.UnknownAgent), session.CreatedAt), end));
        }
        // End-all appears only with two or more sessions and passes null instead of a session id.
        if (detail.Sessions.Count > 1)
        {
            var all = new KitButton(ButtonKind.Secondary, () => L.Admin.Staff.EndAll) { Name = "EndAll", Disabled = busy, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            all.Pressed += () => _staff.EndSessionsAsync(null);
            _content.AddChild(all);
        }
        _content.AddChild(KitText.Make(TextStyle.Title, () => L.Admin.Staff.Tokens, false));
        if (detail.Tokens.Count == 0) _content.AddChild(KitText.Make(TextStyle.Body, () => L.Admin.Staff.NoTokens, false));
        foreach (var token in detail.Tokens)
        {
            KitButton? revoke = null;
            // Only valid tokens get a revoke button; other rows pass null and Row adds no action.
            if (token.State == ScriptTokenState.Valid)
            {
                revoke = new KitButton(ButtonKind.Danger, () => L.Admin.Staff.Revoke) { Name = "Revoke", Small = true, Disabled = busy };
                revoke.Pressed += () => _staff.RevokeTokenAsync(token.Id);
                RevokeButtons[token.Id] = revoke;
            }
            // The token name with its scopes joined by ", ", then " · " and the state text.
            _content.AddChild(Row($"Token {token.Id:N}", () => UiText.Verbatim(_shell.Text(L.Admin.Staff.Token(token.Name, string.Join(", ", token.Scopes))) + " · " + _shell.Text(TokenState(token))), revoke));
        }
    }
    void OpenChangeRole(StaffMember member)
    {
        var to = RoleOf(NewRole!);
        // Picking the current role opens nothing.
        if (to == member.Role) return;
        var from = RoleText(member.Role);
        var toName = RoleText(to);
        OpenForm(
            new HeavyAction(true, member.Email, true, false),
            () => L.Admin.Staff.ChangeRoleTitle,
            () => L.Admin.Staff.ChangeRoleEffect(member.Email, from, toName),
            () => L.Admin.Staff.ChangeRoleAction(member.Email, toName),
            (request, cancel) => _staff.ChangeRoleAsync(member.Id, to, request, cancel));
    }
    /// <summary>
    /// Label expands to fill the row and pushes the optional action to the end.
    /// </summary>
    static HBoxContainer Row(string name, Func<UiText> text, Control? action)
    {
        var row = new HBoxContainer { Name = name, ThemeTypeVariation = Variations.GapSm };
        var label = KitText.Make(TextStyle.Body, text, false);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(label);
        if (action is not null) row.AddChild(action);
        return row;
    }
    string RoleText(StaffRole role) => _shell.Text(AdminTexts.Role(role));
    /// <summary>
    /// Any status other than Invited or Active shows the deactivated text.
    /// </summary>
    static Msg StatusText(StaffStatus status) => status switch
    {
        StaffStatus.Invited => L.Admin.Staff.Status.Invited,
        StaffStatus.Active => L.Admin.Staff.Status.Active,
        _ => L.Admin.Staff.Status.Deactivated
    };
    /// <summary>
    /// Valid shows its expiry; any state other than Valid or Expired shows the revoked text.
    /// </summary>
    static Msg TokenState(StaffToken token) => token.State switch
    {
        ScriptTokenState.Valid => L.Admin.Staff.TokenState.Valid(token.ExpiresAt),
        ScriptTokenState.Expired => L.Admin.Staff.TokenState.Expired,
        _ => L.Admin.Staff.TokenState.Revoked
    };
}
