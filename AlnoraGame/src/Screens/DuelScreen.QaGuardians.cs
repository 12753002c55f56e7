/*
 * Two QA routines on the duel screen drive a local battle by themselves, print their findings and
 * then quit the app. QaTeclados runs a loop that branches on the current phase and presses keys
 * through QaKey one frame at a time. It compares the screen's state before and after each press,
 * counts checks and failures, and saves screenshots into dir. QaVentana plays each entry of
 * VentanaPlays through QaVentanaPlay and records frame gaps and render times for the main viewport
 * and the runner inset. Each routine sets its own started flag and stands down when _net is set,
 * and both are async void methods that await frames on the scene tree.
 */
using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Seats;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    /// <summary>The keyboard-path guardian: plays a pitch battle with the keys of the consoles,
    /// asserting the consequences of each key. Online it stands down entirely.</summary>
    private async void QaTeclados(string dir)
    {
        // A second call returns at once because of the started flag, and any online session (_net
        // set) skips the whole routine.
        if (_qaTecStarted || _net != null)
            return;
        // The flag is set before the first await, so a call arriving during the waits below finds
        // it set and returns.
        _qaTecStarted = true;
        SceneTree tree = GetTree();
        int checks = 0, fails = 0;
        HashSet<string> shots = [];
        // Each flag marks a one-time test block as done, and the loop below exits only when the
        // required flags are all set.
        bool pitchDone = false, fanDone = false, setDone = false, spaceBat = false;
        bool revealDone = false, guardDone = false, playBat = false, playField = false;
        // pitches counts confirmed pitches and swings counts real swings; both pick alternate keys
        // and limit the per-pitch checks to the first few.
        int swings = 0, pitches = 0;
        // Budget: the checks end the battle well before this.
        double until = Time.GetTicksMsec() / 1000.0 + 420.0;
        // The battle's helpers: frames and waits on the tree, keys through the input parser, checks
        // counted in checks/fails, and shots into dir.
        System.Threading.Tasks.Task Frame() => this.Frame(tree);
        System.Threading.Tasks.Task Wait(double s) => this.Wait(tree, s);
        // Awaits n frames one after another; with n of 0 it returns without yielding.
        async System.Threading.Tasks.Task Frames(int n) { for (int i = 0; i < n; i++) await Frame(); }
        void SetKeyHeld(Key k, Key logical, bool down) => QaKey(k, logical, down);
        async System.Threading.Tasks.Task Press(Key k, Key logical)
        {
            // Down and up land on separate frames, so the game sees a real press followed by a
            // release rather than both in one frame.
            QaKey(k, logical, true);
            await Frame();
            QaKey(k, logical, false);
            await Frame();
        }
        async System.Threading.Tasks.Task Hold(Key k, double s)
        {
            // No logical key is sent, and two frames pass after the release so it is processed
            // before any check reads the state.
            QaKey(k, Key.None, true);
            await Wait(s);
            QaKey(k, Key.None, false);
            await Frames(2);
        }
        void Check(string what, bool ok, string detail = "")
        {
            // Each call counts one check and a false ok adds one failure; the detail text is
            // appended only when it is not empty.
            checks++;
            if (!ok) fails++;
            GD.Print($"QA teclados: {(ok ? "OK" : "FALLA")} · {what}{(detail.Length > 0 ? " · " + detail : "")}");
        }
        async System.Threading.Tasks.Task Shot(string shot)
        {
            // One frame passes first so the saved image shows the latest state; the name goes into
            // shots, which lets the flight branch take "batea" only once.
            await Frame();
            DirAccess.MakeDirRecursiveAbsolute(dir);
            GetViewport().GetTexture().GetImage().SavePng(dir.PathJoin(shot + ".png"));
            shots.Add(shot);
        }
        // A tap moves the aim by one fine step (dx), or not at all when dx is 0.
        async System.Threading.Tasks.Task Tap(Key k, Key logical, double dx, string what)
        {
            // Passes when the aim moved within 0.004 of dx; e.g. x0 = 0.000, dx = -0.01, _target =
            // -0.008 gives |−0.008 − 0 + 0.01| = 0.002, which passes.
            double x0 = _target;
            await Press(k, logical);
            await Frames(2);
            Check(what, Math.Abs(_target - x0 - dx) < 0.004, $"x {x0:+0.000} → {_target:+0.000}");
        }
        // During a play a key must give exactly the expected command (null: none).
        async System.Threading.Tasks.Task SteerCheck(Key k, Key logical, string want, string what)
        {
            // Clearing _qaCmd first keeps a command left over from an earlier press from
            // satisfying the check; a want of null expects that no command arrives.
            _qaCmd = null;
            await Press(k, logical);
            Check(what, _qaCmd == want, _qaCmd ?? "nada");
        }
        // What a key that must do nothing would change while pitching.
        (DuelScreen.Phase, PitchType, double, bool, bool, bool) State()
            => (_phase, _ptype, _target, _pitchout, _bench.Visible || _box.Visible, _strip.BenchOpen);

        // A one-second pause before the loop gives the screen time to settle.
        await Wait(1.0);

        // The loop ends when the node is freed, the duel is Over, or the 420-second budget runs
        // out, whichever comes first.
        while (IsInstanceValid(this) && _phase != DuelScreen.Phase.Over && Time.GetTicksMsec() / 1000.0 < until)
        {
            // Every block must have run and at least two swings must have landed; the Set check is
            // required only in solo, since _hot alone satisfies that term.
            if (pitchDone && fanDone && swings >= 2 && spaceBat && playBat && playField
                && revealDone && guardDone && (_hot || setDone))
                break;

            // While a cover or the pause menu is up, no keys are sent; the loop just waits a
            // frame.
            if (CoverUp || PauseOpen) { await Frame(); continue; }
            // An unset seat falls back to the Seat type's default value.
            Seats.Seat def = _defSeat.GetValueOrDefault(), off = _offSeat.GetValueOrDefault();
            switch (_phase)
            {
                case DuelScreen.Phase.Pick:
                {
                    // Keys are sent only when a human pitches, more than one second has passed
                    // since the pick screen appeared, and no result is showing.
                    if (!HumanPitches || DuelArt.Now - _pickAt <= 1f || _deck.ResultShowing)
                        break;

                    // After both one-time blocks and two pitches, keyboard pitching stops once
                    // fielding was checked or eight pitches were thrown, and every later Pick
                    // calls DebugReveal instead.
                    if (pitchDone && fanDone && pitches >= 2)
                    {
                        if (playField || pitches >= 8)
                        {
                            DebugReveal(false, 0, true);
                            break;
                        }
                    }
                    // The streak is reset, synced and the actions rebuilt before any key, so every
                    // pitch starts from an empty streak.
                    _req.Streak = PitchStreak.Empty;
                    SyncStreak();
                    BuildActions();
                    if (!pitchDone)
                    {
                        pitchDone = true;
                        // In hot seat the other seat is whichever of P1 and P2 is not defending;
                        // in solo it is Solo.
                        Seats.Seat other = _hot ? (def == Seats.Seat.P1 ? Seats.Seat.P2 : Seats.Seat.P1) : Seats.Seat.Solo;
                        // Keys that must do nothing while pitching.
                        List<(Key Key, string Name)> neutral = [
                            (Key.Space, "Espacio"), (Key.R, "R"), (Key.P, "P"), (Key.V, "V"),
                            (Key.U, "U"), (Key.O, "O"), (Key.M, "M"), (Key.Enter, "Enter"),
                            (Key.Shift, "Shift")];
                        // L is added as a neutral key only in solo.
                        if (!_hot) neutral.Add((Key.L, "L"));
                        if (_hot)	// …and each of the other seat's, on its own console
                        {
                            neutral.Add((SeatKey(other, SeatAction.Pitch1), "lanzamiento del otro"));
                            neutral.Add((SeatKey(other, SeatAction.Action), "acción del otro"));
                            neutral.Add((SeatKey(other, SeatAction.RunLeft), "apuntar del otro"));
                        }
                        // Each key is pressed once and State() is read before and after; tuple
                        // equality fails if any of its six parts changed.
                        foreach ((Key key, string name) in neutral)
                        {
                            (DuelScreen.Phase, PitchType, double, bool, bool, bool) before = State();
                            await Press(key, Key.None);
                            (DuelScreen.Phase, PitchType, double, bool, bool, bool) after  = State();
                            Check($"{name} al lanzar no hace nada", before == after,
                                $"{before} → {after}");
                        }

                        // Pitch selection.
                        List<(Key Key, int It, string Name)> sels = [];
                        // Going from the third slot down to the first makes each press change the
                        // pitch, so a pitch already selected by default cannot pass by accident;
                        // Pitch1 + it counts on the three pitch actions being consecutive.
                        for (int it = 2; it >= 0; it--)
                            sels.Add((SeatKey(def, SeatAction.Pitch1 + it), it, Seats.SeatKeys.Label(def, SeatAction.Pitch1 + it)));
                        // In solo the digit and numpad keys are added in a mixed order, so each
                        // press again selects a different slot from the one before.
                        if (!_hot)
                            sels.AddRange(
                            [
                                (Key.Key2, 1, "2"), (Key.Key1, 0, "1"), (Key.Key3, 2, "3"),
                                (Key.KpDivide, 0, "Num/"), (Key.KpMultiply, 1, "Num*"), (Key.KpSubtract, 2, "Num-")
                            ]);
                        // A press passes only if its slot exists in _arsenal and _ptype equals it,
                        // so an arsenal with fewer than three pitches fails the higher slots.
                        foreach ((Key key, int it, string name) in sels)
                        {
                            await Press(key, Key.None);
                            Check($"{name} elige el lanzamiento {it + 1}",
                                it < _arsenal.Count && _ptype == _arsenal[it], $"{_ptype}");
                            Check($"{name} no abre la banca", !_bench.Visible);
                        }
                        await Shot("lanza");

                        // Steering: a tap is one fine step, a hold accelerates.
                        Key ll = SeatKey(def, SeatAction.RunLeft), lr = SeatKey(def, SeatAction.RunRight);
                        // A single tap must move the aim exactly one fine step of 0.01 to the
                        // left, and the next tap one step to the right.
                        await Tap(ll, Key.None, -0.01f, "toque de " + Seats.SeatKeys.Label(def, SeatAction.RunLeft) + " = un paso fino a la izquierda");
                        await Tap(lr, Key.None,  0.01f, "toque de " + Seats.SeatKeys.Label(def, SeatAction.RunRight) + " = un paso fino a la derecha");
                        if (!_hot)	// …and the board's spare keys
                        {
                            await Tap(Key.Left, Key.None,  -0.01f, "toque de ← (Teclado 2) = un paso fino");
                            // Kp4 is pressed alone and then as Left (NumLock off), and Kp6 as
                            // Right; all three must leave the aim unchanged.
                            await Tap(Key.Kp4,  Key.None,   0.00, "Num4 no apunta (es 3ra)");
                            await Tap(Key.Kp4,  Key.Left,   0.00, "Num4 con NumLock apagado no apunta");
                            await Tap(Key.Kp6,  Key.Right,  0.00, "Num6 con NumLock apagado no apunta");
                        }
                        // The aim returns to 0 and Replan runs so that the earlier taps don't add
                        // to the hold test.
                        _target = 0;
                        Replan();
                        await Frames(2);
                        // A 0.1-second hold must still give only the single fine step, which shows
                        // the acceleration has not yet begun.
                        await Hold(lr, 0.10);
                        Check("mantener 0.1 s = solo el paso fino",
                            Math.Abs(_target - 0.01f) < 0.004, $"x {_target:+0.000}");
                        // The hold starts from -0.75, and the printed distances are measured from
                        // that point.
                        _target = -0.75;
                        Replan();
                        await Frames(2);
                        SetKeyHeld(lr, Key.None, true);
                        await Wait(0.3); double x3 = _target;
                        await Wait(0.3); double x6 = _target; float t6 = DuelArt.Now;
                        await Wait(0.1); double x7 = _target; float t7 = DuelArt.Now;
                        SetKeyHeld(lr, Key.None, false);
                        await Frames(2);
                        // The speed uses only the final 0.1 seconds; Math.Max avoids dividing by
                        // zero. E.g. x6 = -0.40, x7 = -0.31 over 0.1 s gives 0.9 m/s, which falls
                        // inside (0.75, 1.00).
                        double v = (x7 - x6) / Math.Max(0.001, t7 - t6);
                        Check("mantener acelera hasta ≈0.9 m/s",
                            v > 0.75 && v < 1.00,
                            $"0.3 s: {x3 + 0.75:0.000} m · 0.6 s: {x6 + 0.75:0.000} m · velocidad final {v:0.00} m/s");
                        // The aim is reset to 0 so the pitch below is confirmed at the centre.
                        _target = 0;
                        Replan();
                    }

                    if (!fanDone)
                    {
                        fanDone = true;
                        Key bench = SeatKey(def, SeatAction.Bench);
                        await Press(bench, Key.None);
                        await Wait(0.45);
                        // The wait of 0.45 s after the bench key gives the fan time to open before
                        // BenchOpen is read.
                        Check(Seats.SeatKeys.Label(def, SeatAction.Bench) + " abre el abanico BANCA",
                            _strip.BenchOpen, $"foco {_strip.FanFocusAct}");
                        Check("el foco del abanico nunca empieza en Simular resto",
                            !_strip.FanFocusAct.HasValue || _strip.FanFocusAct.Value is not (BenchAct.SimRest or BenchAct.Leave),
                            $"{_strip.FanFocusAct}");
                        await Shot("banca");
                        // At most six RunDown presses are sent while looking for Subs, so a fan
                        // that never reaches it cannot stall the loop.
                        for (int i = 0; i < 6 && _strip.FanFocusAct != BenchAct.Subs; i++)
                            await Press(SeatKey(def, SeatAction.RunDown), Key.None);
                        Check(Seats.SeatKeys.Label(def, SeatAction.RunDown) + " recorre el abanico hasta Cambios",
                            _strip.FanFocusAct == BenchAct.Subs);
                        // Action on the Subs entry must open the full Banca panel, and C must not
                        // close it again.
                        await Press(SeatKey(def, SeatAction.Action), Key.None);
                        await Frames(3);
                        Check(Seats.SeatKeys.Label(def, SeatAction.Action) + " pulsa Cambios: abre la Banca",
                            _bench.Visible);
                        await Press(Key.C, Key.None);
                        Check("C con la Banca abierta no la cierra (no hay tecla de lanzamiento viva)",
                            _bench.Visible);
                        // The bench key must close the Banca and leave the phase at Pick.
                        await Press(bench, Key.None);
                        await Frames(2);
                        Check(Seats.SeatKeys.Label(def, SeatAction.Bench) + " cierra la Banca",
                            !_bench.Visible && _phase == DuelScreen.Phase.Pick);
                        if (!_hot)	// …and the board's spare keys
                        {
                            // Kp0 sent as Insert stands for the numpad with NumLock off.
                            await Press(Key.Kp0, Key.Insert);
                            await Wait(0.3);
                            Check("Num0 (NumLock apagado) abre el abanico", _strip.BenchOpen);
                            // Only that the fan stays open is checked; the focus before and after
                            // is printed for a human to read.
                            await Press(Key.Down, Key.None);
                            BenchAct? first = _strip.FanFocusAct;
                            await Press(Key.Up, Key.None);
                            Check("↓/↑ (Teclado 2) recorren el abanico", _strip.BenchOpen,
                                $"{first} → {_strip.FanFocusAct}");
                            await Press(Key.Kp0, Key.None);
                            Check("Num0 cierra el abanico", !_strip.BenchOpen);
                        }
                        else
                        {
                            await Press(bench, Key.None);
                            await Wait(0.3);
                            Check("la tecla de banca abre el abanico otra vez", _strip.BenchOpen);
                            await Press(bench, Key.None);
                            Check("la tecla de banca cierra el abanico", !_strip.BenchOpen);
                        }
                    }

                    // Confirm, and where it lands.
                    _target = 0;
                    Replan();
                    await Press(Key.Enter, Key.None);
                    if (pitches == 0)
                        Check("Enter no fija el lanzamiento", _phase == DuelScreen.Phase.Pick, "");

                    // The meter: every other solo pitch goes through the spare keys.
                    bool secs = !_hot && pitches % 2 == 1;
                    Key act = secs ? Key.Kp2 : SeatKey(def, SeatAction.Action);
                    Key mod = secs ? Key.Down : Key.None;
                    string lb = secs ? "Num2 (NumLock apagado)" : Seats.SeatKeys.Label(def, SeatAction.Action);
                    // Three presses: the first confirms and opens the meter, the second after 0.3
                    // s sets the effort, and the third after 0.42 s releases; only the first two
                    // pitches are checked.
                    await Press(act, mod);
                    if (pitches < 2)
                        Check(lb + " fija el lanzamiento y abre el medidor", _phase == DuelScreen.Phase.Meter,
                            $"fase {_phase}");
                    await Wait(0.3);
                    await Press(act, mod);
                    if (pitches < 2)
                        Check(lb + " 1.er toque: el esfuerzo", _meter.EffortDone);
                    await Wait(0.42);
                    await Press(act, mod);
                    await Frames(3);
                    if (pitches < 2)
                        Check(lb + " 2.º toque: suelta", _phase != DuelScreen.Phase.Meter,
                            $"fase {_phase}");
                    // The count goes up once per pitch thrown, after the meter's last press.
                    pitches++;
                    break;
                }
                case DuelScreen.Phase.Set:
                    // A swing before the pitch is swallowed.
                    if (UserBatting && !_setDone && !setDone)
                    {
                        setDone = true;
                        await Press(SeatKey(off, SeatAction.Action), Key.None);
                        Check("K en el Set (antes del lanzamiento) se traga: no hay swing", !_swingDone,
                            $"fase {_phase}");
                    }
                    break;
                case DuelScreen.Phase.Flight:
                    // Flight actions apply only when a human bats and has not swung yet; a
                    // negative _relAt means no release time is known.
                    if (!HumanBats || _swingDone) break;
                    if (_flight is PitchFlight f1 && _relAt >= 0f)
                    {
                        float el = DuelArt.Now - _relAt;
                        // One screenshot is taken between 45% and 60% of the flight time, guarded
                        // by the shots set.
                        if (el >= f1.FlightTime * 0.45f && el < f1.FlightTime * 0.60f
                            && !shots.Contains("batea"))
                        {
                            await Shot("batea");
                        }
                        else if (!spaceBat && el >= f1.IdealPressTime - 0.09f)
                        {
                            // Space is tried once, 0.09 s before the ideal press time, so a real
                            // swing at 0.012 s before ideal can still follow if Space correctly
                            // does nothing.
                            spaceBat = true;
                            bool sw0 = _swingDone; float tsp = DuelArt.Now - _relAt;
                            await Press(Key.Space, Key.None);
                            Check("Espacio no batea", !_swingDone, $"antes {sw0} · t {tsp:0.000} → {DuelArt.Now - _relAt:0.000} s · ideal {f1.IdealPressTime:0.000} · vuelo {f1.FlightTime:0.000} · fase {_phase} · dentro {f1.InZone}");
                        }
                        else if (el >= f1.IdealPressTime - 0.012f)
                        {
                            // In hot seat, secs is true when P2 bats and that seat's Action key is
                            // used; in solo, swings alternate between K and Kp2 sent as Down.
                            bool secs = _hot ? off == Seats.Seat.P2 : swings % 2 == 1;
                            Key act = _hot ? SeatKey(off, Seats.SeatAction.Action) : (secs ? Key.Kp2 : Key.K);
                            Key mod = secs ? Key.Down : Key.None;
                            // Pressed and released, as a console sends it.
                            SetKeyHeld(act, mod, true);
                            await Frame();
                            SetKeyHeld(act, mod, false);
                            await Frames(2);
                            string lbs = secs ? "Num2 (NumLock apagado)" : "K";
                            // Only the first three swings are checked, but every swing is counted.
                            if (swings < 3)
                                Check(lbs + " batea", _swingDone, $"fase {_phase}");
                            swings++;
                        }
                    }
                    break;
                case DuelScreen.Phase.Play:
                    // Until the play has started and a field exists, there is nothing to steer.
                    if (!_playStarted || _field == null) break;
                    bool offhalf = _field.UserOffense, defhalf = _field.UserDefense;
                    // The batter's guard: a base press the instant after the contact doesn't
                    // send him home.
                    if (offhalf && !guardDone && DuelArt.Now - _revealAt < 0.33f)
                    {
                        guardDone = true;
                        _qaCmd = null;
                        await Press(SeatKey(off, Seats.SeatAction.Base4), Key.None);
                        Check(Seats.SeatKeys.Label(off, Seats.SeatAction.Base4) + " justo tras el contacto no manda a home (guardia de 0.45 s)",
                            _qaCmd == null, $"{_qaCmd ?? "nada"} a los {DuelArt.Now - _revealAt:0.00} s");
                    }
                    // For the first 0.5 s after the reveal only frames pass, so the steering
                    // checks below always run after the guard has ended.
                    if (DuelArt.Now - _revealAt < 0.5f) { await Frame(); break; }
                    if (offhalf && !playBat)
                    {
                        playBat = true;
                        await Shot("juega_batea");
                        // Each SteerCheck names the exact command string the key must produce
                        // while batting.
                        await SteerCheck(SeatKey(off, SeatAction.Brake), Key.None, "frena",
                            Seats.SeatKeys.Label(off, SeatAction.Brake) + " bateando = FRENA");
                        await SteerCheck(SeatKey(off, SeatAction.SendAll), Key.None, "manda",
                            Seats.SeatKeys.Label(off, SeatAction.SendAll) + " bateando = ¡MANDA!");
                        await SteerCheck(SeatKey(off, SeatAction.Base1), Key.None, "corre1",
                            Seats.SeatKeys.Label(off, SeatAction.Base1) + " bateando manda a 1ra");
                        await SteerCheck(SeatKey(off, SeatAction.Base4), Key.None, "corre4",
                            Seats.SeatKeys.Label(off, SeatAction.Base4) + " tras la guardia manda a home");
                        await SteerCheck(Key.Space, Key.None, null, "Espacio en la jugada no hace nada");
                        if (!_hot)	// …and the board's spare keys
                        {
                            // Numpad keys are sent with the navigation key they stand for when
                            // NumLock is off; the real arrow key must not act as a base.
                            await SteerCheck(Key.Kp7, Key.Home,   "frena", "Num7 (NumLock apagado) bateando = FRENA");
                            await SteerCheck(Key.Kp9, Key.Pageup, "manda", "Num9 (NumLock apagado) bateando = ¡MANDA!");
                            await SteerCheck(Key.Kp8, Key.Up,     "corre2", "Num8 (NumLock apagado) manda a 2da");
                            await SteerCheck(Key.Kp2, Key.None,   "corre4", "Num2 manda a home");
                            await SteerCheck(Key.Up,  Key.None,   null, "↑ (flecha real) no es una base");
                        }
                    }
                    if (defhalf && !playField)
                    {
                        playField = true;
                        // Fielding checks run once, on the first play where the user defends.
                        await Shot("juega_fildea");
                        await SteerCheck(SeatKey(def, SeatAction.Switch), Key.None, "cambia",
                            Seats.SeatKeys.Label(def, SeatAction.Switch) + " fildeando = cambia de fildeador");
                        await SteerCheck(SeatKey(def, SeatAction.Cutoff), Key.None, "relevo",
                            Seats.SeatKeys.Label(def, SeatAction.Cutoff) + " fildeando = relevo");
                        await SteerCheck(SeatKey(def, SeatAction.Base1), Key.None, "tira1",
                            Seats.SeatKeys.Label(def, SeatAction.Base1) + " fildeando tira a 1ra");
                        if (!_hot)	// …and the board's spare keys
                        {
                            await SteerCheck(Key.Kp7, Key.None,  "cambia", "Num7 fildeando = cambia");
                            await SteerCheck(Key.Kp9, Key.None,  "relevo", "Num9 fildeando = relevo");
                            await SteerCheck(Key.Kp6, Key.Right, "tira1",  "Num6 (NumLock apagado) tira a 1ra");
                            await SteerCheck(Key.Right, Key.None, null, "→ (flecha real) no tira");
                        }
                        else
                            // HOT SEAT: the batting seat's own key is its brake.
                            await SteerCheck(SeatKey(off, Seats.SeatAction.Switch), Key.None, "frena",
                                Seats.SeatKeys.Label(off, Seats.SeatAction.Switch) +
                                " del que batea es su FRENA, nunca el cambio del que fildea");
                    }
                    // The phase is saved so the detail shows the step Enter made from it.
                    Phase phs = _phase;
                    await Press(Key.Enter, Key.None);
                    await Frames(3);
                    Check("Enter salta la jugada", _phase != DuelScreen.Phase.Play, $"{phs} → {_phase}");
                    break;
                case DuelScreen.Phase.Reveal:
                case DuelScreen.Phase.SideChange:
                    // Runs once, on Reveal after a quarter of MinShow with no replay; Action of P2
                    // (hot seat) or Solo must move on, seen as a changed phase or a new _shownAt.
                    if (!revealDone && _phase == DuelScreen.Phase.Reveal && DuelArt.Now - _shownAt > MinShow / 4f && !ReplayOn)
                    {
                        revealDone = true;
                        float shownAt = _shownAt;
                        await Press(SeatKey(_hot ? Seats.Seat.P2 : Seats.Seat.Solo, Seats.SeatAction.Action), Key.None);
                        await Wait(1.2f);
                        Check($"{Seats.SeatKeys.Label(_hot ? Seats.Seat.P2 : Seats.Seat.Solo, Seats.SeatAction.Action)} en el resultado = Siguiente (tras {MinShow} s)",
                            _phase != DuelScreen.Phase.Reveal || _shownAt != shownAt,
                            $"fase {_phase} · repetición {ReplayOn}");
                    }
                    else if (DuelArt.Now - _shownAt > AimRamp)
                        await Press(Key.Enter, Key.None);
                    break;
            }
            // Each pass ends on a frame, including the branches that break early, so the loop
            // never spins without yielding.
            await Frame();
        }
        // The summary reports counts and names which play halves were exercised.
        GD.Print("QA teclados: " + (_hot ? "hot" : "solo") + $" · {checks} comprobaciones, {fails} fallas · lanzamientos {pitches} · swings {swings} · " +
            $"jugada bateando {playBat} · fildeando {playField} · " +
            (fails == 0 ? "todo OK" : "HAY FALLAS"));

        await Wait(0.3);
        // The node may have been freed during the waits, so the app quits only if it is still
        // valid.
        if (IsInstanceValid(this))
            AppShutdown.Quit(GetTree(), 0);
    }

    /// <summary>The window guardian: plays sample plays and measures the frame gaps and the
    /// render cost of the main viewport and of the runner window.</summary>
    private async void QaVentana(string dir)
    {
        // Same guard as the keyboard routine: runs once per screen and never online.
        if (_qaVenStarted || _net != null)
            return;
        _qaVenStarted = true;
        // The folder is created once here, so this routine's Shot does not create it again.
        DirAccess.MakeDirRecursiveAbsolute(dir);
        SceneTree tree = GetTree();
        Rid rootRid = GetViewport().GetViewportRid();
        // Render-time measuring is turned on for the root viewport so the measured CPU and GPU
        // times can be read each frame.
        RenderingServer.ViewportSetMeasureRenderTime(rootRid, true);
        if (_inset != null) _inset.MeasureRender = true;
        System.Threading.Tasks.Task Frame() => this.Frame(tree);
        System.Threading.Tasks.Task Hold(double s) => Wait(tree, s);
        async System.Threading.Tasks.Task Shot(string shot)
        {
            await Frame();
            GetViewport().GetTexture().GetImage().SavePng(dir.PathJoin(shot + ".png"));
            GD.Print("QA ventana: " + shot + ".png");
        }
        await Hold(1.5);

        // Each sample play runs in turn, with its own measurements and two screenshots.
        foreach (var (name, ball, on, outs) in VentanaPlays)
        {
            // Waits up to 600 frames for the pre-pitch rest before starting the next play.
            for (int w = 0; w < 600 && !PrePitch; w++) await Frame();	// at rest after the last pitch
            QaVentanaPlay(ball, on, outs);

            await Frame();
            // The timestamp is taken after one frame, so the start of the play is not counted as a
            // gap.
            ulong last = Time.GetTicksUsec();
            double worst = 0, sum = 0, worstIn = 0, sumIn = 0;
            double insCpu = 0, insGpu = 0;
            double mainCpu = 0, mainGpu = 0;
            double insCpuMax = 0, insGpuMax = 0;
            int n = 0, over = 0, nIn = 0, shots = 0;
            float fullAt = -1f;
            float playT0 = DuelArt.Now;
            // Measuring lasts while the park plays, but at most 40 seconds per play.
            while (_park.Playing && DuelArt.Now - playT0 < 40f)
            {
                await Frame();
                ulong now = Time.GetTicksUsec();
                // Microsecond ticks become milliseconds; e.g. 16667 µs gives 16.667 ms.
                double ms = (now - last) / 1000.0;
                last = now;
                // Once a shot has been taken, any gap over 60 ms is left out of every total.
                if (!(shots > 0 && ms > 60))	// a queued window shot's delay isn't the frame budget
                {
                    n++; sum += ms; worst = Math.Max(worst, ms);
                    // A gap over 25 ms counts as over budget.
                    if (ms > 25) over++;
                    mainCpu += RenderingServer.ViewportGetMeasuredRenderTimeCpu(rootRid);
                    mainGpu += RenderingServer.ViewportGetMeasuredRenderTimeGpu(rootRid);
                    RunnerInset? ins = _inset;
                    // Frames with the inset at least partly visible are also added to separate
                    // totals, along with the inset's own render times.
                    if (ins != null && ins.Alpha > 0)	// the window contribution
                    {
                        nIn++;
                        sumIn += ms;
                        worstIn = Math.Max(worstIn, ms);
                        double cpu = ins.RenderCpuMs, gpu = ins.RenderGpuMs;
                        insCpu += cpu;
                        insGpu += gpu;
                        insCpuMax = Math.Max(insCpuMax, cpu);
                        insGpuMax = Math.Max(insGpuMax, gpu);
                    }
                }
                RunnerInset? full = _inset;
                // The first frame where the inset is fully opaque starts the clock for the
                // screenshots.
                if (full != null && full.Alpha >= 1f && fullAt < 0f) fullAt = DuelArt.Now;
                // The first shot comes AimRamp seconds after full opacity and the second 1.5 s
                // after it; after each shot, last is reset.
                if (fullAt >= 0f && shots == 0 && DuelArt.Now - fullAt >= AimRamp)
                {
                    shots++;
                    await Shot(name + "_a");
                    last = Time.GetTicksUsec();	// and the shot's own wait isn't the next frame's gap
                }
                else if (fullAt >= 0f && shots == 1 && DuelArt.Now - fullAt >= 1.5f)
                {
                    shots++;
                    await Shot(name + "_b");
                    last = Time.GetTicksUsec();
                }
            }
            // The inset averages are printed only when nIn > 0, so they never divide by zero; the
            // main averages use Math.Max(1, n) for the same reason.
            string ivs = nIn > 0
                ? $" · con ventana {nIn} frames, media {sumIn / nIn:0.00} ms, máx {worstIn:0.00} ms · render de la ventana CPU {insCpu / nIn:0.000} ms (máx {insCpuMax:0.000}) GPU {insGpu / nIn:0.000} ms (máx {insGpuMax:0.000})"
                : " · sin ventana";
            GD.Print($"QA ventana: {name} · {n} frames · media {sum / Math.Max(1, n):0.00} ms · máx {worst:0.00} ms · >25 ms: {over} · render principal CPU {mainCpu / Math.Max(1, n):0.000} ms GPU {mainGpu / Math.Max(1, n):0.000} ms" + ivs);
            // The UI is faded back and 1.2 s pass before the next play.
            FadeUi(false);
            await Hold(1.2);
        }

        // After all plays the deck switches to Play mode and shows the CuadroText hint for a final
        // screenshot.
        _deck.SetMode(DeckMode.Play);
        await Hold(0.8);
        _deck.Play.SetHint(CuadroText);
        await Hold(0.3);
        await Shot("cuadro_hint");
        GD.Print("QA ventana: listo");
        await Hold(0.3);
        AppShutdown.Quit(tree, 0);
    }

    /// <summary>One play for the window guardian: runners on the given bases, the given
    /// contact and outs.</summary>
    private void QaVentanaPlay(BattedBall ball, int[] on, int outs)
    {
        PaRequest r = _req;
        // Each entry of on is a base from 1 to 3, stored at index b − 1.
        Player[] bases = new Player[3];
        int od = 0;
        // Runners come from OnDeck in order; once it runs out, the batter fills the remaining
        // bases.
        foreach (int b in on) bases[b - 1] = r.OnDeck.Count > od ? r.OnDeck[od++] : r.Batter;
        FieldSetup setup = new()
        {
            Geo      = new FieldGeometry((_setup.Park ?? r.Home).Abbr),
            Fielders = FieldersOf(r, League), Batter = r.Batter,
            BatSide  = BattedBallModel.Side(r.Batter, r.Pitcher), Bases = (Player[])bases.Clone(),
            Outs     = outs,
            Ball     = ball
        };
        FieldPlay play = new();
        // The seed is the constant 7, so repeated runs of a sample play start the simulation from
        // the same seed.
        play.Start(setup, new Rng(7));
        _park.SetRunners(Names(bases));
        // Clearing PitchBall before PlayField starts the play with no pitch ball on the field.
        _park.PitchBall = null;
        _park.PlayField(play);
        FadeUi(true);
    }

    /// <summary>
    /// A negative _repAt means no replay is running.
    /// </summary>
    private bool ReplayOn => _repAt >= 0f;

    /// <summary>
    /// Ready only while a replay runs and its out step has not finished.
    /// </summary>
    private bool SkipReplayReady => _repAt >= 0f && !_repOutDone;
}
