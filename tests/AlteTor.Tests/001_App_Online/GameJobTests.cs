/*
 * Runs the client's online jobs against a game server started in the same process, covering
 * premium gating, production planning and game-data loading end to end. Each test gets its own
 * server and an OnlineApp bound to it, made in the constructor and disposed app first. Tests drive
 * async work through _app.Run and wait on observed client state with _app.Until. Server behaviour
 * is changed by writing to _server.State, and the test then watches the client's state follow.
 */
using System.Text;
using System.Text.Json.Nodes;
using AlteTor.Api.Planner;
using AlteTor.Api.Premium;
using AlteTor.App.GameData;
using AlteTor.App.Planner;
using AlteTor.App.Premium;
using AlteTor.Contracts.Api;
using AlteTor.Realtime;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.App.Online;

public sealed class GameJobTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, so test classes running side by side do not
    /// collide.
    /// </summary>
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");
    private readonly OnlineApp _app;

    public GameJobTests() => _app = new OnlineApp(_server);

    public void Dispose()
    {
        // The app is disposed before the server it talks to.
        _app.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task An_unpaid_account_is_gated_until_premium_changes_over_realtime()
    {
        await _app.EnrolledAsync("eli@example.org");
        var (online, premium) = (_app.Online, _app.Premium);

        // A freshly enrolled account opens on the free plan, so the premium-only gate starts
        // disabled.
        await _app.Run(premium.OpenAsync());
        Assert.Equal(PremiumPlan.Free, premium.View.Value.Status!.Plan);
        Assert.False(PlanGate.PremiumOnly(premium.Badge.Value!.Plan).Enabled);

        // The grant reaches the client as a realtime push, so the channel must be connected before
        // the server's state changes.
        await _app.Until(() => online.Realtime.Status.Value == RealtimeStatus.Connected);
        // The client holds the account id as a string, while the server's state takes a Guid.
        _server.State.GrantPremium(Guid.Parse(online.Session.Account.Value!.Id), 30);
        await _app.Until(() => premium.Badge.Value?.Plan == PremiumPlan.Premium);
        Assert.True(PlanGate.PremiumOnly(premium.Badge.Value!.Plan).Enabled);
    }

    [Fact]
    public async Task Plans_a_product_switches_its_route_and_retries_after_a_failure()
    {
        var planner = _app.Planner;
        // Plans 10 iron per hour.
        await _app.Run(planner.PlanAsync(new PlannerForm("iron", 10, PlanPeriod.Hour, null)));
        var first = planner.State.Value.Plan!.Root;
        Assert.Equal(PlannerLoad.Ready, planner.State.Value.Load);
        // Single demands exactly one route other than the chosen recipe, so iron must have two
        // routes in the server's data.
        var other = first.Routes.Single(route => route != first.Recipe);

        await _app.Run(planner.SwitchRouteAsync("iron", other));
        Assert.Equal(other, planner.State.Value.Plan!.Root.Recipe);

        // A required client version makes the next plan request fail; clearing it afterwards lets
        // the retry through.
        _server.State.RequiredClientVersion = "9.0.0";
        await _app.Run(planner.PlanAsync(new PlannerForm("iron", 20, PlanPeriod.Hour, null)));
        Assert.Equal(PlannerLoad.Failed, planner.State.Value.Load);
        _server.State.RequiredClientVersion = null;
        await _app.Run(planner.RetryAsync());
        // The retry reruns the failed request for 20, and the route switched to earlier survives
        // both the failure and the new quantity.
        Assert.Equal((PlannerLoad.Ready, other, 20.0), (planner.State.Value.Load, planner.State.Value.Plan!.Root.Recipe, planner.State.Value.Plan.Qty));
    }

    [Fact]
    public async Task Game_data_is_fetched_cached_refreshed_by_its_version_event_and_searched()
    {
        await _app.EnrolledAsync("gus@example.org");
        var (online, store) = (_app.Online, _app.GameData);
        // Where AppHost keeps the game data it has read.
        var cache = new GameDataFileCache(Path.Combine(_app.Root, "game-data"));

        // Opening the catalog fetches the bundle and stores it in the file cache under its version
        // hash.
        await _app.Run(store.OpenCatalogAsync());
        var seed = store.Catalog.Value;
        Assert.Equal(GameDataLoad.Ready, seed.Load);
        Assert.NotNull(cache.Load(seed.Version!.Hash));
        // The index answers a search on a localized name, finding the beam item.
        Assert.Equal(["beam"], CatalogSearch.Find(seed.Index!, "viga").Items.Select(item => item.Id));

        await _app.Until(() => online.Realtime.Status.Value == RealtimeStatus.Connected);
        string hash;
        // The server's state is shared with its request handling, so edits are made under its Gate
        // lock.
        lock (_server.State.Gate)
        {
            // Copies the current bundle's JSON and appends one item, so the new bundle hashes
            // differently.
            var catalog = JsonNode.Parse(_server.State.GameDataBundles[seed.Version.Hash].GetRawText())!;
            catalog["items"]!["items"]!.AsArray().Add(JsonNode.Parse(
                """{ "id": "rail", "name": { "en": "Rail", "ptBR": "Trilho" }, "kind": "part", "storage": "general", "unit": "unit", "massT": 0.5, "volumeM3": 0.1 }"""));
            // AddBundle returns the hash the new bundle is stored under; making it current is the
            // change the client must notice.
            hash = _server.State.AddBundle(Encoding.UTF8.GetBytes(catalog.ToJsonString()));
            _server.State.CurrentGameData = new GameDataVersionDto { Hash = hash, Source = GameDataSource.Published, ActivatedUt = 1 };
        }
        // Waits for the version event to make the store reload at the new hash.
        await _app.Until(() => store.Catalog.Value.Version?.Hash == hash);
        Assert.Equal(["rail"], CatalogSearch.Find(store.Catalog.Value.Index!, "trilho").Items.Select(item => item.Id));
        // The refreshed bundle is cached as well, under its own hash.
        Assert.NotNull(cache.Load(hash));
    }
}
