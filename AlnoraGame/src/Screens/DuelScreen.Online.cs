using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game.Audio;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Seats;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    // ---- en línea ----

    private void NetOnLoad(PaRequest r)
    {
        var nd = _net!; _rivalLocked = _myLocked = false; _netPending = null; _netPendingPlay = null;
        _netSpectate = nd.Pa != null && !nd.MineNow(nd.Pa);
        var rv = r.Home.Id == nd.RivalTeam ? r.Home : r.Away;
        _hudSub.Text = rv.Abbr + " · " + (r.Offense.Id == rv.Id ? "batea" : "lanza");
        // -1 never matches a real clock value.
        _clockShown = -1;   // el reloj nuevo se pinta en el primer cuadro, aunque vuelva a coincidir con el anterior
        UpdateHud();
        // Prueba sin ojos: cuando le toca lanzar, el lanzamiento se elige solo un segundo después.
        if (AutoPick && !_netSpectate && !r.UserBatting)
        {
            ((SceneTree)Godot.Engine.GetMainLoop()).CreateTimer(1).Timeout += () =>
            {
                // The timer fires a second later, so by then the duel may have moved on. Phase,
                // the exact request instance and the pause or hold flags must all still match, or
                // the automatic pick would land on a different turn.
                if (_phase != Phase.Pick || !ReferenceEquals(_req, r) || QaHold || PauseOpen) return;
                if (QaNetStreak) { QaNetStreakTry(r); return; }
                if (AutoPickHbp)
                {
                    // Elige el pitchout y lo apunta a QaHbpX, pegado al cuerpo del bateador.
                    for (int i = 0; i < _arsenal.Count; i++)
                        if (_arsenal[i] == ArcadeDuel.PitchoutType(_req.Pitcher)) PickIndex(i);
                    _target = ArcadeDuel.NearestLegalX(QaHbpX, Streak, 0);
                    Replan();
                    GD.Print($"QA en línea: autopick hbp · {PitchArsenal.Name(_ptype)} a {_target:+0.00;-0.00} m " +
                             $"(bateador {(_ov.BatterLeft ? "zurdo" : "derecho")})");
                }
                else PickIndex(_netAutoN++ % Math.Max(1, _arsenal.Count));
                LockAim();
            };
        }
        // Clearing this lets the screen tell later whether the rival's AI swing input came with
        // this duel's pitch.
        _netAi = null;       // el rival no eligió este duelo todavía
        _netHeardAt = DuelArt.Now;
        // Lo que se oyó antes de llegar el duelo se atiende al despejar.
        if (_netQueue.Count > 0) Callable.From(NetDrain).CallDeferred();
        if (_netSpectate) { _ov.Plan = null; _ov.ZoneAlpha = 0f; BuildActions(); }
        QaNetStreakBat();
    }

    // Mientras se revela un resultado o cambia el lado, lo que llega del servidor espera en la cola.
    private bool NetHold => _phase is Phase.Reveal or Phase.SideChange;
    private void NetDrain()
    {
        // Each action is removed before it runs, because a handler that finds NetHold true again
        // re-adds itself to the queue. The loop also rechecks NetHold after every action, so
        // anything that starts a reveal or side change leaves the rest waiting.
        while (_netQueue.Count > 0 && !NetHold) { var a = _netQueue[0]; _netQueue.RemoveAt(0); a(); }
    }

    private void NetSetDone()
    {
        if (_netSpectate || _net!.Pa is null) return;
        if (_net.Pa.DefenseHuman) { _netTab = "Lanza " + _net.RivalDirector; BuildActions(); } // mira la mitad que lanza el rival
        else { _net.Ready(_hnr); NetLocked(); }   // la IA lanza esta mitad
    }

    private void NetLocked()                    // marca lista de una mitad sin lanzamiento propio
    {
        _myLocked = true;
        _phase = Phase.Armed;                  // el rail solo muestra la pestaña de la espera
        _netTab = _net!.VsHuman && !_rivalLocked ? "Esperando a " + _net.RivalDirector : null;
        BuildActions();
    }

    private void NetPitchRefused(string msg)
    {
        bool streak = msg.Contains("repertorio", System.StringComparison.OrdinalIgnoreCase);
        bool area   = msg == "Esa zona ya la usaste en el lanzamiento anterior." ||
                      msg.Contains("veces seguidas", System.StringComparison.OrdinalIgnoreCase);
        // Only repertoire-streak refusals and repeated-zone refusals reopen the pick. Any other
        // message is ignored.
        if (!streak && !area) return;
        // Solo cuenta si lanza uno mismo y la bola todavía no salió.
        bool defender = _net == null || _netSpectate || UserBatting || _flight != null;
        if (defender || _phase is not (Phase.Meter or Phase.Armed)) return;
        _meter.Cancel(); _myLocked = false;
        _netTab = null; _phase = Phase.Pick;
        // After a streak refusal the pitch goes back to the first one in the arsenal, or stays the
        // same if the arsenal is empty.
        if (streak) _ptype = _arsenal.Count > 0 ? _arsenal[0] : _ptype;
        _park.PitcherSet();
        StreakFix(false);
        Replan();
        if (area) ShowStreakHint(msg);
        else Log("Elige uno de sus tres lanzamientos.");
        GD.Print($"En línea: lanzamiento rechazado · vuelve a elegir ({_ptype}, {_target:+0.00;-0.00} m)");
        BuildActions();
    }

    private void NetWait(string tab, string big)  // lanzamiento marcado: a mirar; el duelo sigue al llegar el rival
    {
        _myLocked = true;
        _phase = Phase.Wait;
        _netTab = _net!.VsHuman && !_rivalLocked ? tab + " · esperando a " + _net.RivalDirector : tab;
        if (big.Length > 0) Log(big);
        BuildActions();
    }

    private void OnNetPa(PaRequest r)           // el rival terminó
    {
        _netHeardAt = DuelArt.Now;
        if (_phase is Phase.Flight or Phase.Play) return;  // termina de mirar; el duelo nuevo entra después
        _next = null; LoadRequest(r, true);
    }

    private void OnNetLocked() { _rivalLocked = true; UpdateHud(); if (_myLocked && _phase == Phase.Armed) { _netTab = null; BuildActions(); } }

    private void OnNetPitch(NetPitch p)           // arranca el duelo con los dos marcados
    {
        _netHeardAt = DuelArt.Now;
        if (NetHold) { _netQueue.Add(() => OnNetPitch(p)); return; }              // el duelo llegó con el cambio todavía: toca cuando asienta
        // Pitches for another turn or arriving outside the picking phases are dropped. Seq must
        // equal the current turn's Seq.
        if (_phase is not (Phase.Meter or Phase.Pick or Phase.Wait or Phase.Armed)
            || p.Seq != _net!.Pa?.Seq) { GD.PushWarning($"DuelScreen en línea: lanzamiento {p.Seq} ignorado en fase {_phase} (turno {_net!.Pa?.Seq})"); return; }
        var f = p.Flight;
        if (f is null) { GD.PushWarning("NetPitch sin Flight: servidor antiguo"); return; }
        if (!_myLocked && !_netSpectate && !UserBatting) Log("Se acabó tu tiempo: la IA eligió el lanzamiento.");
        _meter.Cancel(); _myLocked = true;
        _flight = f;
        if (AutoPick)
        {
            // La huella resume la trayectoria para comparar el vuelo entre dos máquinas.
            double huella = 0;
            // Fingerprint over 25 evenly spaced samples (i = 0..24) of the flight. X is weighted
            // by i + 1 and Y by 0.001·i, so two machines with the same flight print the same
            // number.
            for (int i = 0; i <= 24; i++) { var q = ArcadeDuel.AtTime(f, f.FlightTime * i / 24d); huella += q.X * (i + 1) + q.Y * .001 * i; }
            GD.Print($"QA en línea: lanzamiento {p.Seq} · {(UserBatting ? "bateo" : "lanzo")} · {PitchArsenal.Name(f.Type)} semilla {f.Seed} · {f.SpeedMph:0.0} mph · vuelo {f.FlightTime:0.0000} s · cruza {f.End.X:+0.0000;-0.0000} · huella {huella:0.000000}");
        }
        _netAi = !UserBatting ? p.AiSwingInput : null;
        _res = null; _swingDone = false;
        _contactAt = _aiPressAt = _takeAt = -1f; _takePosed = false;
        _hbpShown = false;
        _park.PitcherWindup();               // el lanzador arranca el movimiento
        // Release time is lift plus AiLift plus ArmDelay. Flight timing, the AI swing and the take
        // are all measured from _relAt.
        _liftAt = DuelArt.Now; _relAt = _liftAt + AiLift + ArmDelay; _pitchCalled = false;
        _phase = Phase.Armed;                 // el lanzamiento ya no cambia
        _netTab = null;
        _deck.EndResult();
        BuildActions();
        UpdateHud();
    }

    private void NetSwing(double? ms, int dir)
    {
        if (_netSpectate) return;   // la planilla la lleva la IA
        _net!.Swing(ms, dir);
        if (ms is not null) AnimateSwing(true);
    }

    // ¿Qué jugada dejó el motor? null si todavía no hay.
    private bool? NetContact() => _netPendingPlay != null ? true : _netPending != null ? false : null;
    private ContactKind NetKind() => _netPendingPlay?.Item1.Arcade?.Kind ?? ContactKind.Solid;
    private double NetQuality() => _netPendingPlay?.Item1.Arcade?.Quality ?? .5f;

    // El motor dejó lo que hizo el bateador mientras viajaba la bola: el swing o el take, y si hubo contacto.
    private void NetAnswerInFlight(ArcadeResult? a, bool contact)
    {
        if (_netAi is not null && !_swingDone) return;   // el swing de la IA se anima a su hora
        // The swing was already animated. Only the first contact time is kept, so a late answer
        // does not move it.
        if (_swingDone) { if (contact && _contactAt < 0) _contactAt = DuelArt.Now; return; }   // el movimiento ya se vio; solo falta la bola
        _swingDone = true;
        if (a?.Swing.Swung == true)
        {
            _pressAt = DuelArt.Now;
            if (contact) _contactAt = _park.BatterLaunch(DuelArt.Now + FieldFrameDelay);
            else _park.BatterMiss(DuelArt.Now + FieldFrameDelay);
        }
        else _park.BatterTake();
    }

    // Después de la llegada se levanta primero la jugada pendiente y recién entonces el resultado pendiente.
    private void NetConclude()
    {
        _phase = Phase.Wait;
        // A pending play always goes before a pending result. Math.Max keeps the play from
        // starting in the past when the server's start time has already gone by.
        if (_netPendingPlay is { } np) { _netPendingPlay = null; EnterPlay(np.Item1, Math.Max(np.Item2, DuelArt.Now)); return; }
        if (_netPending is { } r) { _netPending = null; ApplyNetResult(r); return; }
        BuildActions();
    }

    private void OnNetResult(NetResult r)
    {
        _netHeardAt = DuelArt.Now;
        if (NetHold) { _netQueue.Add(() => OnNetResult(r)); return; }              // resultado durante una pausa: se atiende al despejar
        // Armed with a release time set counts as in flight, since the ball has left the hand
        // before the phase switches to Flight.
        bool inFlight = _phase == Phase.Flight || (_phase == Phase.Armed && _relAt >= 0f);  // la bola vuela
        if (inFlight || (_phase == Phase.Play && !_netPlayDone) || _netPendingPlay is not null)  // se guarda hasta que termine lo que está en pantalla
        { _netPending = r; if (inFlight && r.Arcade is not null) NetAnswerInFlight(r.Arcade, false); return; }
        ApplyNetResult(r);
    }

    // Aplica el resultado que trajo el servidor: revela el lance o anota lo que pasó, y abre el duelo siguiente.
    private void ApplyNetResult(NetResult r)
    {
        var nd = _net!;
        // _beforeReq holds the turn whose pitch was resolved, so reports name that batter even
        // when _req has moved on.
        var bef = _beforeReq ?? _req;   // el plato del pitch resuelto: los reportes muestran al bateador de ese turno
        var next = r.Next != null ? nd.SetPa(r.Next) : null;
        var rep = nd.Report(r.Report);
        _netPending = null;
        // An arcade result is revealed, and the next duel is stored in _next to open after the
        // reveal, not here.
        if (r.Arcade is { } a) { bool beforePlay = _phase == Phase.Play; _next = next; _field = null; _pendingRes = null; Reveal(a, bef, rep, beforePlay); return; }
        if (rep?.Steal is { } s) ShowResult("Mini-duelo", bef.Offense, s.Success ? "¡Robo!" : s.Pitchout ? "Pitchout · out" : "Out robando",
            s.Success ? $"{s.Runner.ShortName} se roba segunda." : (s.Pitchout ? "¡Pitchout! " : "") + $"Atrapan a {s.Runner.ShortName} robando.");
        if (rep?.Steal is { } rn) Log(rn.Success ? (rn.Pitchout ? "Tiraron pitchout pero " : "") + rn.Runner.ShortName + " se roba segunda."
            : (rn.Pitchout ? "¡Pitchout! " : "") + $"Atrapan a {rn.Runner.ShortName} robando segunda.");
        else if (rep?.NewPitcher is { } np) Log($"Cambio de lanzador en {bef.Defense.Abbr}: entra {np.ShortName}.");
        else if (rep?.Sub is { } su) NetSubDone(su, bef);
        else if (rep?.Outcome is { } o && rep.Batter is { } pb)
            Log((rep.FieldText.Length > 0 ? rep.FieldText : Alnora.Game.Duel.DuelScreenText.Pbp(o, pb.ShortName, null)) + " (la IA)");
        // A final with no next turn means the server simulated the rest of the game.
        if (r.Final != null && next == null) { Log("Resto del juego simulado."); ShowFinal(); return; }
        if (next != null)
        {
            // Same inning and the same top or bottom loads straight away. A new half goes through
            // the side change first.
            bool sameHalf = next.Inning == bef.Inning && next.Bottom == bef.Bottom;
            if (!sameHalf) Log("— Fin de la " + Alnora.Game.Duel.DuelScreenText.Inning(bef.Inning, bef.Bottom) + ". —");
            if (sameHalf) { LoadRequest(next, true); return; }
            StartSideChange(bef, next);
        }
    }

    private void OnNetPlayStart(NetPlayStart s)
    {
        _netHeardAt = DuelArt.Now;
        if (NetHold) { _netQueue.Add(() => OnNetPlayStart(s)); return; }           // cambio de lado llegando: cambio primero, jugada después
        float at = DuelArt.Now + (float)s.StartsIn;   // la jugada mantiene el cronograma del servidor
        if (_phase == Phase.Flight || (_phase == Phase.Armed && _relAt >= 0f))
        { _netPendingPlay = (s, at); NetAnswerInFlight(s.Arcade, true); return; }  // la bola todavía vuela: la jugada espera a la llegada
        EnterPlay(s, at);
    }

    private void EnterPlay(NetPlayStart s, float at)
    {
        var bef = _req;
        if (Sfx.Log) GD.Print($"AUDIO: jugada en línea · turno {s.Seq}");
        _field = _net!.Puppet(s);
        _pendingRes = s.Arcade;
        _beforeReq = bef;
        _playStarted = false; _netPlayDone = false;
        _netFrames.Clear(); _netFrameIdx = 0;
        _netEvFrames = 0; _netLastFrameAt = DuelArt.Now;
        _netPlayAt = at;
        // If the screen is paused before the play's start, the pause mark moves to the start time,
        // so the play's start is counted from the resume.
        if (_netPausedAt >= 0 && _netPausedAt < at) _netPausedAt = at;   // pausada: la salida corre al reanudar
        _netRunDir = 0; _ctlShown = int.MinValue;
        // When the user fields, the QA delay is used if it is set, otherwise FieldFrameDelay. In
        // every other case the delay is a fixed 0.15 s.
        _netDelay = _field.UserDefense ? QaFieldDelay ?? FieldFrameDelay : .15f;
        QaMbStart(s);
        // The reveal is scheduled PlayDelay before the play starts.
        _revealAt = at - PlayDelay;
        // Carreras y outs en vivo desde el plato de antes de la jugada.
        _liveAway = bef.AwayRuns; _liveHome = bef.HomeRuns; _liveOuts = bef.Outs;
        _phase = Phase.Play; _park.PitchBall = null;
        BuildActions();
    }

    private void OnNetFrames(NetFrames f)
    {
        // Frames are kept only while a remote play is live and they belong to the current turn.
        // Late frames from an earlier turn are dropped.
        if (_field is { Remote: true } && f.Seq == _net!.Pa?.Seq) { _netFrames.AddRange(f.Frames); _netLastFrameAt = DuelArt.Now; }  // solo las de la jugada viva
    }

    private void NetPlayFinished()
    {
        _netPlayDone = true;
        if (QaManualBot) QaMbEnd();
        if (_netPending is { } r) ApplyNetResult(r);   // el resultado llegó a media jugada: se abre al terminar
    }

    /// <summary>Mandos remotos en la jugada: las mismas decisiones que en solitario, convertidas en comandos.</summary>
    private bool NetPlayKey(InputEventKey k, FieldPlay fp)
    {
        var a = SeatKeys.ActsFor(k, Seat.Solo);
        int b = a.Base;
        if (fp.UserOffense)
        {
            if (b > 0) { if (CuadroRefuses(fp, b)) CuadroHint(Seat.Solo); _net!.PlayCommand("send", b); return true; }
            if (a.Has(SeatAction.SendAll))
            { if (fp.CuadroClosed) CuadroHint(Seat.Solo); _net!.PlayCommand("all", 0); return true; }
            if (a.Has(SeatAction.Brake)) { _net!.PlayCommand("hold", 0); return true; }
        }
        if (fp.UserDefense)
        {
            if (b > 0) { _net!.PlayCommand("throw", b); return true; }
            if (a.Has(SeatAction.Cutoff)) { _net!.PlayCommand("cutoff", 0); return true; }
            if (a.Has(SeatAction.Switch)) { _net!.PlayCommand("switch", 0); return true; }
            if (a.IsRun) return true;   // el movimiento se manda aparte, en NetFieldFeed
        }
        return false;
    }

    private void NetFieldFeed(FieldPlay fp, float now)
    {
        if (fp.UserDefense && !_netSpectate)
        {
            if (QaManualBot) QaMbSteer(fp, now);
            int held = PauseOpen ? 0 : SeatKeys.HeldRun(Seat.Solo);
            // A move command goes out only when the held direction changes, not every frame.
            // Pausing counts as releasing the key.
            if (held != _netRunDir)
            {
                if (_netRunDir <= 0 && held > 0) QaMbPressed(fp);
                _netRunDir = held;
                _net!.PlayCommand("move", held);
            }
        }
        int version = fp.ControlledVersion;
        if (version != _ctlShown)
        {
            _ctlShown = version;
            _park.SetControlled(fp.ControlledFielder, DuelArt.Readable(DuelArt.TeamColor((_beforeReq ?? _req).Defense)));
        }
    }

    private void NetSkip()
    {
        // Against a person, a skip needs a known status showing the rival absent. Against the AI
        // it is always sent.
        if (_net!.VsHuman && (_net.Status is not { } st || st.Present.GetValueOrDefault(_net.RivalTeam))) return;
        _net.SkipPlay();
    }

    private void NetFlight()
    {
        if (AutoPick && UserBatting && !_netSpectate && _flight is { } f)
        {
            double errMs = AutoPickScatterMs > 0 ? AutoPickError() : 0;
            if (AutoPickScatterMs > 0) GD.Print($"QA en línea: autopick · swing {errMs:+0;-0;0} ms del momento ideal (σ {AutoPickScatterMs:0} ms)");
            ((SceneTree)Godot.Engine.GetMainLoop()).CreateTimer(Math.Max(0, f.IdealPressTime + errMs / 1000 - (DuelArt.Now - _relAt))).Timeout += () =>
            {
                if (_phase == Phase.Flight && !PauseOpen) Swing();
            };
        }
        if (_netAi is { } ai && _flight is { } fl)
        {
            if (ai.Swung) _aiPressAt = _relAt + (float)(fl.IdealPressTime + ai.TimingErrMs / 1000d);
            else _takeAt = _relAt + (float)Math.Max(0, fl.ContactTime - .12);
        }
        UpdateHud();
    }

    // QA: tras un golpeado, registra si se abrió la revisión de zona en 4.4 s y, con QaNetHbpDir, guarda 12 capturas.
    private void QaNetHbpTick(float now)
    {
        if (_hbpShown && _flight is { } qf && !ReferenceEquals(qf, _qaHbpFlight))
        {
            _qaHbpFlight = qf; _qaHbpSeq = _net!.Pa?.Seq ?? -1; _qaHbpT0 = now; _qaHbpShot = 0; _qaHbpReview = false;
            GD.Print($"QA en línea: golpeado · turno {_qaHbpSeq} · {(UserBatting ? "bateo" : "lanzo")} · {PitchArsenal.Name(qf.Type)} " +
                     $"cruza {qf.End.X:+0.0000;-0.0000} · zurdo {_ov.BatterLeft}");
            if (QaNetHbpDir != null && !_qaHbpShotsDone) DirAccess.MakeDirRecursiveAbsolute(QaNetHbpDir);
        }
        if (_qaHbpShot < 0) return;
        _qaHbpReview |= _reviewAt >= 0;
        // One capture every 0.4 s, up to 12, which covers 0 to 4.4 s after the hit-by-pitch.
        if (QaNetHbpDir != null && !_qaHbpShotsDone && _qaHbpShot < 12 && now - _qaHbpT0 >= _qaHbpShot * .4f)
        {
            // Scaled to 600 px wide with the aspect ratio kept. Example: 1920×1080 becomes
            // 600×338.
            var im = GetViewport().GetTexture().GetImage(); im.Resize(600, (int)Math.Round(im.GetHeight() * 600.0 / im.GetWidth()), Image.Interpolation.Lanczos);
            im.SavePng(QaNetHbpDir.PathJoin($"hbp_{_qaHbpShot:00}.png")); _qaHbpShot++;
        }
        if (now - _qaHbpT0 < 4.4f) return;
        GD.Print($"QA en línea: golpeado · turno {_qaHbpSeq} · 4.4 s después · revisión de zona {(_qaHbpReview ? "SÍ (error)" : "no")} · fase {_phase}" +
                 (QaNetHbpDir != null && !_qaHbpShotsDone ? " · 12 cuadros en " + QaNetHbpDir : ""));
        // With a capture folder set, screenshots are taken only for the first hit-by-pitch of the
        // run.
        if (QaNetHbpDir != null) _qaHbpShotsDone = true;
        // -1 stops the tick until the next hit-by-pitch flight.
        _qaHbpShot = -1;
    }
}
