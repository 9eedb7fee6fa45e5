/*
 * Builds the account section of settings: an email row that stays masked until the reveal toggle
 * is pressed, five account blocks each attached through one helper, and a sign-out button.
 * ShowEmail refreshes the email display. It runs once during Compose and again through a reactive
 * effect that exists only between bind and unbind. The shared _shown flag drives the masking, the
 * reveal button's icon and label, and the email-change block's AddressShown.
 */
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Settings.Account;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings;

/// <summary>Account: email (masked until revealed), password, email change, two-factor,
/// sessions, sign-out, and deletion.</summary>
public partial class AccountSettings : SettingsSection
{
    /// <summary>
    /// Starts false, so the address is masked until the first press.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Holds the effect created on bind so it can be disposed on unbind; null while unbound.
    /// </summary>
    private Effect _follow;

    public AccountSettings() : base("account") { }

    public Label Email { get; private set; }
    public KitButton Reveal { get; private set; }
    public KitButton SignOut { get; private set; }
    public PasswordBlock Password { get; private set; }
    public EmailBlock ChangeEmail { get; private set; }
    public TwoFactorBlock TwoFactor { get; private set; }
    public SessionsBlock Sessions { get; private set; }
    public DeletionBlock Deletion { get; private set; }

    protected override void Compose()
    {
        var identity = Add("Email", new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass });
        identity.ThemeTypeVariation = Variations.GapXs;
        var label = KitText.Make(TextStyle.Title, () => L.Panels.Settings.Account.Email, false);
        label.Name = "Label";
        identity.AddChild(label);

        var row = new HBoxContainer { Name = "Row", MouseFilter = Control.MouseFilterEnum.Pass };
        row.ThemeTypeVariation = Variations.GapSm;
        Email = new Label
        {
            Name = "Value",
            ThemeTypeVariation = Variations.TextBody,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddChild(Email);
        Reveal = new KitButton(ButtonKind.Ghost, () => _shown ? L.Panels.Settings.Account.Hide : L.Panels.Settings.Account.Show, Icon.Eye)
        {
            Name = "Reveal",
            Small = true,
        };
        // _shown is a plain field, so ShowEmail is called directly to update the row after the
        // flip.
        Reveal.Pressed += () => { _shown = !_shown; ShowEmail(); };
        row.AddChild(Reveal);
        identity.AddChild(row);
        identity.AddChild(Hint("Hint", () => L.Panels.Settings.Account.EmailHint));

        // Each block is added and built through Block, and the returned instance backs the typed
        // property.
        Password = Block(new PasswordBlock(), "Password", () => L.Panels.Settings.Account.Password.Title, () => L.Panels.Settings.Account.Password.Hint);
        ChangeEmail = Block(new EmailBlock(), "ChangeEmail", () => L.Panels.Settings.Account.ChangeEmail.Title, () => L.Panels.Settings.Account.ChangeEmail.Hint);
        TwoFactor = Block(new TwoFactorBlock(), "TwoFactor", () => L.Panels.Settings.Account.TwoFactor.Title, () => L.Panels.Settings.Account.TwoFactor.Hint);
        Sessions = Block(new SessionsBlock(), "Sessions", () => L.Panels.Settings.Account.Sessions.Title, () => L.Panels.Settings.Account.Sessions.Hint);
        Deletion = Block(new DeletionBlock(), "Deletion", () => L.Panels.Settings.Account.Deletion.Title, () => L.Panels.Settings.Account.Deletion.Hint);

        var signout = Add("SignOut", new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass });
        signout.ThemeTypeVariation = Variations.GapXs;
        SignOut = new KitButton(ButtonKind.Secondary, () => L.Panels.Settings.Account.SignOut, Icon.Power)
        {
            Name = "Button",
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        // Puts the button into its loading state before handing off to the shell's sign-out.
        SignOut.Pressed += () => { SignOut.Loading = true; Shell.SignOut(); };
        signout.AddChild(SignOut);
        signout.AddChild(Hint("Hint", () => L.Panels.Settings.Account.SignOutHint));

        // Gives the row its text and ChangeEmail its flag before any bind creates the effect.
        ShowEmail();
        // The first callback creates the effect that re-runs ShowEmail. The second disposes it and
        // clears the field, so a later bind starts fresh.
        this.Bind(() => _follow = Shell.Host.Reactor.Effect(ShowEmail), () => { _follow?.Dispose(); _follow = null; });
    }

    private void ShowEmail()
    {
        // With no account value, the address falls back to an empty string, which is then masked
        // or shown.
        var address = Shell.Host.Online.Session.Account.Value?.Email ?? "";
        Email.Text = _shown ? address : AlteTor.App.Shell.PrivateEmail.Hidden(address);
        Reveal.Glyph = _shown ? Icon.EyeOff : Icon.Eye;
        // Reassigned as a lambda that reads _shown, so the label is evaluated each time it is
        // read.
        Reveal.Label = () => _shown ? L.Panels.Settings.Account.Hide : L.Panels.Settings.Account.Show;
        ChangeEmail.AddressShown = _shown;
    }

    /// <summary>
    /// The generic return keeps the concrete block type for the typed properties.
    /// </summary>
    private T Block<T>(T block, string name, System.Func<UiText> title, System.Func<UiText> hint) where T : AccountBlock
    {
        // AddChild comes before Build, so the block already has its parent when it builds.
        AddChild(block);
        block.Build(Shell, name, title, hint);
        return block;
    }
}
