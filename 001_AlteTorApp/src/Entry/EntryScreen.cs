namespace AlteTor.App.Entry;

/// <summary>The public pages a baked-in sign-in link can land on.</summary>
public enum SitePage { News, Roadmap, Terms, Privacy }
