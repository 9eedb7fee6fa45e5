using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>
/// Adapter: <see cref="IAdminHomeGateway"/> over the mounted <c>/v1/admin/home</c> route.
/// Enum discriminators cross by name: the server's <c>AdminHomeBlock</c> /
/// <c>AdminHomeItemState</c> values are parsed by name into the client's
/// <see cref="AdminHomeBlock"/> / <see cref="AdminHomeItemState"/>; items with an unset block or
/// state are skipped.
/// </summary>
public sealed class HttpAdminHomeGateway : IAdminHomeGateway {

    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminHomeGateway(ApiPipeline pipeline, ApiCaller caller) {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        _client = new AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <inheritdoc/>
    public async Task<AdminHomeSnapshot> HomeAsync(CancellationToken cancel) {
        var home = await _caller.CallAsync(
            token => _client.AdminHomeHomeAsync(token), cancel).ConfigureAwait(false);
        var items = new List<AdminHomeItem>();
        // Items with a None block or state are dropped before parsing. Enum.Parse throws on any
        // other name the client enums lack, and that fails the whole snapshot.
        items.AddRange(home.Items
            .Where(item => item.Block != AdminHomeDtoBlock.None
                && item.State != AdminHomeItemDtoState.None)
            .Select(item => new AdminHomeItem(
                item.Kind,
                Enum.Parse<AdminHomeBlock>(item.Block.ToString()),
                item.Permission,
                Enum.Parse<AdminHomeItemState>(item.State.ToString()),
                item.Attention,
                item.Count,
                item.Text,
                item.At,
                item.Refusal)));
        // Any rule other than TwoPeople, including an unset one, falls back to
        // OnePerson.
        return new AdminHomeSnapshot(
            items,
            home.HeavyActionRule == AdminHomeDtoHeavyActionRule.TwoPeople
                ? HeavyActionRule.TwoPeople : HeavyActionRule.OnePerson,
            home.ReadAt);
    }
}
