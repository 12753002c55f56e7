/*
 * Shows the All-Star game's two zone rosters as side-by-side cards and, once a result exists, a
 * score sheet with the line score, pitching decisions, MVP and the user's selected players. The
 * static entry points Open, Simulate and Play route through the Shell, and a static busy flag
 * keeps a running background simulation from overlapping a second one or a live duel. After a
 * simulation or a live duel, the screen is reopened straight onto the sheet. The constructor
 * builds the title row at once and passes a Build iterator to a Slicer, so cards and sheet are
 * added in chunks at each yield. Flip, the bottom bar and the key handler share _onSheet, CanPlay
 * and _st.Done to decide what is visible and which actions are offered. A static Qa routine drives
 * the screen with synthetic key presses and saves screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Sim;
using Alnora.Game.Duel;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Pantalla del Juego de Estrellas: los convocados de Occidente y Oriente en dos columnas y, una vez jugado,
/// la hoja de anotación con el marcador, el MVP y los convocados del equipo del usuario.
/// </summary>
public partial class AllStarScreen : VBoxContainer
{
    /// <summary>
    /// Key under which Open registers this screen with the Shell's ShowExtra.
    /// </summary>
    public const string ScreenName = "Estrellas";
    /// <summary>
    /// Used as the alert title and as the label handed to the duel setup.
    /// </summary>
    public const string EventName = "Juego de Estrellas";

    private readonly Shell _shell;
    private readonly Career _c;
    private readonly AllStarState _st;
    private readonly Action? _resume;
    private readonly HBoxContainer _rosters;
    /// <summary>
    /// Stays null until BuildSheetNow runs with a result, so Flip and BuildSheetNow both check it
    /// before use.
    /// </summary>
    private Control? _sheet;
    private readonly Label _title;
    private readonly Label _sub;
    /// <summary>
    /// Created only in FillSimBar when the game is done; Flip rewrites its text only if it exists.
    /// </summary>
    private Button? _toggle;
    /// <summary>
    /// Which view is showing; Build reads it to decide whether the sheet is built before or after
    /// the roster cards.
    /// </summary>
    private bool _onSheet;

    /// <summary>
    /// Static, so it is shared by every instance: while a background simulation runs, both Simulate
    /// and Play return at once; the finally block in Simulate clears it.
    /// </summary>
    private static bool _simBusy;

    /// <summary>
    /// Host ballpark name, read by Flip for the subtitle, so it must be set before the first Flip.
    /// </summary>
    private readonly string _hostName;

    // Una caja por variante, no una por fila.
    private static StyleBoxFlat? _mineBox;   // la del convocado del equipo del usuario
    /// <summary>
    /// Both boxes are filled lazily by RowStyle and then reused by every row of every instance.
    /// </summary>
    private static StyleBoxFlat? _rowBox;    // las demás filas

    // Una sola fuente de medidas para lo que repiten las distintas disposiciones.
    private const int WPos = 30, WFace = 38, WLogo = 34, WAvg = 46, WHr = 30, WCi = 30, WOps = 50;
    /// <summary>
    /// S-prefixed widths serve the bench and pitcher lists, where each row carries a single value
    /// column of width SVal.
    /// </summary>
    private const int SPos = 26, SFace = 34, SLogo = 28, SVal = 46;
    /// <summary>
    /// Row heights and face sizes: starters use TitH/TitFace, the sub-lists SubH/SubFace; Row picks
    /// a 15-size name font only when the height is at least TitH.
    /// </summary>
    private const int TitH = 32, TitFace = 28, SubH = 30, SubFace = 26;

    /// <summary>
    /// Occidental is drawn in ink; every other zone value gets red.
    /// </summary>
    public static Color ZoneColor(Zone z) => z == Zone.Occidental ? Palette.Ink : Palette.Red;

    public static string ZoneUpper(Zone z) => AllStar.ZoneName(z).ToUpperInvariant();

    /// <summary>
    /// Maps Occidental to Oriental and any other value to Occidental, which gives the visiting zone
    /// from the home zone and back.
    /// </summary>
    private static Zone Other(Zone z) => z == Zone.Occidental ? Zone.Oriental : Zone.Occidental;

    // ---------------- entrada ----------------

    /// <summary>
    /// Abre la pantalla; sin Juego de Estrellas en la temporada solo avisa.
    /// </summary>
    public static void Open(Shell shell, bool? sheet = null, Action? resume = null)
    {
        // A season without an All-Star game gets only an alert, so the constructor may assume
        // CurrentAllStar is non-null.
        var st = shell.Career.CurrentAllStar;
        if (st == null) { shell.Alert(EventName, "No hay Juego de Estrellas esta temporada."); return; }
        // When the caller passes no preference, a finished game opens on the sheet; the
        // constructor still refuses the sheet if the game is not done.
        bool s = sheet ?? st.Done;
        // ShowExtra receives a factory, so the screen is built against the shell it is given.
        shell.ShowExtra(ScreenName, sh => new AllStarScreen(sh, s, resume));
    }

    /// Simula el juego en segundo plano y abre la hoja si la carrera sigue siendo la misma.
    public static async void Simulate(Shell shell, Action? resume)
    {
        // Returns silently if a simulation is already running or no All-Star break is pending;
        // async void, so callers cannot await it.
        if (_simBusy || !shell.Career.AllStarBreak) return;
        _simBusy = true;
        // The career is captured before the await so it can be compared with the global one
        // afterwards.
        var c = shell.Career;
        // SimAllStar runs on a thread-pool task; on failure the error is logged, an alert is shown
        // only if the shell still exists, and the method returns while finally still clears the
        // busy flag.
        try { await Task.Run(c.SimAllStar); }
        catch (Exception e) { GD.PushError(e.ToString()); if (GodotObject.IsInstanceValid(shell)) shell.Alert("Error", e.Message); return; }
        finally { _simBusy = false; }
        // The sheet opens only if the shell is still alive and in the tree and GameState.Career is
        // still the same object; if the career was replaced during the simulation nothing is
        // shown.
        if (GodotObject.IsInstanceValid(shell) && shell.IsInsideTree() && ReferenceEquals(GameState.Career, c)) Open(shell, true, resume);
    }

    /// Abre el duelo en vivo de noche en el estadio sede.
    public static void Play(Shell shell, Action? resume = null)
    {
        var c = shell.Career;
        // Blocks a live game while a background simulation holds the busy flag.
        if (_simBusy) return;
        // A null from StartAllStarLive means there is nothing to start, and the method simply
        // returns.
        if (c.StartAllStarLive() is not { } start) return;
        var (g, liveGame) = start;
        // Saves before handing control to the duel screen.
        GameState.Save();
        // Main is captured rather than the shell because AfterDuel later finds the shell among
        // Main's children after ShowShell.
        var main = shell.MainNode;
        // The duel uses the host team's ballpark at night and calls AfterDuel when it ends,
        // carrying the caller's resume action through.
        var setup = new DuelSetup(g.League, c.League.Team(g.HostTeamId), Hour.Noche, true,
            live => AfterDuel(main, live, resume), EventName);
        main.ShowPracticeDuel(liveGame, setup);
    }

    /// Cierra el duelo en vivo: registra el resultado, guarda y vuelve a la hoja.
    private static void AfterDuel(Main main, LiveGame live, Action? resume)
    {
        string? err = null;
        // FinishAllStar returns an error message or null; with no current career err stays null.
        // The save runs only if FinishAllStar did not throw.
        try { err = GameState.Career?.FinishAllStar(live); GameState.Save(); }
        catch (Exception e) { GD.PushError(e.ToString()); err = e.Message; }
        // The shell is brought back first, so the alert or the reopened sheet appears on it.
        main.ShowShell();
        // Only the first Shell child is used: it either shows the error or opens the sheet, and
        // the loop returns; with no Shell child nothing is shown.
        foreach (var n in main.GetChildren())
        {
            if (n is not Shell shell) continue;
            if (err != null) shell.Alert(EventName, err);
            else Open(shell, true, resume);
            return;
        }
    }

    private AllStarScreen(Shell shell, bool sheet, Action? resume)
    {
        _shell = shell;
        _c = shell.Career;
        // The null-forgiving read relies on Open having already rejected a season without an
        // All-Star game.
        _st = _c.CurrentAllStar!;
        _resume = resume;
        AddThemeConstantOverride("separation", 12);

        var host = _c.League.Team(_st.HostTeamId);
        // Title and subtitle start empty; Flip fills them for whichever view is active.
        _title = UiKit.Label("", 32, Palette.Ink, Fonts.Display);
        _sub = UiKit.Mono("", 13);
        var mark = new StarMark { CustomMinimumSize = new Vector2(28, 28), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        AddChild(UiKit.HBox(12, mark, _title, _sub));

        _rosters = UiKit.HBox(20);
        _rosters.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        AddChild(_rosters);

        // Must be set before Flip below, which puts the ballpark name into the subtitle.
        _hostName = host.Ballpark;

        // La hoja solo se muestra de entrada si el juego ya está jugado.
        Flip(sheet && _st.Done);
        // The roster cards and the sheet are not built here: Build is handed to a Slicer as an
        // iterator and runs in chunks.
        AddChild(new Slicer(Build(host), 6));
    }

    /// <summary>
    /// When starting on the sheet it is built first so it appears before the cards are ready;
    /// otherwise it is built hidden after both zone cards. Art.StartPending runs once everything
    /// has been added.
    /// </summary>
    private IEnumerable<bool> Build(Team host)
    {
        if (_onSheet) { BuildSheetNow(host); yield return true; }
        foreach (var zone in new[] { Zone.Occidental, Zone.Oriental })
            foreach (var w in ZoneCard(_st.Of(zone))) yield return w;
        if (!_onSheet) BuildSheetNow(host);
        Ui.Art.StartPending();
    }

    /// <summary>
    /// Idempotent through the null check, and does nothing without a result, so a sheet exists only
    /// if the result was present when the screen was built.
    /// </summary>
    private void BuildSheetNow(Team host)
    {
        if (_sheet != null) return;
        var r = _st.Result;
        if (r == null) return;
        _sheet = BuildSheet(r, host);
        // Built hidden or visible to match the current view, because Flip may already have run
        // before the sheet existed.
        _sheet.Visible = _onSheet;
        AddChild(_sheet);
    }

    /// Alterna entre las dos columnas de convocados y la hoja.
    private void Flip(bool sheet)
    {
        _onSheet = sheet;
        _rosters.Visible = !sheet;
        if (_sheet != null) _sheet.Visible = sheet;
        if (sheet && _st.Result is { } r)
        {
            _title.Text = "JUEGO DE ESTRELLAS · FINAL";
            _sub.Text = AllStar.ZoneName(r.Winner) + " gana en el estadio " + _hostName + " · no cuenta para la temporada";
        }
        else
        {
            _title.Text = "JUEGO DE ESTRELLAS";
            _sub.Text = $"Occidente contra Oriente · tras la J{_st.Jornada} · estadio {_hostName} · no cuenta";
        }
        // The toggle always names the view you would switch to.
        if (_toggle != null) _toggle.Text = sheet ? "Ver convocados" : "Ver hoja";
    }

    /// <summary>
    /// Returns the cached box for the variant, creating it on first use. A user's row gets a
    /// highlight fill, a 4-px left border and 8 px left margin and no bottom border; other rows get
    /// a transparent fill with a 1-px bottom rule.
    /// </summary>
    private static StyleBoxFlat RowStyle(bool mine)
    {
        if (mine && _mineBox != null) return _mineBox;
        if (!mine && _rowBox != null) return _rowBox;
        var box = ThemeFactory.Box(mine ? Palette.Highlight : new Color(0, 0, 0, 0), mine ? Palette.Red : Ledger.RuleInk, 0, 0, 12, 0, 0);
        box.BorderWidthBottom = 1;
        if (mine)
        {
            box.BorderWidthLeft = 4;
            box.ContentMarginLeft = 8;
            box.BorderWidthBottom = 0;
        }
        // The assignment expression stores the new box in the matching static field and returns
        // it.
        return mine ? _mineBox = box : _rowBox = box;
    }

    // ---------------- columnas ----------------

    private IEnumerable<bool> ZoneCard(AllStarRoster roster)
    {
        var zone = roster.Zone;
        int me = _c.State.UserTeamId;
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 0, 0, 4));
        card.ClipContents = true;
        var v = UiKit.VBox(0);
        card.AddChild(v);

        var head = new PanelContainer { CustomMinimumSize = new Vector2(0, 44) };
        head.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(ZoneColor(zone), null, 0, 0, 14, 0, 0));
        // Distinct teams among the picks; picks from teams 3, 3 and 7 count as 2, shown against
        // all teams of the zone.
        int teams = roster.Picks.Select(k => k.TeamId).Distinct().Count();
        int allTeams = _c.League.ZoneTeams(zone).Count();
        head.AddChild(UiKit.HBox(12,
            UiKit.Label(ZoneUpper(zone), 28, Palette.Card, Fonts.Display),
            UiKit.Spacer(),
            UiKit.Label($"{roster.Picks.Count} CONVOCADOS · {teams} DE {allTeams} EQUIPOS", 12,
                new Color(Palette.Card, 0.9f), Fonts.Spaced(Fonts.Mono, 1))));
        v.AddChild(head);

        var starters = new AllStarColumn(46);
        // Each tuple is text, width and right alignment; the -1 width lets the TITULARES column
        // take the free space.
        starters.AddChild(Head(new[]
        {
            ("POS", WPos, false), ("", WFace, false), ("TITULARES", -1, false), ("", WLogo, false),
            ("AVE", WAvg, true), ("HR", WHr, true), ("CI", WCi, true), ("OPS", WOps, true)
        }));
        foreach (var k in roster.Of(AllStarRole.Titular))
        {
            // Season figures come from the regular-season phase only.
            var b = _c.Stats.BattingFor(k.PlayerId, GamePhase.Regular);
            // A row is marked as the user's when the pick's team equals the user's team id.
            starters.AddChild(Row(k, TitH, TitFace, WPos, WFace, WLogo, k.TeamId == me,
                (Fmt.Avg(b.Avg), WAvg), (b.HR.ToString(), WHr), (b.RBI.ToString(), WCi), (Fmt.Avg(b.Ops), WOps)));
        }
        v.AddChild(starters);
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _rosters.AddChild(card);
        yield return true;

        v.AddChild(new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(0, 2) });
        var lower = UiKit.HBox(0);
        lower.SizeFlagsVertical = SizeFlags.ExpandFill;
        var left = new AllStarColumn(42) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        left.AddChild(SubHead("BANCA · AVE"));
        foreach (var k in roster.Of(AllStarRole.Banca))
            left.AddChild(Row(k, SubH, SubFace, SPos, SFace, SLogo, k.TeamId == me,
                (Fmt.Avg(_c.Stats.BattingFor(k.PlayerId, GamePhase.Regular).Avg), SVal)));
        left.AddChild(SubHead("CONVOCADOS POR EQUIPO"));
        left.AddChild(TeamCounts(roster));
        lower.AddChild(left);
        lower.AddChild(new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(2, 0) });
        var right = new AllStarColumn(42) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        lower.AddChild(right);
        v.AddChild(lower);
        yield return true;

        right.AddChild(SubHead("ABRIDORES · PCL"));
        foreach (var k in roster.Of(AllStarRole.Abridor))
            right.AddChild(Row(k, SubH, SubFace, SPos, SFace, SLogo, k.TeamId == me,
                (Fmt.Era(_c.Stats.PitchingFor(k.PlayerId, GamePhase.Regular).Era), SVal)));
        right.AddChild(SubHead("RELEVISTAS · SV"));
        foreach (var k in roster.Of(AllStarRole.Relevista))
            right.AddChild(Row(k, SubH, SubFace, SPos, SFace, SLogo, k.TeamId == me,
                ($"SV {_c.Stats.PitchingFor(k.PlayerId, GamePhase.Regular).SV}", SVal)));
        yield return true;
    }

    /// Encabezado de columnas: ancho negativo estira la columna.
    private static Control Head((string Text, int Width, bool Right)[] cols)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(0, 24) };
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, 12, 0, 0));
        var hb = UiKit.HBox(8);
        foreach (var (text, width, alignRight) in cols)
        {
            var l = UiKit.Label(text, 11, Palette.OnInk, Fonts.Spaced(Fonts.Mono, 1),
                alignRight ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            if (width < 0) l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            else l.CustomMinimumSize = new Vector2(width, 0);
            hb.AddChild(l);
        }
        panel.AddChild(hb);
        return panel;
    }

    private static Control SubHead(string text)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(0, 26) };
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Ledger.RuleInk, 0, 0, 12, 0, 0));
        panel.AddChild(UiKit.Label(text, 15, Palette.Red, Fonts.Spaced(Fonts.Display, 1)));
        return panel;
    }

    /// <summary>
    /// Starters and relievers get fixed pitcher tags; all other picks use their field position
    /// abbreviation.
    /// </summary>
    private string PosOf(AllStarPick k) => k.Role switch
    {
        AllStarRole.Abridor => "AB",
        AllStarRole.Relevista => "RE",
        _ => PositionInfo.Abbr(k.Position),
    };

    /// <summary>
    /// A player with first and last name becomes initial, period, space, last name; an empty first
    /// name leaves just the last name.
    /// </summary>
    private static string Short(Player p)
        => p.FirstName.Length > 0 ? p.FirstName.Substring(0, 1) + ". " + p.LastName : p.LastName;

    /// Una fila de convocado; el clic abre la ficha del jugador.
    private Control Row(AllStarPick k, int h, int face, int wPos, int wFace, int wLogo, bool mine, params (string Text, int Width)[] vals)
    {
        // A player id missing from the league leaves p null, and the name shows a dash.
        var p = _c.League.Players.GetValueOrDefault(k.PlayerId);
        var team = _c.League.Team(k.TeamId);
        var row = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, h), MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand
        };
        row.AddThemeStyleboxOverride("panel", RowStyle(mine));
        // The id is copied into a local so the click handler captures it.
        int pid = k.PlayerId;
        row.GuiInput += (ev) =>
        { if (ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) _shell.OpenPlayer(pid); };
        var hb = UiKit.HBox(8);
        // The inner box ignores the mouse so a left press anywhere on the row reaches the row
        // panel's handler.
        hb.MouseFilter = MouseFilterEnum.Ignore;
        var pos = UiKit.Label(PosOf(k), 12, Palette.Ink, Fonts.MonoSemi);
        pos.CustomMinimumSize = new Vector2(wPos, 0);
        hb.AddChild(pos);
        var lf = new LedgerFace(face, true, wFace, h - 2) { SizeFlagsVertical = SizeFlags.ShrinkEnd };
        lf.Set(team, pid);
        hb.AddChild(lf);
        // Starter rows, whose height reaches TitH, get a 15-size name; sub-list rows get 14.
        var name = Ledger.Ell(UiKit.Label(p != null ? Short(p) : "—", h >= TitH ? 15 : 14, Palette.Ink, Fonts.BodySemi), 20);
        var nameBox = UiKit.HBox(6, name);
        nameBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        nameBox.MouseFilter = MouseFilterEnum.Ignore;
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Forced picks get the CUPO tag beside their name.
        if (k.Forced) nameBox.AddChild(Cupo());
        hb.AddChild(nameBox);
        var logo = Ledger.Logo(team.Abbr, wLogo, h - 8);
        logo.CustomMinimumSize = new Vector2(wLogo, h - 8);
        hb.AddChild(Ledger.Link(logo, team.Abbr));
        foreach (var (text, width) in vals)
        {
            var l = UiKit.Label(text, 13, Palette.Ink, Fonts.Mono, HorizontalAlignment.Right);
            l.CustomMinimumSize = new Vector2(width, 0);
            hb.AddChild(l);
        }
        row.AddChild(hb);
        return row;
    }

    /// <summary>El cartelito «CUPO» de quien entra por la regla de uno por equipo.</summary>
    private static Control Cupo()
    {
        var panel = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter,
            TooltipText = "Entra por la regla de uno por equipo"
        };
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.InkSoft, 1, 3, 3, 0, 0));
        panel.AddChild(UiKit.Label("CUPO", 10, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1)));
        return panel;
    }

    /// El recuento de convocados por equipo de la zona, en una rejilla de cuatro columnas.
    private Control TeamCounts(AllStarRoster roster)
    {
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 2);
        int me = _c.State.UserTeamId;
        foreach (var t in _c.League.ZoneTeams(roster.Zone).OrderBy(t => t.Id))
        {
            int n = roster.Picks.Count(k => k.TeamId == t.Id);
            var cell = new PanelContainer
            {
                CustomMinimumSize = new Vector2(0, 30), SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            cell.AddThemeStyleboxOverride("panel", t.Id == me
                ? ThemeFactory.BoxCached(Palette.Highlight, Palette.Red, 0, 2, 4, 0, 0)
                : ThemeFactory.BoxCached(new Color(0, 0, 0, 0), null, 0, 0, 4, 0, 0));
            var logo = Ledger.Logo(t.Abbr, 34, 26);
            logo.CustomMinimumSize = new Vector2(34, 26);
            cell.AddChild(UiKit.HBox(4,
                Ledger.Link(logo, t.Abbr),
                UiKit.Label("×" + n, 13, Palette.Ink, Fonts.MonoSemi)));
            grid.AddChild(cell);
        }
        var margin = new MarginContainer();
        foreach (var s in new[] { "margin_left", "margin_right" }) margin.AddThemeConstantOverride(s, 10);
        margin.AddThemeConstantOverride("margin_top", 4);
        margin.AddChild(grid);
        return margin;
    }

    /// La hoja de anotación: marcador por entradas, decisiones, MVP y tus convocados.
    private Control BuildSheet(AllStarResult r, Team host)
    {
        int me = _c.State.UserTeamId;
        var outer = new CenterContainer { SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill };
        var card = new PanelContainer
        {
            CustomMinimumSize = new Vector2(1000, 0)
        };
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 0, 0, 4));
        card.ClipContents = true;
        outer.AddChild(card);
        var v = UiKit.VBox(0);
        card.AddChild(v);

        // The visiting zone is the one that is not the home zone; LineScore lists it first.
        var away = Other(_st.HomeZone);
        var head = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, 44)
        };
        head.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, 14, 0, 0));
        head.AddChild(UiKit.HBox(12,
            UiKit.Label("HOJA DE ANOTACIÓN", 28, Palette.Card, Fonts.Display),
            UiKit.Spacer(),
            UiKit.Label($"{r.Innings} ENTRADAS · {ZoneUpper(away)} VISITA · {(r.PlayedLive ? "JUGADO EN VIVO" : "SIMULADO")}",
                12, new Color(Palette.Card, 0.9f), Fonts.Spaced(Fonts.Mono, 1))
        ));
        v.AddChild(head);

        var pre = new MarginContainer();
        foreach (var s in new[] { "margin_left", "margin_right" }) pre.AddThemeConstantOverride(s, 18);
        pre.AddThemeConstantOverride("margin_top", 14);
        pre.AddThemeConstantOverride("margin_bottom", 6);
        var pb = UiKit.VBox(8);
        pre.AddChild(pb);
        pb.AddChild(LineScore(r, away));
        pb.AddChild(Decisions(r));
        v.AddChild(pre);
        v.AddChild(new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(0, 2) });

        // MVP a la izquierda, tus convocados a la derecha.
        var main = UiKit.HBox(0);
        var mvpCol = new AllStarColumn(0f) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        mvpCol.AddChild(SubHead("JUGADOR MÁS VALIOSO"));
        mvpCol.AddChild(Mvp(r));
        main.AddChild(mvpCol);
        main.AddChild(new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(2, 0) });

        var yours = new AllStarColumn(0f) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Every pick from the user's team across both zones; the count appears in the subheading
        // only when non-zero.
        var whole = _c.AllStarPicksOf(me);
        yours.AddChild(SubHead(whole.Count > 0 ? $"TUS CONVOCADOS · {whole.Count}" : "TUS CONVOCADOS"));
        // With no picks a message is shown and the scroll list is left out.
        if (whole.Count == 0)
        {
            var none = new MarginContainer();
            none.AddThemeConstantOverride("margin_left", 14);
            none.AddThemeConstantOverride("margin_top", 10);
            none.AddChild(UiKit.Label(
                $"Ningún jugador de {_c.UserTeam.Province} fue convocado esta vez.", 14, Palette.InkSoft, Fonts.Body));
            yours.AddChild(none);
        }
        var rows = UiKit.VBox(0);
        foreach (var k in whole) rows.AddChild(YourRow(k));
        // Hasta seis filas visibles; a partir de ahí la columna se desplaza.
        var scroll = UiKit.Scroll(rows);
        // Height is 46 px × the pick count clamped to 1–6. Nine picks give 46 × 6 = 276 px and
        // the rest scroll. Two picks give 92 px.
        scroll.CustomMinimumSize = new Vector2(0, 46 * Math.Min(6, Math.Max(1, whole.Count)));
        if (whole.Count > 0) yours.AddChild(scroll);
        main.AddChild(yours);
        v.AddChild(main);
        v.AddChild(new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(0, 2) });

        var foot = new MarginContainer();
        foreach (var s in new[] { "margin_left", "margin_right" }) foot.AddThemeConstantOverride(s, 18);
        foreach (var s in new[] { "margin_top", "margin_bottom" }) foot.AddThemeConstantOverride(s, 9);
        // The MVP's last name, or empty when there is no MVP or the id is not in the league, which
        // drops the MVP clause from the note.
        string mvp = r.MvpId is { } id && _c.League.Players.TryGetValue(id, out var pp) ? pp.LastName : "";
        // The note counts every pick of both zones.
        var note = UiKit.Mono($"Los {_st.AllPicks.Count()} convocados suman «Juego de Estrellas · {_st.Season} SN» a su Ficha" +
            (mvp.Length > 0 ? $"; {mvp}, también el de Jugador Más Valioso." : ".") + " Sus números no cuentan para la temporada.", 12);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        foot.AddChild(note);
        v.AddChild(foot);
        return outer;
    }

    /// <summary>El marcador por entradas, con carreras, hits y errores de cada zona; el visitante arriba.</summary>
    private Control LineScore(AllStarResult r, Zone away)
    {
        // At least nine inning columns, more for extra innings: if one side has eleven entries,
        // both rows get eleven.
        int n = Math.Max(9, Math.Max(r.LineScore(Zone.Occidental).Count, r.LineScore(Zone.Oriental).Count));
        var box = UiKit.VBox(0);
        var head = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, 26)
        };
        head.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, 12, 0, 0));
        var hr = UiKit.HBox(0);
        var fin = UiKit.Label("FINAL", 12, Palette.OnInk, Fonts.Spaced(Fonts.MonoSemi, 1));
        fin.CustomMinimumSize = new Vector2(170, 0);
        hr.AddChild(fin);
        for (int i = 1; i <= n; i++) hr.AddChild(Cell(i.ToString(), 40, 12, Palette.OnInk, Fonts.Mono));
        hr.AddChild(UiKit.Spacer());
        foreach (var s in new[] { "C", "H", "E" }) hr.AddChild(Cell(s, 52, 12, Palette.OnInk, Fonts.MonoSemi));
        head.AddChild(hr);
        box.AddChild(head);

        // Home is recomputed from the visitor so the order stays visitor then home.
        var home = Other(away);
        var order = new[] { away, home };
        foreach (var z in order)
        {
            var dim = r.Winner == z ? Palette.Ink : new Color(Palette.Ink, 0.5f);
            var band = new PanelContainer
            {
                CustomMinimumSize = new Vector2(0, 42)
            };
            band.AddThemeStyleboxOverride("panel", RowStyle(false));
            var hb = UiKit.HBox(0);
            var name = UiKit.Label(ZoneUpper(z), 24, ZoneColor(z), Fonts.Display);
            name.CustomMinimumSize = new Vector2(170, 0);
            hb.AddChild(name);
            var innings = r.LineScore(z);
            for (int i = 0; i < n; i++)
                hb.AddChild(Cell(i < innings.Count ? innings[i].ToString() : z == home && i == innings.Count && r.Winner == home ? "X" : "·",
                    40, 18, dim, Fonts.Mono));
            hb.AddChild(UiKit.Spacer());
            // Total runs come from the result's per-zone fields, not from summing the line.
            int runs = z == Zone.Occidental ? r.OccidenteRuns : r.OrienteRuns;
            hb.AddChild(Cell(runs.ToString(), 52, 22, dim, Fonts.MonoSemi));
            hb.AddChild(Cell(r.Hits(z).ToString(), 52, 18, dim, Fonts.Mono));
            hb.AddChild(Cell(r.Errors(z).ToString(), 52, 18, dim, Fonts.Mono));
            band.AddChild(hb);
            box.AddChild(band);
        }
        return box;
    }

    /// <summary>
    /// Centered label with a fixed minimum width, used for every line-score cell.
    /// </summary>
    private static Label Cell(string t, int w, int size, Color c, Font f)
    {
        var l = UiKit.Label(t, size, c, f, HorizontalAlignment.Center);
        l.CustomMinimumSize = new Vector2(w, 0);
        return l;
    }

    /// <summary>
    /// Lists win, loss and save pitchers in that order; a null id, or a missing box score, leaves
    /// that entry out, and an id not found in the league shows a dash.
    /// </summary>
    private Control Decisions(AllStarResult r)
    {
        var hb = UiKit.HBox(14);
        string N(int? id) => id is { } v && _c.League.Players.TryGetValue(v, out var pl) ? Short(pl) : "—";
        void Add(string k, int? id)
        {
            if (id == null) return;
            hb.AddChild(UiKit.HBox(4, UiKit.Label(k, 13, Palette.Ink, Fonts.MonoSemi), UiKit.Label(N(id), 13, Palette.InkSoft, Fonts.Mono)));
        }
        Add("G:", r.Box?.WinPitcherId);
        Add("P:", r.Box?.LossPitcherId);
        Add("SV:", r.Box?.SavePitcherId);
        return hb;
    }

    /// <summary>El recuadro del MVP: cara, equipo, nombre y su línea del juego; el clic abre su ficha.</summary>
    private Control Mvp(AllStarResult r)
    {
        var m = new MarginContainer();
        foreach (var s in new[] { "margin_left", "margin_right" }) m.AddThemeConstantOverride(s, 16);
        foreach (var s in new[] { "margin_top", "margin_bottom" }) m.AddThemeConstantOverride(s, 12);
        if (r.MvpId is not { } id || !_c.League.Players.TryGetValue(id, out var p))
        { m.AddChild(UiKit.Label("Sin MVP.", 14, Palette.InkSoft, Fonts.Body)); return m; }

        // The pick is null if the MVP was not among the selected players; PosOf is used only when
        // it exists.
        var pick = _st.PickOf(id);
        // Team is chosen from the result's MVP team first, then the pick's team, then the player's
        // current team.
        var team = _c.League.Team(r.MvpTeamId ?? pick?.TeamId ?? p.TeamId);
        var z = team.Zone;
        var face = new LedgerFace(110) { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        face.Set(team, id);
        var logo = Ledger.Logo(team.Abbr, 44, 36);
        logo.CustomMinimumSize = new Vector2(44, 36);
        var pos = pick != null ? PosOf(pick) : PositionInfo.Abbr(p.Position);
        var txt = UiKit.VBox(4,
            UiKit.HBox(10, Ledger.Link(logo, team.Abbr),
                UiKit.Label($"#{p.JerseyNumber} · {pos} · {ZoneUpper(z)}", 13, Palette.InkSoft, Fonts.Mono)),
            Ledger.Ell(UiKit.Label((p.FirstName + " " + p.LastName).ToUpperInvariant(), 34, Palette.Ink, Fonts.Display), 120),
            UiKit.Label(r.MvpLine.Replace(", ", " · "), 26, Palette.Red, Fonts.DisplayBold));
        txt.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        txt.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var inner = UiKit.HBox(16, face, txt);

        // A transparent panel that takes the left click for the whole MVP block and opens the
        // player's card.
        var picker = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand
        };
        picker.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), null, 0, 0, 0, 0, 0));
        picker.GuiInput += (ev) =>
        { if (ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) _shell.OpenPlayer(id); };
        picker.AddChild(inner);
        m.AddChild(picker);
        return m;
    }

    /// <summary>Cada uno de tus convocados con lo que hizo en el juego; el clic abre su ficha.</summary>
    private Control YourRow(AllStarPick k)
    {
        var p = _c.League.Players.GetValueOrDefault(k.PlayerId);
        var team = _c.League.Team(k.TeamId);
        var row = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, 46), MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand
        };
        row.AddThemeStyleboxOverride("panel", RowStyle(true));
        int pid = k.PlayerId;
        row.GuiInput += (ev) =>
        { if (ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) _shell.OpenPlayer(pid); };
        var pos   = UiKit.Label(PosOf(k), 12, Palette.Ink, Fonts.MonoSemi); pos.CustomMinimumSize = new Vector2(30, 0);
        var face  = new LedgerFace(42, true, 52, 44) { SizeFlagsVertical = SizeFlags.ShrinkEnd };
        face.Set(team, pid);
        var name  = Ledger.Ell(UiKit.Label(p != null ? p.FirstName + " " + p.LastName : "—", 15, Palette.Ink, Fonts.BodySemi), 20);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var logo  = Ledger.Logo(team.Abbr, 30, 26); logo.CustomMinimumSize = new Vector2(30, 26);
        var note  = UiKit.Label(GameLine(k), 13, Palette.Ink, Fonts.MonoSemi, HorizontalAlignment.Right); note.CustomMinimumSize = new Vector2(150, 0);
        var hb = UiKit.HBox(8, pos, face, name, Ledger.Link(logo, team.Abbr), note);
        // The inner box ignores the mouse so the row panel receives the click.
        hb.MouseFilter = MouseFilterEnum.Ignore;   // el clic lo captura el fondo
        row.AddChild(hb);
        return row;
    }

    /// <summary>Lo que hizo en el juego de estrellas, no la temporada.</summary>
    private string GameLine(AllStarPick k)
    {
        var r = _st.Result!;
        var l = new List<string>();
        var b = r.BattingOf(k.PlayerId);
        // Batting is shown only for a player with plate appearances, for example 2 hits in 4 at
        // bats with one homer and 3 RBI gives 2-4 · HR · 3 CI; single counts drop the number.
        if (b is { PA: > 0 })
        {
            l.Add($"{b.H}-{b.AB}");
            if (b.HR > 0) l.Add(b.HR == 1 ? "HR" : $"{b.HR} HR");
            if (b.RBI > 0) l.Add(b.RBI == 1 ? "CI" : $"{b.RBI} CI");
            if (b.BB > 0) l.Add(b.BB == 1 ? "BB" : $"{b.BB} BB");
            if (b.SB > 0) l.Add(b.SB == 1 ? "BR" : $"{b.SB} BR");
        }
        var pit = r.PitchingOf(k.PlayerId);
        // Pitching is added when the player faced at least one batter, so a two-way appearance
        // lists both.
        if (pit is { BF: > 0 }) l.Add($"{pit.IPDisplay} IP · {pit.R} C · {pit.SO} K");
        // With neither batting nor pitching the player is shown as not having played.
        return l.Count > 0 ? string.Join(" · ", l) : "no jugó";
    }

    /// <summary>
    /// Playing or simulating is offered only while the game is unfinished and the break is pending.
    /// </summary>
    private bool CanPlay => !_st.Done && _c.AllStarBreak;

    // ---------------- inferior ----------------

    public void FillSimBar(HBoxContainer bar)
    {
        bar.AddChild(UiKit.Button("‹ Volver", Back));

        var sw = UiKit.HBox(16);
        var key = new PanelContainer { CustomMinimumSize = new Vector2(22, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        key.AddThemeStyleboxOverride("panel", RowStyle(true));
        sw.AddChild(UiKit.HBox(6, key, UiKit.Mono("tus convocados", 12)));
        sw.AddChild(UiKit.HBox(6, Cupo(), UiKit.Mono("entra por la regla de uno por equipo", 12)));
        bar.AddChild(sw);
        bar.AddChild(UiKit.Spacer());

        // The toggle is created only for a finished game, which is why Flip checks it for null.
        if (_st.Done)
        {
            bar.AddChild(UiKit.Mono("C", 12));
            _toggle = UiKit.Button(_onSheet ? "Ver convocados" : "Ver hoja", () => Flip(!_onSheet));
            bar.AddChild(_toggle);
        }
        if (CanPlay)
        {
            bar.AddChild(UiKit.Mono("S", 12));
            bar.AddChild(UiKit.Button("Simular", () => Simulate(_shell, _resume)));
            bar.AddChild(UiKit.Mono("Enter", 12));
            bar.AddChild(UiKit.PrimaryButton("Jugar", () => Play(_shell, _resume)));
        }
        else if (_st.Done)
        {
            bar.AddChild(UiKit.Mono("Enter", 12));
            bar.AddChild(UiKit.PrimaryButton(_resume != null ? "Continuar ›" : "Cerrar", Continue));
        }
        else if (_c.State.Online)
        {
            // En línea lo simula el servidor al avanzar la jornada.
            bar.AddChild(UiKit.Mono("En línea el servidor lo simula al avanzar la jornada", 13));
        }
    }

    // ---------------- actuadores ----------------

    private void Back() => _shell.CloseExtra();

    /// <summary>
    /// Reads _resume into a local before closing the screen, then runs it once the screen is
    /// closed.
    /// </summary>
    private void Continue()
    {
        var resume = _resume;
        _shell.CloseExtra();
        resume?.Invoke();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Reacts only while visible, and only to fresh key presses, so held-key repeats and
        // releases are ignored.
        if (!IsVisibleInTree() || e is not InputEventKey { Pressed: true, Echo: false } key) return;
        switch (key.Keycode)
        {
            // Each case marks the input handled so the same key does not also reach other nodes.
            case Key.S when CanPlay:
                GetViewport().SetInputAsHandled();
                Simulate(_shell, _resume);
                break;
            case Key.C when _st.Done:
                GetViewport().SetInputAsHandled();
                Flip(!_onSheet);
                break;
            // Enter plays when possible, otherwise continues a finished game, and does nothing in
            // any other state.
            case Key.Enter or Key.KpEnter:
                GetViewport().SetInputAsHandled();
                if (CanPlay) Play(_shell, _resume);
                else if (_st.Done) Continue();
                break;
            case Key.Escape:
                GetViewport().SetInputAsHandled();
                Back();
                break;
        }
    }

    /// <summary>
    /// The face release is deferred so it runs after this node has finished leaving the tree.
    /// </summary>
    public override void _ExitTree()
        => Callable.From(LedgerFace.ReleaseUnused).CallDeferred();

    // ---------------- QA ----------------

    /// Recorrido sin mouse con capturas: barra, diálogo, convocados y, según <paramref name="play"/>,
    /// la simulación y la hoja o el duelo en vivo hasta el final.
    public static async Task Qa(Main main, Shell shell, string dir, bool play)
    {
        Directory.CreateDirectory(dir);
        var tree = shell.GetTree();
        var c = shell.Career;
        if (!c.AllStarBreak) { GD.PushError("QA estrellas: no hay Juego de Estrellas pendiente (usa --days 45)"); AppShutdown.Quit(tree, 1); return; }

        shell.Navigate("Inicio");
        await Wait(1.5);
        Shot("01_barra.png");
        AllStarBreakDialog.Ask(shell, null);
        await Watch("diálogo", 40);
        await Wait(0.4);
        Shot("02_dialogo.png");
        // Closes the break dialog opened for the screenshot before the roster screen opens.
        foreach (var n in shell.GetChildren())
            if (n is AllStarBreakDialog d) { d.Hide(); d.QueueFree(); }
        await Frames(2);

        // Times only the synchronous part of Open; Watch then logs the frames that follow.
        var th = Stopwatch.GetTimestamp();
        Open(shell, false);
        GD.Print("QA estrellas: abrir convocados " + Stopwatch.GetElapsedTime(th).TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
        await Watch("convocados", 40);
        await Wait(2);
        Shot("03_convocados.png");

        // Without play: S simulates, C switches back to the rosters, and if an MVP exists C
        // returns to the sheet before opening the MVP's player card.
        if (!play)
        {
            Press(Key.S);
            await Watch("simular (S)", 40);
            await Wait(2);
            Shot("04_hoja.png");
            Press(Key.C);
            await Watch("convocados (C)", 10);
            await Wait(0.5);
            Shot("05_convocados_final.png");
            if (c.CurrentAllStar?.Result?.MvpId is { } mvp)
            {
                Press(Key.C);
                await Frames(2);
                shell.OpenPlayer(mvp);
                await Wait(2);
                Shot("06_ficha_mvp.png");
            }
            GD.Print($"QA estrellas: listo · {c.CurrentAllStar?.Result?.OccidenteRuns}-{c.CurrentAllStar?.Result?.OrienteRuns} · pendiente {c.AllStarBreak}");
            // Quits with exit code 0, then waits instead of carrying on.
            AppShutdown.Quit(tree, 0);
            await Wait(30);
            return;
        }

        // Enter starts the live game, then the loop polls up to 600 frames for the duel screen to
        // appear under Main.
        Press(Key.Enter);
        DuelScreen? ds = null;
        for (int i = 0; i < 600 && ds == null; i++)
        {
            await Frames(1);
            foreach (var n in main.GetChildren())
                if (n is DuelScreen x) ds = x;
        }
        if (ds == null) { GD.PushError("QA estrellas: el duelo no abrió"); AppShutdown.Quit(tree, 1); return; }
        // The intro screenshots are taken only when the game intro is not skipped.
        if (!GameIntro.QaSkip)
            for (int i = 0; i < 8; i++) { await Wait(3); Shot($"07_cartel_{i + 1}.png"); }
        await Wait(GameIntro.QaSkip ? 4 : 3);
        Shot("08_duelo.png");
        ds.DebugSideChange();
        await Wait(1.4);
        Shot("09_cambio_de_lado.png");
        await Wait(3.5);
        Shot("10_duelo_abajo.png");
        ds.QaSimRest();
        // Waits up to 1200 frames for the final-score state, stopping early if the duel screen is
        // freed.
        for (int i = 0; i < 1200 && GodotObject.IsInstanceValid(ds) && !ds.QaFinalUp; i++)
            await Frames(1);
        await Wait(0.8);
        Shot("11_final.png");
        ds.QaContinue();
        // Continuing from the duel runs the end-of-duel path, which should reopen the sheet
        // captured next.
        await Watch("continuar → hoja", 30);
        await Wait(2);
        Shot("12_hoja_en_vivo.png");
        GD.Print($"QA estrellas: listo · en vivo {c.CurrentAllStar?.Result?.PlayedLive} · {c.CurrentAllStar?.Result?.OccidenteRuns}-{c.CurrentAllStar?.Result?.OrienteRuns} · pendiente {c.AllStarBreak}");
        AppShutdown.Quit(tree, 0);
        await Wait(30);

        // Awaits the given number of process frames of the scene tree.
        async Task Frames(int count)
        {
            for (int i = 0; i < count; i++)
                await main.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        // Awaits a one-shot scene-tree timer of the given length.
        async Task Wait(double seconds)
            => await main.ToSignal(tree.CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

        void Shot(string name)
        {
            var img = main.GetViewport().GetTexture().GetImage();
            // Images wider than 1440 px are scaled to 1440 keeping the aspect: 2880×1620 becomes
            // 1440×810.
            if (img.GetWidth() > 1440)
                img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()), Image.Interpolation.Lanczos);
            string path = Path.Combine(dir, name);
            img.SavePng(path);
            GD.Print("QA estrellas: " + path);
        }

        // Mide los tiempos de cuadro durante unos cuadros: avisa de los lentos y resume primero y peor.
        async Task Watch(string what, int count = 40)
        {
            ulong u0 = Time.GetTicksUsec();
            double worst = 0, first = 0;
            for (int i = 0; i < count; i++)
            {
                await Frames(1);
                ulong u1 = Time.GetTicksUsec();
                // Microseconds since the previous frame, in milliseconds; the first value measures
                // from before the first await.
                double ms = (u1 - u0) / 1000.0;
                u0 = u1;
                if (i == 0) first = ms;
                worst = Math.Max(worst, ms);
                // Frames over 16 ms are logged one by one.
                if (ms > 16)
                    GD.Print($"QA estrellas: {what} · cuadro {i} {ms.ToString("0.0", CultureInfo.InvariantCulture)} ms");
            }
            GD.Print($"QA estrellas: {what} · primer cuadro {first.ToString("0.0", CultureInfo.InvariantCulture)} ms · peor de {count} {worst.ToString("0.0", CultureInfo.InvariantCulture)} ms");
        }

        // Sends a press and then a release of the same key through the input system, so
        // _UnhandledInput sees a fresh press.
        static void Press(Key k)
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
        }
    }
}
