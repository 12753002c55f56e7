/*
 * Debug and QA helpers for the duel screen: they force pitches and plays, jump the duel to given
 * phases, and drive scripted capture runs that save PNGs and quit the app. The tick methods
 * (QaPitchesTick, QaPossTick, QaHbpTick) keep their progress in fields such as stage, step or wait
 * counters and timestamps between calls. So they only work when called repeatedly, once per frame,
 * and some runs mark themselves finished with sentinel values. DebugPlayOne is the shared shortcut
 * that resolves one pitch instantly. DebugPlay stages a fielding play in the park, searching
 * candidate batted balls with a fixed seed when a specific outcome is wanted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;
using Pos = QualeNix.Models.Position;
using Alnora.Game.Duel;
using Alnora.Game.Seats;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    /// <summary>
    /// Resolves one pitch without waiting for input. When the user bats, the pitch is thrown
    /// without a call and the swing is a press at zero offset. Otherwise a legalized pitchout-type
    /// call is thrown at a random target, and the user side gets no swing.
    /// </summary>
    void DebugPlayOne() {
        // Cancels the meter first so it cannot feed a press into the forced resolution.
        _meter.Cancel();
        if (UserBatting) {
            _flight = _live.Throw(null);
            _res = _live.Resolve(SwingInput.Press(0d, 0));
        } else {
            _pitchout = false;
            // NextDouble is in [0,1), so the target falls in [-0.15, 0.15); for example, 0.9 gives
            // (0.4)*0.3 = 0.12.
            _target = (_r.NextDouble() - 0.5) * 0.3;
            _flight = _live.Throw(ArcadeDuel.Legalize(_req.Pitcher,
                new PitchCall(ArcadeDuel.PitchoutType(_req.Pitcher), _target, 0.85, 0d), _req.Streak));
            _res = _live.Resolve(null);
        }
        // Puts the release five seconds in the past so any elapsed-since-release check already
        // counts as done when the flight is finished immediately.
        _relAt = DuelArt.Now - 5f;
        _contactAt = DuelArt.Now;
        _swingDone = true;
        _phase = Phase.Flight;
        FinishFlightNow();
    }

    /// <summary>QA: el primer lanzamiento del repertorio que quiebra (o el segundo si ninguno).</summary>
    PitchType QaBreaker {
        get {
            // Returns the first arsenal type whose neutral-plan flight has a positive break mark.
            foreach (PitchType t in _arsenal)
                if (PitchArsenal.BreakMarkU(ArcadeDuel.Plan(_req.Pitcher, ArcadeDuel.Neutral(t, 0d, _req.Pitcher), 0d, null)) > 0d)
                    return t;
            // If none breaks, it uses index Min(1, Count-1): a one-pitch arsenal gives index 0,
            // and a larger one gives index 1.
            return _arsenal[System.Math.Min(1, _arsenal.Count - 1)];
        }
    }

    /// <summary>QA --lanzamientos: recorre todos los tipos, con capturas al apuntar, en la suelta y en vuelo.</summary>
    void QaPitchesTick(float now) {
        // Queues a capture; the image is saved on a later tick once now reaches the given time, so
        // a shot queued with the current time is taken on the next call.
        void Shot(string name, float at) {
            _qpPending = name;
            _qpAt = at;
        }
        // While CoverUp is true, nothing advances and no capture is taken.
        if (CoverUp) return;
        if (_qpPending != null) {
            if (now < _qpAt) return;
            var img = GetViewport().GetTexture().GetImage();
            // Downscales wide frames to 1440 px while keeping the aspect ratio, e.g. 1920x1080
            // becomes 1440 x round(1080*1440/1920) = 1440x810.
            if (img.GetWidth() > 1440) img.Resize(1440, (int)System.Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos);
            DirAccess.MakeDirRecursiveAbsolute(QaPitches);
            img.SavePng(QaPitches.PathJoin(_qpPending + ".png"));
            GD.Print("QA lanzamientos: " + _qpPending + ".png");
            _qpPending = null;
            // At most one capture is taken per tick, and it uses up that tick.
            return;
        }
        var all = PitchSpecs.AllTypes;
        if (_qpI >= all.Length) {
            GD.Print("QA lanzamientos: listo");
            // -99 is a finished sentinel: it is below all.Length and negative, so later ticks stop
            // at the _qpI < 0 check and the quit is scheduled once.
            _qpI = -99;
            GetTree().CreateTimer(0.3, true, false, false).Timeout += () => AppShutdown.Quit(GetTree(), 0);
            return;
        }
        if (_qpI < 0) return;
        // When the user side is batting, it forces pitches until one flight has been captured at
        // the QA point; _qpBat makes that happen once.
        if (UserBatting) {
            if (_phase == Phase.Pick && _qpBat) { DebugPlayOne(); return; }
            if (_phase == Phase.Flight && !_qpBat && _flight is { } bf && now - _relAt >= ArcadeDuel.TimeAt(bf, QaPitchAt)) {
                _qpBat = true;
                Shot("bateo_vuelo", now);
            }
            return;
        }
        PitchType type = all[_qpI];
        string tag = $"{_qpI:00}_{PitchSpecs.Of(type).Id}";
        switch (_qpStage) {
            case 0:
                if (_phase == Phase.Pick) {
                    // Builds a three-pitch arsenal: the type under test first, then other
                    // repertoire pitches, then any remaining types, until there are three.
                    var mix = new List<PitchType> { type };
                    foreach (PitchType p in ArcadeDuel.Repertoire(_req.Pitcher))
                        if (p != type && mix.Count < 3) mix.Add(p);
                    foreach (PitchType p in all)
                        if (!mix.Contains(p) && mix.Count < 3) mix.Add(p);
                    _arsenal = mix;
                    _pitchout = false;
                    _ptype = type;
                    // Knuckleballs aim at +0.1 and every other type at -0.08, both snapped to the
                    // nearest legal x for the current streak.
                    _target = type == PitchType.Nudillo ? 0.1 : -0.08;
                    _target = ArcadeDuel.NearestLegalX(_target, Streak, 0);
                    _deck.EndResult();
                    Replan();
                    Hint();
                    BuildActions();
                    // Stage order: 0 set up the pitch, 1 capture the aim after NextBase seconds, 2
                    // throw, 3 capture release and flight, 4 wait for the play to move on.
                    _qpStage = 1;
                    _qaMark = now;
                }
                break;
            case 1:
                if (_phase == Phase.Pick && now - _qaMark > NextBase) {
                    Shot(tag + "_apunta", now);
                    _qpStage = 2;
                }
                break;
            case 2:
                if (_phase == Phase.Pick) {
                    _park.PitcherWindup();
                    Pitch(new PitchCall(type, _target, 0.85, 0d), ArmDelay);
                    _qpStage = 3;
                }
                break;
            case 3:
                // Only the knuckleball gets an extra release shot, PlayDelay after release; break
                // leaves the flight shot for a later tick.
                if (type == PitchType.Nudillo && !_qpRel && _flight != null && _relAt >= 0f && now - _relAt >= PlayDelay) {
                    _qpRel = true;
                    Shot(tag + "_suelta", now);
                    break;
                }
                // Logs the flight figures and queues the in-flight capture once the time to reach
                // QaPitchAt has passed since release.
                if (_flight is { } fl && _relAt >= 0f && now - _relAt >= ArcadeDuel.TimeAt(fl, QaPitchAt)) {
                    GD.Print($"QA lanzamientos: {tag} · {PitchArsenal.Name(fl.Type)} «{PitchSpecs.Of(fl.Type).Nick}» {fl.SpeedMph:0} → {ArcadeDuel.PlateMph(fl):0} mph · vuelo {fl.FlightTime:0.000} s · "
                        + $"suelta x {fl.Start.X:+0.00;-0.00} · cruza x {fl.End.X:+0.00;-0.00} · giro {BallLook.SpinOf(fl.Type)} · estela {PitchSpecs.Of(fl.Type).Trail}");
                    Shot(tag + "_vuelo", now);
                    _qpStage = 4;
                }
                break;
            case 4:
                // Moves to the next type once the pitch has left the flight into Play, Reveal or
                // SideChange.
                if (_phase is Phase.Play or Phase.Reveal or Phase.SideChange) {
                    _qpStage = 0;
                    _qpI++;
                }
                break;
        }
    }

    public void DebugFinish() {
        // Only acts when the duel is already in the Over phase.
        if (_phase == Phase.Over) Finish();
    }

    public bool DebugCovered => CoverUp;

    /// <summary>
    /// Returns the phase name, whether the user bats, the pitchout flag and the box's visibility.
    /// </summary>
    public (string, bool, bool, bool) DebugState => (_phase.ToString(), UserBatting, _pitchout, _box.Visible);

    /// <summary>
    /// Reveals one result, steps past the Reveal and SideChange phases if it lands on them, then
    /// opens the box.
    /// </summary>
    public void DebugBox(int atBats) {
        DebugReveal(false, atBats, false);
        if (_phase == Phase.Reveal) Next();
        if (_phase == Phase.SideChange) Next();
        OpenBox();
    }

    public void DebugSideChange() {
        // Capped at 40 reveals so a duel that never reaches SideChange cannot loop forever.
        for (int i = 0; i < 40 && !_live.Finished && _phase != Phase.SideChange; i++)
            DebugReveal(false, 0, true);
    }

    public void DebugShadow() {
        // Advances phases and forces pitches for at most 80 steps, until the user is batting in
        // Pick or the duel ends.
        for (int i = 0; i < 80 && !_live.Finished && (!UserBatting || _phase != Phase.Pick); i++) {
            if (_phase is Phase.Reveal or Phase.SideChange or Phase.Play) Next();
            else {
                // Stops early when a pitch cannot be forced from the current state.
                if (!PrePitch) return;
                DebugPlayOne();
            }
        }
        _setT = 0f;
    }

    public void DebugHomeRun() {
        DebugPlay("hr");
    }

    /// <summary>Prueba directa de la jugada en cancha: arma la bola del tipo pedido, busca un candidato que
    /// dé el desenlace buscado y la muestra en el parque.</summary>
    public void DebugPlay(string kind) {
        PaRequest r = _req;
        League league = League;
        // Uses a copy of the request's bases, so kinds that replace the runners never touch
        // r.Bases.
        var bases = (Player[])r.Bases.Clone();
        BattedBall ball = kind switch {
            "grounder" or "stretch" or "offbase" or "wild" => new BattedBall(36, 2, -14),
            "dp" => new BattedBall(38, 1, -10),
            "sacfly" => new BattedBall(42, 32, 2),
            "double" => new BattedBall(45, 14, 41),
            "liner" => new BattedBall(44, 12, -30),
            "error" => new BattedBall(34, 2, -16),
            "dive" => new BattedBall(40, 4, -24),
            "layout" => new BattedBall(40, 12, 20),
            "slide3b" => new BattedBall(40, 8, 30),
            "slidehome" => new BattedBall(40, 8, 0),
            _ => new BattedBall(50, 28, 5),
        };
        // Some kinds need a particular runner: first base for dp, double and slide3b, third for
        // sacfly and second for slidehome.
        if (kind == "dp") bases = new Player[] { DebugRunner(0, r, league), null, null };
        if (kind == "sacfly") bases = new Player[] { null, null, DebugRunner(0, r, league) };
        if (kind == "double") bases = new Player[] { DebugRunner(0, r, league), null, null };
        if (kind == "slide3b") bases = new Player[] { DebugRunner(0, r, league), null, null };
        if (kind == "slidehome") bases = new Player[] { null, DebugRunner(0, r, league), null };
        string abbr = (_setup.Park ?? r.Home).Abbr;
        if (kind is "double" or "error") {
            bool found = false;
            // Each candidate is simulated to the end with the same seed 7 used for the staged
            // play. The first one whose result matches the kind replaces the fixed ball.
            foreach (BattedBall cand in kind == "double" ? DoubleCandidates : ErrorCandidates) {
                var fp = new FieldPlay();
                fp.Start(DebugFieldSetup(cand, r, league, bases, abbr, kind), new Rng(7));
                fp.RunToEnd();
                if (fp.Done && DebugPlayMatches(fp.Result, kind)) {
                    ball = cand;
                    found = true;
                    GD.Print($"QA --play {kind} en {abbr}: bola ({cand.ExitVelo:0}, {cand.LaunchDeg:0}°, {cand.SprayDeg:0}°) → {fp.Result.Outcome} {fp.Result.Mark} · bateador en base {fp.Result.Final[0]} · errores {fp.Result.Errors.Count}");
                    break;
                }
            }
            if (!found) GD.Print($"QA --play {kind} en {abbr}: ningún candidato da {kind}; se usa la bola fija");
        }
        if (kind is "dive" or "layout" or "slide3b" or "slidehome") {
            bool found = false;
            foreach (BattedBall cand in DiveSlideCandidates(kind)) {
                // QaDive is set only for dive and layout, both while searching and in the staged
                // play below.
                var fp = new FieldPlay { QaDive = kind is "dive" or "layout" };
                fp.Start(DebugFieldSetup(cand, r, league, bases, abbr, kind), new Rng(7));
                fp.RunToEnd();
                if (fp.Done && DebugPlayShows(fp, kind)) {
                    ball = cand;
                    found = true;
                    GD.Print($"QA --play {kind} en {abbr}: bola ({cand.ExitVelo:0}, {cand.LaunchDeg:0}°, {cand.SprayDeg:0}°) → {fp.Result.Outcome} {fp.Result.Mark}");
                    break;
                }
            }
            if (!found) GD.Print($"QA --play {kind} en {abbr}: ningún candidato da {kind}; se usa la bola fija");
        }
        FieldSetup setup = DebugFieldSetup(ball, r, league, bases, abbr, kind);
        // Starts the shown play from the same setup and seed as the search.
        var play = new FieldPlay { QaDive = kind is "dive" or "layout" };
        play.Start(setup, new Rng(7));
        _park.SetRunners(Names(bases));
        _park.PitchBall = null;
        _park.PlayField(play);
        FadeUi(true);
        if (kind is "double" or "error" or "dive" or "layout" or "slide3b" or "slidehome")
            _ = LogDebugPlayEnd(play, kind);
    }

    async Task LogDebugPlayEnd(FieldPlay fp, string kind) {
        // Waits at most 3600 frames and stops if the node leaves the tree; if the play has not
        // finished, nothing is logged.
        for (int i = 0; i < 3600 && !fp.Done && IsInsideTree(); i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (fp.Done)
            GD.Print($"QA --play {kind}: jugada mostrada → {fp.Result.Outcome} {fp.Result.Mark} · bateador en base {fp.Result.Final[0]} · errores {fp.Result.Errors.Count} · {fp.T:0.0} s");
    }

    /// <summary>Rejilla de bolas candidatas para las jugadas de zambullida y de barrida.</summary>
    static IEnumerable<BattedBall> DiveSlideCandidates(string kind) {
        // Launch-angle range by kind: dive -6..10, layout 8..24, slides 0..18.
        var (lo, hi) = kind switch {
            "dive" => (-6, 10),
            "layout" => (8, 24),
            _ => (0, 18),
        };
        // The main pass covers velocities 34 to 52 in steps of 2. Spray goes 0, +1, -1, +2, -2 and
        // so on up to ±45, so balls near centre are tried first. With dive's nine launch values
        // that is 10*9*91 = 8190 candidates.
        for (int v = 34; v <= 52; v += 2)
            for (int l = lo; l <= hi; l += 2)
                for (int sp = 0; sp <= 45; sp++) {
                    yield return new BattedBall(v, l, sp);
                    if (sp > 0) yield return new BattedBall(v, l, -sp);
                }
        // A slower pass (24 to 32) follows, only reached if nothing in the main pass matched.
        for (int v = 24; v < 34; v += 2)
            for (int l = lo; l <= hi; l += 2)
                for (int sp = -45; sp <= 45; sp++)
                    yield return new BattedBall(v, l, sp);
    }

    /// <summary>
    /// Slot 0 is the pitcher and slots 1 to 8 run catcher to right field. Slots with no listed
    /// batter or no league entry stay null.
    /// </summary>
    static Player[] FieldersOf(PaRequest r, League league) {
        var fielders = new Player[9];
        fielders[0] = r.Pitcher;
        // Uses the box of whichever team is on defense.
        foreach (BoxBatter b in (r.Defense.Id == r.Home.Id ? r.HomeBox : r.AwayBox).Batters) {
            int slot = b.Position switch {
                Pos.C => 1,
                Pos.B1 => 2,
                Pos.B2 => 3,
                Pos.B3 => 4,
                Pos.SS => 5,
                Pos.LF => 6,
                Pos.CF => 7,
                Pos.RF => 8,
                _ => -1,
            };
            // Positions outside the mapped eight give -1, so they are skipped.
            if (slot > 0 && league != null && league.Players.TryGetValue(b.PlayerId, out Player p))
                fielders[slot] = p;
        }
        return fielders;
    }

    void QaHrCutEvent(FieldEvent e) {
        // The busy flag drops home-run events that arrive while a cut is running; _qaHrCutN counts
        // only the accepted ones.
        if (e.Kind != FieldEventKind.HomeRun || _qaHrCutBusy) return;
        _qaHrCutBusy = true;
        _qaHrCutN++;
        QaHrCutRun();
    }

    async void QaHrCutRun() {
        // The finally block clears the busy flag even if the cut throws, so later home runs are
        // not blocked.
        try { await RunQaHrCut(); }
        finally { _qaHrCutBusy = false; }
    }

    /// <summary>QA --lento-bonk: el cuadro de respuesta del golpe al pitcher, por la bola que SÍ llegó.</summary>
    PitchCall? QaHbpCall => QaHbpDir != null
        ? new PitchCall(ArcadeDuel.PitchoutType(_req.Pitcher), QaHbpX, 0.85, 0d)
        : null;
    /// <summary>
    /// Aims 0.55 to the side of the batter: +0.55 for a left-handed batter, -0.55 otherwise.
    /// </summary>
    double QaHbpX => (_ov.BatterLeft ? 1 : -1) * 0.55;

    /// <summary>QA --lento-posesion: captura la posesión desde que el jugador aparece hasta que se va,
    /// más una captura entera extra, en tomas del lado del jugador y de la cancha entera.</summary>
    void QaPossTick() {
        // Step 99 marks the run as finished.
        if (QaPossDir == null || _qaPossStep >= 99) return;
        float age = _park.MarkAge;
        if (_qaPossStep < 0) {
            // A negative step means the run has not started; the first visible tick also clears
            // old PNGs from the folder.
            if (age < 0f) return;          // espera hasta que el jugador aparezca
            _qaPossStep = 0; _qaPossWait = 0;
            DirAccess.MakeDirRecursiveAbsolute(QaPossDir);
            foreach (string q in DirAccess.GetFilesAt(QaPossDir)) if (q.EndsWith(".png"))
                DirAccess.RemoveAbsolute(QaPossDir.PathJoin(q));
        }
        // Keeps the last known holder position when HolderScreen returns null.
        if (_park.HolderScreen() is { } hs) _qaPossAt = hs;
        var img = GetViewport().GetTexture().GetImage();
        // gp converts viewport units to image pixels; e.g. a 1920 px image of a 1280-wide viewport
        // gives 1.5, so the crop is 360x240, scaled to 720x480.
        float gp = img.GetWidth() / GetViewportRect().Size.X;
        var ctr = (_qaPossAt + _park.GlobalPosition - new Vector2(0, 30)) * gp;
        int rw = (int)(240 * gp), rh = (int)(160 * gp);
        // Clamping keeps the crop rectangle entirely inside the image.
        int rx = Mathf.Clamp((int)(ctr.X - rw / 2f), 0, img.GetWidth() - rw);
        int ry = Mathf.Clamp((int)(ctr.Y - rh / 2f), 0, img.GetHeight() - rh);
        var crop = img.GetRegion(new Rect2I(rx, ry, rw, rh));
        crop.Resize(720, 480, Image.Interpolation.Lanczos);
        crop.SavePng(QaPossDir.PathJoin($"z_{_qaPossStep:000}.png"));
        // The full-screen shot is taken once, at the first tick where the mark is at least 0.9 s
        // old; wait then becomes 1.
        if (age >= 0.90f && _qaPossWait == 0) { _qaPossWait = 1; img.SavePng(QaPossDir.PathJoin("pantalla.png")); }
        _qaPossStep++;
        // Ends after 98 crops, or once the mark is gone, more than 20 crops exist and the extra
        // idle crop has been taken.
        if (_qaPossStep >= 98 || (age < 0f && _qaPossStep > 20 && _qaPossWait == 2)) {
            _qaPossStep = 99; GD.Print($"QA posesión: listo");
            GetTree().CreateTimer(0.3, true, false, false).Timeout += () => AppShutdown.Quit(GetTree(), 0);
            return;
        }
        if (age < 0f && _qaPossWait == 1) _qaPossWait = 2;   // una captura entera extra, ya en idle
    }
    void QaHbpTick(float now) {
        if (QaHbpDir == null || CoverUp) return;
        // Once the hit-by-pitch has been shown, every tick saves a frame until more than 3.8 s
        // have passed, then quit is scheduled.
        if (_qaHbpAt >= 0f) {
            var img = GetViewport().GetTexture().GetImage();
            if (img.GetWidth() > 1440) img.Resize(1440, (int)System.Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos);
            img.SavePng(QaHbpDir.PathJoin($"f_{_qaHbpN++:000}.png"));
            if (now - _qaHbpAt > 3.8f) {
                GD.Print($"QA hbp: {_qaHbpN} cuadros en {QaHbpDir} · listo"); _qaHbpAt = float.MaxValue;
                GetTree().CreateTimer(0.3, true, false, false).Timeout += () => AppShutdown.Quit(GetTree(), 0);
            }
            return;
        }
        if (_qaHbpAt == float.MaxValue) return;
        // The first tick where the hit-by-pitch is shown starts recording and clears old frames.
        if (_hbpShown) {
            _qaHbpAt = now; _qaHbpN = 0;
            DirAccess.MakeDirRecursiveAbsolute(QaHbpDir);
            foreach (string q in DirAccess.GetFilesAt(QaHbpDir)) if (q.EndsWith(".png"))
                DirAccess.RemoveAbsolute(QaHbpDir.PathJoin(q));
            GD.Print($"QA hbp: golpeado · x final {_flight?.End.X:+0.00;-0.00} m · {(_net != null ? "en línea" : "local")} · zurdo {_ov.BatterLeft}");
        } else if (_phase == Phase.Pick && !UserBatting) DebugPlayOne();
        else if (_phase == Phase.Reveal || _phase == Phase.SideChange) { if (now - _shownAt > NextBase) Next(); }
    }

    /// <summary>QA --lectura: pulsa el swing al momento ideal más el desfase pedido, con flecha opcional.</summary>
    void QaLecturaPress(PitchFlight f, float t) {
        // Fires once, when t reaches the ideal press time plus the offset; e.g. ideal 0.42 s with
        // -30 ms fires at 0.39 s. Clearing the offset keeps it from firing again.
        if (_qaLecMs is not double ms || _qaSwung || t < f.IdealPressTime + ms / 1000d) return;
        _qaSwung = true;
        _qaLecMs = null;
        Key key = _qaLecDir < 0 ? Key.Left : Key.Right;
        // The arrow key is pressed before the action and released after it, so the direction is
        // held during the swing; a direction of 0 sends no arrow.
        if (_qaLecDir != 0)
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        QaSeatKey(Seat.Solo, SeatAction.Action);
        if (_qaLecDir != 0)
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }
}
