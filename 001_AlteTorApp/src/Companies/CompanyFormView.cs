using System;
using System.Collections.Generic;
using AlteTor.Api.Companies;
using AlteTor.Core;
using AlteTor.Core.Names;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Companies;

/// <summary>
/// One field's check: its state, the issues found, and when a held value
/// frees up again.
/// </summary>
/// <param name="FreeAt">When the value becomes free again, if known.</param>
public sealed record FieldCheck(
    FieldState State,
    IReadOnlyList<NameIssue> Issues,
    DateTimeOffset? FreeAt = null)
{
    /// <summary>A check that found no issue.</summary>
    public FieldCheck(FieldState State, DateTimeOffset? FreeAt = null)
        : this(State, Array.Empty<NameIssue>(), FreeAt)
    {
    }

    /// <summary>Whether this check keeps the form from sending.</summary>
    public bool Blocks =>
        State is FieldState.Empty or FieldState.Invalid
            or FieldState.Taken or FieldState.Reserved;

    /// <summary>The check of a field nobody has typed into yet.</summary>
    public static FieldCheck Empty { get; } =
        new(FieldState.Empty, Array.Empty<NameIssue>());
}

/// <summary>
/// The founding form's whole state on its own record — the screens pull
/// every fact they paint.
/// </summary>
/// <param name="Founded">Present once the server has founded the company.</param>
public sealed record CompanyFormView(
    string Name,
    string Ticker,
    string CeoName,
    FieldCheck NameCheck,
    FieldCheck TickerCheck,
    FieldCheck CeoCheck,
    bool Sending,
    AppError? Error,
    Company? Founded)
{
    /// <summary>
    /// The check one field's box asks for.
    /// </summary>
    public FieldCheck Check(CompanyField field) => field switch
    {
        CompanyField.Name => NameCheck,
        CompanyField.Ticker => TickerCheck,
        _ => CeoCheck,
    };

    /// <summary>
    /// Whether the founding submit may send.
    /// </summary>
    public bool CanSend =>
        !Sending && Founded is null
            && !NameCheck.Blocks && !TickerCheck.Blocks && !CeoCheck.Blocks;

    /// <summary>The server pauses this player's next move — name the pause.</summary>
    public bool Paused => Error?.Code == "UNIVERSE_PAUSED";

    /// <summary>The form before anything is typed.</summary>
    public static CompanyFormView Blank { get; } = new(
        "", "", "",
        FieldCheck.Empty, FieldCheck.Empty, FieldCheck.Empty,
        false, null, null);
}

/// <summary>
/// What the founding form for one player needs.
/// </summary>
/// <param name="Reactor">
/// The reactor owning every cell this form writes — pass the reactor the UI
/// sweeps, so no entry point couples by making the runner's last instance
/// global.
/// </param>
public sealed record CompanyFormOptions(
    ICompanyGateway Gateway,
    PlayerCompany Company,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time,
    Func<Guid> NewKey)
{
}
