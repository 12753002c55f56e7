/*
 * Runs the friendly-match lobby screen: it builds the error panel, the bottom bar and the leave
 * dialog, then repaints everything from the shared Friendly state on each Apply call. Apply paints
 * the waiting room from Friendly.Lobby, or the result card from Friendly.Last in Final mode. Key
 * presses and clicks move the cursors, send choices to the server through Run, and then repaint.
 * Park and team choices are delayed and share a single _sendToken counter, so only the newest
 * pending send goes out. The _busy, _starting and _leaving flags gate status messages, input and
 * leaving.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Generation;
using QualeNix.Online;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// La sala del amistoso: una ficha del filo para cada uno, el cartón del estadio en el centro
/// y, abajo, la barra de la sala.
/// </summary>
public partial class FriendlyLobbyScreen : Control
{
    /// <summary>
    /// Fills the panel shown when the friendly could not be opened; a null _error shows an empty
    /// paragraph, and clicking the red button sends the player home just as Enter or Esc do in
    /// Error mode.
    /// </summary>
    private void BuildError()
    {
        _errBox.AddThemeStyleboxOverride("panel", ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 28, 22, 5));
        var err = UiKit.Paragraph(_error ?? "", 18);
        err.CustomMinimumSize = new Vector2(640, 0);

        var exit = new PanelContainer();
        exit.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 6, 16, 6, 3));
        exit.AddChild(UiKit.HBox(10,
            UiKit.Label("SALIR ›", 20, Palette.Card, Fonts.Spaced(Fonts.Display, 1)),
            MenuParts.Key("Enter")), false, InternalMode.Front);
        exit.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        exit.MouseDefaultCursorShape = CursorShape.PointingHand;
        exit.GuiInput += e => { if (IsClick(e)) _main.FriendlyGoHome(); };

        _errBox.AddChild(UiKit.VBox(16,
            UiKit.Label("NO SE PUDO ABRIR EL AMISTOSO", 30, Palette.Red, Fonts.Display),
            err, exit), false, InternalMode.Front);
        _errBox.Position = new Vector2(360, 300);
        _stage.AddChild(_errBox, false, InternalMode.Front);
    }

    private void BuildBar()
    {
        // Arguments come in key/label pairs: each key glyph is followed by what it does.
        _hint = MenuParts.Hint(Palette.Ink, Palette.InkSoft, "↑ ↓", "sección", "← →", "cambia", "Enter", "listo", "Esc", "salir");
        _hint.Position = new Vector2(76, 22); _hint.Size = new Vector2(620, 20);
        _barBox.AddChild(_hint, false, InternalMode.Front);

        _status.Position = new Vector2(560, 22); _status.Size = new Vector2(560, 20);
        // Long status messages are clipped with an ellipsis instead of stretching past their fixed
        // 560-pixel box.
        _status.ClipText = true;
        _status.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _barBox.AddChild(_status, false, InternalMode.Front);

        _listo.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 6, 16, 4, 3));
        _listo.AddChild(UiKit.HBox(10, _listoText, MenuParts.Key("Enter")), false, InternalMode.Front);
        _listo.Position = new Vector2(1140, 10);
        _listo.MouseDefaultCursorShape = CursorShape.PointingHand;
        // A click on the button does the same as Enter in the lobby: it marks or clears ready.
        _listo.GuiInput += e => { if (IsClick(e)) ToggleReady(); };
        PosterFocus.IgnoreMouse(_listo);
        _barBox.AddChild(_listo, false, InternalMode.Front);
    }

    private void BuildConfirm()
    {
        _confirm.AddThemeStyleboxOverride("panel", ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 24, 18, 6));
        var ok = new PanelContainer();
        ok.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 6, 14, 4, 3));
        ok.AddChild(UiKit.HBox(8, UiKit.Label("SALIR", 18, Palette.Card, Fonts.Spaced(Fonts.Display, 1)), MenuParts.Key("Enter")), false, InternalMode.Front);
        // Confirming leaves at once through LeaveNow; the cancel button only hides the dialog and
        // leaves the room untouched.
        ok.GuiInput += e => { if (IsClick(e)) LeaveNow(); };
        var cancel = new PanelContainer();
        cancel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 14, 4, 2));
        cancel.AddChild(UiKit.HBox(8, UiKit.Label("SEGUIR", 18, Palette.Ink, Fonts.Spaced(Fonts.Display, 1)), MenuParts.Key("Esc")), false, InternalMode.Front);
        cancel.GuiInput += e => { if (IsClick(e)) _confirm.Visible = false; };
        PosterFocus.IgnoreMouse(ok); PosterFocus.IgnoreMouse(cancel);
        var note = UiKit.Label("La sala se cierra para los dos.", 15, Palette.InkSoft, Fonts.Mono);
        _confirm.AddChild(UiKit.VBox(12, UiKit.Label("¿SALIR DE LA SALA?", 30, Palette.Ink, Fonts.Display), note, UiKit.HBox(12, ok, cancel)), false, InternalMode.Front);
        _confirm.Position = new Vector2(540, 330);
        _stage.AddChild(_confirm, false, InternalMode.Front);
    }

    /// <summary>Empieza el amistoso en la sala de espera.</summary>
    public void ShowLobby()
    {
        // Sections are 0 park, 1 hour, 2 side and 3 team, as Apply's title colours show; the team
        // section is the only one a guest may use.
        _sec = 3;
        // Lo que había de la última vez salía ya elegido: el cursor no te teletransporta a un
        // sitio que no es el tuyo nada más entrar.
        string? team = Friendly.MyTeam;
        if (team != null) _teamCur = Array.IndexOf(Teams16, team);
        string? park = Friendly.Lobby?.Park;
        // Park cursor 0 means the home team's own park and i+1 means Teams16[i], so a park equal
        // to Teams16[4] puts the cursor on 5.
        _parkCur = park == null ? 0 : 1 + Array.IndexOf(Teams16, park);
        SetMode(Mode.Lobby);
    }

    /// <summary>Los dos están listos y se abre el directo; no queda nada por hacer aquí.</summary>
    public void SayStarting()
    {
        // Once set, Apply stops writing ready messages and the input handler swallows every key,
        // so the starting message stays on screen.
        _starting = true;
        Say("¡Los dos listos! Abriendo el partido…", error: false);
    }

    /// <summary>
    /// Errors show in red by default; Say("") clears the line.
    /// </summary>
    private void Say(string text, bool error = true)
    {
        _status.Text = text;
        _status.AddThemeColorOverride("font_color", error ? Palette.Red : Palette.Green);
    }

    // --- Repintado -------------------------------------------------------------------------

    private void Apply()
    {
        // Nothing is painted off-tree; Final mode has its own painter, and Error mode paints
        // nothing here.
        if (!IsInsideTree()) return;
        if (_mode == Mode.Final) { ApplyFinal(); return; }
        if (_mode != Mode.Lobby) return;

        var l = Friendly.Lobby;
        if (l == null) return;
        // The flag tells whether the host plays at home, not whether the viewer is the host;
        // them/tt/tReady always describe the away card at the top and you/ty/yReady the home card
        // below.
        bool me = l.HostSide == "local";
        string them = me ? l.Guest : l.Host, you = me ? l.Host : l.Guest;
        string tt = me ? l.GuestTeam : l.HostTeam;   // la ficha de arriba: la del visitante
        string ty = me ? l.HostTeam : l.GuestTeam;
        bool tReady = me ? l.GuestReady : l.HostReady, yReady = me ? l.HostReady : l.GuestReady;

        _t2.Text = (l.Rematch ? "REVANCHA" : "AMISTOSO") + " CONTRA " + Friendly.Rival.ToUpperInvariant() + " · NO TOCA TU CARRERA";
        // The "TÚ" tag goes on whichever card the viewer actually plays, taken from MeHome.
        SetHalf(0, "VISITANTE", me: !Friendly.MeHome, them, tt, tReady);
        SetHalf(1, "LOCAL", me: Friendly.MeHome, you, ty, yReady);
        _faces.Set(tt, ty);

        // El ticket anuncia el parque que decide quién juega en casa.
        string? park = l.Park ?? ty;
        _tkTab.Text = "AMISTOSO · 9 ENTRADAS";
        _tkName.AddThemeFontSizeOverride("font_size", 28);
        _tkName.Text = park == null ? "EL PARQUE DEL LOCAL" : StadiumData.For(park).Name.ToUpperInvariant();
        _tkLine.Text = (park == null ? "" : Province(park).ToUpperInvariant() + " · ") + HourName(l.Hour);
        // The chip reads home ground both when no park is set and when the chosen park belongs to
        // the home team.
        bool home = l.Park == null || l.Park == ty;
        _tkChipText.Text = home ? "CASA DEL LOCAL" : "CAMPO NEUTRAL";
        _tkChip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(home ? Palette.Ink : Palette.Red, Palette.Ink, 2, 3, 8, 2, 0));
        PlaceTicket(new Rect2(590, 176, 260, 168));

        bool host = Friendly.IsHost;
        // A guest cannot move between sections, so any other value is pulled back to the team
        // section.
        if (!host && _sec != 3) _sec = 3;
        // Hour and side share one card, so that card is lit for both sections 1 and 2.
        _cPark.SetOn(_sec == 0, true); _cHour.SetOn(_sec is 1 or 2, true); _cTeam.SetOn(_sec == 3);
        _parkTitle.SelfModulate = _sec == 0 ? Palette.Red : Palette.Ink;
        _hourTitle.SelfModulate = _sec == 1 ? Palette.Red : Palette.Ink;
        _sideTitle.SelfModulate = _sec == 2 ? Palette.Red : Palette.Ink;
        _teamTitle.SelfModulate = _sec == 3 ? Palette.Red : Palette.Ink;
        _parkNote.Text = host ? "eliges tú · ● casa de un equipo" : "elige " + Friendly.Rival + " · ● casa de un equipo";

        int shown = l.Park == null ? 0 : 1 + Array.IndexOf(Teams16, l.Park);
        // Cell 0 is the home park and cells 1 to 16 are Teams16; each cell gets selected, host
        // cursor, greyed for guests except the shown one, and a dot when the park belongs to
        // either chosen team.
        for (int i = 0; i < 17; i++)
            _parks[i].Set(i == shown, host && _sec == 0 && i == _parkCur, !host && i != shown,
                i > 0 && (Teams16[i - 1] == ty || Teams16[i - 1] == tt));
        // While the host browses section 0 the name line previews the cursor's park; everyone else
        // sees the park the room holds.
        int curPark = host && _sec == 0 ? _parkCur : shown;
        _parkCurName.Text = curPark == 0
            ? "Casa del local · " + (ty == null ? "el parque del equipo local" : StadiumData.For(ty).Name)
            : StadiumData.For(Teams16[curPark - 1]).Name + " · " + Province(Teams16[curPark - 1]);

        for (int i = 0; i < 3; i++) PillState(_hours[i], HourKeys[i] == l.Hour, host && _sec == 1, !host);
        // El visitante de la ficha de arriba es el primero del vestuario (esté en casa o no).
        bool meHome = Friendly.MeHome;
        // The first side pill is the away side, lit when the viewer is not at home.
        PillState(_sides[0], !meHome, host && _sec == 2, !host);
        PillState(_sides[1], meHome, host && _sec == 2, !host);
        _sideNote.Text = host ? "Eliges tu lado; tu rival juega el otro." : "Lo elige " + Friendly.Rival + ": tú juegas de " + (meHome ? "local" : "visitante") + ".";

        _teamNote.Text = Friendly.RivalTeam == null ? "cada uno elige el suyo" : "no puede ser " + Friendly.RivalTeam + ", el de " + Friendly.Rival;
        string? mine = Friendly.MyTeam, rival = Friendly.RivalTeam;
        // The team under the rival's choice is tagged with the rival's name; no team cell is ever
        // disabled here.
        for (int i = 0; i < 16; i++) _teams[i].Set(Teams16[i] == mine, _sec == 3 && i == _teamCur, false, false, Teams16[i] == rival ? Friendly.Rival : null);

        _listoText.Text = Friendly.MyReady ? "QUITAR LISTO" : "LISTO ›";
        _listo.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Friendly.MyReady ? Palette.Ink : Palette.Red, Palette.Ink, 3, 6, 16, 4, 3));
        // While a server call is pending or the match is starting, the status line is left alone
        // so errors and the starting message are not overwritten.
        if (!_starting && !_busy)
        {
            if (Friendly.MyReady && !Friendly.RivalReady) Say("Listo. Esperando a " + Friendly.Rival + "…", error: false);
            else if (!Friendly.MyReady && Friendly.RivalReady) Say(Friendly.Rival + " está listo.", error: false);
            else if (_status.Text.StartsWith("Listo.") || _status.Text.EndsWith("está listo.")) Say("");
        }
    }

    /// <summary>
    /// Paints one card: index 0 is the top away card and index 1 the home card; the colours switch
    /// to light text once a team is picked.
    /// </summary>
    private void SetHalf(int i, string side, bool me, string user, string? team, bool ready)
    {
        _side[i].Text = me ? (side + " · TÚ") : side;
        _who[i].Text = user.ToUpperInvariant();
        _team[i].Text = team == null ? "ELIGIENDO EQUIPO…" : AccountArt.TeamName(team).ToUpperInvariant();
        bool picked = team != null;
        _who[i].AddThemeColorOverride("font_color", picked ? Palette.Card : Palette.Ink);
        _team[i].AddThemeColorOverride("font_color", picked ? new Color(Palette.Card, 0.92f) : Palette.InkSoft);
        _stateText[i].Text = ready ? "✓ LISTO" : "ELIGIENDO…";
        _stateChip[i].AddThemeStyleboxOverride("panel", ready
            ? ThemeFactory.BoxCached(Palette.Green, Palette.Card, 2, 3, 8, 2, 0)
            : ThemeFactory.BoxCached(new Color(0, 0, 0, 0), picked ? Palette.Card : Palette.Ink, 2, 3, 8, 2, 0));
        _stateText[i].AddThemeColorOverride("font_color", ready || picked ? Palette.Card : Palette.Ink);
        // The ready chip only makes sense while waiting, so it is hidden on the result card.
        _stateChip[i].Visible = _mode == Mode.Lobby;
    }

    /// <summary>Coloca el ticket en su rectángulo.</summary>
    private void PlaceTicket(Rect2 r)
    {
        _ticket.Position = r.Position;
        _ticket.Size = r.Size;
        // The lobby uses a 260×168 rect at (590,176) and the result card a 280×210 rect at
        // (580,190).
        _ticket.CustomMinimumSize = r.Size;
    }

    private void ApplyFinal()
    {
        var f = Friendly.Last;
        if (f == null) return;
        // Here the flag really is the viewer: true when the viewer was the home side.
        bool me = f.HomeUserId == Friendly.Me;
        string them = me ? f.AwayDirector : f.HomeDirector;
        _t2.Text = "FINAL CONTRA " + them.ToUpperInvariant() + " · NO TOCA TU CARRERA";
        SetHalf(0, "VISITANTE", !me, f.AwayDirector, f.Away, false);
        SetHalf(1, "LOCAL", me, f.HomeDirector, f.Home, false);
        var score = Friendly.Score;
        // The score pair is read away first, home second: a home viewer with (3,5) wins because 5
        // > 3, while an away viewer wins only when the first number is larger.
        bool won = score != null && (me ? score.Value.Item2 > score.Value.Item1 : score.Value.Item1 > score.Value.Item2);
        _faces.Set(f.Away, f.Home, score == null ? null : score.Value.Item1 > score.Value.Item2 ? 1 : 0);
        _tkTab.Text = "FINAL";
        _tkName.Text = score == null ? "–" : $"{score.Value.Item1} – {score.Value.Item2}";
        _tkName.AddThemeFontSizeOverride("font_size", 58);
        var profile = OnlineClient.Profile;
        // The record comes from the online profile's quick-match wins and losses and is left off
        // when there is no profile.
        _tkLine.Text = (score == null ? "" : won ? "GANASTE" : "PERDISTE") + (profile == null ? "" : $" · RÉCORD {profile.QuickWins}-{profile.QuickLosses}");
        _tkChipText.Text = StadiumData.For(f.Park).Name.ToUpperInvariant() + " · " + HourName(f.Hour);
        _tkChip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 2, 3, 8, 2, 0));
        PlaceTicket(new Rect2(580, 190, 280, 210));

        var incoming = Friendly.Incoming;
        // rematchWait means the rival has sent a rematch request; alreadyAsked means the viewer
        // has sent one and is waiting.
        bool rematchWait = incoming is { Rematch: true }, alreadyAsked = Friendly.RematchAsked;
        _rivalName.Text = them.ToUpperInvariant();
        _rivalChip.Visible = rematchWait || alreadyAsked;
        _rivalChipText.Text = rematchWait ? "QUIERE REVANCHA" : "ESPERANDO SU RESPUESTA";
        _rivalChip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(rematchWait ? Palette.Green : Palette.Ink, Palette.Ink, 2, 3, 8, 2, 0));
        _revText.Text = alreadyAsked ? "REVANCHA ✓" : rematchWait ? "ACEPTAR REVANCHA ›" : "REVANCHA ›";
        _rev.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(alreadyAsked ? Palette.Ink : Palette.Red, Palette.Ink, 3, 6, 18, 8, 4));
        // The exit button sits 24 pixels after the rematch button, so a 200-pixel rematch button
        // puts it at x = 300.
        _exit.Position = new Vector2(76 + _rev.GetCombinedMinimumSize().X + 24, 428);
        string who = f.Park == f.Home ? "En «Casa del local» el parque pasa al nuevo local." : "El parque que eligió el anfitrión se queda.";
        _finalNote.Text = "Mismos equipos y hora; cambian los lados. " + who + " Cuando los dos aprietan Revancha, la sala vuelve con los «Listo» apagados.";
    }

    // --- Datos auxiliares de la pantalla ---------------------------------------------------

    private static string Province(string abbr)
        => LeagueData.Provinces.FirstOrDefault(p => p.Abbr == abbr)?.Province ?? abbr;

    /// <summary>
    /// Any hour key other than "dia" or "noche" is shown as afternoon.
    /// </summary>
    private static string HourName(string h) => h switch { "dia" => "DÍA", "noche" => "NOCHE", _ => "TARDE" };

    // --- Mandar al servidor ----------------------------------------------------------------

    /// <summary>Manda el parque elegido junto con la hora y el lado.</summary>
    private void Send(string hour, string side)
        => Run(Friendly.Set(_parkCur == 0 ? null : Teams16[_parkCur - 1], hour, side));

    /// <summary>
    /// El parque se manda con una breve espera: barrer el listado sin soltar mandaría uno por
    /// celda.
    /// </summary>
    private void SendPark(bool now = false)
    {
        // Park and team sends share this counter, so a newer move of either kind cancels the older
        // pending one.
        int token = ++_sendToken;
        if (now) { FlushPark(); return; }
        // Three quick moves give tokens 1, 2 and 3; after 0.25 s only the timer holding 3 still
        // matches and sends.
        GetTree().CreateTimer(0.25).Timeout += () => { if (token == _sendToken && IsInsideTree()) FlushPark(); };
    }

    /// <summary>Manda el parque bajo el cursor si no es el que ya tiene la sala.</summary>
    private void FlushPark()
    {
        var l = Friendly.Lobby;
        if (l == null) return;
        string? cur = _parkCur == 0 ? null : Teams16[_parkCur - 1];
        // The current hour and side are sent back unchanged, and nothing is sent if the room
        // already has this park.
        if (cur != l.Park) Send(l.Hour, l.HostSide);
    }

    private void SendTeam(bool now = false)
    {
        int token = ++_sendToken;
        if (now) { FlushTeam(); return; }
        GetTree().CreateTimer(0.25).Timeout += () => { if (token == _sendToken && IsInsideTree()) FlushTeam(); };
    }

    /// <summary>Manda el equipo bajo el cursor; el del rival no se puede elegir.</summary>
    private void FlushTeam()
    {
        string pick = Teams16[_teamCur];
        // The rival's team is refused here with a message, without asking the server.
        if (pick == Friendly.RivalTeam)
        {
            Say(Friendly.Rival + " ya juega con " + pick + ": elige otro equipo.");
            return;
        }
        // Sending the team the viewer already has would change nothing, so it is skipped.
        if (pick != Friendly.MyTeam) Run(Friendly.Pick(pick));
    }

    private async Task Run(Task<string?> call)
    {
        // The finally block clears _busy even when the call throws, so Apply's ready messages are
        // not blocked afterwards.
        _busy = true;
        string? err;
        try { err = await call; } finally { _busy = false; }
        // The screen may have been left while waiting, so nothing is painted then.
        if (!IsInsideTree()) return;
        if (err != null) Say(err);
        else if (_status.Text.Length > 0 && !_starting) { Say(""); Apply(); }
    }

    private void ToggleReady()
    {
        if (_starting || Friendly.Lobby == null) return;
        // Bumping the token makes any pending park or team timer find a stale token and do
        // nothing.
        _sendToken++;                                   // Anula el envío que estuviera esperando
        // A park still waiting on its timer is sent now, so the ready mark is not sent before it.
        if (_sec == 0) FlushPark();                    // Lo de arriba puede no haberlo mandado aún
        // Si nunca marcaste equipo, el «Listo» también te alinea con lo que mueves.
        string pick = Teams16[_teamCur];
        // A player who never picked a team is given the one under the cursor, unless it is the
        // rival's.
        if (!Friendly.MyReady && Friendly.MyTeam == null && pick != Friendly.RivalTeam) Run(Friendly.Pick(pick));
        // The request asks for the opposite of the current ready state, so the same key both marks
        // and clears it.
        Run(Friendly.Ready(!Friendly.MyReady));
    }

    // --- Teclado ----------------------------------------------------------------------------

    private void Escape()
    {
        if (_mode == Mode.Lobby)
        {
            // Once the match is starting, Esc in the lobby does nothing.
            if (_starting) return;
            _confirm.Visible = !_confirm.Visible;   // Un segundo Esc cierra el aviso
        }
        else LeaveNow();
    }

    private void LeaveNow()
    {
        // The flag stops a second leave, for example Enter and a click arriving together, from
        // sending to the server twice.
        if (_leaving) return;
        _leaving = true;
        if (_mode == Mode.Lobby) Friendly.Leave();
        else
        {
            // On the result card the viewer declines a pending rematch or cancels their own
            // request before going home; from Error mode the player only goes home.
            if (_mode == Mode.Final && Friendly.Incoming is { Rematch: true }) Friendly.Respond(false);
            else if (_mode == Mode.Final && Friendly.RematchAsked) Friendly.Cancel();
        }
        _main.FriendlyGoHome();
    }

    private void Revancha()
    {
        // A second press after asking for a rematch sends nothing more.
        if (Friendly.RematchAsked) return;
        RunFinal();
    }

    private async Task RunFinal()
    {
        string? err = await Friendly.Rematch();
        if (!IsInsideTree()) return;
        if (err != null) Say(err); else Say("");
        Apply();   // Rumbo a la sala o en espera de la respuesta
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only key presses count, and nothing is handled once leaving has begun.
        if (e is not InputEventKey k || !k.Pressed || _leaving) return;

        bool enter = k.Keycode is Key.Enter or Key.KpEnter;
        // The open leave dialog takes every key first: Enter confirms, Esc closes it, and the rest
        // are swallowed.
        if (_confirm.Visible)
        {
            if (enter && !k.Echo) LeaveNow();
            else if (k.Keycode == Key.Escape && !k.Echo) _confirm.Visible = false;
            AcceptEvent();
            return;
        }
        if (_mode == Mode.Error)
        {
            if ((enter || k.Keycode == Key.Escape) && !k.Echo) _main.FriendlyGoHome();
            AcceptEvent();
            return;
        }
        // On the result card only Enter and Esc are used; other keys pass on unhandled.
        if (_mode == Mode.Final)
        {
            if (enter && !k.Echo) Revancha();
            else if (k.Keycode == Key.Escape && !k.Echo) LeaveNow();
            else return;
            AcceptEvent();
            return;
        }
        // While the match is starting every key is swallowed so nothing can change.
        if (_starting)
        {
            AcceptEvent();
            return;
        }

        // Sólo el anfitrión cambia de sección.
        bool host = Friendly.IsHost;
        switch (k.Keycode)
        {
            case Key.Escape: if (!k.Echo) Escape(); else return; break;
            // Adding 3 is one step back modulo 4: section 0 goes to 3 and 3 goes to 2.
            case Key.Up when host: _sec = (_sec + 3) % 4; break;
            case Key.Down when host: _sec = (_sec + 1) % 4; break;
            // Arrow keys may repeat while held, unlike Esc and Enter, which ignore echoes.
            case Key.Left: Step(-1); break;
            case Key.Right: Step(1); break;
            case Key.Enter or Key.KpEnter:
                // Enter marca o quita el «Listo» esté donde esté el foco; la repetición de la
                // tecla no cuenta.
                if (k.Echo) return;
                ToggleReady();
                break;
            // Unused keys are left for other nodes and do not trigger a repaint.
            default: return;
        }
        AcceptEvent();
        // Every key handled in the lobby ends with a repaint, so cursor and section changes show
        // at once.
        Apply();
    }
}
