/*
 * Builds the under-23 screen, which has two pages: a youth roster (a detail panel beside a table)
 * and the under-23 league (zone standings, the final and the latest round's results). The
 * constructor builds only the page held in the static _page. It stores a builder for the other
 * page in _make and a placement callback in _placed. That other page is finished either step by
 * step through StagedSteps or all at once by RunLater, whichever consumes _make first. The
 * selection and page live in statics, so they outlive any one instance of the screen. Promote and
 * release go through GameState.Act, then save and refresh the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Util;
using Alnora.Game.Duel;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class CanteraScreen : VBoxContainer, IStagedBuild
{
    /// <summary>
    /// Id of the selected youth player. It is cleared after a promote or release, so the next build
    /// falls back to the first listed player.
    /// </summary>
    private static int? _sel;
    /// <summary>
    /// Active page: 0 is Plantel, 1 is Liga Sub-23. It is written by ApplyPage, the static
    /// constructor and QaPage.
    /// </summary>
    static int _page;

    /// <summary>Armado en dos tiempos: la página activa ya está en pantalla y la otra llega después.
    /// Si el jugador se va antes, la que falte se arma al momento en <see cref="RunLater"/>.</summary>
    Func<Action<Control>, IEnumerable<bool>>? _make;
    /// <summary>
    /// Receives the finished inactive page, stores it in the constructor's closure variable and
    /// reapplies page visibility. It is only called after _make has produced a control.
    /// </summary>
    Action<Control>? _placed;

    /// <summary>
    /// Only the visible page is built here. The other page is left to _make and _placed, which are
    /// wired so that either staging or an early switch can finish it.
    /// </summary>
    public CanteraScreen(Shell shell)
    {
        var c = shell.Career;
        var team = c.UserTeam;
        int count = c.League.ActiveRoster(team.Id).Count();
        int s23 = QualeNix.Development.RosterAI.Sub23Squad(c.League, team.Id, c.State.Year).Count();
        AddThemeConstantOverride("separation", 12);

        // ENTRE-PÁGINA: Plantel ↔ Liga Sub-23 en un switch (como Libros/Informes y Consejo/Dirigentes),
        // así la cantera y su liga nunca repiten el título.
        var pageSeg = new LedgerSeg(new[] { "Plantel", "Liga Sub-23" });
        pageSeg.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddChild(UiKit.HBox(18,
            // ayuda: qué es la cantera
            Help.WithHelp(UiKit.Title("Sub-23", 32), "sub23", true),
            UiKit.Mono($"{team.Province} Sub-23 · {s23} de 15 · cupos en nómina {Math.Max(0, 25 - count)} de 25 · tope salarial libre {PlayerText.Cup(Market.CapRoom(c.League, team))}", 13),
            UiKit.Spacer(),
            pageSeg));
        // Both pages are captured by ApplyPage and _placed. One stays null until its deferred
        // build lands, hence the null checks in ApplyPage.
        Control? plantel = null, liga = null;
        var sw = Stopwatch.GetTimestamp();

        VBoxContainer MakePlantel()
        {
            var v = UiKit.Expand(UiKit.VBox(12), true, true);
            BuildPlantel(shell, v);
            return v;
        }

        // Solo se arma la página que se ve; la otra se construye después.
        if (_page == 0)
        {
            plantel = MakePlantel();
            AddChild(plantel);
            // LigaSteps yields between zones, so the staged build can spread the league page over
            // several steps.
            _make = m => LigaSteps(c, m);
            _placed = x => { liga = x; ApplyPage(_page); };
        }
        else
        {
            liga = BuildLiga(c);
            AddChild(liga);
            // The roster page has no internal steps, so Whole turns it into a single step.
            _make = m => Whole(MakePlantel, m);
            // Index 1 puts the late roster page right after the header row (child 0) and ahead of
            // the league page, keeping the tab order.
            _placed = x => { plantel = (VBoxContainer)x; MoveChild(x, 1); ApplyPage(_page); };
        }

        // Storing the index in the static _page makes the chosen tab persist for the next
        // instance.
        void ApplyPage(int i)
        {
            _page = i;
            if (plantel != null) plantel.Visible = i == 0;
            if (liga != null) liga.Visible = i == 1;
        }
        // In QA mode this prints the build time of the visible page. The first two instances also
        // queue a deferred shell.Refresh, and only the very first print is marked as cold.
        if (_qa) { GD.Print($"QA sub23: {(_page == 0 ? "Plantel" : "Liga")} {Stopwatch.GetElapsedTime(sw).TotalMilliseconds:0.0} ms (la otra página se construye después){(_qaRuns == 0 ? " (en frío)" : "")}"); if (_qaRuns++ < 2) Callable.From(shell.Refresh).CallDeferred(); }
        pageSeg.Pick(_page, false);
        ApplyPage(_page);
        // RunLater comes before ApplyPage so the page being switched to exists before its
        // visibility is set.
        pageSeg.Picked += i => { RunLater(); ApplyPage(i); };
    }

    /// <summary>
    /// Calls the builder, hands the control over and yields nothing. This gives a one-shot page the
    /// same sequence shape as LigaSteps.
    /// </summary>
    static IEnumerable<bool> Whole(Func<Control> make, Action<Control> made) { made(make()); yield break; }

    /// <summary>Si la página inactiva no se alcanzó a armar, se arma ya (click rápido).</summary>
    void RunLater() { var m = _make; _make = null; if (m == null) return; Control? c = null; foreach (var _ in m(x => c = x)) { } AddChild(c); _placed!(c!); }

    /// <summary>Arma la página inactiva por pasos y la agrega en piezas.</summary>
    public IEnumerator<bool> StagedSteps()
    {
        // Clearing _make before any yield means a later RunLater finds nothing to do, and vice
        // versa.
        var m = _make;
        _make = null;
        if (m == null)
            yield break;   // el jugador fue más rápido: ya está (RunLater)
        Control? c = null;
        try
        {
            // One step per builder yield. LigaSteps yields once after its header check and once
            // after each zone; Whole and the pre-season page yield none.
            foreach (var _ in m(x => c = x))
                yield return true;
            yield return true;
            var first = true;
            // AddInPieces attaches the page piece by piece. The first piece triggers _placed so
            // the closure variable and visibility are set as soon as the page is in the tree.
            foreach (var _ in ScreenStage.AddInPieces(this, c))
            {
                if (first) { first = false; _placed!(c); }   // visible en su primera pieza
                yield return true;
            }
        }
        finally
        {
            // Runs if the iteration is abandoned, since disposing the iterator reaches the
            // finally. A page that was built but never parented is handed to NodeReaper.Bury.
            if (c != null && GodotObject.IsInstanceValid(c) && c.GetParent() == null)
                NodeReaper.Bury(c);
        }
    }

    /// <summary>
    /// Runs on the first processed frame only: it finishes any pending page and then turns
    /// processing off.
    /// </summary>
    public override void _Process(double delta) { RunLater(); SetProcess(false); }

    /// <summary>
    /// Set only by the static constructor when the page argument is present. It gates the timing
    /// print in the constructor.
    /// </summary>
    static readonly bool _qa;
    static int _qaRuns;

    static CanteraScreen()
    {
        // Reads user command-line arguments: "--sub23-page 1" sets _page to 1 and enables QA
        // printing. A missing or non-numeric value leaves both untouched.
        var a = OS.GetCmdlineUserArgs();
        var i = Array.IndexOf(a, "--sub23-page");
        if (i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out var p)) { _page = p; _qa = true; }
    }

    /// <summary>
    /// Sets the starting page without enabling QA printing.
    /// </summary>
    internal static void QaPage(int page) => _page = page;

    /// <summary>
    /// On the roster page, a plain F press (not an echo, with no Ctrl, Alt or Meta, while the
    /// screen is visible) opens the selected player's card and consumes the event.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (_page != 0) return;
        if (_sel is not int sel || e is not InputEventKey k || !k.Pressed || k.Echo || k.Keycode != Key.F || k.CtrlPressed || k.AltPressed || k.MetaPressed || !IsVisibleInTree()) return;
        CardOpen.Player(sel);
        GetViewport().SetInputAsHandled();
    }

    // ===================== PLANTEL =====================
    static void BuildPlantel(Shell shell, VBoxContainer host)
    {
        var c = shell.Career; var team = c.UserTeam;
        // Sorted by the potential grade string, then by last name. The table and the default
        // selection both follow this order.
        var minors = c.League.Cantera(team.Id).OrderBy(p => p.PotentialGrade).ThenBy(p => p.LastName).ToList();
        // An empty squad shows only the help paragraph and returns, leaving _sel untouched.
        if (minors.Count == 0) { host.AddChild(Help.WithHelp(UiKit.Paragraph("El Sub-23 está vacío. Cada receso la EIDE completa los 15 cupos con jóvenes de 16 a 19 años.", 15), "eide", false)); return; }
        // A stored id that is no longer in the squad falls back to the first player, and the
        // result is written back to _sel.
        Player? sel = minors.FirstOrDefault(p => p.Id == _sel) ?? minors[0]; _sel = sel.Id;

        // Age is taken in the current season year, so a 24-year-old gets the "DEBE SUBIR" badge
        // and the table suffix.
        bool NeedsToRise(Player p) => p.Age(c.State.Year) >= 24;

        // DETALLE y TABLERO. El detalle del jugador elegido queda a la izquierda
        // (400 px); el tablero ocupa el resto, estirado para pintar toda la página.
        var split = UiKit.Expand(UiKit.HBox(22), true, true);
        host.AddChild(split);
        PanelContainer detail = new PanelContainer { CustomMinimumSize = new Vector2(400, 0) };
        detail.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 8, 3, 3, 4));
        detail.ClipContents = true;
        var dv = UiKit.VBox(0); detail.AddChild(dv);

        // La misma cabecera de ficha que en Libros y Boleto.
        var head = UiKit.HBox(0);
        var portBox = new PanelContainer();
        portBox.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0)));
        portBox.AddChild(new Portrait(team, sel.Id, false, 176));
        head.AddChild(CardLink.Wrap(portBox, CardRef.Player(sel.Id)));
        var idText = UiKit.VBox(3); idText.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var badge = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        badge.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 3, 8, 1, 0));
        badge.AddChild(UiKit.Label(NeedsToRise(sel) ? "DEBE SUBIR" : "PROSPECTO DESTACADO", 13, Palette.Card, Fonts.DisplayBold));
        if (NeedsToRise(sel)) Help.WithHelp(badge, "debe_subir", true);
        idText.AddChild(badge);
        var fullName = UiKit.Label(sel.FullName.ToUpperInvariant(), 26, Palette.Ink, Fonts.Display); fullName.AutowrapMode = TextServer.AutowrapMode.WordSmart; idText.AddChild(fullName);
        idText.AddChild(UiKit.Mono($"{PositionInfo.Abbr(sel.Position)} · {sel.Age(c.State.Year)} AÑOS · B/L {Fmt.Hand(sel.Bats)}/{Fmt.Hand(sel.Throws)}", 13, Palette.Red));
        // Personalidad y lugar de nacimiento, con la ayuda de la personalidad.
        idText.AddChild(Help.WithHelp(
            UiKit.Mono($"{PlayerText.Personality(sel.Personality).ToUpperInvariant()} · DE {sel.BirthPlace.ToUpperInvariant()}", 13, Palette.InkSoft),
            PlayerDialog.PersonalityHelp(sel.Personality), false));
        idText.AddChild(UiKit.HBox(18, Help.WithHelp(UiKit.Label("POTENCIAL", 14, Palette.InkSoft, Fonts.DisplayBold), "potencial", true), Help.WithHelp(PotBox(sel.PotentialGrade, 26), "potencial", false)));
        var idPad = new MarginContainer(); idPad.AddThemeConstantOverride("margin_left", 14); idPad.AddThemeConstantOverride("margin_right", 10); idPad.AddChild(idText);
        head.AddChild(UiKit.Expand(idPad, true, false));
        dv.AddChild(head);

        var bars = UiKit.VBox(7);

        // Converts the raw rating with RatingMath.Display and uses that shown value for the bar,
        // its band colour and the number. Help is attached to the row and the name only when
        // AttrHelp returns one.
        void AttrRow(string n, int v)
        {
            int shown = RatingMath.Display(v);
            var bar = UiKit.Expand(new AttrBar(150, 11), true, false);
            bar.Set(shown, shown, DataTable.BandColor(shown));
            var name = UiKit.Label(n, 15, Palette.Ink, Fonts.DisplayBold); name.CustomMinimumSize = new Vector2(124, 0);
            var value = UiKit.Label(shown.ToString(), 16, DataTable.BandColor(shown), Fonts.MonoSemi, HorizontalAlignment.Right); value.CustomMinimumSize = new Vector2(30, 0);
            var line = UiKit.HBox(10, name, bar, value);
            var help = PlayerDialog.AttrHelp(n, sel.IsPitcher);
            if (help != null) { Help.WithHelp(line, help, false); Help.WithHelp(name, help, true); }
            bars.AddChild(line);
        }

        var barsPad = new MarginContainer(); foreach (var m in new[] { "margin_left", "margin_right" }) barsPad.AddThemeConstantOverride(m, 16); barsPad.AddThemeConstantOverride("margin_top", 12); barsPad.AddThemeConstantOverride("margin_bottom", 14); barsPad.AddChild(bars);
        dv.AddChild(barsPad);
        bars.AddChild(UiKit.HBox(0, UiKit.Label("HABILIDAD", 13, Palette.InkSoft, Fonts.DisplayBold), UiKit.Spacer(), Help.WithHelp(UiKit.Label("ESCALA 1–20", 13, Palette.InkSoft, Fonts.DisplayBold, HorizontalAlignment.Right), "escala", true)));
        // Pitchers with pitching data get four pitching rows. Everyone else, including a pitcher
        // whose Pitch is null, gets the seven batting rows; the two mental rows follow in both
        // cases.
        if (sel.IsPitcher && sel.Pitch != null) { AttrRow("VELOCIDAD", sel.Pitch.Velocity); AttrRow("CONTROL", sel.Pitch.Control); AttrRow("MOVIMIENTO", sel.Pitch.Movement); AttrRow("RESISTENCIA", sel.Pitch.Stamina); }
        else { AttrRow("CONTACTO VS Z", sel.Bat.ContactL); AttrRow("CONTACTO VS D", sel.Bat.ContactR); AttrRow("PODER VS Z", sel.Bat.PowerL); AttrRow("PODER VS D", sel.Bat.PowerR); AttrRow("VELOCIDAD", sel.Bat.Speed); AttrRow("FILDEO", sel.Bat.Defense); AttrRow("BRAZO", sel.Bat.Arm); }
        AttrRow("SANGRE FRÍA", sel.Mind.Clutch); AttrRow("INTELIGENCIA", sel.Mind.GameSense);
        if (sel.IsPitcher && sel.Pitch != null)
        {
            var ars = UiKit.Label("REPERTORIO", 15, Palette.Ink, Fonts.DisplayBold); ars.CustomMinimumSize = new Vector2(124, 0);
            var arsLine = UiKit.HBox(10, ars, UiKit.Label(PitchArsenal.Line(sel), 15, Palette.Ink, Fonts.DisplayBold));
            Help.WithHelp(arsLine, "tipo_lanzamiento", false);
            bars.AddChild(arsLine);
        }
        // Promote: a non-null message from GameState.Act means it was refused, so only an alert is
        // shown. On success the selection is cleared, the environment is invalidated, the game is
        // saved and the screen refreshed. Release does the same behind a confirmation, without
        // invalidating the environment.
        bars.AddChild(UiKit.Spacer(false, false, 6)); bars.AddChild(UiKit.HBox(10, Help.WithHelp(UiKit.PrimaryButton("Subir a la nómina", () =>
        {
            var msg = GameState.Act(new Promote(sel.Id));
            if (msg != null) { shell.Alert("No permitido", msg); return; }
            _sel = null; c.InvalidateEnvironment(); GameState.Save(); shell.Toast("Sube a la nómina"); shell.Refresh();
        }), "subir_bajar", false), Help.WithHelp(UiKit.Button("Liberar", () => shell.Confirm("Liberar jugador", "¿Dar de baja a " + sel.FullName + " del Sub-23?", () =>
        {
            var msg = GameState.Act(new Release(sel.Id));
            if (msg != null) { shell.Alert("No permitido", msg); return; }
            _sel = null; GameState.Save(); shell.Refresh();
        })), "subir_bajar", false)));
        split.AddChild(detail);

        // TABLERO: se estira para dibujar la página hasta abajo. Ordenado por potencial;
        // picar un jugador lo selecciona y refresca la pantalla.
        var tvbox = UiKit.Expand(UiKit.VBox(10), true, true);
        var center = HorizontalAlignment.Center;
        var right = HorizontalAlignment.Right;
        var table = new RowTable(new[]
        {
            new RowTable.Col("", 70), new RowTable.Col("Jugador", 150, HorizontalAlignment.Left, true), new RowTable.Col("Pos", 40),
            new RowTable.Col("Edad", 40, right), new RowTable.Col("B/L", 44, center),
            new RowTable.Col("Personalidad", 92, HorizontalAlignment.Left, false, "personalidad"),
            new RowTable.Col("Nació en", 104), new RowTable.Col("POT", 40, center, false, "potencial"),
        });
        foreach (var p in minors)
        {
            var nameLink = CardLink.Wrap(RosterScreen.PortraitCell(team, p.Id, 50), CardRef.Player(p.Id));
            var textLink = CardLink.Name(NeedsToRise(p) ? p.FullName + " · debe subir" : p.FullName, 15, CardRef.Player(p.Id), Fonts.BodyBold, null, true);
            // The portrait and the name open the player card through OpenFromRow. A click
            // elsewhere on the row runs GoP, which selects the player and refreshes at once.
            nameLink.OnOpen = textLink.OnOpen = () => OpenFromRow(shell, p.Id);
            void GoP() { _sel = p.Id; shell.Refresh(); }
            // The selected row is flagged and drawn with the red accent.
            table.AddRow(54, new Control[]
            {
                nameLink,
                textLink,
                UiKit.Label(PositionInfo.Abbr(p.Position), 16, Palette.Ink, Fonts.DisplayBold),
                RowTable.Mono(p.Age(c.State.Year).ToString(), 14),
                RowTable.Mono(Fmt.Hand(p.Bats) + "/" + Fmt.Hand(p.Throws), 14),
                UiKit.Label(PlayerText.Personality(p.Personality).ToUpperInvariant(), 14, Palette.Ink, Fonts.DisplayBold),
                RowTable.Text(p.BirthPlace, 14),
                PotBox(p.PotentialGrade, 17),
            }, p.Id == sel.Id, GoP, null, p.Id == sel.Id ? Palette.Red : (Color?)null);
        }
        tvbox.AddChild(UiKit.Scroll(table));
        split.AddChild(tvbox);
    }


    /// <summary>
    /// The card opens first. If the player was already selected nothing else happens. Otherwise the
    /// selection changes, and the refresh waits 0.06 s on a timer that also runs while the tree is
    /// paused.
    /// </summary>
    static void OpenFromRow(Shell shell, int id)
    {
        // El clic en el nombre ABRE LA FICHA y la cantera queda detrás; el refresco del panel
        // se difiere un instante.
        CardOpen.Player(id);
        if (_sel == id) return;
        _sel = id;
        // The refresh is skipped if the shell has been freed or another player was chosen in the
        // meantime, so rapid clicks do not trigger stale refreshes.
        shell.GetTree().CreateTimer(0.06, true).Timeout += () => { if (GodotObject.IsInstanceValid(shell) && _sel == id) shell.Refresh(); };
    }

    /// <summary>Caja del potencial: fondo oscuro con la letra clara, centrada.</summary>
    static Control PotBox(string? g, int size)
    {
        var box = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 3, 8, 0));
        box.AddChild(UiKit.Label(g, size, Palette.Card, Fonts.Display, HorizontalAlignment.Center));
        return box;
    }

    // ==================== LIGA SUB-23 ====================

    static Control BuildLiga(Career c)
    {
        // Drains LigaSteps in one go, for when the league is the page shown at construction.
        Control? page = null;
        foreach (var _ in LigaSteps(c, x => page = x)) { }
        return page!;
    }

    static IEnumerable<bool> LigaSteps(Career c, Action<Control> made)
    {
        var page = UiKit.Expand(UiKit.VBox(10), true, true);
        // The empty page is handed over before any content is added. In StagedSteps this sets the
        // control on the first step, so the finally block can bury it if the build is abandoned.
        made(page);
        var st = c.CurrentSub23;
        // With no current season there is just the explainer, plus last season's champion. The
        // summary comes from LastSummary or the history database, and is used only if the champion
        // id still matches a league team.
        if (st == null)
        {
            page.AddChild(UiKit.Paragraph("La Liga Sub-23 arranca con la temporada: 30 juegos por equipo a 7 entradas, una ronda cada 3 jornadas, y al terminar la serie regular los dos líderes de zona juegan la final al mejor de 3.", 15));
            var summary = c.LastSummary ?? CareerHistory.HistoryDb(c)?.LatestSeasonSummary();
            if (summary != null && summary.Sub23ChampionId is int last && c.League.Teams.Any(t => t.Id == last))
                page.AddChild(ChampionCard(c, last, summary.Sub23RunnerUpId, summary.Sub23Final, $"Final Sub-23 · {summary.Season} SN"));
            yield break;
        }
        yield return true;

        int user = c.State.UserTeamId;
        var row = UiKit.Expand(UiKit.HBox(18), true, true);
        page.AddChild(row);
        // One standings column per zone, yielding after each one so staging can add the page in
        // between.
        foreach (var zone in new[] { Zone.Occidental, Zone.Oriental })
        {
            var col = UiKit.Expand(UiKit.VBox(8), true, false);
            col.AddChild(Tag(zone == Zone.Occidental ? "ZONA OCCIDENTAL" : "ZONA ORIENTAL", Palette.Red));
            var center = HorizontalAlignment.Center;
            var right = HorizontalAlignment.Right;
            var table = new RowTable(new[]
            {
                new RowTable.Col("#", 26), new RowTable.Col("Equipo", 96, center),
                new RowTable.Col("G", 34, right), new RowTable.Col("P", 34, right),
                new RowTable.Col("AVE", 52, right), new RowTable.Col("DIF", 44, right),
                new RowTable.Col("JD", 40, right, true),
            });
            // With zero games played, average and difference show a dash. A positive difference
            // gets a plus sign: 5 shows as "+5", -3 as "-3" and 0 as "0".
            foreach (var v in c.Sub23Standings(zone))
            {
                table.AddRow(46, new Control[]
                {
                    RowTable.Big(v.Rank.ToString(), 20),
                    TeamLink(new LogoCell(c.League.Team(v.TeamId).Abbr, 46, 96), v.TeamId),
                    RowTable.Mono(v.W.ToString(), 14),
                    RowTable.Mono(v.L.ToString(), 14),
                    RowTable.Mono(v.G == 0 ? "—" : Fmt.Pct(v.Pct), 14, null, true),
                    RowTable.Mono(v.G == 0 ? "—" : v.Diff > 0 ? $"+{v.Diff}" : v.Diff.ToString(), 14),
                    RowTable.Mono(Fmt.GB(v.GamesBehind), 14),
                }, v.TeamId == user, null, null, null);
            }
            col.AddChild(table);
            row.AddChild(col);
            yield return true;
        }

        var side = UiKit.VBox(12);
        side.CustomMinimumSize = new Vector2(320, 0);
        // The final card appears only once both finalists are set. Its title shows the season when
        // Done and the best-of-3 format otherwise.
        if (st.FinalHighId is int hi && st.FinalLowId is int lo)
        {
            string title = st.Done ? $"Final Sub-23 · {st.Season} SN" : "Final Sub-23 · al mejor de 3";
            side.AddChild(FinalCard(c, hi, st.HighWins, lo, st.LowWins, st.ChampionId, title));
        }

        var results = c.Sub23LatestResults();
        if (results.Count > 0)
        {
            // The heading uses the round of the first result. The stable OrderBy moves the user's
            // games to the top and keeps the rest in their order.
            int round = results[0].Round;
            var list = UiKit.VBox(0);
            foreach (var g in results.OrderBy(g => g.Involves(user) ? 0 : 1))
                list.AddChild(ResultLine(c, g, user));
            side.AddChild(Card($"Ronda {round} de 30", $"tras la J{Sub23League.JornadaOf(round)}", list));
        }

        // Example: with a next jornada of 37 and LastRound 12, the note reads "Próxima ronda: tras
        // la J37 (ronda 13 de 30)." Without a next jornada it reports either that the season is
        // over or that the final is pending.
        string note = c.Sub23NextJornada is int j
            ? $"Próxima ronda: tras la J{j} (ronda {st.LastRound + 1} de 30)."
            : st.Done ? "Temporada Sub-23 terminada." : "Rondas terminadas: la final llega al cerrar la serie regular.";
        if (results.Count == 0)
            note = "Todavía no se ha jugado ninguna ronda. " + note;
        var noteLabel = UiKit.Mono(note, 13);
        noteLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        side.AddChild(noteLabel);
        row.AddChild(side);

        page.AddChild(UiKit.Mono("Sin estadísticas de jugadores: cada juego sale de la fuerza del Sub-23 de cada equipo (7 entradas). Los dos líderes de zona van a la final al mejor de 3.", 12));
    }

    /// <summary>Etiqueta de color con su texto (encabezado de zona).</summary>
    static Control Tag(string text, Color bg)
    {
        var tag = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, Palette.Ink, 2, 4, 12, 2));
        tag.AddChild(UiKit.Label(text, 15, Palette.Card, Fonts.DisplayBold));
        return tag;
    }

    /// <summary>Tarjeta con título, subtítulo y cuerpo.</summary>
    static Control Card(string title, string sub, Control body)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 12, 8, 3));
        var v = UiKit.VBox(6);
        v.AddChild(UiKit.HBox(10, UiKit.Label(title.ToUpperInvariant(), 17, Palette.Ink, Fonts.Display), UiKit.Mono(sub, 12)));
        v.AddChild(body);
        card.AddChild(v);
        return card;
    }

    /// <summary>Una línea por juego: visitante, carreras, local y entradas extra.</summary>
    static Control ResultLine(Career c, Sub23Game g, int user)
    {
        // True when the home side scored more. The away score and logo are then muted (dim 0.45);
        // otherwise, ties included, the home side is muted. For example, 3–5 to the home team
        // mutes the away side.
        bool away = g.HomeRuns > g.AwayRuns;   // local a la derecha: la que pierde en gris
        var line = new PanelContainer { CustomMinimumSize = new Vector2(0, 36) };
        line.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(g.Involves(user) ? Palette.Highlight : new Color(0, 0, 0, 0), null, 0, 0, 4));
        var aL = UiKit.Label(g.AwayRuns.ToString(), 20, away ? Palette.Muted : Palette.Ink, Fonts.Display, HorizontalAlignment.Right); aL.CustomMinimumSize = new Vector2(28, 0);
        var hL = UiKit.Label(g.HomeRuns.ToString(), 20, away ? Palette.Ink : Palette.Muted, Fonts.Display, HorizontalAlignment.Left); hL.CustomMinimumSize = new Vector2(28, 0);
        // The innings label appears only past the regular 7, for example "9 ent."; otherwise the
        // text is empty.
        var extra = UiKit.Mono(g.Innings > 7 ? $"{g.Innings} ent." : "", 11); extra.HorizontalAlignment = HorizontalAlignment.Right; extra.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(UiKit.HBox(8,
            TeamLink(new LogoCell(c.League.Team(g.AwayId).Abbr, 34, 60) { Dim = away ? 0.45f : 1f }, g.AwayId), aL, UiKit.Mono("·", 13), hL,
            TeamLink(new LogoCell(c.League.Team(g.HomeId).Abbr, 34, 60) { Dim = away ? 1f : 0.45f }, g.HomeId),
            extra));
        return line;
    }

    /// <summary>Un cruce del cuadro: dos equipos con su marcador, el campeón señalado (rojo) y
    /// el otro atenuado. <paramref name="hi"/> arriba, <paramref name="lo"/> abajo.</summary>
    static Control FinalCard(Career c, int hi, int hiWins, int lo, int loWins, int? champ, string title)
    {
        var box = UiKit.VBox(2);
        foreach (var (t, wins) in new[] { (hi, hiWins), (lo, loWins) })
        {
            // A team is dimmed only once a champion exists and it is not that team, so an
            // unfinished final shows both sides at full strength.
            bool loser = champ != null && champ != t;
            var row = UiKit.HBox(10);
            row.CustomMinimumSize = new Vector2(0, 50);
            row.AddChild(TeamLink(new LogoCell(c.League.Team(t).Abbr, 50, 96) { Dim = loser ? 0.38f : 1f }, t));
            var tag = UiKit.Label(champ == t ? "CAMPEÓN" : "", 13, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 1));
            tag.SizeFlagsHorizontal = SizeFlags.ExpandFill; tag.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(tag);
            row.AddChild(UiKit.Label(wins.ToString(), 30, loser ? Palette.Muted : Palette.Ink, Fonts.Display));
            var line = new PanelContainer();
            line.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(t == c.State.UserTeamId ? Palette.Highlight : new Color(0, 0, 0, 0), null, 0, 0, 6));
            line.AddChild(row);
            box.AddChild(line);
        }
        return Card(title, "", box);
    }

    /// <summary>
    /// Expects the final as "a-b". For example "2-1" gives the champion 2 wins and the runner-up 1.
    /// Anything else, or a runner-up missing from the league, falls back to a card with the
    /// champion's logo and the raw text as its subtitle.
    /// </summary>
    static Control ChampionCard(Career c, int champ, int? runnerUp, string final, string title)
    {
        // Con rival confirmado: la misma tarjeta de la final, con el marcador. Sin él,
        // el campeón solo: el cuadro no se inventa.
        var row = UiKit.HBox(0);
        if (runnerUp is int ru && c.League.Teams.Any(t => t.Id == ru)
            && final.Split('-') is [var a, var b] && int.TryParse(a, out var wa) && int.TryParse(b, out var wb))
            row.AddChild(FinalCard(c, champ, wa, ru, wb, champ, title));
        else
            row.AddChild(Card(title, final, TeamLink(new LogoCell(c.League.Team(champ).Abbr, 60, 110), champ)));
        return row;
    }

    /// <summary>El escudo dentro de su enlace: un clic abre la ficha del equipo.</summary>
    static Control TeamLink(LogoCell logo, int teamId) => CardLink.Wrap(logo, CardRef.Team(teamId));
}
