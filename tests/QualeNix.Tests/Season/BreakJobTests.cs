using QualeNix.Awards;
using QualeNix.Models;
using QualeNix.Season;
using Xunit;

namespace QualeNix.Tests.Season;

/// <summary>Lo que el usuario hace y mira a mitad de temporada, sobre la carrera de <see cref="BreakFixture"/>:
/// el Juego de Estrellas en vivo, el calendario y los premios.</summary>
public sealed class BreakJobTests(BreakFixture f) : IClassFixture<BreakFixture>
{
    /// <summary>«Jugar Juego de Estrellas» (AllStarScreen.Play): el duelo en vivo y su cierre.</summary>
    [Fact]
    public void All_star_played_live_closes_the_break_and_leaves_the_season_untouched()
    {
        var c = f.Load();
        int me = c.State.UserTeamId;
        Assert.True(c.AllStarBreak);
        var st = c.CurrentAllStar!;
        int pa = c.Stats.Batting.Values.Sum(l => l.PA);
        var fatigue = st.AllPicks.Select(k => c.League.Player(k.PlayerId).Fatigue).ToList();
        int games = c.State.Schedule.Count(g => g.Played);

        var (duelo, live) = c.StartAllStarLive()!.Value;
        Assert.Equal(c.AllStarSideOf(me), live.UserTeamId);
        Assert.Equal(c.League.Team(st.HostTeamId).Abbr, duelo.ParkAbbr);
        Assert.Equal("El juego no ha terminado.", c.FinishAllStar(live));
        live.SimulateRest(5000);
        Assert.Null(c.FinishAllStar(live));

        var r = st.Result!;
        Assert.True(st.Done && r.PlayedLive);
        Assert.Same(live.Result, r.Box);
        Assert.Equal(live.Result!.Home.Runs + live.Result.Away.Runs, r.OccidenteRuns + r.OrienteRuns);
        Assert.False(c.AllStarBreak);
        Assert.Null(c.StartAllStarLive());
        Assert.Equal("No hay Juego de Estrellas pendiente.", c.FinishAllStar(live));
        Assert.All(st.AllPicks, k => Assert.Contains(c.League.Player(k.PlayerId).Awards,
            a => a.Season == st.Season && a.Name == "Juego de Estrellas"));
        Assert.Contains(c.NewsFor(me), n => n.Title.StartsWith("Juego de Estrellas: "));
        // No cuenta en la temporada: ni estadísticas, ni calendario, ni cansancio de los elegidos.
        Assert.Equal(pa, c.Stats.Batting.Values.Sum(l => l.PA));
        Assert.Equal(games, c.State.Schedule.Count(g => g.Played));
        Assert.Equal(fatigue, st.AllPicks.Select(k => c.League.Player(k.PlayerId).Fatigue));

        // La jornada siguiente se juega sin volver a simular el Juego de Estrellas.
        Assert.Equal(8, c.SimJornada().Count);
        Assert.Same(r, c.CurrentAllStar!.Result);
    }

    /// <summary>Calendario (CalendarData): la mirada a la temporada, la cabeza a cabeza y el bateador
    /// caliente de los últimos cinco juegos, leídos del guardado.</summary>
    [Fact]
    public void Calendar_outlook_reads_the_season_in_progress_from_the_save()
    {
        var c = f.Load(store: true);
        try
        {
            int me = c.State.UserTeamId;
            var games = c.TeamGames(me).ToList();
            var played = games.Where(g => g.Played).ToList();
            Assert.Equal(90, games.Count);
            Assert.Equal(45, played.Count);

            var standings = c.AllStandings();
            var o = SeasonOutlook.Compute(c.State.Schedule, standings, me);
            Assert.Equal((played.Count(g => g.WinnerId == me), played.Count(g => g.WinnerId != me)), (o.W, o.L));
            Assert.Equal((45, 45), (o.Left, o.RivalGames));
            Assert.Equal(90, o.Esperado.W + o.Esperado.L);
            Assert.InRange(o.Esperado.W, o.W, o.W + 45);
            Assert.Equal(o.Rank <= SeasonOutlook.PlayoffSpots, o.InSpot);
            Assert.Same(standings.Single(r => r.Team.Zone == c.UserTeam.Zone && r.Rank == 4), o.Fourth);
            Assert.True(o.InSpot ? o.VsCut >= 0 : o.VsCut <= 0);

            int opp = played[0].HomeId == me ? played[0].AwayId : played[0].HomeId;
            var (w, l) = SeasonOutlook.HeadToHead(c.State.Schedule, me, opp);
            Assert.Equal(played.Count(g => g.Involves(opp)), w + l);

            var lastFive = played.TakeLast(5).Select(g => c.GetResult(g.Id)).ToList();
            Assert.Equal(played.TakeLast(5).Select(g => (g.Id, g.Jornada)), lastFive.Select(r => (r.GameId, r.Jornada)));
            var hot = SeasonOutlook.Hot(c.League, lastFive, me)!.Value;
            Assert.Equal(me, c.League.Player(hot.PlayerId).TeamId);
            Assert.Equal(hot.H, lastFive.Sum(r => (r.Home.TeamId == me ? r.Home : r.Away).Batters
                .Where(b => b.PlayerId == hot.PlayerId).Sum(b => b.Line.H)));
        }
        finally { c.Store.Dispose(); }
    }

    /// <summary>Premios (PremiosScreen): la tabla al corte de la jornada y lo que cambió desde otro corte.</summary>
    [Fact]
    public void Award_races_show_the_top_at_the_cut_and_what_changed_since_an_earlier_one()
    {
        var c = f.Load();
        var races = c.State.Races!;
        Assert.Equal((c.State.SeasonNumber, 45, false), (races.Season, races.Jornada, races.Final));
        Assert.Equal(AwardScoring.Races, races.Races.Select(r => r.Kind));
        foreach (var race in races.Races)
        {
            Assert.InRange(race.Top.Count, 1, AwardRaces.Shown);
            Assert.Equal(Enumerable.Range(1, race.Top.Count), race.Top.Select(e => e.Rank));
            Assert.Equal(race.Top.Select(e => e.Rank <= race.Winners), race.Top.Select(e => e.Winning));
            Assert.All(race.Top, e => Assert.Equal(e.PrevRank is { } p ? p - e.Rank : 0, e.MoveBy));
        }

        // El mismo corte contra el de la J20: el puesto de entonces y quiénes entran o salen del reparto.
        var old = f.RacesAtJ20;
        var standings = c.AllStandings();
        var played = standings.ToDictionary(r => r.Team.Id, r => r.W + r.L);
        var again = AwardRaces.Compute(c.League, c.Stats, races.Season, races.Jornada, standings,
            id => played.GetValueOrDefault(id), old, false);
        foreach (var race in again.Races)
            Assert.All(race.Top, e => Assert.Equal(old.Get(race.Kind)!.Ranking.IndexOf(e.PlayerId) is var i and >= 0 ? i + 1 : null, e.PrevRank));

        var changes = AwardRaces.Changes(old, again);
        Assert.NotEmpty(changes);
        foreach (var race in again.Races)
        {
            var before = old.Get(race.Kind)!.Top.Where(e => e.Winning).Select(e => e.PlayerId).ToHashSet();
            var now = race.Top.Where(e => e.Winning).Select(e => e.PlayerId).ToHashSet();
            var ch = changes.SingleOrDefault(x => x.Kind == race.Kind);
            if (before.SetEquals(now)) { Assert.Null(ch); continue; }
            Assert.Equal(now.Except(before).Order(), ch!.Entered.Select(e => e.PlayerId).Order());
            Assert.Equal(before.Except(now).Order(), ch.Left.Select(e => e.PlayerId).Order());
            Assert.Same(race.Leader, ch.NewLeader);
        }
        // Un corte de otra temporada no se compara.
        Assert.Empty(AwardRaces.Changes(new AwardRaceState { Season = races.Season - 1, Races = old.Races }, again));
    }
}
