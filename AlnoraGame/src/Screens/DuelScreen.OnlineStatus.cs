/*
 * Drives the online duel view every frame and reacts to the server's status messages. NetProcess
 * turns input into activity, reports presence to the server on a throttle, counts down the away
 * card, finishes a pitch that never completed on screen, updates the turn clock, and replays
 * remote field play by stepping through received frames by their T and interpolating between them.
 * OnNetStatus freezes or resumes the remote play clock, logs drop changes, refreshes the HUD, and
 * rebuilds the _netLayer overlay. The QA methods are async coroutines that wait on Godot timers or
 * process frames and check IsInstanceValid after each wait, because the screen may already be
 * freed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    /// <summary>del turno en red a la pantalla</summary>
    void NetProcess(float now)
    {
        if (PauseOpen)
            PauseTrack();
        // engancho la entrada de la ventana la primera vez
        if (!_netWinHooked)
        {
            // The flag stops the WindowInput handler from being added again on later frames; each
            // extra subscription would run OnNetWindowInput once more per event.
            _netWinHooked = true;
            _netWin = GetWindow();
            _netWin.WindowInput += OnNetWindowInput;
        }
        // cualquier tecla cuenta como actividad; en QA también sin tocar
        if (Input.IsAnythingPressed() || (AutoPick && QaAwaySpec == null))
            NetActivity();
        // Runs every frame so that a pending activity flag is sent once its throttle interval has
        // passed, even without new input.
        NetFlushAlive();
        // The remaining time is measured on NetDuel.Clock, the same clock NetAway used to set
        // _awayEndsAt.
        if (_awayCard.Shown)
            _awayCard.Tick(_awayEndsAt - NetDuel.Clock);
        // si el lanzamiento llegó y 5 s después de su vuelo no terminó en
        // pantalla, se avisa y se concluye sin él
        bool late = _phase is Phase.Flight or Phase.Wait
                    && _relAt >= 0f && _flight != null
                    && now - _relAt > _flight.FlightTime + 5.0;
        // Example: with _relAt 10, FlightTime 1.2 and now 16.3, 6.3 exceeds 6.2, so the pitch
        // counts as late; nothing is late before a release (_relAt < 0) or without a flight.
        if (late)
        {
            GD.PushWarning($"DuelScreen en línea: el lanzamiento {_net.Pa?.Seq} no terminó en"
                + $" pantalla ({_phase}, respuesta {(NetContact() is { } j ? (j ? "jugada" : "resultado") : "ninguna")});"
                + " sigue sin él");
            _swingDone = true;
            _park.PitchBall = null;
            // NetContact() is a nullable bool: true means a play response, false a result, null
            // none, as the warning text maps them. A contact time is stamped only for a play and
            // only if none was set.
            if (NetContact() == true && _contactAt < 0f)
                _contactAt = now;
            NetConclude();
        }
        if (AutoPick)
            QaNetHbpTick(now);
        // QA: latido cada 5 s con el estado de la red
        if (AutoPick && now >= _netBeatAt)
        {
            // The next beat is set 5 s after this frame rather than after the previous target, so
            // a long stall delays later beats instead of bunching them.
            _netBeatAt = now + 5f;
            GD.Print($"QA en línea latido: fase {_phase} · turno {_net.Pa?.Seq}"
                     + $" · {_net.Status?.State} · reloj "
                     + $"{_net.PickEndsAt - NetDuel.Clock:0} s · sin noticias {now - _netHeardAt:0} s · "
                     + $"en cola {_netQueue.Count} · jugada {(_netPendingPlay != null ? "sí" : "no")}"
                     + $" · resultado {(_netPending != null ? "sí" : "no")}"
                     + $" · fijado {_myLocked} · espectador {_netSpectate}");
        }
        // This relies on the Phase enum order: every phase up to Flight, plus Wait, counts as
        // part of the turn.
        bool inTurn = _phase is <= Phase.Flight or Phase.Wait;
        // An agreed pause or a released pitch (_relAt >= 0) hides the clock even during the turn.
        if (inTurn && _net.Status?.State != "pausa" && _relAt < 0)
        {
            // el reloj del turno cuenta hacia atrás; en rojo los últimos 5 s
            // mientras no haya fijado
            int s = (int)Math.Ceiling(Math.Max(0.0, _net.PickEndsAt - NetDuel.Clock));
            // s is the ceiling of the remaining seconds, clamped at 0. For example, 65.2 s left
            // gives 66 and shows "1:06". The labels are rewritten only when that whole-second
            // value changes.
            if (s != _clockShown)
            {
                _clockShown = s;
                _hudClock.Text = _iaClock.Text = $"{s / 60}:{s % 60:00}";
                _hudPick.Visible = true;
                _iaPick.Visible = !MeDropped;
                // The clock turns red only in the last 5 s and only while this side has not locked
                // its pick.
                _hudClock.AddThemeColorOverride("font_color",
                    s <= 5 && !_myLocked ? Palette.Red : Palette.Gold);
            }
        }
        else if (_clockShown != -2)
        {
            // -2 marks the clock as hidden, so the clearing runs once. OnNetStatus sets -1, which
            // no real s (always ≥ 0) can equal, forcing a redraw on the next in-turn frame.
            _clockShown = -2;
            _hudClock.Text = _iaClock.Text = "";
            _hudPick.Visible = _iaPick.Visible = false;
        }
        // Remote replay needs the Play phase, a field marked Remote and at least one received
        // frame.
        if (_phase != Phase.Play || _field is not { Remote: true } fieldPlay || _netFrames.Count == 0)
            return;
        // la jugada remota avanza por el T de los fondos que llegan de la red
        double t = ((_netPausedAt >= 0 ? _netPausedAt : now) - _netPlayAt - _netDelay) * 1.4;
        // t is the play time scaled by 1.4, frozen at _netPausedAt during a pause. Example: now
        // 12, _netPlayAt 10, _netDelay 0.5 gives 1.5 × 1.4 = 2.1. The index only moves forward, to
        // the last frame with T ≤ t, and never past the final frame.
        while (_netFrameIdx + 1 < _netFrames.Count && _netFrames[_netFrameIdx + 1].T <= t)
            _netFrameIdx++;
        // los eventos de los fondos que van quedando atrás se entregan aquí
        while (_netEvFrames <= _netFrameIdx)
            fieldPlay.AddRemoteEvents(_netFrames[_netEvFrames++]);
        // se interpola entre el fondo actual y el siguiente
        var f0 = _netFrames[_netFrameIdx];
        var f1 = _netFrameIdx + 1 < _netFrames.Count ? _netFrames[_netFrameIdx + 1] : null;
        // The blend factor is the fraction of the way from f0 to f1. Example: f0.T 2.0, f1.T 2.2,
        // t 2.1 gives 0.5. The 1e-6 floor avoids dividing by zero when two frames share a T, and
        // the factor is 0 on the last frame.
        fieldPlay.ApplyRemote(f0, f1,
            f1 == null ? 0 : (t - f0.T) / Math.Max(1e-6, f1.T - f0.T));
        // el último fondo puede traer el final de la jugada
        if (f0.End != null && !fieldPlay.Done && f1 == null)
            fieldPlay.EndRemote(f0.End);
        if (QaManualBot)
            QaMbFrame(fieldPlay, f0, f1, t, now);
        if (_playStarted)
            NetFieldFeed(fieldPlay, now);
        // con el resultado recibido y 4 s sin fondo, la jugada se salta
        if (_netPending != null && !_netPlayDone && now - _netLastFrameAt > 4f)
            _park.Skip();
    }

    /// <summary>el servidor trae el estado de todos: pausa y solicitudes</summary>
    void OnNetStatus(NetStatus s)
    {
        // The play clock is frozen or resumed first, so replay time stops with the status that
        // reports the pause.
        NetPauseClock(s.State == "pausa");
        NetAwayLog(s);
        UpdateHud();
        if (AutoPick)
            GD.Print($"QA en línea estado: {s.State}{(s.Reason != null ? $" ({s.Reason})" : "")} · rival "
                     + $"{_net.RivalDirector} {(s.Present.GetValueOrDefault(_net.RivalTeam) ? "presente" : "ausente: la IA dirige su equipo")}"
                     + $"{(s.Dropped is { Count: > 0 } dr ? $" · fuera {string.Join(",", dr)}" : "")}"
                     + $" · banner IA {_iaBanner?.Visible}");
        if (_pause?.IsOpen == true)
            _pause.Refresh();
        // -1 invalidates the shown clock so NetProcess redraws it on its next in-turn frame.
        if (s.State is "vivo" or "pausa")
            _clockShown = -1;
        // The overlay is rebuilt from scratch on each status. Afterwards at most one of the away
        // card, the pause plate or the rival request panel is showing.
        _netLayer.ClearChildren();
        var net = _net;
        if (s.State == "pausa" && s.Reason == "away" && s.Away is { Count: > 0 } away)
        {
            NetAway(away);
            return;
        }
        // Any status that is not an away pause closes the away card.
        _awayCard.Close();
        if (s.State == "pausa")
        {
            PausePlate(s);
            return;
        }
        // Only a request pending from the rival gets the accept/decline panel; a request from this
        // side only writes a log line.
        if (s.Pending != null && s.PendingBy == net.RivalTeam)
        {
            bool pause = s.Pending == "pausa";
            var box = NavyPanel();
            box.CustomMinimumSize = new Vector2(460, 0);
            var stack = UiKit.VBox(8,
                UiKit.Label("SOLICITUD DEL RIVAL", 12, Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 2)),
                UiKit.Label(pause ? $"{net.RivalDirector} pide pausa" : $"{net.RivalDirector} propone simular el resto", 30,
                    Palette.OnInk));
            var note = UiKit.Label(pause ? "El reloj se detiene sin límite de tiempo. El juego sigue cuando los dos pulsen Reanudar."
                                          : "Si aceptas, la IA juega lo que falta de los dos lados. Si no, el juego sigue en vivo.",
                12, new Color(Palette.OnInk, 0.85f), Fonts.Mono);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            stack.AddChild(note);
            // The buttons capture the local net, so an answer goes to the connection that was
            // current when the panel was built.
            var yes = UiKit.GoldButton("Aceptar", () => net.Respond(true));
            var no = UiKit.Button("Rechazar", () => net.Respond(false));
            // Both buttons take no keyboard focus.
            foreach (var b in new BaseButton[] { yes, no })
                b.FocusMode = Control.FocusModeEnum.None;
            stack.AddChild(UiKit.HBox(10, yes, no));
            box.AddChild(stack);
            Place(box, new Rect2(500, 300, 460, 0));
            // Stop makes the panel consume mouse clicks instead of passing them to the controls
            // beneath it.
            box.MouseFilter = Control.MouseFilterEnum.Stop;
            _netLayer.AddChild(box);
            // QA: aceptar a los 2 s la propuesta de simular el resto y medir
            // los cuadros que siguen
            if (OnlineOverlay.AutoAccept && s.Pending == "simular")
                ((SceneTree)Engine.GetMainLoop()).CreateTimer(2).Timeout += () =>
                {
                    // The timer can fire after this screen has been freed, so it checks validity
                    // before touching it.
                    if (!IsInstanceValid(this)) return;
                    QaFrameWatch("simular resto aceptado");
                    net.Respond(true);
                };
        }
        else
        {
            if (s.Pending != null && s.PendingBy == net.MyTeam)
                Log(s.Pending == "pausa" ? $"Pediste pausa: esperando a {net.RivalDirector}."
                                         : $"Propusiste simular el resto: esperando a {net.RivalDirector}.");
        }
    }

    /// <summary>Velo de la pausa acordada: quién está conectado y quién pulsó Reanudar.</summary>
    void PausePlate(NetStatus s)
    {
        var net = _net;
        // The full-rect shade with MouseFilter Stop blocks mouse input to everything beneath the
        // plate while the pause lasts.
        var shade = new ColorRect { Color = new Color(DuelArt.Ink, 0.45f), MouseFilter = Control.MouseFilterEnum.Stop };
        shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _netLayer.AddChild(shade);
        var box = NavyPanel();
        var stack = UiKit.VBox(10);
        stack.Alignment = BoxContainer.AlignmentMode.Center;
        var head = UiKit.Label("PAUSA ACORDADA · SIN LÍMITE", 12, Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 2));
        head.HorizontalAlignment = HorizontalAlignment.Center;
        var word = UiKit.Label("EN PAUSA", 96, Palette.OnInk);
        word.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(head);
        stack.AddChild(word);
        // quién de los dos está conectado
        var rows = UiKit.HBox(8);
        // One row per team, this side first. A team missing from Present counts as disconnected,
        // because GetValueOrDefault yields false.
        foreach (int team in new[] { net.MyTeam, net.RivalTeam })
        {
            bool conn = s.Present.GetValueOrDefault(team);
            rows.AddChild(Dot(conn ? DuelScreen.Live : Palette.OnInk, !conn));
            rows.AddChild(UiKit.Label(team == net.MyTeam ? "Tú" : net.RivalDirector ?? "IA",
                13, Palette.OnInk, Fonts.Mono));
        }
        rows.Alignment = BoxContainer.AlignmentMode.Center;
        stack.AddChild(rows);
        // A null Resumed list counts as nobody having pressed Resume yet.
        bool meIn = s.Resumed?.Contains(net.MyTeam) == true;
        bool rivalIn = s.Resumed?.Contains(net.RivalTeam) == true;
        var go = UiKit.GoldButton(meIn ? "Reanudar ✓" : "Reanudar", () => net.Resume());
        // After this side has pressed, the button stays disabled and shows a check mark until a
        // new status rebuilds the plate.
        go.Disabled = meIn;
        go.FocusMode = Control.FocusModeEnum.None;
        var bar = UiKit.HBox(10, go);
        if (rivalIn)
            bar.AddChild(UiKit.Label($"{net.RivalDirector} ya pulsó Reanudar", 12,
                new Color(Palette.OnInk, 0.8f), Fonts.Mono));
        else if (meIn)
            bar.AddChild(UiKit.Label($"Esperando a {net.RivalDirector}…", 12,
                new Color(Palette.OnInk, 0.8f), Fonts.Mono));
        bar.Alignment = BoxContainer.AlignmentMode.Center;
        stack.AddChild(bar);
        box.AddChild(stack);
        Place(box, new Rect2(470, 300, 500, 0));
        _netLayer.AddChild(box);
    }

    void UpdateHud()
    {
        if (_net == null) return;
        var s = _net.Status;
        int rival = _net.RivalTeam;
        // el rival lo dirige una persona (sin estado todavía, se supone que sí)
        bool rivalHuman = _net.VsHuman && (s?.Human.GetValueOrDefault(rival) ?? true);
        // el rival sigue conectado
        bool present = _net.VsHuman && (s?.Present.GetValueOrDefault(rival) ?? true);
        bool meOut = s?.Dropped?.Contains(_net.MyTeam) == true, rivalOut = s?.Dropped?.Contains(rival) == true;
        // The AI banner replaces the HUD when this side is dropped, or when a human rival is not
        // present. Before any status arrives, presence defaults to true.
        _iaBanner.Visible = meOut || (_net.VsHuman && !present);
        _hud.Visible = !_iaBanner.Visible;
        if (_iaBanner.Visible)
        {
            _iaTitle.Text = "LA IA DIRIGE A " + (meOut ? _myAbbr : _rivalAbbr);
            // The messages are checked in order of priority: this side dropped, then the rival
            // dropped for inactivity, then the rival disconnected.
            _iaText.Text = meOut ? "sin actividad · pulsa una tecla"
                         : rivalOut ? $"{_net.RivalDirector} sin actividad"
                         : $"{_net.RivalDirector} se desconectó · recupera el control en el próximo turno al bate";
        }
        _iaClock.Visible = !meOut;
        _hudDot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(
            present ? DuelScreen.Live : Palette.Red, Palette.OnInk, 2, 6));
        _hudDot.Visible = _net.VsHuman;
        // The thinking tag is cleared for an AI rival and during Wait, Flight and Play; otherwise
        // it shows whether the rival has locked a pick.
        if (!rivalHuman) { SetTag("", false); return; }
        if (_phase is Phase.Wait or Phase.Flight or Phase.Play) { SetTag("", false); return; }
        SetTag(_rivalLocked ? "YA ELIGIÓ" : "PENSANDO…", _rivalLocked);
    }

    /// <summary>
    /// False whenever the connection, the status or the drop list is null.
    /// </summary>
    bool MeDropped => _net?.Status?.Dropped?.Contains(_net.MyTeam) ?? false;

    /// <summary>
    /// Urgent means the away card concerns this side, or this side is already dropped; this
    /// shortens the presence throttle to 0.25 s.
    /// </summary>
    bool AwayUrgent => (_awayCard.Shown && _awayCard.Mine) || MeDropped;

    void OnNetWindowInput(InputEvent e)
    {
        // Only fresh presses count; key echoes, releases and mouse motion are ignored.
        if (e is InputEventKey { Pressed: true, Echo: false }
            or InputEventMouseButton { Pressed: true }
            or InputEventJoypadButton { Pressed: true })
            NetActivity();
    }

    void NetActivity()
    {
        // The dirty flag is sent later by NetProcess's per-frame NetFlushAlive; it is sent at once
        // only when the away state is urgent.
        _netActDirty = true;
        if (AwayUrgent)
            NetFlushAlive();
    }

    /// <summary>avisa al servidor de que sigo aquí, como mucho cada 5 s (0,25 s si urge)</summary>
    void NetFlushAlive()
    {
        if (!_netActDirty || _leaving || _net == null)
            return;
        float clock = (float)NetDuel.Clock;
        // Example: with Alive sent at clock 100 and input at 102, the flag waits until a frame at
        // 105 or later; when urgent, it waits only until 100.25.
        if (clock - _netAliveAt < (AwayUrgent ? 0.25f : 5f))
            return;
        _netActDirty = false;
        _netAliveAt = clock;
        _net.Alive();
    }

    void NetAwayAnswer()
    {
        // If the flush in NetActivity already sent the flag, the second call returns at once
        // because the flag is clear.
        NetActivity();
        NetFlushAlive();
    }

    void NetAway(Dictionary<int, double> away)
    {
        var net = _net;
        // If this side is not among the away teams, the countdown uses the first entry in the
        // dictionary. The caller guarantees the dictionary is not empty.
        bool mine = away.TryGetValue(net.MyTeam, out double left);
        if (!mine)
            left = away.Values.FirstOrDefault();
        _awayEndsAt = NetDuel.Clock + left;
        _awayCard.Open(mine, mine ? "Tú" : net.RivalDirector ?? "el rival", left);
    }

    /// <summary>la jugada remota no avanza durante la pausa</summary>
    void NetPauseClock(bool paused)
    {
        if (paused)
        {
            // Only the first pause status records its start; repeated pause statuses keep the
            // original time.
            if (_netPausedAt < 0f)
                _netPausedAt = DuelArt.Now;
            return;
        }
        if (_netPausedAt < 0f)
            return;
        if (_phase == Phase.Play)
        {
            // Shifting the play start by the paused span resumes t exactly where it froze.
            // Example: paused at 20 and resumed at 26 adds 6. The last-frame time is reset so the
            // 4 s skip in NetProcess does not fire immediately.
            _netPlayAt += DuelArt.Now - _netPausedAt;
            _netLastFrameAt = DuelArt.Now;
        }
        _netPausedAt = -1f;
    }

    void NetAwayLog(NetStatus s)
    {
        var net = _net;
        bool meOut = s.Dropped?.Contains(net.MyTeam) ?? false;
        bool rivalOut = s.Dropped?.Contains(net.RivalTeam) ?? false;
        // Lines are logged only when a drop state changes; the seen flags are updated after both
        // comparisons.
        if (meOut != _meDroppedSeen)
            Log(meOut ? "Te desconectamos por inactividad: la IA dirige tu equipo. Pulsa una tecla para volver."
                      : "Volviste al juego: recuperas el control en el próximo turno.");
        if (rivalOut != _rivalDroppedSeen)
            Log(rivalOut ? $"{net.RivalDirector} se desconectó por inactividad: la IA dirige su equipo."
                         : $"{net.RivalDirector} volvió al juego.");
        _meDroppedSeen = meOut;
        _rivalDroppedSeen = rivalOut;
    }

    void NetSimRest()
    {
        var net = _net;
        // The log line appears only against a human, but the request is always sent.
        if (net.VsHuman)
            Log($"Propones simular el resto: {net.RivalDirector} debe aceptar.");
        net.Request("simular");
    }

    /// <summary>QA: abre la pausa en línea y registra lo que cambia con el menú abierto</summary>
    async void QaOnlinePause(string spec)
    {
        string[] parts = spec.Split(',');
        // spec is "delay[,hold]" in seconds with an invariant-culture decimal point; hold defaults
        // to 60. Malformed numbers make double.Parse throw.
        double delay = double.Parse(parts[0], CultureInfo.InvariantCulture);
        double hold = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 60;
        var tree = (SceneTree)Engine.GetMainLoop();
        await ToSignal(tree.CreateTimer(delay), SceneTreeTimer.SignalName.Timeout);
        // Waits while a cover is up or the game is over before opening the menu.
        while (IsInstanceValid(this) && (CoverUp || _phase == Phase.Over))
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        if (!IsInstanceValid(this))
            return;
        QaKey(Key.Escape);
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        string shotArg = QaArg("--screenshot");
        string shot = shotArg != null ? shotArg.GetBaseDir() : "user://";
        GD.Print($"QA en línea pausa: abierto {PauseOpen} · fase {_phase} · cabecera «{_pause.StateText}»");
        string last = "";
        int logs = _logTotal;
        int changes = 0;
        ulong t0 = Time.GetTicksMsec();
        bool mid = false;
        while (IsInstanceValid(this) && PauseOpen && Time.GetTicksMsec() - t0 < hold * 1000)
        {
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            var req = LatestReq;
            string view = $"cabecera «{_pause.StateText}» · marcador {req.Away.Abbr} {(_phase == Phase.Play ? _liveAway : req.AwayRuns)}"
                          + $" – {req.Home.Abbr} {(_phase == Phase.Play ? _liveHome : req.HomeRuns)}, {DuelScreenText.Inning(req.Inning, req.Bottom)},"
                          + $" {(_phase == Phase.Play ? _liveOuts : req.Outs)} outs · log {_logTotal}";
            // Only frames whose summary text differs from the previous one are counted and
            // printed.
            if (view == last)
                continue;
            last = view;
            changes++;
            GD.Print($"QA en línea pausa: +{(Time.GetTicksMsec() - t0) / 1000.0:0.0} s · fase {_phase} · {view}");
            // The middle screenshot is taken once, on the fourth change.
            if (!mid && changes >= 4)
            {
                mid = true;
                GetViewport().GetTexture().GetImage().SavePng(shot.PathJoin("pausa_online_medio.png"));
            }
        }
        if (!IsInstanceValid(this))
            return;
        GetViewport().GetTexture().GetImage().SavePng(shot.PathJoin("pausa_online_fin.png"));
        GD.Print($"QA en línea pausa: {changes} cambios con el menú abierto · {_logTotal - logs} líneas de log · cierro (menú abierto {PauseOpen})");
        // Closes the menu only if it is still open after the hold ends.
        if (PauseOpen)
            QaKey(Key.Escape);
    }

    /// <summary>QA: sale del juego en línea desde el menú de pausa</summary>
    async void QaOnlineSalir(string spec)
    {
        double delay = double.Parse(spec, CultureInfo.InvariantCulture);
        var tree = (SceneTree)Engine.GetMainLoop();
        SignalAwaiter Frame() => ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        await ToSignal(tree.CreateTimer(delay), SceneTreeTimer.SignalName.Timeout);
        // Waits through covers and side changes; the IsInsideTree checks stop the coroutine once
        // the screen leaves the tree.
        while (IsInstanceValid(this) && IsInsideTree() && (CoverUp || _phase == Phase.SideChange))
            await Frame();
        if (!IsInstanceValid(this) || !IsInsideTree() || _phase == Phase.Over)
        {
            GD.Print("QA en línea salir: el juego ya no está en pantalla");
            return;
        }
        QaKey(Key.Escape);
        await Frame();
        await Frame();
        // Presses Down as many times as the index of "salir" in the pause menu, with one frame
        // between presses.
        for (int i = 0, steps = _pause.IndexOf("salir"); i < steps; i++)
        {
            QaKey(Key.Down);
            await Frame();
        }
        QaKey(Key.Enter);
        // Two frames pass after Enter before Right and the final Enter are sent; the pause state
        // is logged between them.
        await Frame();
        await Frame();
        QaKey(Key.Right);
        await Frame();
        GD.Print($"QA en línea salir: «Salir del juego» · fase {_phase} · {PauseState()}");
        QaKey(Key.Enter);
        await Frame();
    }

    /// <summary>QA: cuadros y peor tiempo de cuadro en los 6 s siguientes</summary>
    async void QaFrameWatch(string what)
    {
        var tree = (SceneTree)Engine.GetMainLoop();
        ulong prev = Time.GetTicksUsec();
        ulong start = prev;
        double worst = 0;
        int frames = 0;
        // Runs for 6 s measured in microseconds. The worst gap is kept in milliseconds; for
        // example, ticks 1,000,000 and then 1,033,000 give 33.0 ms.
        while (IsInstanceValid(this) && Time.GetTicksUsec() - start < 6_000_000)
        {
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            ulong tick = Time.GetTicksUsec();
            worst = Math.Max(worst, (tick - prev) / 1000.0);
            prev = tick;
            frames++;
        }
        GD.Print($"QA en línea: {what} · {frames} cuadros en 6 s · peor {worst:0.0} ms · fase {(IsInstanceValid(this) ? _phase.ToString() : "—")}");
    }
}
