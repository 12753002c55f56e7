/*
 * Runs the duel screen's per-frame loop. _Process advances whatever the current phase needs (the
 * set beat, target movement, pitch flight, the fielded play, review, replay, reveal and side
 * change) and ends with a watchdog that forces a stalled phase closed through its usual exit.
 * After a fielded play, OnPlayFinished submits it and passes the report to Reveal, which records
 * the batter's mark and the batter-versus-pitcher and pitch-type tallies, may replay the pitch,
 * and schedules _nextAt. Next then loads the next request, or starts a side change when the inning
 * or half changes. QA hooks steer the controlled fielder and save screenshots only when their
 * directories or flags are set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Timer = Godot.Timer;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game.Duel;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    /// <summary>
    /// Clears the manual run direction. int.MinValue in _ctlShown means no controlled-fielder
    /// marker is shown, so the park is told about it only when one actually was.
    /// </summary>
    private void EndManual()
    {
        _runDir = -1;
        if (_ctlShown != int.MinValue) { _ctlShown = int.MinValue; _park.SetControlled(-1); }
    }

    /// <summary>
    /// Saves QA screenshots of manual fielding in two steps. A frame names a wanted shot through
    /// Want, and a later call at or after _qaMfAt grabs the viewport and saves it. Names already in
    /// _qaMfGot are never requested again, so each shot is saved once.
    /// </summary>
    private void QaMfTick(float now)
    {
        if (CoverUp || QaMfDir == null) return;
        if (_qaMfPending != null)
        {
            // Want always passes the current time, so the capture happens on a following call
            // rather than in the frame that asked for it.
            if (now < _qaMfAt) return;
            var img = GetViewport().GetTexture().GetImage();
            // Wide frames are scaled to 1440 px keeping the aspect ratio; for example, 2880×1620
            // becomes 1440×810.
            if (img.GetWidth() > 1440) img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()), Image.Interpolation.Lanczos);
            DirAccess.MakeDirRecursiveAbsolute(QaMfDir);
            img.SavePng(QaMfDir.PathJoin(_qaMfPending + ".png"));
            GD.Print($"QA fildeo manual: {_qaMfPending}.png · fase {_phase}");
            _qaMfGot.Add(_qaMfPending); _qaMfPending = null;
            return;
        }
        void Want(string n, float at) { if (!_qaMfGot.Contains(n)) { _qaMfPending = n; _qaMfAt = at; } }
        if (_phase == Phase.Meter && _meter.EffortDone && !_deck.ResultShowing && _today.Count > 0)
            Want(_hot ? "hot_lanza" : "lanza", now);
        // The batting shot is taken only between 45% and 60% of the pitch's flight time after
        // release.
        if (_phase == Phase.Flight && HumanBats && _flight is { } ff && now - _relAt >= ff.FlightTime * 0.45f && now - _relAt < ff.FlightTime * 0.6f)
            Want(_hot ? "hot_batea" : "batea", now);
        if (_phase == Phase.Play && _playStarted && _field is { } pp && pp.UserDefense)
        {
            // Each new _revealAt value counts as a new play, so the fielding shots are named
            // fildea_1, fildea_2 and so on.
            if (_revealAt != _qaMfRev) { _qaMfRev = _revealAt; _qaMfPlays++; }
            var sp = _park.ControlledScreen();
            // Counts frames in which the controlled fielder's screen point falls inside or outside
            // the viewport; frames with no controlled point count toward neither.
            if (sp.HasValue) { if (GetViewportRect().HasPoint(sp.Value)) _qaMfIn++; else _qaMfOut++; }
            if (now - _revealAt > SetBeat && now - _revealAt < NextBase)
                Want($"{(_hot ? "hot_" : "")}fildea_{_qaMfPlays}", now);
        }
        if (_qaMfPlays >= 3 && _phase == Phase.Reveal)
        {
            GD.Print($"QA fildeo manual: {_qaMfPlays} jugadas · anillo en cuadro {_qaMfIn} cuadros, fuera {_qaMfOut}");
            // The sentinel keeps the three-play check from matching again, so the quit timer is
            // created once.
            _qaMfPlays = int.MinValue;
            GetTree().CreateTimer(0.4).Timeout += () => AppShutdown.Quit(GetTree());
        }
    }

    /// In the QA rehearsal the controlled fielder runs toward the ball and,
    /// once he holds it, throws where the AI would.
    private void QaSteer(FieldPlay fp, Seat seat)
    {
        // Run directions stay 0, meaning no movement, unless a fielder is controlled and the ball
        // is batted.
        SeatKeys.QaRun ??= new[] { -1, -1, -1 };
        int c = FieldControlled(fp);
        int d = 0;
        if (c >= 0 && fp.Ball == BallState.Batted)
        {
            var me = fp.F[c].P;
            double gx = fp.BX, gy = fp.BY;
            // The target is the intercept point when one is found, otherwise the ball's current
            // position.
            if (fp.TryIntercept(c, out var meet, out _)) { gx = meet.X; gy = meet.Y; }
            double dx = gx - me.X, dy = gy - me.Y;
            double ax = Math.Abs(dx), ay = Math.Abs(dy);
            // The fielder moves only when the target is more than 0.3 away (0.09 squared). Each
            // axis flag needs that axis's offset to exceed 0.41 times the other axis, about tan
            // 22.5°, which splits the turn into eight sectors. For example, dx = 1 and dy = 0.3
            // sets only the flag for positive dx, because 0.3 < 0.41.
            if (dx * dx + dy * dy > 0.09) d = SeatMap.Dir8(dy > 0.41 * ax, dy < -0.41 * ax, dx < -0.41 * ay, dx > 0.41 * ay);
        }
        SeatKeys.QaRun[(int)seat] = d;
        // _qaThrowAt below zero means no throw is scheduled yet, and float.MaxValue means the
        // throw has already been made. While it stays at MaxValue, no further throw is tried.
        if (c >= 0 && fp.Ball == BallState.Held && fp.Holder == c && _qaThrowAt != float.MaxValue)
        {
            if (_qaThrowAt < 0) { _qaThrowAt = DuelArt.Now + AimRamp; return; }
            if (DuelArt.Now >= _qaThrowAt)
            {
                _qaThrowAt = float.MaxValue;
                int to = fp.AiThrowChoice(out bool hold);
                // Only targets 1 to 4 become a key, as an offset from Base1 (to = 3 gives Base1 +
                // 2). Otherwise the fielder keeps the ball.
                if (to >= 1 && to <= 4 && !hold) QaSeatKey(seat, SeatAction.Base1 + (to - 1));
                GD.Print($"QA fildeo manual: {fp.F[c].Name} la tiene · tira a {(to >= 1 && to <= 4 && !hold ? to.ToString() : "nadie (se la queda)")}");
            }
        }
    }

    private static void FieldManual(FieldPlay fp, bool on) => fp.ManualDefense = on;
    private static void FieldMove(FieldPlay fp, int dir8) => fp.SetMoveDir(dir8);
    private static void FieldCutoff(FieldPlay fp) => fp.CmdCutoff();
    private static void FieldSwitch(FieldPlay fp) => fp.CmdSwitch();
    private static int FieldControlled(FieldPlay fp) => fp.ControlledFielder;

    public override void _Process(double delta)
    {
        float now = DuelArt.Now;
        // The step is clamped between 0 and FieldFrameDelay, so a long frame gap cannot jump the
        // set timer or the target movement forward.
        float dt = Math.Clamp(now - _lastProcess, 0f, FieldFrameDelay);
        _lastProcess = now;
        WarmFinal();
        // When PollSimRest returns true, the rest of this frame is skipped.
        if (PollSimRest()) return;
        if (_box.Visible && !BoxAllowed) CloseBox();
        if (_bench.Visible && !BenchAllowed) CloseBench();
        if (Help.IsOpen && !PrePitch) Help.Close();
        // Runs once, on the first frame after the cover lifts, because _cover is cleared right
        // away.
        if (_cover != null && !CoverUp)
        {
            _cover = null;
            if (_phase is not (Phase.Play or Phase.Over or Phase.SideChange)) _park.SetDuelFraming(true, true);
            CreateTween().TweenProperty(_stage, "modulate:a", 1.0, 0.5);
            _deck.ReplayIntro();
            if (QaBug != null) QaScorebug(QaBug);
            if (QaFichasDir != null) QaFichas(QaFichasDir);
            if (QaScDir != null) QaSideChange(QaScDir);
            if (QaLecDir != null) QaLectura(QaLecDir);
            if (QaVenDir != null) QaVentana(QaVenDir);
            if (QaTecDir != null) QaTeclados(QaTecDir);
        }
        if (_hbpShown && _phase is not (Phase.Flight or Phase.Armed))
            _park.PitchBall = _park.HbpBallLive ? _park.HbpBallAt() : null;
        _ov.Track();
        // While the QA scorebug or card captures run, the frame stops after overlay tracking.
        if (_qaBugStarted || _qaFichasStarted) return;
        _crowd.Tick(now, CrowdGap, _req.Bottom);
        if (_meter.Visible) { _meter.Position = PitcherAt; _meter.Radius = MeterRadius; }
        if (_phase == Phase.Set && !_setDone)
        {
            // While SetHeld is true, the set beat does not advance.
            if (!SetHeld) _setT += dt;
            if (_setT >= SetBeat) SetDone();
        }
        // The target moves only when no box, bench, help or pause overlay is open, no pitchout is
        // on, and this screen is not spectating online.
        if (_phase == Phase.Pick && !_pitchout && !_box.Visible && !_bench.Visible && !Help.IsOpen && !PauseOpen && (_net == null || !_netSpectate)) MoveTarget(dt);
        // QA picks automatically once per pitch, 0.6 s (QA game) or 1 s after the pick phase
        // began; _qaLocked blocks repeats.
        if (_phase == Phase.Pick && (QaMeter != null || QaGame) && !_qaLocked && HumanPitches && !CoverUp && now - _pickAt > (QaGame ? 0.6f : 1f))
        {
            _qaLocked = true;
            QaPick();
        }
        if (_net != null) NetProcess(now);
        if (QaHbpDir != null) QaHbpTick(now);
        if (QaPossDir != null) QaPossTick();
        if (_phase is Phase.Flight or Phase.Armed && _relAt >= 0) StepFlight(now);
        if (_phase == Phase.Play && _field != null)
        {
            // The fielded play starts only PlayDelay after the reveal. _liveBaseMask = -1 can
            // never equal a real mask (0 to 7), so the first TrackLiveBases call always publishes.
            if (!_playStarted && now - _revealAt >= PlayDelay)
            {
                _playStarted = true;
                _park.PlayField(_field);
                FadeUi(true);
                _liveBaseMask = -1;
                BugPlay(true);
            }
            // Both masks stay 0 until the play has started.
            _park.ChoiceMask = _playStarted ? _field.ChoosableMask() : 0;
            _park.ReturnMask = _playStarted ? _field.ReturnMask() : 0;
            if (_playStarted)
            {
                TrackLiveBases();
                // Offline only; the controlled fielder is fed through FeedFielder.
                if (_net == null) FeedFielder(_field);
            }
        }
        if (_reviewAt >= 0 || _openAt >= 0) StepReview(now);
        if (_repAt >= 0) StepReplay(now);
        StepLectura(now);
        if (_phase == Phase.Reveal && now >= _nextAt) Next();
        // StepSideChange runs before the end check, so the last frame of the change is still
        // stepped.
        if (_phase == Phase.SideChange) StepSideChange(now);
        if (_phase == Phase.SideChange && now >= _nextAt) EndSideChange();
        if (QaGame) QaTick(now);
        if (QaStreak != null) QaStreakTick(now);
        if (QaPitches != null) QaPitchesTick(now);
        // The watchdog runs last and sees the phase as this frame left it.
        Watchdog(now);
    }

    /// When a phase waits too long for what should end it, the loop closes it
    /// through the normal path and logs the stall with the phase's time.
    private float _wdLast, _wdSince;
    private Phase _wdPhase = (Phase)(-1);
    private bool _wdFired;
    private void Watchdog(float now)
    {
        float dt = now - _wdLast;
        _wdLast = now;
        // A phase change restarts the clock and re-arms the watchdog; it fires at most once per
        // phase and never online.
        if (_phase != _wdPhase) { _wdPhase = _phase; _wdSince = now; _wdFired = false; return; }
        if (_wdFired || _net != null) return;
        // A gap over 0.5 s moves the start forward, so time spent paused does not count toward a
        // stall.
        if (dt > 0.5f) { _wdSince += dt; return; }  // the machine paused, not the phase
        float t = now - _wdSince;
        // t is measured from the phase's start. For Play, a park that has stopped while the phase
        // is older than 1.5 s counts as stuck, as does any play lasting past 29.43 s. Reveal and
        // SideChange count as stuck 3 s past _nextAt.
        string? stuck = _phase switch
        {
            Phase.Play => _playStarted && !_park.Playing && t > 1.5f ? "la jugada terminó en el parque sin cerrar la fase"
                         : t > 29.428572f ? "la jugada no termina" : null,
            Phase.Flight => t > 3f ? "el lanzamiento no llega" : null,
            Phase.Armed => t > 3f ? "el lanzamiento no sale" : null,
            Phase.Meter => t > 4f ? "el medidor no suelta la bola" : null,
            Phase.Reveal or Phase.SideChange => now > _nextAt + 3f ? "el siguiente turno no empieza" : null,
            _ => null,
        };
        if (stuck == null) return;
        _wdFired = true;
        var f = _field;
        GD.PushError($"DuelScreen watchdog: {stuck} · fase {_phase} {t:0.0} s · {DuelScreenText.Inning(_req.Inning, _req.Bottom)}, {_req.Outs} outs · " +
                     $"jugada {(f == null ? "—" : $"T {f.T:0.00} s, bola {f.Ball}, terminada {f.Done}")} · parque activo {_park.Playing}");
        // Each stall is closed through the same method the phase uses to end normally.
        switch (_phase)
        {
            case Phase.Play: _park.Stop(); _field?.RunToEnd(); OnPlayFinished(); break;
            case Phase.Flight: case Phase.Armed: FinishFlightNow(); break;
            // A stalled meter is released as a full-effort pitch never let go, as the meter itself does.
            case Phase.Meter: _meter.Cancel(); OnReleased(new PitchRelease(1, null)); break;
            case Phase.Reveal: case Phase.SideChange: Next(); break;
        }
    }

    /// Close the pitch and the swing where they stand: the pitch resolves and
    /// either the contact or the pitch's end follows.
    private void FinishFlightNow()
    {
        // Armed is promoted to Flight. A human batter with no result yet is resolved as taking the
        // pitch.
        if (_phase != Phase.Flight && _phase != Phase.Armed) return;
        _phase = Phase.Flight;
        if (_res == null && HumanBats) _res = _live.Resolve(SwingInput.Take);
        _swingDone = true;
        _park.PitchBall = null;
        // The speed is put on the board once per pitch, guarded by _speedOnBoard.
        if (!_speedOnBoard && _flight is { } fl) { _speedOnBoard = true; _park.SetPitchSpeed(fl.SpeedMph); }
        if (Contact() == true)
        {
            if (_contactAt < 0f) _contactAt = DuelArt.Now;
            OnContact();
        }
        else OnPitchDone();
    }

    /// <summary>
    /// Any string not listed, including RF, maps to 9.
    /// </summary>
    private static int PosNum(string f) => f switch { "P" => 1, "C" => 2, "1B" => 3, "2B" => 4, "3B" => 5, "SS" => 6, "LF" => 7, "CF" => 8, _ => 9 };

    // ---------- after the play ----------

    private static (string, int) ScoreMark(PaOutcome o, FieldResult? f) => o switch
    {
        PaOutcome.Strikeout or PaOutcome.StrikeoutLooking => ("K", 0),
        PaOutcome.Walk => ("BB", 0),
        PaOutcome.HitByPitch => ("GP", 0),
        PaOutcome.Single => ("1B", 1),
        PaOutcome.Double => ("2B", 2),
        PaOutcome.Triple => ("3B", 3),
        PaOutcome.HomeRun => ("HR", 4),
        PaOutcome.ReachedOnError => ((f?.Mark) ?? "E", 1),
        _ => ((f?.Mark) is { Length: > 0 } m ? m : "RO", 0),
    };

    private void OnPlayFinished()
    {
        FadeUi(false);
        EndManual();
        _park.ChoiceMask = _park.ReturnMask = 0;
        if (_net != null) { NetPlayFinished(); return; }
        // Unless an offline play is pending in the Play phase, only the runners are restored from
        // _basesAfter.
        if (_phase != Phase.Play || _pendingRes == null || _beforeReq == null) { _park.SetRunners(_basesAfter); return; }
        var r = _live.Submit();
        var field = r?.Field;
        // A capped play is logged as a warning but still submitted and revealed normally.
        if (field is { Capped: true }) GD.PushWarning($"FieldPlay capped at 30 s: {field.Outcome} {field.Mark} · {_pendingRes.Batted}");
        _next = _live.Current;
        var res = _pendingRes; var before = _beforeReq;
        // Clearing these before Reveal stops the Play branch of _Process, and any repeat call
        // here, from finding the play again.
        _field = null; _pendingRes = null;
        Reveal(res, before, r, afterPlay: true);
    }

    private void OnPlayEvent(FieldEvent e)
    {
        // Only home runs and outs change the live scorebug. A home run is credited to the home
        // side in the bottom half, and outs are capped at 3.
        if (_phase != Phase.Play || _beforeReq is not { } b) return;
        if (e.Kind == FieldEventKind.HomeRun)
        {
            BugHomeRun(b);
            if (b.Bottom) _liveHome++; else _liveAway++;
        }
        else if (e.Kind == FieldEventKind.Out) _liveOuts = Math.Min(3, _liveOuts + 1);
        else return;
        ShowLiveState(b);
    }

    /// <summary>
    /// At three outs the bases are shown empty; otherwise a copy of _liveBases is passed.
    /// </summary>
    private void ShowLiveState(PaRequest b) => _bug.Sync(b.Inning, b.Bottom, _liveAway, _liveHome, _liveOuts, _liveOuts >= 3 ? new[] { false, false, false } : (bool[])_liveBases.Clone());

    /// <summary>
    /// Bit i of the mask is set when a runner who is neither out nor scored stands on base i + 1;
    /// runners on first and third give 0b101 = 5. The bug is redrawn only when the mask changes.
    /// </summary>
    private void TrackLiveBases()
    {
        if (_field is not { } f || _beforeReq is not { } b) return;
        int mask = 0;
        for (int i = 0; i < f.R.Length; i++)
        {
            var r = f.R[i];
            if (r is { Out: false, Scored: false } && r.OnBase is >= 1 and <= 3) mask |= 1 << (r.OnBase - 1);
        }
        if (mask == _liveBaseMask) return;
        _liveBaseMask = mask;
        for (int i = 0; i < 3; i++) _liveBases[i] = (mask & (1 << i)) != 0;
        ShowLiveState(b);
    }

    private static List<string> Facts(ArcadeResult res)
    {
        var f = new List<string>();
        if (res.Flight is { } fl) f.Add($"{TypeName(fl.Type)} {fl.SpeedMph:0} mph");
        // The distance is shown in whole centimetres with a minimum of 1, so 0.004 shows as 1 cm.
        f.Add(res.InZone ? "en la zona" : $"fuera por {Math.Max(1, Math.Round(res.OutDist * 100))} cm");
        if (!res.Took)
        {
            double e = res.Swing.TimingErrMs;
            // A swing counts as on time within 35% of the effective window: with a 100 ms window,
            // -30 ms is on time and -50 ms reads "adelantado 50 ms".
            f.Add(Math.Abs(e) <= 0.35 * res.EffWindowMs ? "a tiempo" : e < 0 ? $"adelantado {-e:0} ms" : $"tarde {e:0} ms");
            if (res.Swing.Dir != 0) f.Add(res.Swing.Dir < 0 ? "hacia la izquierda" : "hacia la derecha");
            if (res.Kind != ContactKind.Miss) f.Add($"calidad {Math.Round(res.Quality * 100)}%");
        }
        if (res.Batted is { } bb) f.Add($"{bb.Mph:0} mph · {bb.LaunchDeg:0}°");
        return f;
    }

    /// Put a result on the board and remember it; a read-worthy pitch is
    /// replayed first, otherwise the board reads straight away.
    private void Reveal(ArcadeResult res, PaRequest before, PlayReport? report, bool afterPlay)
    {
        var bt = before.Batter; var p = before.Pitcher;
        _phase = Phase.Reveal; _shownAt = DuelArt.Now;
        _park.PitchBall = null;
        _ov.PlanAlpha = 0f;
        var outcome = report?.Outcome ?? res.Outcome;
        var field = report?.Field;
        // A failed steal voids the plate appearance only when the report carries no outcome. It
        // then adds no mark or tally, and _lastOutcome stays null.
        var voidSt = report is { Outcome: not null } ? null : report?.Steal is { Success: false } sv ? sv : null;
        _lastOutcome = voidSt != null ? null : outcome;
        // The wipe banner is skipped after a fielded play and for walks and strikeouts, unless a
        // steal failed.
        if (!afterPlay && (voidSt != null || outcome is not (PaOutcome.Walk or PaOutcome.Strikeout or PaOutcome.StrikeoutLooking)))
        {
            if (voidSt != null)
                _wipe.Play("Out robando", DuelArt.Soft);
            else if (outcome == PaOutcome.HomeRun)
                _wipe.Play("¡Jonrón!", DuelArt.Gold);
            else if (res.Took || outcome == PaOutcome.HitByPitch)
                _wipe.Play(DuelScreenText.ResultBig(outcome), DuelArt.Soft);
            else
                _wipe.Play(res.KindLabel, res.Kind switch
                {
                    ContactKind.Solid => DuelArt.Readable(DuelArt.TeamColor(before.Offense)),
                    ContactKind.Weak => DuelArt.Soft,
                    _ => DuelArt.Cold,
                });
        }
        // A replay verdict is asked for only before a play, without a failed steal, and only when
        // a pitch flight exists.
        int readVerdict = !afterPlay && voidSt == null && _flight != null ? ReplayVerdict(outcome) : 0;
        FeedLectura(res);
        var after = report != null ? Names(report.BasesAfter) : new Player?[] { null, null, null };
        _basesAfter = after;
        // With no replay, DoReveal runs here, before the tallies; DoRevealNow follows below.
        if (readVerdict == 0) DoReveal(res, before, after, outcome, voidSt, null, afterPlay, field);
        // ScoreMark gives the scorebook mark and bases gained. An error uses the play's mark or
        // "E" for one base; unlisted outcomes use a non-empty play mark or "RO" for none.
        var (mark, b) = ScoreMark(outcome, field);
        if (!_today.TryGetValue(bt.Id, out var l)) _today[bt.Id] = l = new List<(string, int)>();
        if (voidSt == null) l.Add((mark, b));
        // The batter-versus-pitcher record (hits, at-bats) leaves out walks, hit-by-pitch and
        // sacrifice flies.
        if (voidSt == null && outcome is not (PaOutcome.Walk or PaOutcome.HitByPitch) && !(field?.SacFly ?? false))
        {
            if (!_vs.TryGetValue((bt.Id, p.Id), out var vs)) vs = (0, 0);
            _vs[(bt.Id, p.Id)] = (vs.H + (DuelScreenText.IsHit(outcome) ? 1 : 0), vs.V + 1);
        }
        if (voidSt == null && res.Flight is { } fp)
        {
            // Each pitcher and pitch type pair counts pitches seen and hits allowed.
            if (!_pitchToday.TryGetValue((p.Id, fp.Type), out var pv)) pv = (0, 0);
            _pitchToday[(p.Id, fp.Type)] = (pv.seen + 1, pv.hits + (DuelScreenText.IsHit(outcome) ? 1 : 0));
        }

        // The "PONCHE" word appears only for a strikeout revealed right after the pitch without a
        // failed steal.
        string? outWord = !afterPlay && voidSt == null && outcome is PaOutcome.Strikeout or PaOutcome.StrikeoutLooking ? "PONCHE" : null;
        QaRecord(res, outcome, before);
        // Extra hold time: NextExtraWalk for a walk, plus _hbpTrotIn for a hit-by-pitch; 0.4 s for
        // strikeouts; none after a play or a failed steal.
        float relayMid = afterPlay || voidSt != null ? 0f
            : outcome is PaOutcome.Walk or PaOutcome.HitByPitch
                ? NextExtraWalk + (outcome == PaOutcome.HitByPitch ? _hbpTrotIn : 0f) : outcome is PaOutcome.StrikeoutLooking or PaOutcome.Strikeout ? 0.4f : 0f;
        float hold = NextBase + relayMid;
        // With a replay, BeginReplay receives both reveal callbacks and the hold, and _nextAt is
        // set only in the other branch.
        if (readVerdict > 0)
            BeginReplay(_flight!, readVerdict, () => DoRevealNow(res, before, after, outcome, voidSt, outWord, afterPlay, field), () => DoReveal(res, before, after, outcome, voidSt, outWord, afterPlay, field), hold);
        else
        {
            DoRevealNow(res, before, after, outcome, voidSt, outWord, afterPlay, field);
            _nextAt = DuelArt.Now + hold;
        }

        BuildActions();
        RefreshBox();
    }

    /// <summary>
    /// Serves both skip and advance. A side change ends, a running play is skipped or forced to
    /// finish, and a reveal moves on to the final screen, a side change, or the next request.
    /// </summary>
    private void Next()
    {
        if (_phase == Phase.SideChange) { EndSideChange(); return; }
        if (_phase == Phase.Play && _net != null) { NetSkip(); return; }
        if (_phase == Phase.Play)
        {
            if (_playStarted && _park.Playing) { _park.Skip(); return; }
            _park.Stop(); _field?.RunToEnd(); OnPlayFinished();
            return;
        }
        if (_phase != Phase.Reveal) return;
        if (_park.Playing) { _park.Stop(); FadeUi(false); }
        if (_next is null) { ShowFinal(); return; }
        var r = _next; _next = null;
        if (r.Inning != _req.Inning || r.Bottom != _req.Bottom) { StartSideChange(_req, r); return; }
        LoadRequest(r, true);
    }

    /// Skips the replay once it may be skipped; otherwise brings the next turn
    /// forward, never before the minimum showing time.
    private void SkipSoon()
    {
        if (_phase == Phase.Reveal && ReplayOn && SkipReplayReady)
        {
            if (DuelArt.Now >= _shownAt + MinShow) SkipReplay();
            return;
        }
        float from = _phase == Phase.SideChange ? _scAt : _shownAt;
        // _nextAt is only ever pulled earlier, and never before MinShow has passed. For example,
        // shown at 10 s with a MinShow of 1 s at 10.4 s gives at most 11 s.
        _nextAt = Math.Min(_nextAt, Math.Max(DuelArt.Now, from + MinShow));
    }

    private void StartSideChange(PaRequest before, PaRequest next)
    {
        if (_park.Playing) { _park.Stop(); FadeUi(false); }
        _phase = Phase.SideChange;
        _scNext = next;
        _scAt = DuelArt.Now;
        _scBefore = before;
        // Left false here so EndSideChange swaps behind the plate unless a swap has already
        // happened.
        _scSwapped = false;
        if (_net != null && AutoPick) GD.Print($"QA en línea: cambio de lado · fin de la {DuelScreenText.Inning(before.Inning, before.Bottom)} → {DuelScreenText.Inning(next.Inning, next.Bottom)} · en cola {_netQueue.Count}");
        EndReplay(false);
        HideLectura();
        _ov.ZoneAlpha = 0f;
        _ov.ReviewAlpha = 0f;
        _reviewAt = -1f;
        _openAt = -1f;
        _ov.Plan = null;
        _park.PitchBall = null;
        _meter.Cancel();
        _deck.EndResult();
        _park.SetDuelFraming(true, true);
        _ticket.Show(TicketFor(before, next));
        // _Process calls EndSideChange once this 3.2 s has passed.
        _nextAt = DuelArt.Now + 3.2f;
        BuildActions();
        RefreshBox();
    }

    private void EndSideChange()
    {
        if (_phase != Phase.SideChange || _scNext is not { } next) return;
        // _scNext is cleared first, so a second call from Next or _Process in the same frame
        // returns at the guard.
        _scNext = null;
        if (!_scSwapped) SwapBehindPlate(next);
        _bug.SkipSideChange();
        _ticket.Leave();
        _park.TagsHidden = false;
        LoadRequest(next, true);
    }
}
