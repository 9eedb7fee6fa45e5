using AlteTor.Api.Admin;
using AlteTor.Contracts.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;

namespace AlteTor.App.Admin;

/// <summary>
/// Builds the wiring for admin game-data browsing: the coordinator plus its availability.
/// </summary>
/// <param name="Gateway">The admin game-data gateway.</param>
/// <param name="Admin">The client admin mode, gating operator-only access.</param>
/// <param name="Reactor">The app's reactor for ticks and Run.</param>
/// <param name="Main">The UI-hop seam back to the client's main thread.</param>
/// <param name="NowUt">The server-clock hint: suffixes dates as UT and drives expiry aging.</param>
public sealed record AdminGameDataOptions(
    IAdminGameDataGateway Gateway,
    AdminMode Admin,
    Reactor Reactor,
    IMainThread Main,
    Func<long?> NowUt);

/// <summary>
/// Whether an edited definition may be published, with the refusal explained when it may not.
/// </summary>
/// <param name="Refusal">The refusal message; <c>null</c> when allowed.</param>
/// <param name="FailedValidators">The validator codes that failed; empty when allowed.</param>
public sealed record PublishCheck(Msg? Refusal, IReadOnlyList<string> FailedValidators)
{
    /// <summary>Gets whether the definition may be published.</summary>
    public bool Allowed => Refusal is null;

    /// <summary>
    /// The refusal with the failed validator codes mapped onto their localized names, for display.
    /// </summary>
    /// <param name="text">Resolves a message to the active language's text.</param>
    /// <returns>The explained refusal, or <c>null</c> when allowed.</returns>
    public Msg? Explain(Func<Msg, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // With no failed validators, Refusal passes through unchanged. That is null when allowed,
        // or a refusal that has no validator codes behind it.
        if (FailedValidators.Count == 0)
        {
            return Refusal;
        }

        // A code with no localized name is shown as the raw code, so every failed validator still
        // appears in the list.
        string names = string.Join(
            ", ",
            FailedValidators.Select(validator => AdminGameData.ValidatorName(validator) is { } name ? text(name) : validator));
        // When validators failed, this message replaces Refusal entirely, so Refusal's own text is
        // never shown here.
        return L.Admin.Data.BlockedByValidators(names);
    }
}
