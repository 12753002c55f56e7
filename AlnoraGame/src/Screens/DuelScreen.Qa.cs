using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using Alnora.Game.Audio;
using Alnora.Game.Duel;
using Alnora.Game.Online;

namespace Alnora.Game.Screens;

/// <summary>Los ayudantes de los recorridos de QA del duelo y lo que llaman desde fuera (Main, el
/// Juego de Estrellas, el soak).</summary>
public partial class DuelScreen
{
    /// <summary>Lo que el recorrido de ausencia en línea (QaOnlineAway) comparte con sus pasos: la
    /// pantalla, la carpeta y la etiqueta de las capturas y el turno anotado.</summary>
    private sealed class QaAwayRun
    {
        public DuelScreen Screen;
        public string Dir, Tag;
        public SceneTree Tree;
        public int Seq;

        internal Task<bool> WaitFor(Func<bool> ok, double max) => Screen.WaitUntil(Tree, ok, max);
        internal Task Pause(double s) => Screen.Wait(Tree, s);
        internal void Shot(string name) => Screen.QaCatch(Dir, Tag, name);
        internal string State() => Screen.NetWhy();
        internal bool RivalAway() => Screen.RivalShowsAway();
        internal bool RivalAwayOver() => Screen.RivalHidAway();
        internal bool FirstNoticeShown() => Screen.MeShowsAway();
        internal bool Resumed() => Screen.NotPaused();
        internal bool SecondNoticeShown() => Screen.MeShowsAwayAgain();
        internal bool Disconnected() => Screen.Dropped();
        internal bool Back() => Screen.StillTogether();
        internal bool TurnRegained() => Screen.MyTurnAfter(Seq);
    }

    // ══════════════ desde fuera ══════════════

    /// <summary>QA: simula el resto del juego por el mismo camino que el menú de pausa.</summary>
    public void QaSimRest() => PauseSimRest();

    /// <summary>QA: el final está en pantalla y ya responde.</summary>
    public bool QaFinalUp => _phase == Phase.Over && _finalLayer.Visible && _finalWarm <= 0;

    /// <summary>QA: «Continuar» en el final.</summary>
    public void QaContinue()
    {
        if (QaFinalUp) Finish();
    }

    /// <summary>QA: resuelve el turno en curso de golpe (la computadora lanza o batea por el humano),
    /// tras pasar antes <paramref name="skip"/> turnos igual. Con <paramref name="stadium"/> la pelota en
    /// juego se ve en el parque; si no, la jugada se cierra al instante. Con <paramref name="next"/> se
    /// pasa enseguida al turno siguiente.</summary>
    public void DebugReveal(bool stadium, int skip, bool next)
    {
        if (_net != null) return;
        for (int i = 0; i <= skip && !_live.Finished; i++)
        {
            if (_phase == Phase.Reveal) Next();
            if (_phase == Phase.SideChange) Next();
            if (_phase is not (Phase.Set or Phase.Pick or Phase.Meter or Phase.Armed or Phase.Flight)) break;
            DebugPlayOne();
            if (_phase == Phase.Play && (i < skip || !stadium)) { _park.Stop(); _field?.RunToEnd(); OnPlayFinished(); }
        }
        if (next && _phase == Phase.Reveal) Next();
    }

    // ══════════════ el robot del juego (--qa-game) ══════════════

    /// <summary>El robot elige un lanzamiento y un punto legales y fija; el medidor va solo.</summary>
    private void QaPick()
    {
        if (QaGame && _arsenal.Count > 0)
        {
            PickIndex(_r.Next(_arsenal.Count));
            _target = ArcadeDuel.NearestLegalX((_r.NextDouble() - 0.5) * 0.5, Streak);
            Replan();
        }
        LockAim();
    }

    /// <summary>Cada cuadro del robot: su error de tiempo para el próximo swing y, con la pelota en su
    /// defensa, el fildeador que corre a la bola y tira.</summary>
    private void QaTick(float now)
    {
        if (PrePitch) _qaErr = (float)((_r.NextDouble() - 0.5) * 0.12);
        if (_phase == Phase.Play && _playStarted && _field is { UserDefense: true } fp && _defSeat is { } s && !QaManualField && !QaSoakField)
            QaSteer(fp, s);
        QaMfTick(now);
    }

    /// <summary>El robot anota cada resultado: por tipo, y al bate y lanzando (turnos, hits, jonrones,
    /// ponches, bases, outs).</summary>
    private void QaRecord(ArcadeResult res, PaOutcome outcome, PaRequest before)
    {
        if (!QaGame) return;
        string kind = outcome.ToString();
        _qaKinds[kind] = _qaKinds.GetValueOrDefault(kind) + 1;
        var tally = before.UserBatting ? _qaBat : _qaPit;
        tally[0]++;
        if (DuelScreenText.IsHit(outcome)) tally[1]++;
        if (outcome == PaOutcome.HomeRun) tally[2]++;
        if (outcome is PaOutcome.Strikeout or PaOutcome.StrikeoutLooking) tally[3]++;
        else if (outcome is PaOutcome.Walk or PaOutcome.HitByPitch) tally[4]++;
        else if (!DuelScreenText.IsHit(outcome) && outcome != PaOutcome.ReachedOnError) tally[5]++;
    }

    private void QaFinal(GameResult f)
    {
        if (!QaGame) return;
        static string Line(int[] t) => $"{t[0]} turnos · {t[1]} H · {t[2]} HR · {t[3]} K · {t[4]} BB · {t[5]} outs";
        GD.Print($"QA juego: FINAL {f.Away.Runs}-{f.Home.Runs} ({f.Innings} entradas) · al bate {Line(_qaBat)} · lanzando {Line(_qaPit)} · "
            + string.Join(", ", _qaKinds.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}")));
    }

    /// <summary>QA --zona: por dónde cruzó cada lanzamiento, una vez por vuelo.</summary>
    private void QaZoneTrace(PitchFlight f, float rel)
    {
        if (ReferenceEquals(_qaTraced, f) || rel < f.FlightTime) return;
        _qaTraced = f;
        bool zone = ArcadeDuel.InZone(f.End.X);
        if (!HumanPitches) { if (zone) _qaGotStrike = true; else _qaGotBall = true; }
        else _qaGotPit = true;
        GD.Print($"QA zona: {PitchArsenal.Name(f.Type)} {f.SpeedMph:0} mph · cruza x {f.End.X:+0.000;-0.000} m · zona {ArcadeDuel.ZoneOf(f.End.X)} · {(zone ? "strike" : "bola")}");
    }

    // ══════════════ capturas ══════════════

    /// <summary>QA --marcador: runs, jonrón, outs y bases en el marcador de cada lado, y el final.</summary>
    private async void QaScorebug(string dir)
    {
        if (_qaBugStarted) return;
        _qaBugStarted = true;
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var q = new QaScoreboardShots { screen = this, tree = GetTree(), dir = dir, away = _req.AwayRuns, home = _req.HomeRuns, inning = _req.Inning };
        await q.Wait(0.6);
        q.Shot("00_reposo");
        for (q.side = 0; q.side < 2; q.side++)
        {
            q.bottom = q.side == 1;
            if (q.bottom) { _bug.InningChange(q.inning, false, q.inning, true, q.away, q.home); await q.Wait(2.2); }
            q.Score(0, 0, 0, new[] { true, false, false });
            await q.Wait(0.8);
            q.Shot($"{q.side}1_base");
            q.Score(q.AwayOnly(1), q.HomeOnly(1), 0, new[] { false, true, false });
            await q.Wait(0.9);
            q.Shot($"{q.side}2_carrera");
            await q.Wait(1.6);
            q.Score(0, 0, 1, new[] { false, true, false });
            await q.Wait(0.9);
            q.Shot($"{q.side}3_out");
            _bug.HomeRun(_req.Batter, q.bottom ? _req.Home : _req.Away, 2);
            q.Score(q.AwayOnly(2), q.HomeOnly(2), 1, new[] { false, false, false });
            await q.Wait(1.0);
            q.Shot($"{q.side}4_jonron");
            await q.Wait(2.4);
        }
        _bug.Final(9, q.away, q.home, _req.AwayBox.LineScore, _req.HomeBox.LineScore);
        await q.Wait(1.2);
        q.Shot("20_final");
        GD.Print("QA marcador: listo");
        await q.Wait(0.3);
        AppShutdown.Quit(GetTree(), 0);
    }

    /// <summary>QA --cambio-lado: lleva el juego al cambio de lado y captura el boleto en cada tiempo.</summary>
    private async void QaSideChange(string dir)
    {
        if (_qaScStarted || _net != null) return;
        _qaScStarted = true;
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var q = new QaSideChangeShots { screen = this, tree = GetTree(), dir = dir };
        await q.Wait(0.6);
        DebugSideChange();
        if (_phase != Phase.SideChange) { GD.Print($"QA cambio de lado: no llegó (fase {_phase})"); AppShutdown.Quit(GetTree(), 1); return; }
        float[] at = { 0.3f, SideChangeTicket.TIn, SideChangeTicket.TSwap, 2.4f, SideChangeTicket.TOut, 3.45f };
        for (int i = 0; i < at.Length; i++)
        {
            await q.UntilSideChangeAt(at[i]);
            await q.Shot($"{i}_t{at[i].ToString("0.00", CultureInfo.InvariantCulture)}");
        }
        await q.ToNextPitch();
        await q.UntilElapsed(DuelArt.Now, 0.6f);
        await q.Shot("9_siguiente");
        GD.Print("QA cambio de lado: listo");
        await q.Wait(0.3);
        AppShutdown.Quit(GetTree(), 0);
    }

    /// <summary>QA (--qa-pause-volume): los buses de audio antes de la pausa, con el menú abierto y al cerrarlo.</summary>
    private async void QaPauseVolume()
    {
        var tree = (SceneTree)Godot.Engine.GetMainLoop();
        while (IsInstanceValid(this) && (CoverUp || !PrePitch)) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        if (!IsInstanceValid(this)) return;
        static string Buses() => string.Join(" · ", new[] { AudioBuses.Musica, AudioBuses.Efectos, AudioBuses.Publico }
            .Select(b => BusVol(b) is var (db, muted) ? $"{b} {(muted ? "silencio" : float.IsNaN(db) ? "sin bus" : $"{db:0.0} dB")}" : b));
        GD.Print($"QA pausa volumen: en juego · {Buses()}");
        QaKey(Key.Escape);
        await Wait(tree, 1.0);
        GD.Print($"QA pausa volumen: pausa abierta {PauseOpen} · {Buses()}");
        if (PauseOpen) QaKey(Key.Escape);
        await Wait(tree, 1.0);
        GD.Print($"QA pausa volumen: pausa cerrada {!PauseOpen} · {Buses()}");
        AppShutdown.Quit(tree, 0);
    }

    /// <summary>Una captura de la ráfaga de las fichas en su subcarpeta.</summary>
    private void Burst(string sub, string file)
    {
        string d = QaFichasDir.PathJoin(sub);
        DirAccess.MakeDirRecursiveAbsolute(d);
        GetViewport().GetTexture().GetImage().SavePng(d.PathJoin(file + ".png"));
    }

    /// <summary>QA --racha: la captura del paso, diferida <paramref name="after"/> segundos.</summary>
    private void QsShot(float now, string name, float after) => new QaShotQueue { screen = this, now = now }.Queue(name, after);

    private void QaStreakFinished() => new QaShotQueue { screen = this }.Quit();

    // ══════════════ el robot en línea ══════════════

    private Task WaitFrames(int n) => new QaFrames { screen = this, tree = GetTree() }.Frames(n);

    private Task WaitSecs(double s) => Wait(GetTree(), s);

    /// <summary>Espera a lo sumo <paramref name="frames"/> cuadros a que se cumpla <paramref name="ok"/>.</summary>
    private async Task<bool> QaWait(Func<bool> ok, int frames)
    {
        for (int i = 0; i < frames && IsInstanceValid(this); i++)
        {
            if (ok()) return true;
            await WaitFrames(1);
        }
        return IsInstanceValid(this) && ok();
    }

    /// <summary>El turno es suyo y puede mandar en él.</summary>
    private bool QaGain(NetDuel net) => new QaNetDriver { screen = this, net = net }.CanAct();

    /// <summary>El robot pone la pelota en juego: fija lo que tiene elegido.</summary>
    private void QaPlayBall() => new QaNetDriver { screen = this, net = _net }.Lock();

    /// <summary>Un clic en ese punto del lienzo, como el del jugador.</summary>
    private void ClickAt(Vector2 canvas) => new QaNetDriver { screen = this, net = _net }.Click(canvas);
}
