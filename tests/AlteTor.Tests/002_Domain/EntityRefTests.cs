/*
 * Checks that an entity reference prints as kind:id and parses back equal, and that null, partial,
 * extra-colon, spaced, unknown-kind and default-value text is refused.
 */
using AlteTor.Domain;

namespace AlteTor.Tests.Domain;

public sealed class EntityRefTests
{
    [Fact]
    public void A_reference_reads_back_from_its_text_and_text_that_names_no_entity_is_refused()
    {
        var ship = new EntityRef(EntityKind.Ship, "AR-7");
        Assert.Equal("ship:AR-7", ship.ToString());
        Assert.True(EntityRef.TryParse(ship.ToString(), out var read));
        Assert.Equal(ship, read);

        foreach (var text in new[] { null, "ship", ":AR-7", "ship:", "ship:a:b", "ship: a", "planet:AR-7", default(EntityRef).ToString() })
            Assert.False(EntityRef.TryParse(text, out _));
    }
}
