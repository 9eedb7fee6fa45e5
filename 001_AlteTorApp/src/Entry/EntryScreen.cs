namespace AlteTor.App.Entry;

/// <summary>
/// Boot is the zero value, so an unset screen means startup, not sign-in.
/// </summary>
public enum EntryScreen
{
    Boot,
    SignIn,
    Register,
    VerifyEmail,
    ForgotPassword,
    ResetPassword,
    TwoFactorCode,
    TwoFactorEnrol,
    SignedIn,
}

/// <summary>The public pages a baked-in sign-in link can land on.</summary>
public enum SitePage { News, Roadmap, Terms, Privacy }
