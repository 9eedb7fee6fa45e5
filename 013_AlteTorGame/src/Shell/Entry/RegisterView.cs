/*
 * Builds the account sign-up screen and sends its data through the shared entry flow. Compose lays
 * out the fields with their rules, ties the access code field's visibility to Flow.AccessCodeAsked
 * through a reactive effect, and keeps the legal links in step with the locale. Shown refills the
 * e-mail, empties the password and asks the server again whether a code is needed. SendAsync
 * submits the form and moves focus to the field that a known server error points at.
 */
using System.Threading.Tasks;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Entry;

/// <summary>Ekran konta: e-mail, hasło, opcjonalny kod, regulamin i wiek.</summary>
public partial class RegisterView : EntryView
{
    public KitTextInput Email { get; private set; } = null!;
    public KitPasswordInput Password { get; private set; } = null!;
    public KitTextInput AccessCode { get; private set; } = null!;
    public KitFormField AccessCodeField { get; private set; } = null!;
    public KitCheckbox Terms { get; private set; } = null!;
    public KitLink TermsLink { get; private set; } = null!;
    public KitLink PrivacyLink { get; private set; } = null!;
    public KitButton SubmitButton { get; private set; } = null!;

    /// <summary>Efekt pilnujący widoczności pola kodu.</summary>
    private Effect _follow = null!;

    public override void Shown()
    {
        base.Shown();
        // The e-mail comes from the shared flow, so an address typed on another entry screen shows
        // up here, while the password always starts empty.
        Email.Text = Flow.Email.Value;
        Password.Text = "";
        // Serwer sam mówi, czy założenie konta w ogóle wymaga kodu.
        Flow.CheckAccessCodeAsync();
    }

    protected override void Compose()
    {
        Title(() => L.Auth.Register.Title);
        Line(() => L.Auth.Register.Subtitle, TextStyle.Label);

        AlertSlot();
        // The button is created before the form because KitForm takes it, but it is added as a
        // child only further down.
        SubmitButton = Submit(() => L.Auth.Register.Submit);
        Form = new KitForm(SubmitButton, SendAsync);
        Email = EmailInput();
        Field(() => L.Auth.Email, Email, EntryRules.Email);
        Password = new KitPasswordInput { Name = nameof(Password) };
        Field(() => L.Auth.Password, Password, EntryRules.Password, () => EntryRules.PasswordHint);
        // Kod sprawdzany jest tylko wtedy, gdy serwer go żąda.
        AccessCode = new KitTextInput { Name = nameof(AccessCode) };
        // Field returns the wrapping form field, which is kept so Sync can toggle the whole field
        // and not only the input.
        AccessCodeField = Field(() => L.Auth.AccessCode, AccessCode,
            code => Flow.AccessCodeAsked.Value ? EntryRules.AccessCode(code) : null,
            () => L.Auth.Register.AccessCodeHint);
        AccessCodeField.Name = nameof(AccessCodeField);
        // The effect is created when the node is bound and disposed when it is unbound, and it
        // re-runs Sync as the flag it reads changes.
        NodeBindings.Bind(this, () => _follow = Layer.Reactor.Effect(Sync), () =>
        {
            _follow?.Dispose();
            _follow = null;
        });

        // The minimum width is the layer's inner width, so word-smart wrapping breaks the long
        // terms text there instead of widening the layout.
        Terms = new KitCheckbox(() => L.Auth.Register.AcceptTerms)
        {
            Name = nameof(Terms),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(Layer.InnerWidth, 0)
        };
        Field(() => L.Auth.Register.AcceptTerms, Terms, EntryRules.Terms);

        TermsLink = new KitLink(() => L.Auth.Register.TermsLink, TermsUrl()) { Name = "TermsOfUse" };
        PrivacyLink = new KitLink(() => L.Auth.Register.PrivacyLink, PrivacyUrl()) { Name = "PrivacyPolicy" };
        Links(TermsLink, PrivacyLink);
        // Adres zależy od języka interfejsu: po jego zmianie zostałby stary, więc odświeża go UI.
        this.BindLocale(_ =>
        {
            TermsLink.Url = TermsUrl();
            PrivacyLink.Url = PrivacyUrl();
        });

        var note = Line(() => L.Auth.Register.AgeNote, TextStyle.Label);
        note.Name = "AgeNote";
        note.ThemeTypeVariation = Variations.TextHint;

        // The button is added only now, after the terms, links and age note, so it follows them in
        // the child order.
        AddChild(SubmitButton);
        Footer(() => L.Auth.Register.HaveAccount,
            new KitLink(() => L.Auth.Register.Login, action: () => Flow.Show(EntryScreen.SignIn))
            { Name = "SignIn" });
    }

    /// <summary>Pole kodu dostępu widać tylko wtedy, gdy serwer go żąda.</summary>
    private void Sync()
    {
        AccessCodeField.Visible = Flow.AccessCodeAsked.Value;
    }

    /// <summary>Adres dokumentu w wybranym języku.</summary>
    private string TermsUrl() => SiteLinks.Terms(Layer.Site, Layer.Shell.Localizer.Locale).AbsoluteUri;
    private string PrivacyUrl() => SiteLinks.Privacy(Layer.Site, Layer.Shell.Localizer.Locale).AbsoluteUri;

    private Task SendAsync()
    {
        return AnswerAsync(() => Flow.RegisterAsync(Email.Text, Password.Value, AccessCode.Text),
            error =>
            {
                // Only these two server codes point at a field. For example,
                // AUTH_EMAIL_ALREADY_REGISTERED selects the e-mail so it can be retyped, while any
                // other code leaves focus where it is.
                var bad = error.Code switch
                {
                    "AUTH_INVALID_ACCESS_CODE" => AccessCode,
                    "AUTH_EMAIL_ALREADY_REGISTERED" => Email,
                    _ => null
                };
                // Re-reading the flag first shows the code field if it has become required, before
                // that field may take focus.
                Sync();
                bad?.GrabFocus();
                bad?.SelectAll();
            });
    }
}
