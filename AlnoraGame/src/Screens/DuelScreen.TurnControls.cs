/*
 * Loads each plate appearance into the duel screen and wires the controls that match its phase.
 * LoadRequest resets all per-turn state, seats the players, rebuilds the arsenal, park, board and
 * overlay, and ends with BuildActions, which redraws the deck and the bench strip from _phase. A
 * human-pitched turn moves from Pick through LockAim to Meter, then OnReleased and Pitch/Release
 * to Armed; an AI-pitched turn reaches Armed through AiDelivery, and Swing acts once the phase is
 * Flight. Offline, _live throws and resolves each pitch; when _net is set, aim, pitchout and swing
 * go to the server instead. _req, _phase, _ptype, _target, _plan, _pitchout and _hnr are shared
 * across all of these.
 */
using System;
using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;
using Pos = QualeNix.Models.Position;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Pantalla del duelo pitcher–bateador: carga cada turno
/// (<see cref="PaRequest"/>) y arma los controles según la fase.</summary>
public partial class DuelScreen
{
    /// <summary>Color legible de un asiento. Para el asiento único, el del equipo
    /// a la defensa si el humano pitchea y, si no, el del equipo al bate.</summary>
    private Color SeatColor(Seat s)
    {
        // For the solo seat, the color follows the defense when the human holds the defensive seat
        // and the offense otherwise; P1/P2 seats take their own team through SeatTeam.
        var side = s == Seat.Solo
            ? _defSeat == Seat.Solo ? _req.Defense : _req.Offense
            : SeatTeam(s);
        return DuelArt.Readable(DuelArt.TeamColor(side));
    }

    /// <summary>Decide quién dirige cada lado del turno. En asiento caliente cada
    /// equipo lo dirige el jugador que le corresponde; en una sola pantalla el
    /// humano ocupa el asiento único al pitchear o al batear.</summary>
    private void SeatRequest(PaRequest r)
    {
        if (_hot)
        {
            _defSeat = SeatKeys.FromPlayer(_live.HotSeatPlayer(r.Defense.Id));
            _offSeat = SeatKeys.FromPlayer(_live.HotSeatPlayer(r.Offense.Id));
            var def = _defSeat.Value;
            var off = _offSeat.Value;
            _deck.Pitch.SetSeat(def, SeatColor(def));
            _deck.Bat.SetSeat(off, SeatColor(off));
            // The flag tells the play deck whether P1 is the side at bat.
            _deck.SetPlaySides(off == Seat.P1);
            // Con el banquillo cerrado, la tira sigue al que defiende.
            if (!_strip.BenchOpen) { _fanSeat = def; _strip.SetSeat(def, SeatColor(def)); }
        }
        else
        {
            // A side with no human seat stays null; HeldDir later falls back to the solo seat.
            _defSeat = HumanPitches ? Seat.Solo : null;
            _offSeat = HumanBats ? Seat.Solo : null;
        }
    }

    /// <summary>
    /// SeatRequest must run before anything that reads _defSeat or _offSeat, and BuildActions runs
    /// last so that the deck and strip read the fully reset turn state.
    /// </summary>
    private void LoadRequest(PaRequest r, bool enter)
    {
        _req = r; LogAiSubs(r);
        SeatRequest(r);
        // Sin un humano en el lanzamiento no hay nada que elegir.
        _phase = HumanPitches ? Phase.Pick : Phase.Set;
        _setT = 0f; _setDone = false; _pickAt = DuelArt.Now; _qaLocked = false;
        _release = null; _meter.Cancel();
        _hnr = false;
        _pitchout = false;
        _field = null; _pendingRes = null; _beforeReq = null;
        _playStarted = false; _holdT = 0f; _holdDir = 0;
        _netTab = null;
        // No real key can equal int.MinValue, because AimRead builds keys from non-negative parts,
        // so this forces the next AimRead to rebuild and apply its text.
        _aimKey = int.MinValue;
        // En QA el repertorio del pitcher puede forzarse.
        if (QaRep != null && r.Pitcher.Pitch != null) r.Pitcher.Pitch.Pitches = QaRep;
        _arsenal = PitchArsenal.For(r.Pitcher);
        // Keeps the previous pitch type if the new pitcher also throws it; otherwise the first
        // arsenal entry is selected.
        if (ArsenalIndex(_ptype) < 0) _ptype = _arsenal[0];
        _flight = null; _res = null;
        // -1 marks each of these timestamps as not scheduled for this turn.
        _relAt = _liftAt = _pressAt = _contactAt = _aiPressAt = _takeAt = -1f;
        _pitchCalled = false; _swingDone = false; _speedOnBoard = false;
        _takePosed = false; _hbpShown = false;
        BugLoad(r);
        NoteHalf(r);
        UpdateCard(r, enter);
        var cards = Fielders(r, League);
        _park.SetLineup(r.Defense, r.Offense, cards, Names(r.Bases), r.Batter);
        _park.PitchBall = null;
        _park.LiveIdle = true;
        if (!CoverUp) _park.SetDuelFraming(true, true);
        _park.PitcherSet();
        // With the AI pitching, the pitcher goes straight to the ready pose, because no pick phase
        // precedes it.
        if (!HumanPitches) _park.PitcherReady();
        _park.SetBoard(r.Away.Abbr, r.Home.Abbr, r.AwayBox.LineScore, r.HomeBox.LineScore,
            r.AwayRuns, r.HomeRuns, LiveHits(r.AwayBox), LiveHits(r.HomeBox),
            r.Inning, r.Bottom, r.Outs, r.Batter.JerseyNumber);
        // The zone is drawn only when the human is the one aiming.
        _ov.ZoneAlpha = HumanPitches ? 1f : 0f;
        // Cada turno arranca con el ojo limpio: la repetición del anterior, apagada.
        EndReplay(false);
        HideLectura(); _lectFed = false;
        _ov.ReviewAlpha = 0f;
        _reviewAt = _openAt = -1f;
        _ov.BatterLeft = BattedBallModel.Side(r.Batter, r.Pitcher) == Hand.L;
        _ov.PlanAlpha = 1f;
        StreakStart();
        // A plan is computed only for a human pitcher; otherwise the overlay has none to show.
        if (HumanPitches) Replan(); else _ov.Plan = null;
        Hint();
        if (_net != null) NetOnLoad(r);
        BuildActions(); RefreshBox(); RefreshBench();
    }

    /// <summary>Línea de temporada de un jugador, formateada para el banquillo;
    /// sin turnos aún, lo dice sin fingir cifras.</summary>
    private static string SeasonBat(Player p)
    {
        // Average is H/AB printed with ".000" in invariant culture, e.g. 27 hits in 90 AB gives
        // ".300 · 5 HR". With no career or zero AB it returns text instead, which also avoids
        // dividing by zero.
        var l = GameState.Career?.Stats.BattingFor(p.Id);
        return l is null || l.AB == 0 ? "sin turnos aún"
            : $"{((double)l.H / l.AB).ToString(".000", System.Globalization.CultureInfo.InvariantCulture)} · {l.HR} HR";
    }
    private static string SeasonPit(Player p)
    {
        var l = GameState.Career?.Stats.PitchingFor(p.Id);
        // Zero outs recorded, or no career, returns text in place of an ERA.
        return l is null || l.Outs == 0 ? "sin entradas aún"
            : $"{l.Era.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} PCL · {l.W}-{l.L}";
    }

    /// <summary>Los nueve a la defensa por casilla: del lineup en vivo cuando está
    /// completo; si no, de las posiciones del box score.</summary>
    private static Player[] Fielders(PaRequest r, League league)
    {
        // Slot 0 is the pitcher; slots 1–8 hold C, 1B, 2B, SS, 3B, LF, CF, RF, in that order, so
        // SS comes before 3B.
        var l = new Player?[9]; l[0] = r.Pitcher;
        var lu = r.DefenseLineup;
        if (lu.Order.Count == 9)
        {
            for (int i = 0; i < 9; i++)
            {
                int idx = lu.Pos[i] switch
                {
                    Pos.C => 1, Pos.B1 => 2, Pos.B2 => 3,
                    Pos.SS => 4, Pos.B3 => 5, Pos.LF => 6,
                    Pos.CF => 7, Pos.RF => 8, _ => -1
                };
                // idx > 0 skips unmapped positions, so slot 0 keeps r.Pitcher; slots that no entry
                // fills stay null.
                if (idx > 0) l[idx] = lu.Order[i];
            }
            return l;
        }
        // Fallback when the live lineup is not exactly nine: positions come from the defending
        // team's box score.
        var team = r.Defense.Id == r.Home.Id ? r.HomeBox : r.AwayBox;
        foreach (var b in team.Batters)
        {
            int idx = b.Position switch
            {
                Pos.C => 1, Pos.B1 => 2, Pos.B2 => 3,
                Pos.SS => 4, Pos.B3 => 5, Pos.LF => 6,
                Pos.CF => 7, Pos.RF => 8, _ => -1
            };
            // A player missing from the league, or a null league, leaves that slot null.
            if (idx >= 0 && league is not null && league.Players.TryGetValue(b.PlayerId, out var p)) l[idx] = p;
        }
        return l;
    }

    /// <summary>Cantidad de hits de un box score en vivo, para el tablero.</summary>
    private static int LiveHits(BoxTeam b)
    {
        int hits = 0;
        foreach (var bt in b.Batters) hits += bt.Line.H;
        return hits;
    }

    private static Player[] Names(Player[] bases) => [bases[0], bases[1], bases[2]];

    /// <summary>
    /// The jersey number is appended only when it is positive.
    /// </summary>
    private string Nameplate =>
        "Al bate · " + _req.Batter.ShortName
        + (_req.Batter.JerseyNumber > 0 ? $" #{_req.Batter.JerseyNumber}" : "");

    private static string TypeName(PitchType t) => PitchArsenal.Name(t);

    /// <summary>La dispersión que va a tirar el pitcher, según su Control efectivo.</summary>
    private double PlanSigma
    {
        get
        {
            // Control is the effective rating after fatigue and game context, so the spread grows
            // as the pitcher tires.
            double control = ArcadeDuel.Effective(_req.Pitcher, _req.PitcherFatigue, _req.Ctx).Control;
            return ArcadeDuel.Sigma(control);
        }
    }

    /// <summary>El abanico muestra la dispersión, el lanzamiento elegido y la
    /// lectura de la puntería.</summary>
    private void Hint()
    {
        if (!HumanPitches) return;
        var fan = _deck.Pitch;
        double control = ArcadeDuel.Effective(_req.Pitcher, _req.PitcherFatigue, _req.Ctx).Control;
        int n = _arsenal.Count;
        // The header shows PlanSigma × 150 rounded, e.g. a sigma of 0.1 reads "±15 cm".
        fan.SetHeader($"DISPERSIÓN ±{PlanSigma * 150:0} cm",
            (n == 3 ? "los tres" : n == 2 ? "los dos" : $"los {n}") + " · según su Control " + RatingMath.Display(control));
        // During a pitchout the aim read is cleared and AimRead is skipped entirely.
        if (_pitchout) { fan.SetBody("Pitchout", "afuera, para cazar al corredor"); fan.SetAim(null, "", true, false); return; }
        fan.SetBody(TypeName(_ptype), PitchArsenal.Break(_ptype));
        // Resetting the key makes AimRead reapply the text even when the aim did not move.
        _aimKey = int.MinValue; AimRead();
    }

    /// <summary>La nota de la zona — centímetros y lectura — solo cambia con la
    /// puntería: la clave cruza centímetros, lectura y lado, y cada texto se
    /// guarda en <c>AimTexts</c> para no rearmarlo.</summary>
    private void AimRead()
    {
        if (!HumanPitches || _pitchout || _plan is null) return;
        // _target is in metres; cm is its rounded distance from centre, e.g. 0.174 gives 17.
        int cm = (int)Math.Round(Math.Abs(_target) * 100);
        int halfCm = 26;
        bool inZone = ArcadeDuel.InZone(_target);
        // Mirrors the target for a left-handed batter, so a positive value always means away from
        // the batter.
        bool away = (_ov.BatterLeft ? -_target : _target) > 0;
        // Threshold is round(26 × 0.65) = 17 cm. Up to 5 cm reads centre (0); in zone and at least
        // 17 cm reads corner (1); in zone below 17 reads side (2); out of zone reads ball (3).
        int read = cm <= 5 ? 0 : inZone ? cm >= Math.Round(halfCm * 0.65) ? 1 : 2 : 3;
        // Packs cm, read (0–3) and side bit into one key, e.g. 20 cm, corner, away gives ((80 + 1)
        // × 2) + 1 = 163; read < 4 and side < 2 keep the keys distinct.
        int key = ((cm * 4 + read) * 2) + (away ? 1 : 0);
        if (key != _aimKey)
        {
            _aimKey = key;
            if (!AimTexts.TryGetValue(key, out var text))
            {
                string side = away ? "afuera" : "adentro";
                text = $"{cm} cm · " + read switch
                {
                    0 => "al centro",
                    1 => "esquina de " + side,
                    2 => "lado de " + side,
                    _ => "bola, " + side
                };
                AimTexts[key] = text;
            }
            _aimText = text;
        }
        // Called on every pass, even with an unchanged key, so the fan always receives the current
        // plan.
        _deck.Pitch.SetAim(_plan, _aimText, inZone, true);
    }

    private void ShowResult(string tag, Team batting, string big, string line)
    {
        var c = DuelArt.Readable(DuelArt.TeamColor(batting));
        _deck.ShowResult(tag, c, big, line, 2.7f);
    }

    private void BuildActions()
    {
        UpdateDeck();
        UpdateStrip();
    }

    /// <summary>El tablero de mando refleja la fase y la mano que le toca.</summary>
    private void UpdateDeck()
    {
        // Play maps to the play deck, Over and SideChange to none, and Reveal keeps the current
        // deck. Otherwise the bat deck shows when the human does not pitch, or when the human bats
        // while the ball is Armed or in Flight (&& binds before ||); any other case shows the
        // pitch deck.
        var mode = _phase switch
        {
            Phase.Play => DeckMode.Play,
            Phase.Over or Phase.SideChange => DeckMode.None,
            Phase.Reveal => _deck.Mode,   // el verdicto se queda en su tablero
            _ => (!HumanPitches || HumanBats && _phase is Phase.Armed or Phase.Flight) ? DeckMode.Bat : DeckMode.Pitch,
        };
        string? tab = _netTab != null ? "● " + _netTab.ToUpperInvariant() : null;
        // In an online game being spectated, this label overrides any network tab.
        if (_net != null && _netSpectate) tab = "LA IA DIRIGE ESTE TURNO";
        if (mode == DeckMode.Pitch)
        {
            var fan = _deck.Pitch;
            int n = _arsenal.Count; fan.SetCount(n);
            double velo = ArcadeDuel.Effective(_req.Pitcher, _req.PitcherFatigue, _req.Ctx).Velocity;
            var st = Streak;
            for (int i = 0; i < n; i++)
            {
                var t = _arsenal[i];
                // Today's seen/hits tally per pitcher and pitch type; a pair with no entry counts
                // as zero.
                if (!_pitchToday.TryGetValue((_req.Pitcher.Id, t), out var line)) line = (0, 0);
                fan.SetCard(i, TypeName(t), PitchArsenal.Nick(t),
                    $"{ArcadeDuel.BaseMph(t, velo):0}", PitchArsenal.Count(t, line.seen),
                    line.hits == 1 ? "1 hit" : $"{line.hits} hits");
                // Streak blocking does not apply while a pitchout is armed.
                fan.SetBlocked(i, !_pitchout && st.TypeBlocked(t));
            }
            // Falls back to the first card when _ptype is not in the arsenal.
            fan.Select(Math.Max(0, ArsenalIndex(_ptype)), _deck.Mode == DeckMode.Pitch);
            fan.SetTab(tab ?? _phase switch
            {
                Phase.Pick => _pitchout ? "PITCHOUT" : "¿QUÉ LE TIRAS?",
                Phase.Meter => "SUELTA LA BOLA",
                _ => "● EN VIVO",
            });
            // The footer's second argument is true only in Pick without a pitchout.
            fan.SetFooter(_phase == Phase.Meter
                ? "1.º esfuerzo, 2.º precisión"
                : _pitchout
                    ? "lanza el pitchout"
                    : "abre el medidor", _phase == Phase.Pick && !_pitchout);
            Hint();
        }
        else if (mode == DeckMode.Bat)
        {
            _deck.Bat.SetTab(tab ?? (_phase == Phase.Set ? "PREPÁRATE" : "● EN VIVO"));
        }
        else if (mode == DeckMode.Play)
        {
            _deck.Play.SetTab("● EN JUEGO");
            // Hot seat orients the play deck by the offensive seat; single screen asks the field,
            // defaulting to defense when no field exists yet.
            if (_hot) _deck.SetPlaySides(_offSeat == Seat.P1);
            else _deck.Play.SetOffense(_field?.UserOffense ?? false);
        }
        // The mode is switched only after the chosen deck has been filled in.
        _deck.SetMode(mode);
    }

    private void UpdateStrip()
    {
        switch (_phase)
        {
            case Phase.Over:
                _strip.SetKind(ControlStrip.Kind.Hidden, "Siguiente ›");
                break;
            case Phase.Play:
            case Phase.SideChange:
                _strip.SetKind(ControlStrip.Kind.Play);
                break;
            case Phase.Reveal:
                // Reveal shows "Final ›" when no next request is queued.
                _strip.SetKind(ControlStrip.Kind.Play, _next is null ? "Final ›" : "Siguiente ›");
                break;
            default:
            {
                _strip.SetKind(ControlStrip.Kind.Keys);
                // True only for a runner on first with second empty; third base is not checked.
                bool first = _req.Bases[0] is not null && _req.Bases[1] is null;
                _strip.BeginBench();
                // El banquillo lista las jugadas de ofensiva cuando lo mira el
                // equipo al bate y las de defensa en otro caso.
                bool benchOfense = _hot ? _fanSeat == _offSeat : UserBatting;
                if (benchOfense)
                {
                    // Con corredor solo en primera.
                    if (first)
                    {
                        // Steal is disabled while hit-and-run is armed.
                        _strip.AddBench(BenchAct.Steal, "Robar 2da", OffensePre && !_hnr, Help.Tip("robar"));
                        _strip.AddBench(BenchAct.HitRun, _hnr ? "Bateo y corrido ✓" : "Bateo y corrido", OffensePre, Help.Tip("bateo_corrido"));
                    }
                }
                else
                {
                    if (first)
                        _strip.AddBench(BenchAct.Pitchout, _pitchout ? "Pitchout ✓" : "Pitchout", _phase == Phase.Pick, Help.Tip("pitchout"));
                    // A pitching change is offered only during Pick and only with a non-empty
                    // bullpen.
                    _strip.AddBench(BenchAct.Pitcher, "Lanzador", _phase == Phase.Pick && _req.Bullpen.Count > 0, Help.Tip("cambiar_lanzador"));
                }
                _strip.AddBench(BenchAct.Subs, "Cambios", BenchAllowed);
                _strip.AddBench(BenchAct.SimRest, "Simular resto", true, Help.Tip("jugar_simular"));
                if (_net != null)
                {
                    if (_net.VsHuman) _strip.AddBench(BenchAct.Pause, "Pausa");
                    _strip.AddBench(BenchAct.Leave, "Salir", true, _net.VsHuman
                        ? "La IA dirige tu equipo; puedes volver y recuperarlo en el próximo turno al bate."
                        : "El juego queda suspendido: vuelve con Jugar, o la IA lo termina cuando el comisionado avance.");
                }
                _strip.EndBench();
                break;
            }
        }
    }

    private void OnBench(BenchAct a)
    {
        switch (a)
        {
            case BenchAct.Steal: Steal(); break;
            case BenchAct.HitRun: ToggleHnr(); break;
            case BenchAct.Pitchout: TogglePitchout(); break;
            case BenchAct.Pitcher: OpenBullpen(); break;
            case BenchAct.Subs: OpenBench(); break;
            case BenchAct.SimRest: SimulateRest(); break;
            case BenchAct.Next: NextOrSkip(); break;
            case BenchAct.Pause: _net?.Request("pausa"); break;
            case BenchAct.Leave:
                // Outside an online game Leave does nothing.
                if (_net != null) { _net.Close(); _main.FinishOnlineGame(); }
                break;
        }
    }

    private int ArsenalIndex(PitchType t)
    {
        for (int i = 0; i < _arsenal.Count; i++) if (_arsenal[i] == t) return i;
        return -1;
    }

    private void PickIndex(int i)
    {
        // The uint cast rejects negative and too-large indices in a single comparison.
        if ((uint)i >= (uint)_arsenal.Count) return;
        SetType(_arsenal[i]);
    }

    private void ToggleHnr()
    {
        // Same runner condition as the bench entry: runner on first, second empty, before the
        // pitch, human batting.
        if (!OffensePre || !HumanBats || _req.Bases[0] is null || _req.Bases[1] is not null) return;
        _hnr = !_hnr;
        // Online, the toggled state is reported through Ready when the defense is human and this
        // client is not spectating.
        if (_net is { Pa.DefenseHuman: true } n && !_netSpectate) n.Ready(_hnr);
        BuildActions();
    }

    private void TogglePitchout()
    {
        if (_phase != Phase.Pick || !HumanPitches || _req.Bases[0] is null || _req.Bases[1] is not null) return;
        _pitchout = !_pitchout;
        // The overlay hides the plan during a pitchout and restores the current plan when it is
        // cancelled.
        _ov.Plan = _pitchout ? null : _plan;
        SyncStreak();
        Hint();
        BuildActions();
    }

    private void ThrowPitchout()
    {
        if (_phase != Phase.Pick || !_pitchout) return;
        if (_net != null)
        {
            // Online, the server throws the pitchout; a spectator sends nothing.
            if (!_netSpectate) { _net.Pitchout(); NetLocked(); }
        }
        else
        {
            _park.PitcherWindup();
            // Offline, the pitchout uses a 0.62 windup instead of Pitch's 0.42 default.
            Pitch(ArcadeDuel.Pitchout(_req.Batter, _req.Pitcher), 0.62f);
        }
    }

    private void SetType(PitchType t)
    {
        if (_phase != Phase.Pick || !HumanPitches || _pitchout || (_net != null && _netSpectate)) return;
        // A streak-blocked type is refused without changing the selection.
        if (Streak.TypeBlocked(t)) { RefuseType(t); return; }
        // Reselecting the current type returns early, so no replan or redraw happens.
        if (_ptype == t) return;
        _ptype = t;
        _deck.EndResult();
        Replan();
        BuildActions();
    }

    private void Replan()
    {
        // The target is clamped before planning, and the clamped value is what the overlay shows.
        _target = ArcadeDuel.ClampTarget(_target);
        _plan = ArcadeDuel.Plan(_req.Pitcher, ArcadeDuel.Neutral(_ptype, _target, _req.Pitcher), _req.PitcherFatigue, _req.Ctx);
        _ov.TargetX = _target;
        _ov.Plan = _pitchout ? null : _plan;
        _ov.Changed();
        AimRead();
    }

    private void LockAim()
    {
        if (_phase != Phase.Pick || !HumanPitches) return;
        // Locking the aim while a pitchout is armed throws it instead of opening the meter.
        if (_pitchout) { ThrowPitchout(); return; }
        if ((_net != null && _netSpectate) || !StreakAllowsLock()) return;
        _phase = Phase.Meter;
        // El pitcher se pone en posición.
        _park.PitcherReady();
        // The meter runs itself in QA modes or online with AutoPick.
        bool auto = QaMeter != null || QaGame || (_net != null && AutoPick);
        // QA game effort is random between 0.7 and 1.0; otherwise it is the QA sweet spot or 0.86.
        _meter.AutoEffort = QaGame ? 0.7 + _r.NextDouble() * 0.3 : (QaMeter?.sweet ?? 0.86);
        // In a QA game accuracy is null about 8% of the time, else uniform within ±0.1.
        _meter.AutoAccuracy = QaGame ? (_r.NextDouble() < 0.08 ? (double?)null : (_r.NextDouble() - 0.5) * 0.2) : (QaMeter is { } m2 ? m2.miss : 0d);
        _meter.Radius = MeterRadius;
        // Bandas con la fatiga actual y en fresco; la precisión sigue al esfuerzo.
        var pitcher = _req.Pitcher; double fatigue = _req.PitcherFatigue; var ctx = _req.Ctx;
        // Passes bands at current fatigue and at zero fatigue, plus a function giving the accuracy
        // half-width for any effort.
        _meter.Open(PitcherAt, ArcadeDuel.Bands(pitcher, fatigue, ctx),
                    ArcadeDuel.Bands(pitcher, 0, ctx),
                    e => ArcadeDuel.Bands(pitcher, fatigue, ctx, e).AccuracyHalf,
                    DuelArt.Readable(DuelArt.TeamColor(_req.Defense)),
                    auto);
        _deck.EndResult();
        BuildActions();
    }

    /// <summary>La posición del pitcher en las coordenadas de la vista.</summary>
    private Vector2 PitcherAt => _park.WorldToView(new Vector3(0f, 18.1f, 1f));
    /// <summary>Radio del medidor según la escala del parque, entre 34 y 70 px.</summary>
    private float MeterRadius => Math.Clamp(_park.PxPerMetre * 1.55f, 34f, 70f);

    private void OnEffortSet()
    {
        // The windup starts when effort is set, but only while the meter is open.
        if (_phase == Phase.Meter) _park.PitcherWindup();
    }

    private void OnReleased(PitchRelease r)
    {
        if (_phase != Phase.Meter) return;
        _release = r;
        // StreakSafe filters the call built from the chosen type, target, effort and accuracy.
        var call = StreakSafe(new PitchCall(_ptype, _target, r.Effort, r.Accuracy));
        if (_net != null)
        {
            // En línea el lanzamiento lo resuelve el servidor.
            _net.Aim(call, _hnr);
            NetLocked();
        }
        else
        {
            Pitch(call, ArmDelay);
        }
    }

    private void Pitch(PitchCall? call, float windup = 0.42f)
    {
        // Offline throw; when no human bats, the AI swing is resolved at once so Release can
        // schedule its timing.
        _flight = _live.Throw(call);
        if (!HumanBats) _res = _live.Resolve(null);
        Release(DuelArt.Now + windup);
    }

    private void Release(float at)
    {
        var f = _flight!;
        _relAt = at;
        _park.PitchEndX = (float)f.End.X;
        _ov.Flight = f;
        // The last argument is whether the pitch type defines a release X in PitchSpecs.
        _park.PlayPitch(_relAt, _relAt + (float)ArcadeDuel.PressDeadline(f), PitchSpecs.Of(f.Type).ReleaseX != null);
        _pitchCalled = true;
        var res = _res;
        if (res != null && !HumanBats)
        {
            if (res.Swing.Swung)
            {
                // AI press time is release plus ideal time plus timing error, e.g. 0.40 s ideal
                // and +25 ms error gives 0.425 s after release.
                _aiPressAt = _relAt + (float)(f.IdealPressTime + res.Swing.TimingErrMs / 1000.0);
            }
            else
            {
                // An AI take is posed 0.12 s before contact time, never before release.
                _takeAt = _relAt + (float)Math.Max(0.0, f.ContactTime - 0.12);
            }
        }
        _phase = Phase.Armed;
        BuildActions();
    }

    private void AiDelivery()
    {
        var pick = ArcadeDuel.PitchoutType(_req.Pitcher);
        // QA overrides in order: a queued reading call, a 0.4 m pitch to the batter's inside side
        // at QA zone step 2, a QA edge target, then QaHbpCall.
        _flight = _live.Throw(_qaLecCall ?? (QaZone != null && _qaShotStep == 2
            ? new PitchCall(pick, (_ov.BatterLeft ? 1 : -1) * 0.4, 0.85, 0)
            : QaEdge is { } edge ? new PitchCall(pick, edge, 0.85, 0) : QaHbpCall));
        // The reading call is one-shot and is cleared after use.
        _qaLecCall = null;
        _park.PitcherWindup();
        _liftAt = DuelArt.Now;
        // Release waits for the lift plus the arm delay; _pitchCalled stays false until then.
        _relAt = _liftAt + AiLift + ArmDelay;
        _pitchCalled = false;
        _phase = Phase.Armed;
        _deck.EndResult();
        BuildActions();
    }

    private int HeldDir() => SeatKeys.HeldAimX(_offSeat ?? Seat.Solo);

    private void Swing()
    {
        if (_phase != Phase.Flight || !HumanBats || _swingDone || _flight is not { } f) return;
        if (_net != null && _netSpectate) return;
        float now = DuelArt.Now;
        float t = now - _relAt;
        // A press after the deadline is ignored and leaves _swingDone false.
        if (t > ArcadeDuel.PressDeadline(f)) return;   // la bola pasó y el swing también
        _swingDone = true;
        _pressAt = now;
        // Timing in ms, positive when pressed after the ideal moment, e.g. 0.430 s against 0.400 s
        // gives +30 ms.
        double timingMs = (t - f.IdealPressTime) * 1000;
        int dir = HeldDir();
        if (_net != null)
        {
            // En línea el resultado lo decide el servidor.
            if (QaSwing != null || LogSwing)
                GD.Print($"QA swing: {f.Type} {f.SpeedMph:0} mph · t {t:0.000} s · ideal {f.IdealPressTime:0.000} · {timingMs:+0;-0} ms · en línea (el servidor decide)");
            // Online, the local swing is sent to the server and nothing is resolved or animated
            // here.
            NetSwing(timingMs, dir);
            return;
        }
        _res = _live.Resolve(SwingInput.Press(timingMs, dir));
        if (QaSwing != null || LogSwing)
            GD.Print($"QA swing: {f.Type} {f.SpeedMph:0} mph · t {t:0.000} s · ideal {f.IdealPressTime:0.000} · límite {ArcadeDuel.PressDeadline(f):0.000} · {timingMs:+0;-0} ms · "
                + $"ventana ±{_res.EffWindowMs:0} ms · error {_res.Error:0.00} · tardío {ArcadeDuel.IsLateSwing(timingMs)} → {_res.Kind} · {_res.Outcome}");
        // Any contact kind other than Miss plays the launch animation.
        AnimateSwing(_res.Kind != ContactKind.Miss);
    }

    private void AnimateSwing(bool contact)
    {
        // La animación arranca SwingLead segundos después de pulsar, para que el
        // impacto caiga cuando el barrido cruza.
        float lead = (float)ArcadeDuel.SwingLead, now = DuelArt.Now;
        // BatterLaunch returns the contact time stored in _contactAt; a miss resets it to -1.
        if (contact) _contactAt = _park.BatterLaunch(now + lead);
        else { _park.BatterMiss(now + lead); _contactAt = -1f; }
    }
}
