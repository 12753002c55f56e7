using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Sim;
using Xunit;

namespace QualeNix.Tests.Online;

/// <summary>El avance del comisionado y un juego en vivo jugado por red, como los lleva el servidor.</summary>
public class LeagueTests
{
    [Fact]
    public void Advance_starts_the_season_then_goes_one_jornada_at_a_time()
    {
        var c = CommandTests.League(out _, out _, out _);
        Assert.Null(LeagueAdvance.Refusal(c, AdvanceStep.Fase));   // en pretemporada la fase arranca la temporada
        var start = LeagueAdvance.Run(c, AdvanceStep.Fase);
        Assert.Equal((SeasonPhase.Regular, 1), (start.Phase, c.State.Jornada));

        Assert.NotNull(LeagueAdvance.Refusal(c, AdvanceStep.Serie));
        Assert.NotNull(LeagueAdvance.Refusal(c, AdvanceStep.Fase));
        Assert.Null(LeagueAdvance.Refusal(c, AdvanceStep.Jornada));

        var day = LeagueAdvance.Run(c, AdvanceStep.Jornada);
        Assert.Equal(8, day.Games);
        Assert.Equal((SeasonPhase.Regular, 2), (day.Phase, day.Jornada));
        Assert.All(c.State.Schedule.Where(g => g.Jornada == 1), g => Assert.True(g.Played));
        // Tras los autoarreglos ningún humano queda fuera del reglamento.
        Assert.All(c.Humans, t => Assert.Empty(c.IssuesOf(t)));
    }

    [Fact]
    public void Online_game_played_by_picks_and_swings_is_recorded_once()
    {
        var c = CommandTests.League(out var ind, out _, out _);
        LeagueAdvance.Run(c, AdvanceStep.Fase);
        var g = c.State.Schedule.First(x => x.Jornada == c.State.Jornada && x.Involves(ind));
        var rng = new QualeNix.Util.Rng(5);
        double t = 0;
        var game = new OnlineGame(Guid.NewGuid(), g, c.State.SeasonNumber, c.NewSimulator(rng), rng, [ind], [ind], () => t);
        var outs = new Queue<NetOut>();
        game.Out += outs.Enqueue;
        GameResult? final = null;
        game.Over += r => final = r;
        int picks = 0, swings = 0;
        NetPa? cur = null;

        game.Start();
        for (var i = 0; i < 400_000 && !game.Finished; i++)
        {
            while (outs.TryDequeue(out var o))
            {
                var pa = o.Payload switch { NetPa p => p, NetResult { Next: { } n } => n, _ => null };
                if (pa is not null) cur = pa;
                if (pa is not null && pa.OffenseId == ind && pa.OffenseHuman)
                    Assert.Null(game.Pick(ind, new NetPick(pa.Seq, "ready")));
                else if (pa is not null && pa.DefenseId == ind && pa.DefenseHuman)
                {
                    // Cada turno otro lanzamiento y otra zona, hasta uno que la racha permita.
                    var rep = ArcadeDuel.Repertoire(c.League.Player(pa.PitcherId));
                    var k = 0;
                    while (game.Pick(ind, new NetPick(pa.Seq, "aim", Type: rep[(pa.Seq + k) % rep.Length],
                               TargetX: ((pa.Seq + k) % 3 - 1) * 0.4)) is { } why)
                        Assert.True(++k < 9, why);
                    picks++;
                }
                // El lanzamiento al bateador humano: swing con su error de tiempo.
                if (o is { Method: "Pitch", Payload: NetPitch pitch } && cur?.OffenseId == ind)
                    Assert.Null(game.Swing(ind, new NetSwing(pitch.Seq, null, TimingErrMs: (swings++ % 5 - 2) * 15)));
            }
            t += 0.05;
            game.Tick();
        }

        Assert.True(game.Finished);
        Assert.NotNull(final);
        Assert.True(picks > 0 && swings > 0);
        Assert.True(c.RecordOnline(final!));
        Assert.True(g.Played);
        Assert.Equal((final!.Home.Runs, final.Away.Runs), (g.HomeRuns, g.AwayRuns));
        Assert.False(c.RecordOnline(final));                       // un resultado repetido no cuenta dos veces
    }
}
