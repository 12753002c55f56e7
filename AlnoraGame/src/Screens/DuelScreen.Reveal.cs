using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>El duelo entre turnos: la racha del lanzador, el revelado con su repetición, el marcador,
/// el boleto del cambio de lado y el arranque en línea.</summary>
public partial class DuelScreen
{
    static DuelScreen()
    {
        QaArgs = OS.GetCmdlineUserArgs();
        AimTexts = new();
        TypeHints = new();
        Navy = Color.FromHtml("#141A31");
        Live = Color.FromHtml("#4FC06E");
        Ok = Palette.Green;
        NetBarR = new Rect2(1006, 24, 410, 58);
        AutoPickRng = new Random(StableSeed("autopick"));
        QaMbLags = new();
        // Index = base: 1 a 4 (0 no se usa), como SeatActs.Base.
        QaSendCmd = new[] { "", "corre1", "corre2", "corre3", "corre4" };
        QaThrowCmd = new[] { "", "tira1", "tira2", "tira3", "tira4" };
        // Candidatas de --play double / error: líneas a las bandas y rodados al cuadro.
        DoubleCandidates = (from v in new[] { 42, 45, 48 } from l in new[] { 10, 14, 18 }
                            from s in new[] { -41, -35, 35, 41 } select new BattedBall(v, l, s)).ToArray();
        ErrorCandidates = (from v in new[] { 30, 34, 38 } from l in new[] { -2, 2, 6 }
                           from s in new[] { -24, -16, -8, 8, 16 } select new BattedBall(v, l, s)).ToArray();
        VentanaPlays = new[]
        {
            ("doble_con_primera", new BattedBall(45, 14, 41), new[] { 1 }, 0),
            ("rodado_doble_play", new BattedBall(38, 1, -10), new[] { 1 }, 0),
            ("fly_de_sacrificio", new BattedBall(42, 32, 2), new[] { 3 }, 1),
            ("sencillo_con_segunda", new BattedBall(44, 12, -30), new[] { 2 }, 2),
        };
        // Interruptores de QA: sin ellos cada recorrido queda apagado.
        QaGame = Has("--qa-game");
        QaManualField = Has("--qa-manual-field");
        QaMfDir = QaArg("--fildeo-manual");
        QaManualBot = OS.GetEnvironment("ALNORA_QA_MANUAL_BOT") == "1";
        QaMbDir = OS.GetEnvironment("ALNORA_QA_SHOT") is { Length: > 0 } mb ? mb : null;
        QaFieldDelay = Num("--qa-field-delay") is { } fd ? (float)fd : null;
        QaSwing = Num("--qa-swing") is { } sw ? (float)sw : null;
        LogSwing = Has("--log-swing");
        QaEdge = Num("--qa-edge");
        QaMeter = Num("--qa-meter") is { } sweet ? (sweet, Num("--qa-meter-miss")) : null;
        QaSimTrace = Has("--qa-sim-trace");
        QaKeyLog = Has("--qa-key-log");
        NoVentana = Has("--no-ventana");
        QaRep = QaArg("--qa-rep") is { } rep
            ? rep.Split(',').Select(s => Enum.Parse<PitchType>(s, true)).ToArray() : null;
        QaPitches = QaArg("--lanzamientos");
        QaPitchAt = Num("--lanzamientos-en") ?? 0.5;
        QaHbpDir = QaArg("--lento-bonk");
        QaPossDir = QaArg("--lento-posesion");
        QaLecDir = QaArg("--lectura");
        QaTecDir = QaArg("--teclados");
        QaVenDir = QaArg("--ventana");
        QaBug = QaArg("--marcador");
        QaScDir = QaArg("--cambio-lado");
        QaFichasDir = QaArg("--fichas");
        QaStreak = QaArg("--racha");
        QaNetStreak = Has("--racha-online");
        QaHrCut = QaArg("--jonron-corte");
        QaNetHbpDir = QaArg("--online-bonk");
        QaAwaySpec = QaArg("--online-ausente");
        QaZone = QaArg("--zona");
        QaShots = QaArg("--duelo-capturas");
        static bool Has(string k) => Array.IndexOf(QaArgs, k) >= 0;
        static double? Num(string k) => QaArg(k) is { } s
            && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    // ══════════════ racha del lanzador ══════════════

    /// <summary>La racha del lanzador en el turno: el tipo repetido y la zona usada que no valen ahora.</summary>
    private PitchStreak Streak => _req.Streak;

    /// <summary>La zona bloqueada se marca en el plato solo para quien lanza.</summary>
    private void SyncStreak()
        => _ov.BlockedZone = HumanPitches && !_pitchout && (_net == null || !_netSpectate) ? Streak.BlockedZone : -1;

    /// <summary>Al empezar el turno la racha se respeta sola: el plan que traía se ajusta y se marca la zona.</summary>
    private void StreakStart()
    {
        _slideHinted = false;
        SyncStreak();
        if (HumanPitches && (_net == null || !_netSpectate)) StreakFix(true);
    }

    /// <summary>Ajusta el plan a la racha: un tipo bloqueado pasa al primero libre del repertorio y una
    /// mira en la zona usada, a la de al lado (con aviso si <paramref name="hint"/>).</summary>
    private void StreakFix(bool hint)
    {
        var st = Streak;
        if (st.TypeBlocked(_ptype))
            foreach (var t in _arsenal)
                if (!st.TypeBlocked(t)) { _ptype = t; break; }
        double x = ArcadeDuel.NearestLegalX(_target, st);
        if (x == ArcadeDuel.ClampTarget(_target)) return;
        _target = x;
        if (hint && _zoneMoveHints < ZoneMoveHintsMax) { _zoneMoveHints++; _deck.Pitch.SetHint(ZoneMovedHint); }
    }

    /// <summary>Lo que sale hacia el motor respeta la racha aunque el plan no lo hiciera.</summary>
    private PitchCall StreakSafe(PitchCall call) => ArcadeDuel.Legalize(_req.Pitcher, call, Streak);

    /// <summary>Fijar el lanzamiento: con el tipo o la zona bloqueados no se fija y se dice por qué.</summary>
    private bool StreakAllowsLock()
    {
        var st = Streak;
        if (st.TypeBlocked(_ptype)) { RefuseType(_ptype); return false; }
        if (st.ZoneBlocked(ArcadeDuel.ZoneOf(_target))) { ShowStreakHint(ZoneHint); return false; }
        return true;
    }

    /// <summary>El aviso de la racha en el abanico, con la banda de la zona destellando.</summary>
    private void ShowStreakHint(string text)
    {
        _deck.Pitch.SetHint(text);
        _ov.FlashBlocked();
    }

    /// <summary>La tecla de un tipo bloqueado no lo elige: lo explica, con el texto del motor.</summary>
    private void RefuseType(PitchType t)
    {
        if (!TypeHints.TryGetValue(t, out var text))
            TypeHints[t] = text = Streak.Refusal(new PitchCall(t, _target, 0, 0)) ?? "";
        _deck.Pitch.SetHint(text);
    }

    /// <summary>Un clic en la zona usada mueve la mira a la de al lado; devuelve si la movió.</summary>
    private bool SnapClick(ref double x)
    {
        if (_pitchout) return false;
        double legal = ArcadeDuel.NearestLegalX(x, Streak);
        bool moved = legal != ArcadeDuel.ClampTarget(x);
        x = legal;
        if (moved) ShowStreakHint(ZoneHint);
        return moved;
    }

    /// <summary>La mira que entra en la zona usada salta al otro lado en el sentido en que va; contra una
    /// zona del borde se queda en su límite. El aviso sale una vez por recorrido.</summary>
    private double SnapSlide(double x, int dir)
    {
        if (_pitchout) return ArcadeDuel.ClampTarget(x);
        double legal = ArcadeDuel.NearestLegalX(x, Streak, dir);
        if (legal != ArcadeDuel.ClampTarget(x) && !_slideHinted)
        {
            _slideHinted = true;
            _ov.FlashBlocked();
            if (_zoneMoveHints < ZoneMoveHintsMax) { _zoneMoveHints++; _deck.Pitch.SetHint(ZoneMovedHint); }
        }
        return legal;
    }

    // ══════════════ revelado y repetición ══════════════

    /// <summary>La repetición de un ponche o de un boleto: la pestaña del veredicto en el overlay
    /// (3 tirándole, 4 mirando, 5 boleto); 0 = sin repetición.</summary>
    private static int ReplayVerdict(PaOutcome o) => o switch
    {
        PaOutcome.Strikeout => 3,
        PaOutcome.StrikeoutLooking => 4,
        PaOutcome.Walk => 5,
        _ => 0,
    };

    /// <summary>Arranca la repetición: el veredicto se lee al llegar la bola y el tablero al acabar;
    /// el turno siguiente espera a la repetición y luego <paramref name="hold"/> segundos.</summary>
    private void BeginReplay(PitchFlight f, int verdict, Action atVerdict, Action after, float hold)
    {
        _repAt = DuelArt.Now;
        _repCamIn = _repVerdictDone = _repOutDone = false;
        _repVerdict = atVerdict;
        _repAfter = after;
        _repWait = hold;
        _ov.BeginReplay(f, verdict);
        _nextAt = float.MaxValue;
    }

    private void StepReplay(float now)
    {
        float t = now - _repAt;
        _ov.ReplayT = t;
        if (!_repCamIn && t >= ArcadeOverlay.RpCamIn) { _repCamIn = true; _park.FrameReplay(true, ArcadeOverlay.RpCamDur); }
        if (!_repVerdictDone && t >= ArcadeOverlay.RpVerdict) { _repVerdictDone = true; _repVerdict?.Invoke(); }
        if (!_repOutDone && t >= ReplayOut) ReplayOutNow();
        if (t >= ArcadeOverlay.RpEnd) EndReplay(false);
    }

    /// <summary>When the replay card starts to fade (the overlay's own out point, which the readout
    /// also waits for).</summary>
    private const float ReplayOut = 2.55f;

    /// <summary>La repetición se va: la cámara vuelve, el tablero lee y el turno siguiente cuenta desde aquí.</summary>
    private void ReplayOutNow()
    {
        _repOutDone = true;
        _park.FrameReplay(false, ArcadeOverlay.RpCamDur);
        var after = _repAfter;
        _repAfter = null;
        after?.Invoke();
        _nextAt = DuelArt.Now + _repWait;
    }

    /// <summary>Salta lo que queda de la repetición: el veredicto, si faltaba, y el tablero.</summary>
    private void SkipReplay()
    {
        if (_repAt < 0f || _repOutDone) return;
        if (!_repVerdictDone) { _repVerdictDone = true; _repVerdict?.Invoke(); }
        ReplayOutNow();
        EndReplay(false);
    }

    /// <summary>Apaga la repetición sin leer lo pendiente; con <paramref name="cut"/> la cámara vuelve
    /// de golpe.</summary>
    private void EndReplay(bool cut)
    {
        if (_repAt < 0f) return;
        _repAt = -1f;
        _repVerdict = _repAfter = null;
        _ov.EndReplay();
        _park.FrameReplay(false, ArcadeOverlay.RpCamDur, !cut);
    }

    /// <summary>Enter: en la repetición la salta; si no, el turno siguiente ya.</summary>
    private void NextOrSkip()
    {
        if (_phase == Phase.Reveal && ReplayOn)
        {
            if (SkipReplayReady) SkipReplay();
            return;
        }
        Next();
    }

    /// <summary>El tablero lee el resultado: la ficha del resultado, la línea del juego y, en el parque,
    /// el paseo del boleto, el ponche o los corredores donde quedaron.</summary>
    private void DoReveal(ArcadeResult res, PaRequest before, Player?[] after, PaOutcome outcome,
        StealReport? voidSt, string? outWord, bool afterPlay, FieldResult? field)
    {
        var bt = before.Batter;
        if (voidSt != null)
        {
            ShowResult("Mini-duelo", before.Offense, voidSt.Pitchout ? "Pitchout · out" : "Out robando",
                (voidSt.Pitchout ? "¡Pitchout! " : "") + $"Atrapan a {voidSt.Runner.ShortName} robando segunda.");
            Log((voidSt.Pitchout ? "¡Pitchout! " : "") + "Atrapan a " + voidSt.Runner.ShortName + " robando segunda.");
            _park.SetRunners(after);
            return;
        }
        ShowResult(bt.ShortName.ToUpperInvariant(), before.Offense, DuelScreenText.ResultBig(outcome),
            string.Join(" · ", Facts(res)));
        Log(DuelScreenText.Pbp(outcome, bt.ShortName, field?.Where));
        if (!afterPlay && outcome is PaOutcome.Walk or PaOutcome.HitByPitch)
        {
            // The batter trots once the hit-by-pitch reaction has played.
            _hbpTrotIn = outcome == PaOutcome.HitByPitch ? _park.HbpTrotIn : 0f;
            _park.PlayWalk(before.Bases, _hbpTrotIn);
            WalkAfterReview();
        }
        else if (!afterPlay && outcome is PaOutcome.Strikeout or PaOutcome.StrikeoutLooking)
        {
            _park.PlayStrikeout();
            _park.SetRunners(after);
        }
        else _park.SetRunners(after);
    }

    /// <summary>El momento del veredicto: el marcador cierra la jugada con el estado de después
    /// (y la palabra del out), el jonrón que no se vio en el campo arranca su talón.</summary>
    private void DoRevealNow(ArcadeResult res, PaRequest before, Player?[] after, PaOutcome outcome,
        StealReport? voidSt, string? outWord, bool afterPlay, FieldResult? field)
    {
        if (afterPlay) BugPlay(false);
        if (voidSt == null && outcome == PaOutcome.HomeRun && !_bugHr) BugHomeRun(before);
        var n = _next;
        var final = n == null ? _net?.Final ?? _live?.Result : null;
        int away = n?.AwayRuns ?? final?.Away.Runs ?? before.AwayRuns;
        int home = n?.HomeRuns ?? final?.Home.Runs ?? before.HomeRuns;
        // Within the half the next request has the outs; a new half means the third out; a game
        // that ends mid-half adds what the play made.
        int outs = n != null
            ? n.Inning == before.Inning && n.Bottom == before.Bottom ? n.Outs : 3
            : Math.Min(3, before.Outs + (field?.OutsMade ?? (outcome is PaOutcome.Strikeout or PaOutcome.StrikeoutLooking ? 1 : 0)));
        _bug.Sync(before.Inning, before.Bottom, away, home, outs,
            new[] { after[0] != null, after[1] != null, after[2] != null }, outWord);
    }

    // ══════════════ marcador ══════════════

    private Scorebug BuildScorebug()
    {
        var bug = new Scorebug(_req.Away, _req.Home);
        string recA = "0-0", recH = "0-0";
        if (!_setup.Practice && _net == null && GameState.Career is { } c)
        {
            var all = c.AllStandings();
            if (all.FirstOrDefault(r => r.Team.Id == _req.Away.Id) is { } ra) recA = $"{ra.W}-{ra.L}";
            if (all.FirstOrDefault(r => r.Team.Id == _req.Home.Id) is { } rh) recH = $"{rh.W}-{rh.L}";
        }
        bug.SetMode(_setup.Practice ? null : Jornada.ToString(), recA, recH, _setup.Event);
        return bug;
    }

    /// <summary>Cada turno el marcador se pone al día con la petición, y el talón del jonrón se
    /// prepara para el bateador.</summary>
    private void BugLoad(PaRequest r)
    {
        _bugHr = false;
        _bug.Prewarm(r.Offense, r.Batter.Id);
        _bug.Sync(r.Inning, r.Bottom, r.AwayRuns, r.HomeRuns, r.Outs,
            new[] { r.Bases[0] != null, r.Bases[1] != null, r.Bases[2] != null });
    }

    /// <summary>Con la jugada en el campo el marcador se abre y junta las carreras; al cerrar, las suelta.</summary>
    private void BugPlay(bool on)
    {
        _bug.SetOpen(on);
        _bug.HoldRuns(on);
    }

    /// <summary>Jonrón: el bateador y los que estaban en base.</summary>
    private void BugHomeRun(PaRequest b)
    {
        _bugHr = true;
        int runs = 1 + b.Bases.Count(p => p != null);
        _bug.HomeRun(b.Batter, b.Offense, runs);
    }

    // ══════════════ cambio de lado ══════════════

    /// <summary>Al empezar cada media entrada se apuntan los hits del que batea y los errores del que
    /// defiende, para el boleto del cambio de lado.</summary>
    private void NoteHalf(PaRequest r)
    {
        int key = r.Inning * 2 + (r.Bottom ? 1 : 0);
        if (key == _halfKey) return;
        _halfKey = key;
        _halfHits0 = LiveHits(r.Bottom ? r.HomeBox : r.AwayBox);
        _halfErr0 = (r.Bottom ? r.AwayBox : r.HomeBox).Errors;
    }

    private void BuildTicket()
    {
        _ticket = new SideChangeTicket(_req.Away, _req.Home);
        _ticket.SetMode(_setup.Practice ? null : Jornada.ToString(), _setup.Event);
        PlaceAt(_ticket, SideChangeTicket.Area, 0.5f);
        AddChild(_ticket);
    }

    /// <summary>La media entrada que termina: línea, carreras, hits y errores de la mitad, y los tres
    /// que abren la siguiente.</summary>
    private TicketHalf TicketFor(PaRequest before, PaRequest next)
    {
        var off = before.Bottom ? next.HomeBox : next.AwayBox;
        var def = before.Bottom ? next.AwayBox : next.HomeBox;
        int runs = off.LineScore.Count >= before.Inning ? off.LineScore[before.Inning - 1] : 0;
        var lineup = next.OffenseLineup;
        var box = next.Bottom ? next.HomeBox : next.AwayBox;
        var up = new List<BugBatter>();
        foreach (var p in new[] { next.Batter }.Concat(next.OnDeck).Take(3))
        {
            var l = box.Batters.FirstOrDefault(b => b.PlayerId == p.Id)?.Line;
            up.Add(new BugBatter(p, next.Offense, $"HOY {l?.H ?? 0}-{l?.AB ?? 0}", lineup.SlotOf(p.Id) + 1));
        }
        return new TicketHalf(before.Inning, before.Bottom, next.AwayBox.LineScore, next.HomeBox.LineScore,
            next.AwayRuns, next.HomeRuns, runs, LiveHits(off) - _halfHits0, def.Errors - _halfErr0, up);
    }

    /// <summary>A mitad del boleto el juego cambia de lado detrás de él: el marcador rueda la entrada
    /// y el parque pone a la otra defensa.</summary>
    private void StepSideChange(float now)
    {
        if (!_scSwapped && _scNext is { } next && now - _scAt >= SideChangeTicket.TSwap) SwapBehindPlate(next);
    }

    private void SwapBehindPlate(PaRequest next)
    {
        _scSwapped = true;
        var before = _scBefore ?? _req;
        _bug.InningChange(before.Inning, before.Bottom, next.Inning, next.Bottom, next.AwayRuns, next.HomeRuns);
        _park.TagsHidden = true;
        _park.SwapSides(next.Defense, next.Offense, Fielders(next, League), next.Batter);
    }

    // ══════════════ en línea ══════════════

    /// <summary>En línea: engancha lo que manda el servidor y arma el marcador del rival, la franja de la
    /// IA, la capa de avisos y la tarjeta de ausencia.</summary>
    private void NetInit()
    {
        var net = _net;
        var rival = net.RivalTeam == _req.Home.Id ? _req.Home : _req.Away;
        _myAbbr = (rival == _req.Home ? _req.Away : _req.Home).Abbr;
        _rivalAbbr = rival.Abbr;
        net.PaArrived += OnNetPa; net.RivalLocked += OnNetLocked; net.PitchArrived += OnNetPitch;
        net.ResultArrived += OnNetResult; net.PlayStarted += OnNetPlayStart; net.FramesArrived += OnNetFrames; net.StatusChanged += OnNetStatus;
        net.Declined += kind => RivalRefused(net, kind);
        net.Refused += ServerRejected;

        _netLayer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _netLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_netLayer);

        // El rival: presencia, nombre, qué hace, si ya eligió y el reloj del turno.
        _hud = NavyPanel();
        _hudDot = Dot(Live);
        _hudName = UiKit.Label((net.RivalDirector ?? "IA").ToUpperInvariant(), 16, Palette.OnInk, Fonts.DisplayBold);
        _hudSub = UiKit.Label("", 11, new Color(Palette.OnInk, 0.8f), Fonts.Mono);
        _hudTagText = UiKit.Label("", 11, Palette.OnInk, Fonts.MonoSemi);
        _hudTag = new PanelContainer { Visible = false };
        _hudTag.AddChild(_hudTagText);
        _hudClock = UiKit.Label("", 20, Palette.Gold, Fonts.Display);
        _hudPick = UiKit.Label("PARA ELEGIR", 9, new Color(Palette.OnInk, 0.7f), Fonts.Mono);
        _hudPick.Visible = false;
        var who = UiKit.VBox(0, _hudName, _hudSub);
        who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _hud.AddChild(UiKit.HBox(10, _hudDot, who, _hudTag, UiKit.VBox(0, _hudClock, _hudPick)));
        PlaceAt(_hud, NetBarR, 1f);
        _hud.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_hud);

        // La franja roja cuando la IA dirige a uno de los dos.
        _iaBanner = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _iaBanner.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 0, 12, 4, 4));
        _iaTitle = UiKit.Label("", 16, Palette.OnInk, Fonts.DisplayBold);
        _iaText = UiKit.Label("", 11, Palette.OnInk, Fonts.Mono);
        _iaClock = UiKit.Label("", 20, Palette.OnInk, Fonts.Display);
        _iaPick = UiKit.Label("PARA ELEGIR", 9, new Color(Palette.OnInk, 0.8f), Fonts.Mono);
        _iaPick.Visible = false;
        var ia = UiKit.VBox(0, _iaTitle, _iaText);
        ia.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _iaBanner.AddChild(UiKit.HBox(10, ia, UiKit.VBox(0, _iaClock, _iaPick)));
        PlaceAt(_iaBanner, NetBarR, 1f);
        AddChild(_iaBanner);

        _awayCard = new PauseMenu.AwayCard(NetAwayAnswer);
        AddChild(_awayCard);

        if (net.Status is { } s) OnNetStatus(s);
        if (QaAwaySpec != null) QaOnlineAway(QaArg("--qa-online-shot") ?? "user://", QaAwaySpec == "ver" ? null : QaAwaySpec);
        if (QaArg("--online-pausa") is { } pausa) QaOnlinePause(pausa);
        if (QaArg("--online-salir") is { } salir) QaOnlineSalir(salir);
        if (AutoSimRest > 0)
            ((SceneTree)Godot.Engine.GetMainLoop()).CreateTimer(AutoSimRest).Timeout += () => { if (IsInstanceValid(this)) SimulateRestRequested(); };
    }
}
