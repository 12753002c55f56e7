/*
 * Drives two scripted QA runs and the substitution bench for the duel screen. QaStreakTick is
 * called once per tick with the current time and moves through numbered stages, each waiting on a
 * time gap since _qsMark. It changes the streak, the target and the injected input, then saves
 * screenshots and prints what the streak allows. QaNetStreakTry runs once per online turn and
 * tests the blocked pitch type and the blocked zone. The bench code works out the user's team from
 * hot-seat, network or local state, and sends substitutions either to _net or to _live.Submit.
 * _subNote carries a substitution text until the next RefreshBench uses it up.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>El enfrentamiento en vivo: arco con marcador, fichas de bases, panel lateral y el mazo de control.</summary>
public partial class DuelScreen : Control
{
    /// <summary>QA: recorre la racha del lanzador por etapas y guarda capturas en la carpeta de QA.</summary>
    void QaStreakTick(float now)
    {
        // While CoverUp is set, nothing runs, not even a queued capture, which waits until it
        // clears.
        if (CoverUp) return;
        // A non-null _qsPending means a screenshot is queued; until now reaches _qsAt, every other
        // stage is held back.
        if (_qsPending != null)
        {
            if (now < _qsAt) return;
            var img = GetViewport().GetTexture().GetImage();
            // Wide frames are scaled to 1440 px wide and keep their aspect ratio. For example,
            // 2880×1620 becomes 1440×810, because 1620·1440/2880 = 810.
            if (img.GetWidth() > 1440)
                img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos);
            // The folder is created before each save, so the first capture works even if the QA
            // folder does not exist yet.
            DirAccess.MakeDirRecursiveAbsolute(QaStreak);
            img.SavePng(QaStreak.PathJoin(_qsPending + ".png"));
            // The printed line records whether the current plan is legal under the streak, so it
            // can be checked against the saved image.
            var s = Streak;
            GD.Print(
                $"QA racha: {_qsPending}.png · {PitchArsenal.Name(_ptype)} a {_target:+0.000;-0.000} m (zona {ArcadeDuel.ZoneOf(_target)}) · " +
                $"legal {s.Allows(new PitchCall(_ptype, _target, 0, 0))} · bloqueo tipo {s.BlockedType?.ToString() ?? "—"} zona {s.BlockedZone} · " +
                $"banda {_ov.BlockedZone} · zona visible {_ov.ZoneAlpha:0} · pista «{_deck.Pitch.Hint ?? ""}»");
            // Clearing the pending name lets the next tick go on with the stage sequence.
            _qsPending = null;
            return;
        }
        if (_qsDone) return;
        // Once both the batting and pitching halves are done, QaStreakFinished is scheduled 0.3 s
        // later. _qsDone makes sure this happens only once.
        if (_qsBat && _qsPit)
        {
            _qsDone = true;
            GD.Print("QA racha: listo");
            GetTree().CreateTimer(0.3).Timeout += QaStreakFinished;
            return;
        }
        // Reveal and side-change screens advance by themselves 0.4 s after _shownAt, so the script
        // never stalls on them.
        if (_phase is Phase.Reveal or Phase.SideChange)
        {
            if (now - _shownAt > 0.4f) Next();
            return;
        }
        // Batting half: it acts only in Phase.Wait. After its capture is taken, later waits are
        // just played automatically.
        if (UserBatting)
        {
            if (_phase != Phase.Wait) return;
            if (_qsBat) { DebugPlayOne(); return; }
            // A negative _qsBatAt means the batting setup has not run yet. The setup installs a
            // streak on the pitcher's first repertoire type and rebuilds the actions before the
            // 0.5 s wait.
            if (_qsBatAt < 0f)
            {
                var rep = ArcadeDuel.Repertoire(_req.Pitcher);
                _req.Streak = new PitchStreak(rep[0], 2, 2);
                SyncStreak();
                BuildActions();
                _qsBatAt = now;
                return;
            }
            if (now - _qsBatAt > 0.5f)
            {
                QsShot(now, "0_bateador", PlayDelay);
                _qsBat = true;
            }
            return;
        }
        // The pitching stages advance only during Phase.Pick. Once _qsPit is set, picks are played
        // automatically.
        if (_phase != Phase.Pick) return;
        if (_qsPit) { DebugPlayOne(); return; }
        // Without a defending seat, the default Seat value is used for key presses.
        var seat = _defSeat.GetValueOrDefault();
        switch (_qsStage)
        {
            case 0:
                // Stage 0 waits until no result is showing and 0.4 s have passed since the pick
                // began. It then builds a streak on _arsenal[0] and aims at +0.02 m.
                if (!_deck.ResultShowing && now - _pickAt > 0.4f)
                {
                    _req.Streak = new PitchStreak(_arsenal[0], 2, 2);
                    _ptype = _arsenal[0];
                    _target = 0.02;
                    StreakStart();
                    Replan();
                    Hint();
                    BuildActions();
                    _qsStage = 1;
                    _qsMark = now;
                }
                break;
            case 1:
                if (now - _qsMark > 1f)
                {
                    QsShot(now, "1_inicio_cambio_auto", PlayDelay);
                    _qsStage = 2;
                }
                break;
            case 2:
                // After AimRamp, the seat's first pitch key is pressed while the streak is built
                // on _arsenal[0]. The capture 0.5 s later shows how the key press was handled.
                if (now - _qsMark > AimRamp)
                {
                    QaSeatKey(seat, SeatAction.Pitch1);
                    _qsStage = 3;
                    _qsMark = now;
                }
                break;
            case 3:
                if (now - _qsMark > 0.5f)
                {
                    QsShot(now, "2_tecla_bloqueada", PlayDelay);
                    _qsStage = 4;
                }
                break;
            case 4:
                if (now - _qsMark > AimRamp)
                {
                    _deck.Pitch.SetHint(null);
                    // The target is moved to −0.16 so that the hold in stages 6–7 has a long way
                    // to travel to the right.
                    _target = -0.16;
                    Replan();
                    Hint();
                    _qsStage = 5;
                    _qsMark = now;
                }
                break;
            case 5:
                if (now - _qsMark > 0.4f)
                {
                    QsShot(now, "3_antes_salto", PlayDelay);
                    _qsStage = 6;
                }
                break;
            case 6:
                if (now - _qsMark > 0.2f)
                {
                    // Right is held down through an injected key event and released in stage 7.
                    QaKeyHold(Key.Right, true);
                    _qsStage = 7;
                    _qsMark = now;
                }
                break;
            case 7:
                // The hold ends as soon as _target passes 0.0868 or after 3 s, whichever comes
                // first. The log reports how long it took and where the target ended up.
                if (_target > 0.0868 || now - _qsMark > 3f)
                {
                    QaKeyHold(Key.Right, false);
                    GD.Print($"QA racha: salto · {now - _qsMark:0.00} s · x {_target:+0.000;-0.000} (zona {ArcadeDuel.ZoneOf(_target)})");
                    QsShot(now, "4_salto", 0.02f);
                    _qsStage = 8;
                }
                break;
            case 8:
                // The hint, the slide flag, the hold timer and the tap count are reset, so the
                // fine-tap test in stage 9 starts from +0.12 with a clean state.
                if (now - _qsMark > 0.6f)
                {
                    _deck.Pitch.SetHint(null);
                    _slideHinted = false;
                    _holdT = 0f;
                    _qsTaps = 0;
                    _target = 0.12;
                    Replan();
                    _qsStage = 9;
                    _qsMark = now;
                }
                break;
            case 9:
                // When the target crosses below −0.0868 or 3 s pass, the result is logged. The
                // tick then returns without tapping again.
                if (_target < -0.0868 || now - _qsMark > 3f)
                {
                    GD.Print(
                        $"QA racha: toques finos · {_qsTaps} toques en {now - _qsMark:0.00} s · x {_target:+0.000;-0.000} " +
                        $"(zona {ArcadeDuel.ZoneOf(_target)}) · {(_target < -0.0868 ? "cruza" : "NO CRUZA")}");
                    _qsStage = 10;
                    _qsMark = now;
                    return;
                }
                // Otherwise, A is tapped once every PlayDelay seconds and each tap is counted.
                if (now - _qsTapAt > PlayDelay)
                {
                    QaKey(Key.A);
                    _qsTaps++;
                    _qsTapAt = now;
                }
                break;
            case 10:
                if (now - _qsMark > 0.5f)
                {
                    // Math.Min picks the second arsenal type, or the first if there is only one.
                    // With Count 1, the index is min(1, 0) = 0.
                    _req.Streak = new PitchStreak(_arsenal[Math.Min(1, _arsenal.Count - 1)], 1, 4);
                    _deck.Pitch.SetHint(null);
                    _slideHinted = false;
                    _holdT = 0f;
                    _target = 0.12;
                    SyncStreak();
                    Replan();
                    Hint();
                    BuildActions();
                    QaKeyHold(Key.Right, true);
                    _qsStage = 11;
                    _qsMark = now;
                }
                break;
            case 11:
                // Right stays held for NextBase seconds before the edge capture, so the aim has
                // time to reach wherever it stops.
                if (now - _qsMark > NextBase)
                {
                    QsShot(now, "5_borde_detenido", 0.02f);
                    _qsStage = 12;
                }
                break;
            // Stage 12 runs on the very next Pick tick with no wait. It releases Right and clicks
            // half a metre to the right of the projected plate point. AimFromClick reports whether
            // the aim moved.
            case 12:
            {
                QaKeyHold(Key.Right, false);
                _deck.Pitch.SetHint(null);
                float ppm = _park.PxPerMetre;
                Vector2 plate = _park.WorldToView(new Vector3(0f, 0.432f, 0f));
                bool moved = AimFromClick(plate + new Vector2(0.5f * ppm, 0f));
                GD.Print($"QA racha: clic en la zona bloqueada · movido {moved} · x {_target:+0.000;-0.000} · fase {_phase}");
                _qsStage = 13;
                _qsMark = now;
                break;
            }
            case 13:
                if (now - _qsMark > HbpHold)
                {
                    QsShot(now, "6_clic_movido", PlayDelay);
                    _qsStage = 14;
                }
                break;
            case 14:
                if (now - _qsMark > AimRamp)
                {
                    // Setting _qsPit switches later picks to automatic play and lets the
                    // completion check above fire.
                    _qsPit = true;
                    _deck.Pitch.SetHint(null);
                }
                break;
        }
    }

    /// <summary>QA en línea: prueba la racha del turno con la tecla del tipo bloqueado, un clic en la zona
    /// bloqueada y, cada tercer turno, un envío ilegal al servidor.</summary>
    void QaNetStreakTry(PaRequest r)
    {
        // _qnTurn counts calls, and n drives the every-third-turn illegal send.
        var s = Streak; int n = ++_qnTurn;
        string tag = $"QA en línea racha: turno {n}";
        GD.Print(
            $"{tag} · {r.Pitcher.ShortName} · bloqueo tipo {s.BlockedType?.ToString() ?? "—"} zona {s.BlockedZone} · {"banda"} {_ov.BlockedZone} · " +
            $"plan {_ptype} {_target:+0.000;-0.000} (zona {ArcadeDuel.ZoneOf(_target)}) legal {s.Allows(new PitchCall(_ptype, _target, 0, 0))}");
        // The key for the blocked type is tried. If _ptype becomes that type, the log marks it as
        // an error.
        if (s.BlockedType is { } bt)
        {
            PickIndex(ArsenalIndex(bt));
            GD.Print($"{tag} · tecla de {bt} → {(_ptype == bt ? "ELEGIDO (error)" : "rechazado")} · pista «{_deck.Pitch.Hint ?? ""}»");
        }
        double aim = _target;
        // A negative BlockedZone means no zone is blocked.
        if (s.BlockedZone >= 0)
        {
            var (lo, hi) = ArcadeDuel.ZoneRange(s.BlockedZone);
            // For the outer zones 0 and 4, the click aims 0.1 inside the zone's inner edge; for
            // other zones it aims at the midpoint. For example, zone 0 aims at hi − 0.1.
            aim = s.BlockedZone == 0 ? hi - 0.1 : s.BlockedZone == 4 ? lo + 0.1 : (lo + hi) / 2;
            double snapped = aim;
            // SnapClick can rewrite snapped through ref and returns whether the aim moved. The
            // result becomes the plan.
            bool moved = SnapClick(ref snapped);
            _target = snapped; Replan();
            GD.Print($"{tag} · clic en la zona {s.BlockedZone} ({aim:+0.000;-0.000}) → {(moved ? "movido" : "NO MOVIDO (error)")} a {_target:+0.000;-0.000} (zona {ArcadeDuel.ZoneOf(_target)})");
        }
        // The illegal send happens only when something is actually blocked, so turns with an empty
        // streak stay legal.
        if (n % 3 == 0 && (s.BlockedType != null || s.BlockedZone >= 0))
        {
            // cada tercer turno se envía lo bloqueado; los demás, lo legal, para que la racha crezca
            var bad = new PitchCall(s.BlockedType ?? _ptype, aim, 0.86, 0);
            GD.Print(
                $"{tag} · envío ilegal al servidor · {bad.Type} {bad.TargetX:+0.000;-0.000} · el cliente diría «{s.Refusal(bad)}»");
            // The phase is set to Meter before sending, and the turn is locked while the server
            // answers.
            _phase = Phase.Meter; _net.Aim(bad, _hnr); NetLocked();
            ((SceneTree)Engine.GetMainLoop()).CreateTimer(2.5).Timeout += () =>
            {
                // After 2.5 s the callback does nothing if the screen has left the tree or a newer
                // request replaced r. If the turn came back to Pick, the aim is locked.
                if (!IsInsideTree() || _req != r) return;
                GD.Print($"{tag} · tras el rechazo · fase {_phase} · pista «{_deck.Pitch.Hint ?? ""}» · plan {_ptype} {_target:+0.000;-0.000} legal {Streak.Allows(new PitchCall(_ptype, _target, 0, 0))}");
                if (_phase == Phase.Pick) LockAim();
            };
            return;
        }
        // With no blocked type, the picks rotate through the arsenal. Math.Max avoids a modulo by
        // zero on an empty arsenal. For example, with _netAutoN 4 and 3 types, the index is 1.
        if (s.BlockedType == null) PickIndex(_netAutoN++ % Math.Max(1, _arsenal.Count));
        LockAim();
    }
    void QaNetStreakBat()
    {
        if (!QaNetStreak || _net == null || !UserBatting) return;
        // In a turn where the user bats, the streak is expected to be PitchStreak.Empty. Anything
        // else is logged as an error.
        GD.Print($"QA en línea racha: bateo · racha del turno {(_req.Streak == PitchStreak.Empty ? "vacía" : "NO VACÍA (error)")} · banda {_ov.BlockedZone} · zona visible {_ov.ZoneAlpha:0} · pista «{_deck.Pitch.Hint ?? ""}»");
    }
    /// <summary>
    /// Both Keycode and PhysicalKeycode are set, so handlers that read either one see the injected
    /// key.
    /// </summary>
    static void QaKeyHold(Key k, bool down) =>
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = down });

    /// <summary>
    /// In hot-seat mode the team follows _benchTeamId, which OpenBench switches per seat. Online it
    /// uses the network team; otherwise the live game's team.
    /// </summary>
    int UserTeamId => _hot ? _benchTeamId : (_net?.MyTeam ?? _live.UserTeamId);
    /// <summary>
    /// Any team that is not home is treated as away.
    /// </summary>
    Team UserTeam => _req.Home.Id == UserTeamId ? _req.Home : _req.Away;
    LiveLineup MyLineup(PaRequest r) => r.Home.Id == UserTeamId ? r.HomeLineup : r.AwayLineup;
    bool MyBatting(PaRequest r) => r.Offense.Id == UserTeamId;
    /// <summary>
    /// The bench may open only before the pitch, with the box hidden, when not spectating online,
    /// and with a full nine-man batting order.
    /// </summary>
    bool BenchAllowed => PrePitch && !_box.Visible
        && (_net == null || !_netSpectate) && MyLineup(_req).Order.Count == 9;

    void BuildBench()
    {
        // The first panel is built for Away, because NewBench reads the team through _benchTeamId.
        _benchTeamId = _req.Away.Id;
        if (League is { } league)
        {
            // Faces are requested only for non-pitchers, for both teams in hot-seat mode and
            // otherwise only for the user's team.
            foreach (int id in _hot ? new[] { _req.Away.Id, _req.Home.Id } : new[] { UserTeamId })
                foreach (var p in league.ActiveRoster(id))
                    if (!p.IsPitcher) Portrait.RequestFace(p.Id);
        }
        Art.StartPending();
        _bench = NewBench();
        if (_hot)
        {
            _benchJ1 = _bench;
            _benchJ1.SetSeat(Seat.P1);
            // _benchTeamId is briefly set to Home so the second panel is built for the home team,
            // then set back to Away.
            _benchTeamId = _req.Home.Id;
            _benchJ2 = NewBench();
            _benchJ2.SetSeat(Seat.P2);
            _benchTeamId = _req.Away.Id;
        }
        if (_net != null)
        {
            // On a server refusal, a visible panel reloads the lineup and then shows the message
            // as an error.
            _net.Refused += msg =>
            {
                if (_bench.Visible) _bench.Load(MyLineup(_req), MyBatting(_req), _req.Bases);
                _bench.Status(msg, true);
            };
        }
    }
    BenchPanel NewBench()
    {
        var lineup = MyLineup(_req);
        // The first player in the batting order is selected initially, or the current batter if
        // the order is empty.
        var bench = new BenchPanel(UserTeam, lineup.Order.Count > 0 ? lineup.Order[0].Id : _req.Batter.Id);
        bench.Requested += OnSubRequested;
        bench.CloseRequested += CloseBench;
        AddChild(bench);
        return bench;
    }
    void OpenBench()
    {
        // In hot-seat mode the panel is switched only while it is closed. Any seat other than P2
        // maps to P1.
        if (_hot && !_bench.Visible)
        {
            var seat = _fanSeat == Seat.P2 ? Seat.P2 : Seat.P1;
            _benchTeamId = SeatTeam(seat).Id;
            _bench = seat == Seat.P2 ? _benchJ2 : _benchJ1;
        }
        if (!BenchAllowed) return;
        var lineup = MyLineup(_req);
        _bench.Load(lineup, MyBatting(_req), _req.Bases);
        // The second argument marks the status as an error-style notice when this turn's
        // substitution is already used.
        _bench.Status(lineup.SubUsed ? "Ya hiciste un cambio en este turno." : "", lineup.SubUsed);
        _bench.Visible = true;
    }
    void CloseBench()
    {
        // Closing is ignored while a drag is in progress.
        if (_bench.Dragging) return;
        _bench.Visible = false;
    }
    void RefreshBench()
    {
        // _subNote is used once: every path through RefreshBench clears it.
        if (!_bench.Visible) { _subNote = null; return; }
        if (!BenchAllowed) { _bench.Visible = false; _subNote = null; return; }
        var lineup = MyLineup(_req);
        _bench.Load(lineup, MyBatting(_req), _req.Bases);
        // A pending note replaces the "change already used" text and is never shown as an error.
        _bench.Status(_subNote ?? (lineup.SubUsed ? "Ya hiciste un cambio en este turno." : ""), _subNote == null && lineup.SubUsed);
        _subNote = null;
    }
    void OnSubRequested(LineupSub s)
    {
        if (!BenchAllowed) return;
        // Online, the request goes to the server and the panel shows busy. The result arrives
        // through NetSubDone or Refused.
        if (_net != null)
        {
            _net.Substitute(s);
            _bench.Busy();
            return;
        }
        _req.Action = PaAction.Substitute;
        _req.Sub = s;
        var report = _live.Submit();
        // Offline, an error refreshes the screen first and then shows the message, so the message
        // is not overwritten by the refresh.
        if (report?.SubError is { } error)
        {
            AfterAction();
            _bench.Status(error, true);
            return;
        }
        if (report?.Sub is { } sub)
        {
            Log("Cambio en " + UserTeam.Abbr + ": " + sub.Text);
            _subNote = sub.Text;
        }
        AfterAction();
    }
    void LogAiSubs(PaRequest r)
    {
        foreach (var sub in r.AiSubs)
        {
            // The HashSet skips any text it has already seen, so a substitution repeated across
            // requests is logged only once.
            if (!_aiSubsLogged.Add(sub.Text)) continue;
            var team = sub.TeamId == r.Home.Id ? r.Home : r.Away;
            Log("Cambio en " + team.Abbr + ": " + sub.Text);
            GD.Print("QA sub IA: cambio en " + team.Abbr + ": " + sub.Text
                + (_net != null ? $" · {DuelScreenText.Inning(r.Inning, r.Bottom)} · reloj {_net.PickEndsAt - NetDuel.Clock:0.0} s" : ""));
        }
    }
    void NetSubDone(SubReport sub, PaRequest before)
    {
        var team = sub.TeamId == before.Home.Id ? before.Home : before.Away;
        Log("Cambio en " + team.Abbr + ": " + sub.Text);
        if (AutoPick) GD.Print("QA sub (en línea): cambio en " + team.Abbr + ": " + sub.Text);
        // Only the user's own substitutions leave a note for RefreshBench.
        if (sub.TeamId == UserTeamId) _subNote = sub.Text;
    }
    async Task<bool> QaFan(BenchAct act, Seat seat = Seat.Solo)
    {
        var tree = (SceneTree)Engine.GetMainLoop();
        // If the strip is closed, the bench key opens it and the code waits a few frames.
        if (!_strip.BenchOpen)
        {
            QaSeatKey(seat, SeatAction.Bench);
            await WaitFrames(3);
        }
        if (!_strip.BenchOpen) return false;
        // It walks down up to 10 steps, then up up to 10 steps, looking for the wanted act. If
        // neither finds it, the strip is closed again and the method returns false.
        for (int i = 0; i < 10 && _strip.FanFocusAct != act; i++)
        {
            QaSeatKey(seat, SeatAction.RunDown);
            await WaitFrames(1);
        }
        for (int i = 0; i < 10 && _strip.FanFocusAct != act; i++)
        {
            QaSeatKey(seat, SeatAction.RunUp);
            await WaitFrames(1);
        }
        if (_strip.FanFocusAct != act)
        {
            QaSeatKey(seat, SeatAction.Bench);
            await WaitFrames(2);
            return false;
        }
        QaSeatKey(seat, SeatAction.Action);
        await WaitFrames(3);
        return true;
    }
    /// <summary>QA: espera a que se pueda abrir la banca y mete al primer suplente en la alineación.</summary>
    public async Task QaSubOnline(double timeout = 60)
    {
        var tree = (SceneTree)Engine.GetMainLoop();
        // The wait polls every frame until the bench can open, has a reserve and the turn is not
        // locked, or until timeout seconds pass.
        var end = Time.GetTicksMsec() / 1000.0 + timeout;
        while (Time.GetTicksMsec() / 1000.0 < end && (!BenchAllowed || MyLineup(_req).Bench.Count <= 0 || _myLocked))
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        if (!BenchAllowed) { GD.Print($"QA sub (en línea): nunca se pudo abrir la banca (fase {_phase})"); return; }
        var before = MyLineup(_req).Bench[0];
        bool opened = await QaFan(BenchAct.Subs);
        GD.Print($"QA sub (en línea): B › Cambios abre la banca {opened && _bench.Visible}");
        // Moving right selects the first bench player recorded in before. Action then requests the
        // change.
        QaSeatKey(Seat.Solo, SeatAction.RunRight);            // al hombre de la banca
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        QaSeatKey(Seat.Solo, SeatAction.Action);
        // The loop waits up to 120 frames for that player to show up in a batting slot.
        for (int i = 0; i < 120 && MyLineup(_req).SlotOf(before.Id) < 0; i++) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        GD.Print($"QA sub (en línea): {before.LastName} en la alineación: {MyLineup(_req).SlotOf(before.Id) >= 0} · estado «{_bench.DebugStatus}»");
        QaKey(Key.Escape);                                    // y se cierra la banca
    }
}
