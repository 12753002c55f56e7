/*
 * Checks pure rules without a saved career: the shape of the schedule, how the Bate de Plata spot
 * is chosen and mapped to its race, and the rivalry level thresholds.
 */
using QualeNix.Awards;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Schedule;
using QualeNix.Season;
using QualeNix.Util;
using Xunit;

namespace QualeNix.Tests.Season;

/// <summary>Las reglas en que se apoyan los trabajos de la temporada: calendario, plazas y rivalidades.</summary>
public sealed class SeasonRulesTests
{
    [Fact]
    public void Schedule_is_90_jornadas_of_three_game_series_home_and_away()
    {
        var teams = LeagueGenerator.NewTeams().Teams;
        int next = 500;
        var games = ScheduleBuilder.Build(teams, new Rng(7), ref next);

        Assert.Equal(720, games.Count);
        // Ids are handed out from next in order, so 720 games starting at 500 use 500–1219 and
        // leave next at 1220.
        Assert.Equal(1220, next);
        Assert.Equal(Enumerable.Range(500, 720), games.Select(g => g.Id));
        Assert.All(games, g => Assert.Equal(GamePhase.Regular, g.Phase));
        Assert.Equal(Enumerable.Range(1, 90), games.Select(g => g.Jornada).Distinct().Order());
        // Cada equipo juega una vez por jornada.
        Assert.All(games.GroupBy(g => g.Jornada), day =>
            Assert.Equal(16, day.SelectMany(g => new[] { g.HomeId, g.AwayId }).Distinct().Count()));
        // Cada serie son tres jornadas seguidas con el mismo anfitrión.
        Assert.All(games.GroupBy(g => ((g.Jornada - 1) / 3, g.HomeId, g.AwayId)), s => Assert.Equal(3, s.Count()));
        // Cada pareja se ve en dos series, una en cada casa.
        Assert.All(games.GroupBy(g => (g.HomeId, g.AwayId)), p => Assert.Equal(3, p.Count()));
        // 16 × 15 = 240 ordered home–away pairs with 3 games each give the 720 games; 16 teams a
        // jornada make 8 games over 90 jornadas.
        Assert.Equal(16 * 15, games.Select(g => (g.HomeId, g.AwayId)).Distinct().Count());
    }

    [Fact]
    public void Bate_de_plata_spot_folds_the_outfield_and_maps_to_its_race()
    {
        var p = new Player { Position = Position.B1 };
        // LF 20 and CF 15 fold into OF for 35, beating B1's 30. With the player at B1, a 30–30 tie
        // between RF and B1 gives B1, and a pitcher-only map or an empty one gives no spot.
        Assert.Equal(Spot.OF, BateDePlata.Pick(new() { [Position.LF] = 20, [Position.CF] = 15, [Position.B1] = 30 }, p));
        Assert.Equal(Spot.B1, BateDePlata.Pick(new() { [Position.RF] = 30, [Position.B1] = 30 }, p));
        Assert.Null(BateDePlata.Pick(new() { [Position.P] = 12 }, p));
        Assert.Null(BateDePlata.Pick(new(), p));

        Assert.Equal(BateDePlata.Spots.Length, AwardScoring.Races.Count(k => (int)k >= 4));
        // Every spot maps to a race and back to the same spot.
        Assert.All(BateDePlata.Spots, s => Assert.Equal(s, BateDePlata.SpotOf(BateDePlata.RaceOf(s))));
        Assert.Equal("Bate de Plata · Campo corto", AwardNames.Of(BateDePlata.RaceOf(Spot.SS)));
        Assert.Equal(3, AwardScoring.Winners(RaceKind.BateOF));
        Assert.Equal(1, AwardScoring.Winners(RaceKind.Mvp));
    }

    [Fact]
    public void Rivalry_levels_rise_in_order_and_press_from_encendida()
    {
        Assert.Equal(new[] { RivalryLevel.Cordial, RivalryLevel.Tensa, RivalryLevel.Encendida, RivalryLevel.Clasico },
            new[] { 10.0, 30, 60, 90 }.Select(Rivalries.LevelOf));
        // LevelOf(49) does not press and LevelOf(50) does, so pressure starts at 50, below the 60
        // that already reads Encendida.
        Assert.False(Rivalries.Pressure(Rivalries.LevelOf(49)));
        Assert.True(Rivalries.Pressure(Rivalries.LevelOf(50)));
        Assert.True(Rivalries.Pressure(RivalryLevel.Clasico));
    }
}
