using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Sim;
using Xunit;

namespace QualeNix.Tests.Online;

/// <summary>El avance del comisionado, el draft en vivo y los juegos en vivo jugados por red, como los lleva el servidor.</summary>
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

    [Fact]
    public void Live_draft_takes_only_the_team_on_the_clock_and_picks_from_the_list_of_a_gm_who_does_not_answer()
    {
        var c = CommandTests.League(out _, out _, out _);
        c.State.Phase = SeasonPhase.Offseason;          // el avance del receso abre el draft
        LeagueAdvance.Run(c, AdvanceStep.Fase);
        var d = c.State.Draft!;
        var humans = d.Order.Where(c.IsHuman).Take(2).ToList();
        int first = humans[0], second = humans[1];
        // El reloj del servidor: en cada turno de la IA, o al vencer el de un humano, elige la IA.
        void ClockUntil(int team) { while (d.OnTheClock != team) Assert.NotNull(c.DraftAutoPick()); }

        ClockUntil(first);
        var best = Draft.Available(c.League, d).First();
        var worst = Draft.Available(c.League, d).MinBy(Draft.BaseScore)!;
        Assert.True(CommandTests.Send(c, second, new SetDraftPrefs([best.Id, worst.Id])).Ok);
        Assert.Equal("No es tu turno en el draft.", c.DraftPickFor(second, worst.Id));
        Assert.Null(c.DraftPickFor(first, best.Id));

        ClockUntil(second);
        Assert.Equal("El jugador no está disponible en el draft.", c.DraftPickFor(second, best.Id));
        // No contesta: la IA toma el primero de su lista que sigue libre.
        var auto = c.DraftAutoPick();
        Assert.Equal((second, worst.Id), (auto.TeamId, auto.PlayerId));
    }

    [Fact]
    public void Online_game_between_two_gms_refuses_the_side_off_turn_and_pauses_or_sims_only_when_the_other_agrees()
    {
        var c = CommandTests.League(out _, out _, out _);
        LeagueAdvance.Run(c, AdvanceStep.Fase);
        var g = c.State.Schedule.First(x => c.IsHuman(x.HomeId) && c.IsHuman(x.AwayId));
        int home = g.HomeId, away = g.AwayId;
        var rng = new QualeNix.Util.Rng(5);
        double t = 0;
        var game = new OnlineGame(Guid.NewGuid(), g, c.State.SeasonNumber, c.NewSimulator(rng), rng, [home, away], [], () => t);
        game.Join(away); game.Start(); game.Join(home);   // JoinGame: el primero en entrar lo arranca

        // Batea la visita: el lanzamiento en el aire no es del que lanza.
        var seq = game.CurrentPa()!.Seq;
        Assert.Null(game.Pick(away, new NetPick(seq, "ready")));
        Assert.Equal("Tú no bateas.", game.Swing(home, new NetSwing(seq, null, TimingErrMs: 0)));
        Assert.Null(game.Swing(away, new NetSwing(seq, null, TimingErrMs: 0)));
        for (var i = 0; i < 10_000 && game.CurrentPa() is null; i++) { t += 0.05; game.Tick(); }

        // La pausa espera la respuesta del otro GM (no la del que la pidió); rechazada, no pasa nada.
        Assert.Null(game.Request(home, "pausa"));
        Assert.Equal(("vivo", "pausa"), (game.Status().State, game.Status().Pending));
        Assert.Equal("No hay ninguna petición para ti.", game.Respond(home, true));
        Assert.Null(game.Respond(away, false));
        Assert.Equal(("vivo", null), (game.Status().State, game.Status().Pending));
        Assert.Null(game.Request(home, "pausa"));
        Assert.Null(game.Respond(away, true));
        Assert.Equal("pausa", game.Status().State);

        // Simular el resto, igual: solo cuando el otro acepta la IA termina el juego.
        Assert.Null(game.Request(away, "simular"));
        Assert.False(game.Finished);
        Assert.Null(game.Respond(home, true));
        Assert.True(game.Finished);
        Assert.NotNull(game.Result);
    }

    [Fact]
    public void Online_game_that_ends_with_a_sim_request_pending_ends_only_once()
    {
        var c = CommandTests.League(out _, out _, out _);
        LeagueAdvance.Run(c, AdvanceStep.Fase);
        var g = c.State.Schedule.First(x => c.IsHuman(x.HomeId) && c.IsHuman(x.AwayId));
        var rng = new QualeNix.Util.Rng(5);
        var game = new OnlineGame(Guid.NewGuid(), g, c.State.SeasonNumber, c.NewSimulator(rng), rng, [g.HomeId, g.AwayId], [g.HomeId, g.AwayId], () => 0);
        var overs = 0;
        game.Over += _ => overs++;
        game.Start();

        // El comisionado avanza con la petición de simular sin contestar; aceptarla luego no vuelve a cerrar el juego.
        Assert.Null(game.Request(g.HomeId, "simular"));
        game.FinishWithAi();
        game.Respond(g.AwayId, true);
        Assert.True(game.Finished);
        Assert.Equal(1, overs);
    }
}
