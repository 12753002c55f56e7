using Godot;
using System;
using System.Collections.Generic;
using Godot.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using QualeNix;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;
using Alnora.Game.Ui;
using Alnora.Game.Duel;

namespace Alnora.Game.Screens;

public partial class DuelScreen
{
    private void Steal()
    {
        if (!OffensePre) return;
        // Online the server resolves the steal; spectators send nothing, and both return before
        // touching the local request.
        if (_net != null) { if (!_netSpectate) { _net.Steal(); NetWait("Robo de segunda", "¡Va el corredor!"); } return; }
        // The runner on first is read before Submit, which may move or clear the bases.
        var from = _req.Bases[0];
        _req.Action = PaAction.Steal;
        var r = _live.Submit();
        if (r?.Steal is StealReport sr)
        {
            Log(sr.Success ? (sr.Pitchout ? "Tiraron pitchout pero " : "") + sr.Runner.ShortName + " se roba segunda."
                : (sr.Pitchout ? "¡Pitchout! " : "") + "Atrapan a " + sr.Runner.ShortName + " robando segunda.");
            ShowResult("Mini-duelo", _req.Offense, sr.Success ? "¡Robo!" : sr.Pitchout ? "Pitchout · out" : "Out robando",
                $"Ir vs {(sr.Pitchout ? "Pitchout" : "Normal")} · VEL {(from == null ? "—" : RatingMath.Display(from.Bat.Speed))} vs " +
                $"FILDEO del receptor {RatingMath.Display(_req.CatcherDefense)}");
        }
        AfterAction();
    }

    private void OpenBullpen()
    {
        if (_phase != Phase.Pick || _req.Bullpen.Count == 0) return;
        var menu = new PopupMenu { Theme = ThemeFactory.Shared };
        for (int i = 0; i < _req.Bullpen.Count; i++)
        {
            var p = _req.Bullpen[i];
            var pp = p.Pitch ?? new PitchingRatings();
            menu.AddItem($"{p.ShortName} · VEL {RatingMath.Display(pp.Velocity)} CTL {RatingMath.Display(pp.Control)} " +
                         $"MOV {RatingMath.Display(pp.Movement)} RES {RatingMath.Display(pp.Stamina)} · {PitchArsenal.Line(p)}", i);
        }
        menu.IdPressed += id =>
        {
            // The id is the bullpen index given to AddItem, so it is valid as long as the list has
            // not changed since the menu was built.
            var newP = _req.Bullpen[(int)id];
            if (_net != null) { _net.ChangePitcher(newP.Id); NetWait("Cambio de lanzador", "Entra " + newP.ShortName); menu.QueueFree(); return; }
            _req.Action = PaAction.ChangePitcher;
            _req.NewPitcherId = newP.Id;
            _live.Submit();
            Log($"Cambio de lanzador en {_req.Defense.Abbr}: entra {newP.ShortName}.");
            AfterAction();
            menu.QueueFree();
        };
        AddChild(menu);
        // A closed menu frees itself; a pick also frees it directly, so both paths end with the
        // menu released.
        menu.PopupHide += menu.QueueFree;
        menu.PopupCentered(new Vector2I(420, 0));
    }

    private void AfterAction()
    {
        // A finished game skips loading another request, which would have no current at-bat.
        if (_live.Finished) { ShowFinal(); return; }
        var next = _live.Current;
        // A change of inning or half-inning goes through the side-change sequence instead of
        // loading the next at-bat directly.
        if (next.Inning != _req.Inning || next.Bottom != _req.Bottom)
        {
            Log("— Fin de la " + DuelScreenText.Inning(_req.Inning, _req.Bottom) + ". —");
            StartSideChange(_req, next);
            return;
        }
        LoadRequest(next, true);
    }

    // ══════════════ simular resto ══════════════

    private void SimulateRest()
    {
        if (_phase is Phase.Over or Phase.SideChange || ReplayOn || _simRest != null) return;
        if (_net != null) { NetSimRest(); return; }             // Sim.6.5
        _meter.Cancel();
        _park.Stop();
        FadeUi(false);
        // A screen change accepted halfway through is dropped so the simulated result is not
        // replaced.
        _scNext = null;             // DCh.2: aceptado a mitad no se adopta
        EndManual();                // DL.15
        _field = null;
        _pendingRes = null;
        // Setting Over before the task starts makes the guard above reject a second call while it
        // runs.
        _phase = Phase.Over;
        // El motor corre en un hilo; la pantalla sigue viva y se pide pintar mientras simula.
        _simT0 = Stopwatch.GetTimestamp();
        // Captures the game in a local so the thread keeps the instance it started with even if
        // _live changes.
        var live = _live;
        // The engine runs off the main thread; PollSimRest checks the task each frame and shows
        // the final on the main thread.
        _simRest = Task.Run(() => PlayOut(live));
    }

    private static int PlayOut(LiveGame live) { return live.SimulateRest(1200); }

    /// <summary>Cuando el hilo acaba, enseña el final. Devuelve si pintar.</summary>
    private bool PollSimRest()
    {
        var task = _simRest;
        if (task == null) return false;
        // Still running: returns true so the screen keeps repainting while it waits.
        if (!task.IsCompleted) return true;
        // Cleared before ShowFinal so the final is shown only once per simulation.
        _simRest = null;
        // A failed simulation is only logged; the final is still shown from whatever result the
        // game holds.
        if (task.IsFaulted) GD.PushError($"Simular resto: {task.Exception?.GetBaseException()}");
        double hilo = Stopwatch.GetElapsedTime(_simT0).TotalMilliseconds;
        Log("Resto del juego simulado.");
        long tFin = Stopwatch.GetTimestamp();
        ShowFinal();
        if (QaSimTrace && _live.Result is GameResult r)
            GD.Print($"QA simular: hilo {hilo:0.0} ms ({(task.IsFaulted ? "falló" : $"{task.Result} pasos")}) · final {Stopwatch.GetElapsedTime(tFin).TotalMilliseconds:0.0} ms · " +
                $"FINAL {r.Away.Runs}-{r.Home.Runs} ({r.Innings} entradas) · líneas {string.Join("", r.Away.LineScore)}/{string.Join("", r.Home.LineScore)} · " +
                $"lanzadores {r.Away.Pitchers.Count}/{r.Home.Pitchers.Count} · cambios de línea {r.Away.Batters.Count(b => b.SubFor != 0)}/{r.Home.Batters.Count(b => b.SubFor != 0)}");
        return false;
    }

    /// <summary>Pide el logo grande de cada club y arranca las cargas pendientes.</summary>
    private void RequestFinalArt()
    {
        Art.Request(Art.LogoBigPath(_req.Away.Abbr));
        Art.Request(Art.LogoBigPath(_req.Home.Abbr));
        Art.StartPending();
    }

    private void ShowFinal()
    {
        // EG.HF: la pausa se cierra en silencio al acabar el partido (si no dejaría overlay visible y cámara congelada).
        if (_pause.IsOpen) _pause.Close();
        _phase = Phase.Over;
        _meter.Cancel();
        _park.Stop();
        _park.PitchBall = null;   // Gfx.1: al acabar nadie se mueve (sin esto la última pelota perseguía el plato)
        _park.LiveIdle = false;   // SA.12: la marcha del tiempo se acabó con él
        EndReplay(true);          // P.7: corta la repetición si está a medio
        HideLectura();            // Sim.5: si la lectura quedó a medias, a silencio
        _park.HoldStill();        // EG.3.6: fin del partido → foto fija
        _ov.ZoneAlpha = 0f;
        _ov.ReviewAlpha = 0f;     // DL.18: también al fondo
        _reviewAt = -1f;
        _openAt = -1f;            // Acciones.1: al acabar no se abre nada
        _ov.Plan = null;
        var f = _net?.Final ?? _live.Result;
        // Compares two truths: whether home won, and whether the user's team is home; equal means
        // the user won. A tie counts as a home loss here.
        bool wonHome = f.Home.Runs > f.Away.Runs == (_req.Home.Id == (_net?.MyTeam ?? _live.UserTeamId));
        // With _hot both players are local, so the tag names the winner instead of victory or
        // defeat.
        string resTag = _hot ? (f.Home.Runs > f.Away.Runs ? "¡Gana J2!" : "¡Gana J1!") : (wonHome ? "¡Victoria!" : "Derrota");
        _deck.EndResult();
        _ticket.Clear();          // TK.2: el partido acabó; el ticket pasa al fondo
        _park.TagsHidden = false; // DK.2.s37: vuelven los nombres al abrir el final
        _bug.HoldRuns(false);
        _bug.Final(f.Innings, f.Away.Runs, f.Home.Runs, f.Away.LineScore, f.Home.LineScore);
        BuildActions();
        QaFinal(f);
        _finalCard.SetTexts($"{f.Away.Runs} – {f.Home.Runs}", f.Innings > 9 ? $"{f.Innings} ENTRADAS" : "9 ENTRADAS", resTag, null);
        _finalWarm = 0;
        _finalBtn.MouseFilter = MouseFilterEnum.Stop;
        _finalLayer.Visible = true;
    }

    private void BuildFinal()
    {
        var home = _req.Home; var away = _req.Away;
        // Velo casi opaco: el campo no se lee detrás del resultado.
        var veil = new ColorRect { Color = new Color(DuelArt.Ink, 0.45f), MouseFilter = MouseFilterEnum.Stop };
        veil.SetAnchorsPreset(LayoutPreset.FullRect);
        _finalLayer.AddChild(veil);
        // Deferida'04: ficha centrada de logos.
        var cc = new CenterContainer();
        cc.SetAnchorsPreset(LayoutPreset.FullRect);
        _finalLayer.AddChild(cc);
        string ctx = _setup.Practice ? (_setup.Event ?? "Partido rápido") : $"J{Jornada}";
        _finalCard = new MatchupCard(away, home, "FINAL", "0 – 0", "9 ENTRADAS", "¡Victoria!", ctx + " · Estadio " + (_setup.Park ?? home).Ballpark, 170);
        _finalCard.CustomMinimumSize = new Vector2(760, 0);
        var stack = UiKit.VBox(14); stack.AddChild(_finalCard);
        _finalBtn = UiKit.PrimaryButton("Continuar", Finish, 240);
        _finalBtn.MouseFilter = MouseFilterEnum.Ignore;  // NP.2: oculto arranca click-through
        var bc = new CenterContainer(); bc.AddChild(_finalBtn); stack.AddChild(bc);
        cc.AddChild(stack);
        // Pide los logos grandes del final.
        RequestFinalArt();
        // Three frames of warm-up with the final layer shown, then WarmFinal hides it again;
        // meanwhile the button ignores the mouse so the hidden layer does not catch clicks.
        _finalWarm = 3;              // NP.2
    }
    private void WarmFinal()
    {
        // If the game already ended during warm-up, the layer stays visible.
        if (_finalWarm > 0 && --_finalWarm <= 0 && _phase != Phase.Over)   // si el final ya está (p.ej. RS QA) se queda visible
        { _finalLayer.Visible = false; _finalBtn.MouseFilter = MouseFilterEnum.Stop; }     // NP.2
    }
    // SA.4: final único para todas las rutas. Jornada sale del juego online o del local.
    private int Jornada => _net?.Info.Jornada ?? _live.Game.Jornada;

    // Deferida'04: soltar la reclamación de los retratos del final.
    private void ReleaseFaces()
    {
        Art.ReleaseClaim(_faces);
        _faces = null;
    }

    private void Finish()
    {
        ReleaseFaces();
        if (_net != null) { _net.Close(); _main.FinishOnlineGame(); return; }   // MP: al lobby online
        // A caller with its own finish callback gets the game and league finishing is skipped.
        if (_setup.OnFinish != null) { _setup.OnFinish(_live); return; }        // OG.1: partido de Clubes → resultado al llamador, no a liga
        _main.FinishLiveGame(_live);
    }

    // ══════════════ log / ficha ══════════════

    private void Log(string text)
    {
        _logTotal++;
        _strip.Log(text);
    }

    /// <summary>Ficha del partido: pide el arte de los dos clubes y de todos los jugadores de las
    /// alineaciones antes del primer PA, para no cargar nada en la ruta caliente.</summary>
    private FichasCard BuildCard()
    {
        var ids = new List<Player> { _req.Batter, _req.Pitcher };
        foreach (var ll in new[] { _req.HomeLineup, _req.AwayLineup })
            ids.AddRange(ll.Order);
        FichasCard.RequestArt(League, new[] { _req.Away, _req.Home }, ids);
        return new FichasCard();        // Acabado.3: ya no pide nada más aquí
    }

    /// <summary>La ficha sigue al bateador y al lanzador actuales (DL.14).</summary>
    private void UpdateCard(PaRequest r, bool animate)
        => _card.Set(CardBat(r, r.Batter), CardPit(r, r.Pitcher, r.PitcherFatigue, r.PitcherPitches), animate);

    /// <summary>Ficha del bateador: ratings contra la mano del lanzador, turnos de hoy y
    /// HOY VS ÉL (hits-turnos contra el lanzador actual).</summary>
    private FichaBat CardBat(PaRequest r, Player b,
        IReadOnlyList<(string Tag, int Bases)>? today = null)
    {
        Hand mano = r.Pitcher.Throws;
        (int h, int ab) = _vs.TryGetValue((b.Id, r.Pitcher.Id), out var x) ? x : (0, 0);
        return new FichaBat(b, r.Offense, RatingMath.Display(b.Bat.ContactVs(mano)), RatingMath.Display(b.Bat.PowerVs(mano)),
            RatingMath.Display(b.Bat.Speed), BattedBallModel.Side(b, r.Pitcher) == Hand.R,
            today ?? (_today.TryGetValue(b.Id, out var t) ? t : NoAbs),
            _setup.Practice ? "práctica" : SeasonBat(b),                        // Temp.3: sin temporada todavía ("práctica")
            $"HOY VS ÉL {h}-{ab}");
    }

    private FichaPit CardPit(PaRequest r, Player p, double fatigue, int pitches)
    {
        var (vEff, ctlEff) = ArcadeDuel.Effective(p, fatigue, r.Ctx);   // velocidad y control efectivos según cansancio

        return new FichaPit(p, r.Defense, RatingMath.Display(ctlEff), RatingMath.Display(vEff),
            RatingMath.Display(ArcadeDuel.EffectiveMovement(p, r.Ctx)), p.Throws == Hand.R, pitches, fatigue,
            _setup.Practice ? "" : SeasonPit(p),               // Temp.3: línea de temporada real.
            _setup.Practice ? "" : SeasonPitShort(p));
    }

    /// <summary>Forma corta de la línea de temporada del lanzador: ERA W-L.</summary>
    private static string SeasonPitShort(Player p)
    {
        PitchingLine? pl = GameState.Career?.Stats.PitchingFor(p.Id);
        // With no outs pitched the ERA has no denominator, so a placeholder is shown.
        string era = pl is { Outs: not 0 } ? pl.Era.ToString("0.00", CultureInfo.InvariantCulture) : "-.--";
        return $"{era} {pl?.W ?? 0}-{pl?.L ?? 0}";
    }

    // ══════════════ QA visual: fichas ══════════════

    /// <summary>Capturas de QA de la ficha: cambio de bateador, de lanzador y de ambos, vista de
    /// juego, energía 10/35/65/90 con su palabra, días largos, apellidos largos y líneas de
    /// temporada de prueba. Sale sola al acabar.</summary>
    private async void QaFichas(string dir)
    {
        if (_qaFichasStarted) return;
        _qaFichasStarted = true;
        var tree = GetTree();
        async Task Wait(double seconds) => await ToSignal(tree.CreateTimer(seconds), "timeout");
        // async void: each capture finishes on its own after the next drawn frame, without the
        // caller waiting for it.
        async void Snap(string sub, string file)
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);  // esperar a que se pinte.
            GetViewport().GetTexture().GetImage().SavePng($"{dir}/{sub}{file}.png");
        }
        void Shot(string file) => Snap("", file);
        async Task Frames(string name, int count)
        {
            for (int n = 0; n < count; n++)
            {
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}_{n:00}.png");
            }
        }
        await Wait(1.0);
        var r = _req;
        Shot("00_reposo");
        Snap("", "00_reposo_card");
        // A fixed step makes card animation frames identical between runs; it is reset to 0 after
        // the transition captures.
        FichasCard.FixedDt = 1f / 30f;                        // determinista: que la captura no dependa del frame rate.
        // El próximo bateador de la alineación ofensiva.
        var lineup = r.OffenseLineup;
        Player nextBat = r.Batter;
        if (lineup.Order.Count > 0)
        {
            // SlotOf may return a negative value when the batter is not in the order; Max maps
            // that to slot 0, and the modulo wraps the last slot to the first.
            int k = System.Math.Max(0, lineup.SlotOf(r.Batter.Id));
            nextBat = lineup.Order[(k + 1) % lineup.Order.Count];
        }
        var pitNow = CardPit(r, r.Pitcher, r.PitcherFatigue, r.PitcherPitches);
        _card.Set(CardBat(r, nextBat), pitNow, true);
        await Frames("bat", 16);                              // lado bateador: solo cambia el bateador.
        Player? other = null;
        if (League != null)
            foreach (var p in League.ActiveRoster(r.Defense.Id))
                if (p.IsPitcher && p.Id != r.Pitcher.Id) { other = p; break; }
        _card.Set(CardBat(r, nextBat), CardPit(r, other ?? r.Pitcher, 0, 0), true);
        await Frames("pit", 16);                              // lado pitcher: solo cambia el pitcher.
        _card.Set(CardBat(r, r.Batter), pitNow, true);
        await Frames("both", 16);                             // ambos a la vez.
        Shot("01_tras_cambios");
        _card.SetAway(true);
        await Frames("away", 14);
        Shot("02_jugada");
        _card.SetAway(false);
        await Frames("back", 14);
        FichasCard.FixedDt = 0f;                              // vuelta al tiempo normal para el resto
        // Fatigue and pitch count pairs, one screenshot each, named by the fatigue word the card
        // prints.
        int[] fat = { 10, 35, 65, 90 }, cnt = { 12, 48, 81, 104 };
        for (int i = 0; i < fat.Length; i++)
        {
            _card.Set(CardBat(r, r.Batter), CardPit(r, r.Pitcher, fat[i], cnt[i]), true);
            await Wait(0.15);
            Snap("", "03_energia_" + FichasCard.FatigueWord(fat[i]).ToLowerInvariant());
        }
        var fives = new List<(string, int)>
        {
            ("1B", 1),
            ("K", 0),
            ("6-4-3", 0),
            ("HR", 4),
            ("BB", 0),
            ("E6", 1),
        };
        _card.Set(CardBat(r, r.Batter, fives), CardPit(r, r.Pitcher, 90, 104), true);
        await Wait(0.15);
        Snap("", "04_dia_largo");
        var threes = new List<(string, int)> { ("2B", 2), ("F8", 0), ("3B", 3) };
        _card.Set(CardBat(r, r.Batter, threes), pitNow, true);
        await Wait(0.15);
        Snap("", "05_tres_turnos");
        Player? longB = null, longP = null;                   // apellidos reales LARGOS del roster activo
        if (League != null)
        {
            foreach (var p in League.ActiveRoster(r.Offense.Id))
                if (!p.IsPitcher && (longB == null || p.LastName.Length > longB.LastName.Length)) longB = p;
            foreach (var p in League.ActiveRoster(r.Defense.Id))
                if (p.IsPitcher && (longP == null || p.LastName.Length > longP.LastName.Length)) longP = p;
        }
        _card.Set(CardBat(r, longB ?? r.Batter), CardPit(r, longP ?? r.Pitcher, 40, 30) with { SeasonShort = "10.80 12-11" }, false);
        await Wait(0.15);
        Snap("", "06_apellidos_largos");
        foreach (var (file, line) in new[] { ("07_temporada_corta", "3.21 4-2"), ("08_temporada_larga", "10.80 12-11"), ("09_temporada_sin_entradas", "-.-- 0-0") })
        {
            _card.Set(CardBat(r, r.Batter), pitNow with { SeasonShort = line }, false);
            await Wait(0.15);
            Snap("", file);
        }
        GD.Print($"QA fichas: listo ({longB?.LastName} · {longP?.LastName})");
        await Wait(0.30);
        // The capture run quits the application when it is done.
        AppShutdown.Quit(tree);
    }

    // ══════════════ lectura de swing ══════════════
    // Solo HUMANO.bateo + HUD visible + no espectador: lo que ves en el aire ES lo que importa.
    // En contacto aparece al llegar la pelota.
    private bool LecturaWanted => Ui.Settings.SwingReadout && HumanBats && (_net == null || !_netSpectate);
    private void FeedLectura(ArcadeResult? r)
    {
        // Fed once per pitch: _lectFed blocks any later call until it is reset, and nothing is fed
        // without a flight, a release time or the readout enabled.
        if (_lectFed || r == null || _flight == null || _relAt < 0 || !LecturaWanted) return;
        _lectFed = true;
        // _lectFed is already set, so a hit-by-pitch also consumes this pitch's feed and is never
        // retried.
        if (r.Outcome == PaOutcome.HitByPitch) return;            // HBP no se muestra (spec)
        _lect.Set(r, _flight);
        _lectContact = !r.Took;
        // The readout appears when the ball arrives, release time plus flight time, but never
        // earlier than now, so a late feed shows at once instead of being scheduled in the past.
        _lectAt = Math.Max(DuelArt.Now, _relAt + (float)_flight.FlightTime);
        if (_net != null && AutoPick)
            GD.Print($"QA lectura en línea: ticket · bateo · {(r.Took ? "sin swing" : $"{r.Swing.TimingErrMs:+0;-0} ms · {r.KindLabel}")} · " +
                $"{(_lectAt - DuelArt.Now) * 1000f:0} ms tras recibirlo");
    }
    private void HideLectura() { _lectAt = -1f; _lect.Visible = false; }
    private void StepLectura(float now)
    {
        // The first three frames under the cover cycle the widget: frame 0 visible with one
        // sample, frame 1 visible with the other, frame 2 hidden; only after that does normal
        // timing apply.
        if (_lectWarm < 3 && CoverUp)   // Una post-cortina muestra exactamente el widget del gameplay normal
        {
            _lect.SetSample(_lectWarm == 1);
            _lect.Visible = _lectWarm < 2;
            _lect.Modulate = new Color(1, 1, 1, 0.01f);
            _lect.Position = new Vector2(400, 300);
            _lectWarm++;
            return;
        }
        if (!_lectFed && _flight != null && _relAt >= 0
            && _phase is Phase.Flight or Phase.Play or Phase.Wait)
            FeedLectura(_res ?? _pendingRes ?? _netPendingPlay?.Item1.Arcade ?? _netPending?.Arcade);
        if (_lectAt < 0) { if (_lect.Visible) _lect.Visible = false; return; }    // nunca se ven de sobra (spec)
        if (_phase is Phase.Over or Phase.SideChange) { HideLectura(); return; }   // spec: se pueden cambiar ajustes viendo las repeticiones (Replay)
        // Without contact the readout stays until 2.55 s after the replay starts, so it is still
        // up while the replay plays; with contact, or with no replay yet (_repAt < 0), it holds
        // LectHold seconds from its appearance.
        float outAt = _repAt >= 0 && !_lectContact ? _repAt + ReplayOut : _lectAt + LectHold;   // sin contacto aguanta hasta la repetición
        float tLect = now - _lectAt;
        if (tLect < 0) { _lect.Visible = false; return; }                         // no aparece hasta llegar la pelota
        if (now >= outAt) { HideLectura(); return; }
        // Fade-in over LectIn seconds times a fade-out over the last 0.25 s before outAt; e.g.
        // with tLect past LectIn and now 0.1 s before outAt, show is 1 × (1 − 0.15/0.25) = 0.4.
        float show = Mathf.Clamp(tLect / LectIn, 0, 1) * (1f - Mathf.Clamp((now - (outAt - 0.25f)) / 0.25f, 0, 1));
        _lect.Visible = show > 0.005f;
        if (!_lect.Visible) return;
        _lect.Modulate = new Color(1, 1, 1, show);
        _lect.Position = LecturaAt() + new Vector2(0, Mathf.Round((1f - DuelArt.EaseOut(Mathf.Clamp(tLect / 0.2f, 0, 1))) * 8));
    }
    /// <summary>En contacto, arriba junto a la zona; si no, al lado de la zona contrario al bateador
    /// (o al otro si no cabe), a la altura del techo de la zona. Clampado a la pantalla.</summary>
    private Vector2 LecturaAt()
    {
        _ov.StickSpan(out float sl, out float sr, out float ct);
        float w = 324f;
        float h = _lect.TicketH;    // la altura, con la línea ya puesta.
        Vector2 at;
        if (_lectContact)
            // En contacto: junto a la zona, por encima de su techo.
            at = new Vector2((sl + sr) / 2 + 20 - w, Math.Min(ct - 50 - h, LectBottomMax - h));
        else
        {
            // Picks the side opposite the batter: the point on the batter's side of the zone
            // decides whether the readout goes left (-1) or right (+1) of the zone centre.
            int side = _ov.G(_ov.BatterLeft ? 1.3 : -1.3, 0.432).X > (sl + sr) / 2 ? -1 : 1;
            float x = side > 0 ? sr + 70 : sl - 70 - w;     // cuña entre zona y borde, vacía durante el swing
            // If the chosen side falls off the 24 px left or 28 px right margin, it mirrors to the
            // other side of the zone.
            if (x < 24 || x + w > Size.X - 28) x = side > 0 ? sl - 70 - w : sr + 70;
            at = new Vector2(x, ct - 60 - h);
        }
        // Math.Max keeps the upper bound at or above 24 on screens narrower than the widget, so
        // Clamp never gets min > max.
        at.X = Math.Clamp(at.X, 24, Math.Max(24, Size.X - w - 28));
        at.Y = Math.Clamp(at.Y, 24, Math.Max(24, Size.Y - h - 28));
        return at.Round();
    }

    // ══════════════ QA: jugador simulado ══════════════
    /// <summary>Hash 32 bits del texto: semilla estable de un pick (GetHashCode no es estable entre
    /// ejecuciones).</summary>
    private static int StableSeed(string s) { int h = 17; foreach (char c in s) h = unchecked(h * 31 + c); return h; }

    /// <summary>Error en ms (normal alrededor de 0) de cuándo aprieta el jugador simulado.</summary>
    private static double AutoPickError()
    {
        // Box-Muller para que el error se reparta normal alrededor de 0.
        double u = 1.0 - AutoPickRng.NextDouble();
        double v = AutoPickRng.NextDouble();
        // Standard deviation AutoPickScatterMs, mean 0.
        return AutoPickScatterMs * Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2 * Math.PI * v);
    }

    // ══════════════ salir ══════════════

    /// <summary>Al salir: mata el tween, suelta los logos grandes y se desengancha de los eventos de red.</summary>
    public override void _ExitTree()
    {
        _uiTw?.Kill();
        _uiTw = null;
        Art.ReleaseBigLogos();
        // Without an online session there are no network events to unhook.
        if (_net == null) return;
        // The window may already be freed on exit; it is checked before unhooking.
        if (_netWin != null && GodotObject.IsInstanceValid(_netWin)) _netWin.WindowInput -= OnNetWindowInput;
        _net.PaArrived -= OnNetPa; _net.RivalLocked -= OnNetLocked; _net.PitchArrived -= OnNetPitch;
        _net.ResultArrived -= OnNetResult; _net.PlayStarted -= OnNetPlayStart; _net.FramesArrived -= OnNetFrames; _net.StatusChanged -= OnNetStatus;
    }

    // ══════════════ helpers de UI ══════════════

    private static PanelContainer NavyPanel()
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Navy, Palette.Ink, 3, 0, 12, 4, 4));   // cacheado: el rebuild del menú ya no aloca nada aquí.
        return panel;
    }

    private static Panel Dot(Color c, bool off = false)
    {
        var p = new Panel { CustomMinimumSize = new Vector2(12, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        p.AddThemeStyleboxOverride("panel", ThemeFactory.Box(off ? Colors.Transparent : c, off ? c : Palette.Ink, 2, 6));
        return p;
    }

    private void SetTag(string text, bool done)
    {
        _hudTag.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(done ? Ok : Colors.Transparent, done ? Ok : Palette.OnInk, 2, 3, 8, 2));   // cacheado: cambia en cada cambio de fase.
        _hudTagText.Text = text;
        _hudTagText.AddThemeColorOverride("font_color", done ? Palette.Card : Palette.OnInk);
        _hudTag.Visible = text.Length > 0;
    }
}
