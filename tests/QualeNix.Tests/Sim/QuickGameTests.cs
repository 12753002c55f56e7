using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;
using Xunit;

namespace QualeNix.Tests.Sim;

/// <summary>«Partido rápido» como lo arma QuickGameScreen.Play: una liga nueva, el estadio elegido y
/// DOS JUGADORES en el mismo equipo.</summary>
public class QuickGameTests
{
    [Fact]
    public void Hot_seat_quick_game_is_played_to_its_end_in_the_chosen_park()
    {
        const int year = 2025;
        var rng = new Rng(606);
        var league = LeagueGenerator.Create(rng, year);
        Team Find(string abbr) => league.Teams.First(t => t.Abbr == abbr);
        Team vis = Find("SCU"), loc = Find("IND"), park = Find("PRI");
        var g = new ScheduledGame { Id = 900001, Jornada = 0, HomeId = loc.Id, AwayId = vis.Id, Phase = GamePhase.Regular };
        var live = new LiveGame(league, rng, SimEnvironment.From(league), g, 1,
            new[] { vis.Id, loc.Id }, null, year, parkOverride: park.Abbr);

        int plays = 0;
        for (int i = 0; i < 3000 && live.Current is { } r; i++)
        {
            if (r.Play is { } fp)
            {
                // La jugada corre en el estadio elegido, no en el del local.
                Assert.Equal(park.Abbr, fp.Setup!.Geo.Abbr);
                plays++;
                for (int s = 0; s < FieldPlay.MaxPlaySteps && !fp.Done; s++) fp.Step();
                live.Submit();
                continue;
            }
            // Los dos dugouts son humanos: uno lanza y el otro batea.
            Assert.True(r.UserBatting && r.UserPitching);
            Assert.Equal(r.Bottom ? 2 : 1, live.HotSeatPlayer(r.Offense.Id));
            live.Throw(new PitchCall(ArcadeDuel.FirstLegalType(r.Pitcher, r.Streak), 0.05, ArcadeDuel.NoMeter, 0));
            live.Resolve(SwingInput.Press(0));
            live.Submit();
        }

        Assert.True(live.Finished);
        Assert.True(plays > 0);
        var res = live.Result!;
        Assert.Equal((900001, loc.Id, vis.Id), (res.GameId, res.Home.TeamId, res.Away.TeamId));
        Assert.True(res.Innings >= 9);
        Assert.NotEqual(res.Home.Runs, res.Away.Runs);
        Assert.Equal(res.Home.Runs, res.Home.LineScore.Sum());
        Assert.Equal(res.Away.Runs, res.Away.LineScore.Sum());
    }
}
