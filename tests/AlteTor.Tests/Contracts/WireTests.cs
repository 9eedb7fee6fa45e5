using System.Text.Json;
using AlteTor.Contracts.Api;
using Xunit;

namespace AlteTor.Tests.Contracts;

public sealed class WireTests
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new TolerantEnumConverter<PlanLimited>() } };

    [Fact]
    public void An_enum_goes_by_its_wire_name_an_alias_reads_and_an_unknown_name_falls_to_no_member()
    {
        Assert.Equal("\"productive_buildings\"", JsonSerializer.Serialize(PlanLimited.ProductiveBuildings, Options));
        Assert.Equal("x86_64", TolerantEnumConverter<ClientReportRequestDtoArch>.WireName(ClientReportRequestDtoArch.X86_64));
        Assert.Equal(PlanLimited.OpenOrders, JsonSerializer.Deserialize<PlanLimited>("\"open_orders\"", Options));
        Assert.False(Enum.IsDefined(JsonSerializer.Deserialize<PlanLimited>("\"warehouses\"", Options)));
    }
}
