/*
 * Asserts on the snapshots that SeasonFixture takes while it carries one saved career through two
 * seasons: the first day and the All-Star stop, the end of the regular season and the playoffs,
 * the offseason's Hall of Fame vote and history queries, the draft and the second season's loop.
 * The fixture is built once for the class, so these tests only read its fields and queries.
 */
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using Xunit;

namespace QualeNix.Tests.Season;

/// <summary>Los trabajos de una temporada sobre la carrera compartida de <see cref="SeasonFixture"/>.</summary>
public sealed class SeasonJobTests(SeasonFixture f) : IClassFixture<SeasonFixture>
{
    [Fact]
    public void Days_run_to_the_all_star_break_and_its_game_is_played()
    {
        // One jornada plays 8 games, pairing off the 16 teams, and moves the jornada from 1 to 2.
        Assert.Equal(8, f.DayOneResults);
        Assert.Equal(2, f.JornadaAfterDayOne);
        Assert.Equal(RunStop.AllStar, f.AllStarStop);
        // The run stops after jornada AllStar.AfterJornada, so the counter already points at the
        // next one.
        Assert.Equal(AllStar.AfterJornada + 1, f.JornadaAtAllStar);
        foreach (var roster in new[] { f.AllStar.Occidente, f.AllStar.Oriente })
        {
            // Each zone's roster holds RosterSize distinct players, with 9 Titular picks and the
            // configured counts of Abridor and Relevista, all from teams of that zone.
            Assert.Equal(AllStar.RosterSize, roster.Picks.Select(p => p.PlayerId).Distinct().Count());
            Assert.Equal(9, roster.Of(AllStarRole.Titular).Count());
            Assert.Equal(AllStar.Starters, roster.Of(AllStarRole.Abridor).Count());
            Assert.Equal(AllStar.Relievers, roster.Of(AllStarRole.Relevista).Count());
            Assert.All(roster.Picks, p => Assert.Equal(roster.Zone, f.C.League.Team(p.TeamId).Zone));
        }
        Assert.Same(f.AllStarResult, f.AllStar.Result);
        Assert.NotNull(f.AllStar.PickOf(f.AllStarResult.MvpId!.Value));
    }

    [Fact]
    public void Regular_season_ends_with_90_games_a_team_and_final_award_races()
    {
        Assert.Equal(SeasonPhase.Playoffs, f.PhaseAfterRegular);
        // 8 games a jornada over 90 jornadas make 720 regular-season games and 90 decisions per
        // team.
        Assert.Equal(720, f.RegularGames);
        Assert.All(f.RegularStandings, r => Assert.Equal(90, r.W + r.L));
        Assert.True(f.Races.Final);
        Assert.Equal(AwardScoring.Races, f.Races.Races.Select(r => r.Kind));
        // The outfield Bate de Plata race has three winners; the MVP leader shows "—" as its gap,
        // and scores never rise down the list.
        Assert.Equal(3, f.Races.Get(RaceKind.BateOF)!.Top.Count(e => e.Winning));
        Assert.All(f.Races.Races, r => Assert.True(r.Top.Count > 0, r.Name));
        // Los mayores ordenan de mayor a menor y el líder no lleva distancia.
        var mvp = f.Races.Get(RaceKind.Mvp)!;
        Assert.Equal("—", mvp.Leader!.GapText);
        Assert.True(mvp.Top.Zip(mvp.Top.Skip(1)).All(x => x.First.Score >= x.Second.Score));
    }

    [Fact]
    public void Playoffs_crown_a_champion_and_the_summary_hands_out_every_award()
    {
        Assert.Equal(SeasonPhase.Offseason, f.PhaseAfterPlayoffs);
        // There are seven series with a single final in round 3, and the champion reached
        // WinsNeeded wins in that final.
        Assert.Equal(7, f.Series.Count);
        var final = Assert.Single(f.Series, s => s.Round == 3);
        Assert.Equal(final.WinnerId, f.Champion);
        Assert.Equal(PlayoffSeries.WinsNeeded, Math.Max(final.HighWins, final.LowWins));
        Assert.Equal(f.Champion, f.Summary.ChampionId);
        foreach (var k in AwardScoring.Races)
            Assert.Equal(AwardScoring.Winners(k), f.Summary.Awards.Count(a => a.Name == AwardNames.Of(k)));
        Assert.Contains(f.Summary.Awards, a => a.Name == "Líder en jonrones");
        Assert.Contains(f.Summary.Awards, a => a.Name == "Líder en PCL");
        Assert.NotNull(f.Summary.AllStar);
    }

    [Fact]
    public void Offseason_votes_the_hall_of_fame_and_the_history_reads_it_back()
    {
        Assert.Equal(SeasonPhase.Draft, f.PhaseAfterOffseason);
        var q = f.Store.History;
        // The fixture retired its first-season MVP with a ballot in FirstSeason + 1, so that class
        // has one vote, and the veteran is either inducted or listed among the near misses.
        var vote = Assert.Single(q.HallOfFameVotes(), v => v.ClassSeason == f.FirstSeason + 1);
        Assert.True(vote.Ballots >= 1);
        var inducted = q.HallOfFameClass(f.FirstSeason + 1).Any(e => e.PlayerId == f.Candidate);
        Assert.True(inducted || vote.NearMisses.Any(n => n.PlayerId == f.Candidate));
        // El ranking de por vida se guarda en el receso y se lee por jugador.
        var hr = q.CareerBattingLeaders("HR", 1).Single();
        Assert.Contains(q.SavedRanks(hr.PlayerId), r => r.Stat == "HR" && !r.Pitching);
        Assert.True(q.LeagueContexts()[f.FirstSeason].Era > 0);

        int me = f.C.State.UserTeamId;
        var seasons = f.C.TeamSeasons(me);
        // Two finished seasons of 90 games each, and the team summary adds up their wins and
        // titles.
        Assert.Equal(new[] { f.FirstSeason, f.FirstSeason + 1 }, seasons.Select(s => s.Season));
        Assert.All(seasons, s => Assert.Equal(90, s.W + s.L));
        var sum = q.TeamSummary(me);
        Assert.Equal(seasons.Sum(s => s.W), sum.W);
        Assert.Equal(seasons.Count(s => s.Champion), sum.Titles);
        Assert.Equal(7, q.SeasonSeries(f.FirstSeason).Count);
        var h2h = q.HeadToHead(me);
        // Head-to-head has 15 rows, one per other team of the 16, with 2 × 90 = 180 decisions in
        // total.
        Assert.Equal(15, h2h.Count);
        Assert.Equal(180, h2h.Sum(h => h.W + h.L));
        var (win, loss) = q.LongestStreaks(me, true);
        Assert.True(win!.Wins && win.Length >= 1 && !loss!.Wins);
        var mvp = f.Summary.Awards.First(a => a.Name == AwardNames.Mvp);
        Assert.Contains(f.C.PlayerTimeline(mvp.PlayerId), e => e.Kind == PlayerEventKind.Award && e.Season == f.FirstSeason);
    }

    [Fact]
    public void Draft_runs_to_its_end_and_the_next_season_starts()
    {
        // Three rounds for 16 teams make 48 picks, numbered 1 to 48 in the draft history, and the
        // trim leaves the user no Sub-23 excess.
        Assert.Equal(16 * 3, f.DraftPicks);
        Assert.Equal(SeasonPhase.Preseason, f.PhaseAfterDraft);
        Assert.Equal(0, f.Sub23AfterTrim);
        var draft = f.C.DraftHistory(f.FirstSeason + 1);
        Assert.Equal(16 * 3, draft.Count);
        Assert.Equal(Enumerable.Range(1, 48), draft.Select(d => d.Pick.Number).Order());
        Assert.Equal(SeasonPhase.Regular, f.PhaseAtSecondStart);
        Assert.Equal(720, f.ScheduleOfSecond);
    }

    [Fact]
    public void Sim_seasons_loop_saves_both_seasons()
    {
        Assert.All(f.Champions, c => Assert.NotNull(c));
        // Both seasons leave a summary in the store and a champion, and the career ends in the
        // preseason two seasons after the first.
        Assert.Equal(2, f.Store.SeasonSummaries().Count);
        Assert.Single(f.Store.CareerBattingLeaders("HR", 1));
        Assert.Equal(SeasonPhase.Preseason, f.C.State.Phase);
        Assert.Equal(f.FirstSeason + 2, f.C.State.SeasonNumber);
        // Lo guardado vuelve entero.
        var back = SqliteCareerStore.Load(f.Path);
        try
        {
            Assert.Equal(f.C.State.SeasonNumber, back.State.SeasonNumber);
            Assert.Equal(f.C.League.Players.Count, back.League.Players.Count);
        }
        finally { back.Store.Dispose(); }
    }
}
