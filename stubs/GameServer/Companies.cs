// A stand-in for the game's backend: the player's company, its name checks (the same name rules the
// client uses) and the founding, which a repeated idempotency key answers with the company it founded.
using AlteTor.Contracts.Api;
using AlteTor.Core.Names;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>Founded companies by their owner's account.</summary>
    public Dictionary<Guid, CompanyDto> Companies { get; } = [];

    /// <summary>Name keys and tickers freed by a removal, and when they may be taken again.</summary>
    public Dictionary<string, DateTimeOffset> ReservedNames { get; } = new(StringComparer.Ordinal);

    /// <summary>The company each account's idempotency key founded.</summary>
    internal Dictionary<(Guid Account, string Key), Guid> Foundings { get; } = [];

    /// <summary>How one name or ticker stands: its issues, or another company holding its key, or its reservation.</summary>
    internal FieldAvailabilityDto Availability(string key, IReadOnlyList<NameIssue> issues, Func<CompanyDto, string> keyOf) =>
        issues.Count > 0
            ? new() { Status = FieldAvailabilityDtoStatus.Invalid, Issues = [.. issues.Select(CompanyNames.WireName)] }
            : Companies.Values.Any(company => keyOf(company) == key)
                ? new() { Status = FieldAvailabilityDtoStatus.Taken }
                : ReservedNames.TryGetValue(key, out var freeAt) && freeAt > Now
                    ? new() { Status = FieldAvailabilityDtoStatus.Reserved, FreeAt = freeAt }
                    : new() { Status = FieldAvailabilityDtoStatus.Available };
}

public sealed partial class GameServerApp
{
    private static void MapCompanies(WebApplication app, GameState state)
    {
        var companies = app.MapGroup("/v1/companies");

        FieldAvailabilityDto NameOf(string name) => state.Availability(
            CompanyNames.CompanyNameKey(name), CompanyNames.NameIssues(name, NameKind.CompanyName),
            company => CompanyNames.CompanyNameKey(company.Name));

        FieldAvailabilityDto TickerOf(string ticker) => state.Availability(
            CompanyNames.NormalizeTicker(ticker), CompanyNames.TickerIssues(CompanyNames.NormalizeTicker(ticker)),
            company => company.Ticker);

        companies.MapGet("/mine", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                return state.Companies.TryGetValue(owner!.Id, out var company)
                    ? Json(company)
                    : Refuse(404, "COMPANY_NOT_FOUND", "This account has founded no company.");
            }
        });

        companies.MapGet("/availability", (string? name, string? ticker, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.Caller(http);
                return refusal ?? Json(new CompanyAvailabilityDto { Name = name is null ? null : NameOf(name), Ticker = ticker is null ? null : TickerOf(ticker) });
            }
        });

        companies.MapPost("/", (CreateCompanyRequestDto body, HttpContext http) =>
        {
            var key = http.Request.Headers["Idempotency-Key"].ToString();
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                if (refusal is not null) return refusal;
                if (key.Length == 0)
                    return Refuse(400, "VALIDATION_FAILED", "A founding carries an Idempotency-Key.");
                if (state.Foundings.TryGetValue((owner!.Id, key), out var founded))
                    return Json(state.Companies.Values.First(company => company.Id == founded));
                if (state.Companies.ContainsKey(owner.Id))
                    return Refuse(409, "COMPANY_ALREADY_EXISTS", "This account already has a company.");

                var name = NameOf(body.Name);
                var ticker = TickerOf(body.Ticker);
                var ceo = CompanyNames.NameIssues(body.CeoName, NameKind.Ceo);
                if (name.Status == FieldAvailabilityDtoStatus.Invalid || ticker.Status == FieldAvailabilityDtoStatus.Invalid || ceo.Count > 0)
                {
                    var fields = new Dictionary<string, string[]>();
                    if (name.Issues is { Count: > 0 }) fields["name"] = [.. name.Issues];
                    if (ticker.Issues is { Count: > 0 }) fields["ticker"] = [.. ticker.Issues];
                    if (ceo.Count > 0) fields["ceoName"] = [.. ceo.Select(CompanyNames.WireName)];
                    return Refuse(400, "COMPANY_NAME_INVALID", "The name does not follow the rules.", ("fields", fields));
                }
                if (name.Status != FieldAvailabilityDtoStatus.Available)
                    return Refuse(409, "COMPANY_NAME_TAKEN", "Another company holds this name.", ("freeAt", name.FreeAt));
                if (ticker.Status != FieldAvailabilityDtoStatus.Available)
                    return Refuse(409, "COMPANY_TICKER_TAKEN", "Another company holds this ticker.", ("freeAt", ticker.FreeAt));

                var company = new CompanyDto
                {
                    Id = Guid.NewGuid(), Name = CompanyNames.NormalizeName(body.Name), Ticker = CompanyNames.NormalizeTicker(body.Ticker),
                    CeoName = CompanyNames.NormalizeName(body.CeoName), Branch = "", CreatedAt = state.Now,
                };
                state.Companies[owner.Id] = company;
                state.Foundings[(owner.Id, key)] = company.Id;
                return Json(company, 201);
            }
        });
    }
}
