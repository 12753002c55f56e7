using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;
using Xunit;

namespace QualeNix.Tests.Sim;

/// <summary>El juego en vivo y el simulado, como los arranca el partido rápido y la temporada.</summary>
public class GameTests
{
    private const int Year = 2026;

    private static (League League, ScheduledGame Game) NewGame(ulong seed)
    {
        var league = LeagueGenerator.Create(new Rng(seed), Year);
        var g = new ScheduledGame
        {
            Id = 900001, Jornada = 0, HomeId = league.Teams[0].Id, AwayId = league.Teams[1].Id,
            Phase = GamePhase.Regular,
        };
        return (league, g);
    }

    private static LiveGame NewLive(ulong seed)
    {
        var (league, g) = NewGame(seed);
        return new LiveGame(league, new Rng(seed + 1), SimEnvironment.From(league), g, 1, g.HomeId, null, Year);
    }

    private static void CheckFinal(GameResult r)
    {
        Assert.True(r.Innings >= 9);
        Assert.NotEqual(r.Home.Runs, r.Away.Runs);
        foreach (var box in new[] { r.Home, r.Away })
        {
            Assert.Equal(box.Runs, box.LineScore.Sum());
            Assert.Equal(box.Runs, box.Batters.Sum(b => b.Line.R));
            Assert.Equal(box.Hits, box.Batters.Sum(b => b.Line.H));
        }
        // Cada out de la defensa queda a nombre de un lanzador: 3 por entrada completa del rival.
        var loser = r.Home.Runs > r.Away.Runs ? r.Away : r.Home;
        var winner = loser == r.Home ? r.Away : r.Home;
        Assert.Equal(loser.LineScore.Count * 3, winner.Pitchers.Sum(p => p.Line.Outs));
        Assert.NotNull(r.WinPitcherId);
        Assert.NotNull(r.LossPitcherId);
    }

    /// <summary>El humano lanza y batea cada turno, desde el primer lanzamiento hasta el final.</summary>
    [Fact]
    public void LiveGame_PlayedPitchByPitch_EndsWithAResult()
    {
        var live = NewLive(11);
        int turns = 0;
        while (!live.Finished && turns++ < 2000)
        {
            var r = live.Current!;
            if (r.Play is { } fp)
            {
                // La jugada la corre la pantalla cuadro a cuadro; el motor la cierra al entregar.
                for (int i = 0; i < FieldPlay.MaxPlaySteps && !fp.Done; i++) fp.Step();
                live.Submit();
                continue;
            }
            Assert.True(r.UserBatting != r.UserPitching);
            Assert.Equal(live.UserTeamId, r.UserBatting ? r.Offense.Id : r.Defense.Id);
            if (r.UserPitching)
                live.Throw(new PitchCall(ArcadeDuel.FirstLegalType(r.Pitcher, r.Streak), 0.05, ArcadeDuel.NoMeter, 0));
            else live.Throw(null);
            var res = live.Resolve(r.UserBatting ? SwingInput.Press(0) : null);
            var rep = live.Submit()!;
            // Un robo de la computadora que hace el tercer out cierra el turno sin bateo.
            if (rep.Steal is not null) continue;
            Assert.Same(r.Batter, rep.Batter);
            Assert.Same(res, rep.Arcade);
        }
        Assert.True(live.Finished);
        Assert.Null(live.Current);
        CheckFinal(live.Result!);
        Assert.Equal(live.Game.Id, live.Result!.GameId);
    }

    /// <summary>La temporada juega con la computadora en los dos dugouts; la misma semilla, el mismo juego.</summary>
    [Fact]
    public void SimulatedGame_IsCompleteAndReproducible()
    {
        GameResult Play()
        {
            var (league, g) = NewGame(21);
            return new GameSimulator(league, new Rng(99)).Play(g, 1);
        }
        var a = Play();
        CheckFinal(a);
        var b = Play();
        Assert.Equal(a.Home.LineScore, b.Home.LineScore);
        Assert.Equal(a.Away.LineScore, b.Away.LineScore);
        Assert.Equal(a.WinPitcherId, b.WinPitcherId);
    }
}
