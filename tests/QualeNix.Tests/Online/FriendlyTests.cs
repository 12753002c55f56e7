using System.Text.Json;
using QualeNix.Generation;
using QualeNix.Online;
using QualeNix.Util;
using Xunit;

namespace QualeNix.Tests.Online;

/// <summary>El comienzo de un amistoso como lo llevan el servidor y el cliente.</summary>
public class FriendlyTests
{
    [Fact]
    public void Friendly_start_rebuilds_the_same_rosters_on_the_client()
    {
        // Lo que manda el servidor (FriendlyStart) ...
        const ulong seed = 0x7FFF_FFFF_FFFF_F00Dul;
        const int year = 2025;
        var server = LeagueGenerator.Create(new Rng(seed), year);
        int home = server.Teams.First(t => t.Abbr == "MTZ").Id, away = server.Teams.First(t => t.Abbr == "IND").Id;
        var sent = new FriendlyStartDto(Guid.NewGuid(), Guid.NewGuid(), seed, year, RosterHash.Of(server, away, home),
            "MTZ", "noche", home, away, "MTZ", "IND", Guid.NewGuid(), Guid.NewGuid(), "a", "b");

        // ... por el hub (las mismas opciones JSON a los dos lados) y lo que rehace el cliente
        // al recibirlo (Main.OnFriendlyStart): la misma liga y la misma huella.
        var got = JsonSerializer.Deserialize<FriendlyStartDto>(JsonSerializer.Serialize(sent, LiveJson.Options), LiveJson.Options)!;
        Assert.Equal(sent, got);
        var client = LeagueGenerator.Create(new Rng(got.Seed), got.Year);
        Assert.Equal(got.RosterHash, RosterHash.Of(client, got.AwayId, got.HomeId));
    }
}
