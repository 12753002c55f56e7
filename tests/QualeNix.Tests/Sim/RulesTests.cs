using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;
using Xunit;

namespace QualeNix.Tests.Sim;

/// <summary>Las reglas del juego en vivo: respuestas por PaRequest y la jugada en el campo.</summary>
public class RulesTests
{
    private const int Year = 2026;

    /// <summary>Juego en vivo con el local en manos del humano.</summary>
    private static (League League, LiveGame Live) NewLive(ulong seed)
    {
        var league = LeagueGenerator.Create(new Rng(seed), Year);
        var g = new ScheduledGame { Id = 900002, HomeId = league.Teams[4].Id, AwayId = league.Teams[5].Id, Phase = GamePhase.Regular };
        return (league, new LiveGame(league, new Rng(seed + 1), SimEnvironment.From(league), g, 1, g.HomeId, null, Year));
    }

    /// <summary>Entrega sin respuesta (la computadora decide) hasta una petición que cumpla <paramref name="stop"/>.</summary>
    private static PaRequest? AdvanceTo(LiveGame live, Func<PaRequest, bool> stop)
    {
        for (int i = 0; i < 3000 && live.Current is { } r; i++)
        {
            if (r.Play is null && stop(r)) return r;
            live.Submit();
        }
        return null;
    }

    private static BattingLine LineOf(PaRequest r, Player p) =>
        (r.Bottom ? r.HomeBox : r.AwayBox).Batters.Last(b => b.PlayerId == p.Id).Line;

    [Fact]
    public void Steal_AnsweredThroughTheRequest_MovesTheRunnerOrCostsAnOut()
    {
        var (_, live) = NewLive(41);
        var seen = new HashSet<bool>();
        while (seen.Count < 2 && AdvanceTo(live, r => r.UserBatting && r.Bases[0] != null && r.Bases[1] == null) is { } r)
        {
            var runner = r.Bases[0]!;
            var line = LineOf(r, runner);
            int sb = line.SB, cs = line.CS;
            r.Action = PaAction.Steal;
            var rep = live.Submit()!;
            var st = rep.Steal!;
            Assert.Same(runner, st.Runner);
            Assert.False(st.ByAi);
            Assert.Null(rep.BasesAfter[0]);
            if (st.Success)
            {
                Assert.Same(runner, rep.BasesAfter[1]);
                Assert.Equal(r.Outs, rep.OutsAfter);
                Assert.Equal(sb + 1, line.SB);
            }
            else
            {
                Assert.Equal(r.Outs + 1, rep.OutsAfter);
                Assert.Equal(cs + 1, line.CS);
            }
            // El robo no gasta el turno: con menos de tres outs vuelve el mismo bateador.
            if (rep.OutsAfter < 3) Assert.Same(r.Batter, live.Current!.Batter);
            seen.Add(st.Success);
        }
        Assert.Equal(2, seen.Count);
    }

    [Fact]
    public void Substitution_AnsweredThroughTheRequest_IsCheckedThenApplied()
    {
        var (_, live) = NewLive(42);
        var r = AdvanceTo(live, x => x.UserBatting)!;
        var lineup = r.OffenseLineup;
        int slot = lineup.Next;
        var batter = r.Batter;
        Assert.Same(batter, lineup.Order[slot]);

        // Un jugador que ya está en la alineación no entra; el turno sigue igual.
        r.Action = PaAction.Substitute;
        r.Sub = new LineupSub(r.Offense.Id, SubKind.Replace, slot, lineup.Order[(slot + 1) % 9].Id);
        Assert.Contains("ya está en la alineación", live.Submit()!.SubError);
        Assert.Same(batter, live.Current!.Batter);

        // El emergente de la banca batea en su lugar.
        r = live.Current!;
        var bench = r.OffenseLineup.Bench[0];
        r.Action = PaAction.Substitute;
        r.Sub = new LineupSub(r.Offense.Id, SubKind.Replace, slot, bench.Id);
        var rep = live.Submit()!;
        Assert.Null(rep.SubError);
        Assert.True(rep.Sub!.PinchHit);
        Assert.Same(bench, rep.Sub.In);
        r = live.Current!;
        Assert.Same(bench, r.Batter);
        Assert.Contains(batter, r.OffenseLineup.Gone);

        // El que salió no vuelve.
        r.Action = PaAction.Substitute;
        r.Sub = new LineupSub(r.Offense.Id, SubKind.Replace, slot, batter.Id);
        Assert.Contains("ya salió del juego", live.Submit()!.SubError);
    }

    [Fact]
    public void TakenPitch_EndsTheAtBatAsCalledStrikeoutOrWalk()
    {
        var (_, live) = NewLive(43);
        var seen = new HashSet<PaOutcome>();
        for (int n = 0; n < 60 && seen.Count < 2 && AdvanceTo(live, x => x.UserBatting) is { } r; n++)
        {
            var line = LineOf(r, r.Batter);
            int so = line.SO, bb = line.BB, hbp = line.HBP;
            live.Throw(null);
            var res = live.Resolve(SwingInput.Take);
            live.Submit();
            Assert.True(res.Took);
            switch (res.Outcome)
            {
                case PaOutcome.StrikeoutLooking: Assert.True(res.InZone); Assert.Equal(so + 1, line.SO); break;
                case PaOutcome.Walk: Assert.False(res.InZone); Assert.Equal(bb + 1, line.BB); break;
                case PaOutcome.HitByPitch: Assert.Equal(hbp + 1, line.HBP); continue;
                default: Assert.Fail($"Sin swing: {res.Outcome}"); break;
            }
            seen.Add(res.Outcome);
        }
        Assert.Equal(2, seen.Count);
    }

    /// <summary>El ángulo de salida es máximo a tiempo: adelantado sale rodado y tarde también baja.</summary>
    [Fact]
    public void SwingTiming_LaunchAnglePeaksOnTime()
    {
        var league = LeagueGenerator.Create(new Rng(45), Year);
        var batter = league.ActiveRoster(league.Teams[0].Id).First(p => !p.IsPitcher);
        var pitcher = league.ActiveRoster(league.Teams[1].Id).First(p => p.IsPitcher);
        // La misma semilla da el mismo ruido: solo cambia el tiempo del swing, una ventana entera.
        double Launch(double ms) => BattedBallModel.From(new ArcadeResult
        {
            Kind = ContactKind.Solid, Quality = 1, EffWindowMs = 30, Swing = SwingInput.Press(ms),
        }, batter, pitcher, DuelContext.Neutral, new Rng(9)).LaunchDeg;
        Assert.True(Launch(-30) < Launch(0));
        Assert.True(Launch(30) < Launch(0));
    }

    /// <summary>Una pelota bateada la resuelve el campo, con la defensa de un equipo real.</summary>
    [Fact]
    public void BattedBall_ResolvedByFieldPlay()
    {
        var league = LeagueGenerator.Create(new Rng(44), Year);
        var team = league.Teams[2];
        var fielders = new Player[9];
        foreach (var slot in LineupAI.LineupFor(team, league).Slots)
            if (slot.Position != Position.DH) fielders[(int)slot.Position] = league.Player(slot.PlayerId);
        fielders[0] = LineupAI.PickStarter(team, LineupAI.StaffFor(team, league), league);
        var hitters = league.ActiveRoster(league.Teams[3].Id).Where(p => !p.IsPitcher).ToList();
        var fast = hitters.MaxBy(p => p.Bat.Speed)!;
        var batter = hitters.First(p => p != fast);

        FieldPlay Run(BattedBall ball, Player?[] bases, int outs)
        {
            var fp = new FieldPlay { Headless = true };
            fp.Start(new FieldSetup
            {
                Geo = new FieldGeometry(team.Abbr), Fielders = fielders, DefensePenalty = new int[9],
                Batter = batter, Bases = bases!, Outs = outs, Inning = 1, Ball = ball,
            }, new Rng(7));
            fp.RunToEnd();
            Assert.True(fp.Done);
            return fp;
        }

        // Jonrón con corredor en segunda: anotan los dos y son dos impulsadas.
        var hr = Run(new BattedBall(55, 28, 0), new Player?[] { null, fast, null }, 1).Result;
        Assert.Equal(PaOutcome.HomeRun, hr.Outcome);
        Assert.Equal(2, hr.ScoredOrder.Count);
        Assert.Equal(2, hr.Rbi);
        Assert.Equal(0, hr.OutsMade);

        // Elevado al cuadro con un corredor rápido en primera: un out y el corredor vuelve a tiempo.
        var pop = Run(new BattedBall(28, 64, 0), new Player?[] { fast, null, null }, 0);
        Assert.Equal(PaOutcome.PopOut, pop.Result.Outcome);
        Assert.Equal(1, pop.Result.OutsMade);
        Assert.Equal(1, pop.Result.Final[1]);
        Assert.Empty(pop.Result.ScoredOrder);
        Assert.NotEmpty(pop.Describe(batter.ShortName));

        // Sencillo al centro con corredor en primera: el forzado corre y la jugada (y la cámara) lo sigue.
        var fp = new FieldPlay { Headless = true };
        fp.Start(new FieldSetup
        {
            Geo = new FieldGeometry(team.Abbr), Fielders = fielders, DefensePenalty = new int[9],
            Batter = batter, Bases = new[] { fast, null!, null! }, Inning = 1, Ball = new BattedBall(41, 11, 0),
        }, new Rng(7));
        for (int i = 0; i < FieldPlay.MaxPlaySteps && !fp.Done && fp.R[1].Mode != RunMode.Run; i++) fp.Step();
        Assert.Equal(RunMode.Run, fp.R[1].Mode);
        Assert.True(fp.R[1].Moving);
        Assert.Same(fp.R[1], fp.FocusRunner());
    }
}
