/*
 * Builds the friendly-match screen once in the constructor: a stage centred in the window holds a
 * lobby box with three card zones (park, hour and side, team) and a final box with rematch and
 * exit buttons, over a band header and a bottom bar. _Ready subscribes Apply to Friendly.Changed,
 * seeds the current park and team indices from Friendly state, and calls SetMode. Each tile or
 * pill click sets _sec to its section, moves the matching cursor, sends the choice and then calls
 * Apply to redraw. Park, hour and side clicks only act for the host, but any player can pick a
 * team.
 */
using System;
using System.Linq;
using Godot;
using QualeNix.Online;
using Alnora.Game.Online;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.UiKit;

namespace Alnora.Game.Screens;

/// <summary>Partido rápido (diseño "Partido Rápido" handoff):
/// lobby con zonas-tarjeta + abajo un ticket amarillo (nombre grande +
/// READY/ESPERANDO + LISTO grande), o el cierre FINIT con REVANCHA
/// inline. Host ve todo editable; invitado ve el mismo lobby en solo
/// lectura y con las decisiones bloqueadas. Mismo RTTL que el ritual.</summary>
public partial class FriendlyLobbyScreen : Control
{
    /// <summary>
    /// Reads the mutable _mode field, so callers see its current value rather than the constructor
    /// argument.
    /// </summary>
    public bool IsLobby => _mode == Mode.Lobby;

    private readonly Main _main;
    private Mode _mode;
    private readonly string? _error;

    // ===== ESCENARIO — chrome del partido live (rayas, BandFrame RTTL, navy) =====
    private readonly Control _stage = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly FriendlyLobbyScreen.Chrome _chrome = new();
    private readonly SpinLogo _mark = new(96f, 8f, 1f);
    private readonly Control _bandText = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly Label _t1 = Label("PARTIDO RÁPIDO · EN LÍNEA", 34, Palette.OnInk, Fonts.Spaced(Fonts.Display, 1));
    private readonly Label _t2 = Label("", 14, MenuParts.BandGold, Fonts.Spaced(Fonts.DisplayBold, 3));
    private readonly Control _barBox = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly Label _status = Label("", 13, Palette.Red, Fonts.MonoSemi, HorizontalAlignment.Right);
    /// <summary>
    /// The null-forgiving initializer only silences the nullable check, so the field must be
    /// assigned before anything reads it.
    /// </summary>
    private Control _hint = null!;

    // ===== ARRIBA — los dos equipos cara a cara, de PNG sustituible =====
    private readonly FriendlyLobbyScreen.Faces _faces = new();
    /// <summary>
    /// Each of these arrays has one slot per side of the face-off, indexes 0 and 1.
    /// </summary>
    private readonly Label[] _side = new Label[2], _who = new Label[2], _team = new Label[2], _stateText = new Label[2];
    private readonly PanelContainer[] _sideChip = new PanelContainer[2], _stateChip = new PanelContainer[2];
    private readonly PanelContainer _ticket = new();
    private readonly Label _tkTab = Label("", 11, Palette.Paper, Fonts.Spaced(Fonts.DisplayBold, 2), HorizontalAlignment.Center);
    private readonly Label _tkName = Label("", 30, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
    private readonly Label _tkLine = Label("", 13, Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 1), HorizontalAlignment.Center);
    private readonly PanelContainer _tkChip = new() { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
    private readonly Label _tkChipText = Label("", 13, Palette.Paper, Fonts.Spaced(Fonts.DisplayBold, 1));

    // ===== LOBBY — zonas-tarjeta que ocupan la pista (1440×760), sin scroll =====
    private readonly Control _lobbyBox = new() { MouseFilter = MouseFilterEnum.Ignore };
    // Cards ---
    private readonly FocusCard _cPark = Card(), _cHour = Card(), _cTeam = Card();
    private readonly Label _parkTitle = Title("PARQUE"), _hourTitle = Title("HORA"), _sideTitle = Title("TU LADO"), _teamTitle = Title("TU EQUIPO");
    private readonly Label _parkNote = Label("", 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Right);
    private readonly Label _parkCurName = Label("", 13, Palette.Ink, Fonts.MonoSemi);
    private readonly Label _teamNote = Label("", 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Right);
    private readonly Label _sideNote = Label("", 12, Palette.InkSoft, Fonts.Mono);
    // Tiles — host y guest comparten las MISMAS instancias y el MISMO hit-test
    private readonly Tile[] _parks = new Tile[17];        // 0 = neutral
    private readonly Tile[] _teams = new Tile[16];
    private readonly PanelContainer[] _hours = new PanelContainer[3];    // pill = toda la superficie
    private readonly PanelContainer[] _sides = new PanelContainer[2];
    // Ticket final — pila VISUAL (orden fijo, jamás cambia de sitio):
    //   [status 34px centrado] [LISTO 76px a todo el ancho] [CONFIRMAR aparte, oculto]
    private readonly PanelContainer _listo = new();
    private readonly Label _listoText = Label("LISTO ›", 20, Palette.Card, Fonts.Spaced(Fonts.Display, 1));
    private readonly PanelContainer _confirm = new() { Visible = false };

    // ===== FINAL seleccionado — revancha inline, misma arquitectura de 2 botones =====
    private readonly Control _finalBox = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly PanelContainer _rev = new(), _exit = new();
    private readonly Label _revText = Label("REVANCHA ›", 26, Palette.Card, Fonts.Spaced(Fonts.Display, 1));
    private readonly Label _rivalName = Label("", 16, Palette.Ink, Fonts.Spaced(Fonts.DisplayBold, 1));
    private readonly PanelContainer _rivalChip = new();
    private readonly Label _rivalChipText = Label("", 13, Palette.Card, Fonts.Spaced(Fonts.DisplayBold, 1));
    private readonly Label _finalNote = Label("", 13, Palette.InkSoft, Fonts.Mono);
    private readonly PanelContainer _errBox = new();

    /// <summary>
    /// _sec holds the section id (SPark to STeam) that last took input, _parkCur indexes _parks,
    /// and _teamCur indexes both Teams16 and _teams.
    /// </summary>
    private int _sec = 3, _parkCur, _teamCur;
    private int _sendToken;
    private bool _starting, _leaving, _busy;

    /// <summary>
    /// Section ids stored in _sec; each click handler sets its own before sending.
    /// </summary>
    private const int SPark = 0, SHour = 1, SSide = 2, STeam = 3;

    /// <summary>
    /// Requests the common menu art plus one logo per team, then returns Art.PendingCount, which
    /// callers can use to wait for loading to finish.
    /// </summary>
    public static int QueueAssets()
    {
        MenuParts.RequestCommon();
        foreach (var t in Teams16) Art.Request(Art.LogoPath(t));
        return Art.PendingCount;
    }

    /// <summary>Releases the team logos EXACTLY as QueueAssets issued them.
    /// Names only go through Art.* so a single character convention lives
    /// in one place; call once the array is swapped out.</summary>
    public static void ReleaseArt() =>
        Art.ReleaseExact(System.Linq.Enumerable.Select(Teams16, Art.LogoPath).ToList());

    /// <summary>
    /// Every node is created and wired here exactly once. AddChild order sets the draw order in
    /// Godot, so the page, chrome and mark sit underneath, then the band text, the stage, and the
    /// bar box on top.
    /// </summary>
    public FriendlyLobbyScreen(Main main, Mode mode, string? error = null)
    {
        _main = main; _mode = mode; _error = error;
        MouseFilter = MouseFilterEnum.Pass;
        AddChild(MenuParts.Page(2));
        AddChild(_chrome);
        AddChild(_mark);
        // These positions are relative to _bandText, which Layout moves to the stage's left edge,
        // so the titles follow the centred stage.
        _t1.Position = new Vector2(140f, 22f);
        _t2.Position = new Vector2(140f, 64f);
        _bandText.AddChild(_t1);
        _bandText.AddChild(_t2);
        var bandExit = HBox(10, Label("‹ SALIR", 20, Palette.OnInk, Fonts.Spaced(Fonts.DisplayBold, 1)),
            MenuParts.Key("Esc"));
        // The exit box spans 1204 to 1364, the same right edge as the team card (836 + 528 =
        // 1364), and End alignment pins its contents to that edge.
        bandExit.Position = new Vector2(1204f, 36f); bandExit.Size = new Vector2(160f, 30f);
        bandExit.Alignment = BoxContainer.AlignmentMode.End;
        // The HBox needs Stop to receive the click itself; without it the GuiInput handler below
        // would never fire.
        bandExit.MouseFilter = MouseFilterEnum.Stop;
        bandExit.MouseDefaultCursorShape = CursorShape.PointingHand;
        bandExit.GuiInput += (e) => { if (IsClick(e)) Escape(); };
        _bandText.AddChild(bandExit);
        AddChild(_bandText);
        AddChild(_stage);
        _stage.Size = StageSize;
        AddChild(_barBox);

        BuildFaces();
        BuildLobby();
        BuildFinal();
        BuildError();
        BuildBar();
        BuildConfirm();
        // Layout only runs on Resized, so positions depend on a resize happening once the control
        // is sized.
        Resized += Layout;
    }

    public override void _Ready()
    {
        // Paired with the unsubscribe in _ExitTree so a freed screen never receives Changed.
        Friendly.Changed += Apply;
        // With a team already chosen, its catalogue index is used. Otherwise the first team is the
        // default, or the second when the rival already holds the first, so the default never
        // matches the rival.
        if (Friendly.MyTeam is { } my)
            _teamCur = Array.IndexOf(Teams16, my);
        else
            _teamCur = Friendly.RivalTeam == Teams16[0] ? 1 : 0;
        // The lobby park is looked up in Teams16 and shifted by one past the neutral slot. For
        // example, Park == Teams16[3] gives _parkCur 4, and no park gives 0.
        _parkCur = Friendly.Lobby?.Park is { } lpk ? 1 + Array.IndexOf(Teams16, lpk) : 0;
        // Focus always starts on the team section, whatever section the lobby last used.
        _sec = STeam;
        SetMode(_mode);
    }

    public override void _ExitTree()
    {
        Friendly.Changed -= Apply;
        // un rechazo que llega DESPUÉS de salir no debe re-armar el ticket
        if (_mode == Mode.Final) Friendly.SetInlineRematch(false);
    }

    private void Layout()
    {
        // Half the spare space, floored to whole pixels, centres the stage. When the window is
        // smaller than the stage the offset is clamped to 0, so the stage anchors top-left instead
        // of going negative.
        var o = ((Size - StageSize) / 2f).Floor();
        o = new Vector2(Math.Max(0f, o.X), Math.Max(0f, o.Y));
        _stage.Position = o;
        // The chrome covers the whole window and is not offset like the stage.
        _chrome.Position = Vector2.Zero; _chrome.Size = Size;
        _mark.Position = new Vector2(o.X + 26f, 6f);
        _bandText.Position = new Vector2(o.X, 0f);
        // The bar is pinned to the bottom 64 px and shares the stage's x offset and width, so it
        // lines up with the cards above.
        _barBox.Position = new Vector2(o.X, Size.Y - 64f);
        _barBox.Size = new Vector2(1440f, 64f);
    }

    // ===============================================================
    // Construcción
    // ===============================================================
    private static FocusCard Card() => new()
        { LiftBy = new Vector2(0, -6), ShadowFocusAt = new Vector2(9, 10), MouseFilter = MouseFilterEnum.Pass };

    private static Label Title(string t) => Label(t, 24, Colors.White, Fonts.Display);

    /// <summary>
    /// Ignore lets clicks on a chip fall through to whatever it sits on.
    /// </summary>
    private static PanelContainer Chip(Label l, Color bg, Color border)
    {
        var p = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        p.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, border, 2, 3, 8, 2));
        p.AddChild(l);
        return p;
    }

    /// <summary>
    /// Places the three card zones at fixed stage coordinates and hooks every tile and pill to its
    /// section; the host and the guest share these same instances.
    /// </summary>
    private void BuildLobby()
    {
        _stage.AddChild(_lobbyBox);
        _lobbyBox.Size = StageSize;

        // --- PARQUE — zona izquierda, ocupa toda la altura ---
        _cPark.Place(new Vector2(76f, 410f), new Vector2(420f, 400f));
        var parkHead = HBox(8, _parkTitle, Spacer(expandH: true), _parkNote);
        _parkNote.Text = "solo el anfitrión · ● casa de un equipo";
        parkHead.Position = new Vector2(16f, 12f); parkHead.Size = new Vector2(388f, 30f);
        _cPark.AddChild(parkHead);
        // The neutral tile is one full-width row, and the 16 home parks form a 4×4 grid below it.
        _parks[0] = new Tile(null, turf: true) { Position = new Vector2(16, 52), Size = new Vector2(388, 40) };
        // Column is i % 4 with a 97 px step and row is i / 4 with a 66 px step. For example, i = 5
        // lands at (113, 168), and the last row (i ≥ 12) starts at y 300 and ends at 358, above
        // the name line at 368.
        for (int i = 0; i < 16; i++)
            _parks[i + 1] = new Tile(Teams16[i], turf: true)
            {
                Position = new Vector2(16 + i % 4 * 97, 102 + i / 4 * 66), Size = new Vector2(88, 58)
            };
        for (int i = 0; i < 17; i++)
        {
            // The copy is required because the lambda would otherwise capture the single shared
            // loop variable and see its final value.
            int idx = i;
            _cPark.AddChild(_parks[i]);
            _parks[i].GuiInput += (e) =>
            {
                // The cursor and section are updated before SendPark, and Apply runs last so the
                // redraw reflects the new choice.
                if (IsClick(e) && Friendly.IsHost) { _sec = SPark; _parkCur = idx; SendPark(); Apply(); }
            };
        }
        _parkCurName.Position = new Vector2(16f, 368f); _parkCurName.Size = new Vector2(388f, 20f);
        _parkCurName.ClipText = true; _parkCurName.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _cPark.AddChild(_parkCurName);
        _lobbyBox.AddChild(_cPark);

        // --- HORA + TU LADO — columna media ---
        _cHour.Place(new Vector2(516f, 410f), new Vector2(300f, 400f));
        var hourRow = HBox(6);
        for (int i = 0; i < 3; i++)
        {
            int idx = i;
            _hours[i] = Pill(HourNames[i]);
            _hours[i].GuiInput += (e) =>
            {
                // A lobby must exist. An hour click resends the current HostSide, so only the hour
                // changes; both edits travel through the same Send(hour, side) call.
                if (IsClick(e) && Friendly.IsHost && Friendly.Lobby is { } l)
                { _sec = SHour; Send(HourKeys[idx], l.HostSide); Apply(); }
            };
            hourRow.AddChild(_hours[i]);
        }
        var sideRow = HBox(6);
        var sideNames = new[] { "VISITANTE", "LOCAL" };
        for (int i = 0; i < 2; i++)
        {
            int idx = i;
            _sides[i] = Pill(sideNames[i]);
            _sides[i].GuiInput += (e) =>
            {
                if (IsClick(e) && Friendly.IsHost && Friendly.Lobby is { } l)
                { _sec = SSide; Send(l.Hour, idx == 0 ? "visitante" : "local"); Apply(); }
            };
            sideRow.AddChild(_sides[i]);
        }
        _sideNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        var teamNote = Label("Si el local no juega en su parque, el parque queda neutral.", 12, Palette.InkSoft, Fonts.Mono);
        teamNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        var infoCol = VBox(10, _hourTitle, hourRow,
            Spacer(false, false, 10), _sideTitle, sideRow, _sideNote,
            Spacer(false, true), teamNote);
        infoCol.Position = new Vector2(16f, 12f); infoCol.Size = new Vector2(268f, 372f);
        _cHour.AddChild(infoCol);
        _lobbyBox.AddChild(_cHour);

        // --- EQUIPO — las 16 casas del catálogo ---
        _cTeam.Place(new Vector2(836f, 410f), new Vector2(528f, 400f));
        var teamHead = HBox(8, _teamTitle, Spacer(expandH: true), _teamNote);
        teamHead.Position = new Vector2(16f, 12f); teamHead.Size = new Vector2(496f, 30f);
        _cTeam.AddChild(teamHead);
        for (int i = 0; i < 16; i++)
        {
            int idx = i;
            // Same 4×4 layout with a 125 px column step and an 84 px row step. For example, i = 15
            // sits at (391, 304) and ends at (506, 380), inside the 528×400 card.
            _teams[i] = new Tile(Teams16[i])
            {
                Position = new Vector2(16 + i % 4 * 125, 52 + i / 4 * 84), Size = new Vector2(115, 76)
            };
            // There is no IsHost check here, so each player picks their own team.
            _teams[i].GuiInput += (e) => { if (IsClick(e)) { _sec = STeam; _teamCur = idx; SendTeam(); Apply(); } };
            _cTeam.AddChild(_teams[i]);
        }
        _lobbyBox.AddChild(_cTeam);
        // zonas que al rato son botones — el posterFocus del tema les
        // subiría la tarjeta con un clic previo; ellas controlan su propia salida
        PosterFocus.IgnoreMouse(_cHour);
        // This runs after IgnoreMouse on the hour card, so the hour and side pills finish with
        // Stop as their filter.
        foreach (var p in _hours.Concat(_sides)) p.MouseFilter = MouseFilterEnum.Stop;
    }

    /// <summary>Pill: panel plano que es el hit-box entero
    /// (Label respondería solo al texto).</summary>
    private static PanelContainer Pill(string text)
    {
        // The panel itself catches clicks, so the whole pill area is clickable, not just its text.
        var p = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand };
        p.AddChild(Label(text, 15, Colors.White, Fonts.Spaced(Fonts.DisplayBold, 1)));
        return p;
    }

    /// <summary>Estado de una pill: seleccionada = navy (roja si además
    /// tiene el foco), sin seleccionar = tarjeta; en solo lectura lo no
    /// elegido se atenúa.</summary>
    private static void PillState(PanelContainer p, bool sel, bool hot, bool ro)
    {
        // Unselected pills use the card colour. A selected pill is red when it also has focus and
        // ink when it does not.
        Color bg = !sel ? Palette.Card : hot ? Palette.Red : Palette.Ink;   // elegido = navy; el foco AÚN lee como foco
        p.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, Palette.Ink, 2, 4, 10, 3));
        ((Label)p.GetChild(0)).SelfModulate = sel ? Palette.Card : Palette.Ink;
        // In read-only mode only unselected pills drop to 55% opacity, so the current choice stays
        // fully visible to the guest.
        p.Modulate = new Color(1, 1, 1, (ro && !sel) ? 0.55f : 1f);
    }

    /// <summary>
    /// Builds the final-state layout on the same stage size as the lobby: a rematch button, an exit
    /// button, the rival line and a note row.
    /// </summary>
    private void BuildFinal()
    {
        _stage.AddChild(_finalBox);
        _finalBox.Size = StageSize;
        // rojo + borde NEGRO
        var revBox = ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 6, 18, 8, 4);
        _rev.AddThemeStyleboxOverride("panel", revBox);
        // etiqueta sobre REVANCHA: en la revancha se cambian los lados
        var revNote = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        revNote.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 0, 3, 8, 2));
        revNote.AddChild(Label("CAMBIAN LOS LADOS", 11, Palette.Paper, Fonts.Spaced(Fonts.DisplayBold, 2)));
        _rev.AddChild(HBox(12, _revText, MenuParts.Key("Enter")));
        _rev.Position = new Vector2(76f, 420f);
        _rev.MouseDefaultCursorShape = CursorShape.PointingHand;
        _rev.GuiInput += (e) => { if (IsClick(e)) Revancha(); };
        _finalBox.AddChild(_rev);
        // The note sits 16 px right of and 16 px above the rematch button (92,404 against 76,420).
        // It is added after the button, so it draws over its top edge.
        revNote.Position = new Vector2(92f, 404f);
        _finalBox.AddChild(revNote);

        _exit.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 14, 8, 3));
        _exit.AddChild(HBox(10, Label("SALIR", 20, Palette.Ink, Fonts.Spaced(Fonts.Display, 1)), MenuParts.Key("Esc")));
        _exit.Position = new Vector2(400f, 428f);
        _exit.MouseDefaultCursorShape = CursorShape.PointingHand;
        // Shares Escape with the band exit and its Esc key hint, so both exits go through one
        // path.
        _exit.GuiInput += (e) => { if (IsClick(e)) Escape(); };
        _finalBox.AddChild(_exit);
        _rivalChip.AddChild(_rivalChipText);
        _rivalChip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var finNav = new Panel { CustomMinimumSize = new Vector2(12, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        finNav.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Green, Palette.Green, 0, 6, 0, 0));
        var finLine = HBox(10, finNav, _rivalName, _rivalChip);
        finLine.Alignment = BoxContainer.AlignmentMode.End;
        // The line spans 764 to 1364 with End alignment, so the rival's name and chip are
        // right-aligned to the same edge as the lobby cards.
        finLine.Position = new Vector2(764f, 432f); finLine.Size = new Vector2(600f, 34f);
        _finalBox.AddChild(finLine);
        // The note runs from 76 to 1364 (76 + 1288), the full width between the card margins.
        _finalNote.Position = new Vector2(76f, 500f); _finalNote.Size = new Vector2(1288f, 20f);
        _finalBox.AddChild(_finalNote);
        // Both buttons get the same IgnoreMouse treatment as the hour card in BuildLobby.
        PosterFocus.IgnoreMouse(_rev);
        PosterFocus.IgnoreMouse(_exit);
    }
}
