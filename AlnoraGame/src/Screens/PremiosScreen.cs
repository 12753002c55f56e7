/*
 * Builds a two-tab awards race screen: one page holds a column for each of four major awards, the
 * other a drawn baseball diamond with a card for each Silver Bat position. The constructor sets up
 * only the header, the tab buttons and the empty pages. Both pages are filled by a single
 * BuildSteps iterator, which an outside staged builder can step through via StagedSteps, or which
 * _Process drains in one go. Every portrait created during the build is queued in _slots, and
 * after the ArtGate callback runs, _Process fills them in batches per frame. _tab is static, so
 * the chosen tab survives between visits.
 */
using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Awards;
using QualeNix.Models;
using Alnora.Game.Ui;
using Key = Godot.Key;

namespace Alnora.Game.Screens;

/// <summary>La carrera por los Premios: los cuatro premios mayores en columnas y el Bate de Plata sobre un diamante.</summary>
public partial class PremiosScreen : VBoxContainer, IStagedBuild
{
    /// <summary>
    /// Looks for "--premios-tab" among the user command-line arguments and parses the value after
    /// it, clamped to 0..1. "--premios-tab 5" gives 1. A missing flag, a missing value or a
    /// non-numeric value gives null.
    /// </summary>
    static int? QaArg() { var a = OS.GetCmdlineUserArgs(); int i = Array.IndexOf(a, "--premios-tab"); return i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out int v) ? Math.Clamp(v, 0, 1) : null; }
    /// <summary>
    /// Evaluated once, when the class is first used. When present, it overrides the remembered tab
    /// on every construction.
    /// </summary>
    static readonly int? QaTab = QaArg(); // --premios-tab: la pestaña con la que arranca la vista.
    /// <summary>
    /// Shared by all instances and only ever 0 or 1, so it can index _pages, _tabs and _firstFocus
    /// directly.
    /// </summary>
    static int _tab; // recuerda la pestaña entre visitas.
    readonly Shell _shell;
    readonly QualeNix.Season.Career _c;
    /// <summary>
    /// Null when there is no stored race set for the current season, or when the stored set is
    /// empty. In that case the Ticket notice is shown.
    /// </summary>
    readonly AwardRaceState? _races;
    readonly bool _final;
    /// <summary>
    /// The one build iterator that StagedSteps and _Process share, so the build runs once whichever
    /// of them starts it.
    /// </summary>
    IEnumerator<bool>? _steps;
    const int SlotsPerFrame = 10; // retratos que se rellenan por frame
    readonly Control[] _pages = new Control[2]; // pestaña 0 los cuatro premios, 1 el Bate de Plata.
    readonly Button[] _tabs = new Button[2];
    readonly List<PortraitSlot> _slots = new(); // cada retrato, por su orden de entrada.
    /// <summary>
    /// The first row built on each page, recorded by Row with ??=. SetTab gives it focus when the
    /// page becomes visible.
    /// </summary>
    readonly Control[] _firstFocus = new Control[2];
    readonly HBoxContainer _grid = UiKit.HBox(14);
    readonly DiamondBoard _board = new();
    /// <summary>
    /// -1 means no portrait fill is in progress. Otherwise it is the index in _slots of the next
    /// portrait to fill.
    /// </summary>
    int _fillAt = -1;

    public PremiosScreen(Shell shell)
    {
        _shell = shell;
        _c = shell.Career;
        // A command-line tab wins over the tab remembered from the previous visit.
        if (QaTab is { } qt) _tab = qt;
        var st = _c.State;
        var stored = st.Races;
        // Stored races are accepted only when their season number matches the current season and
        // they contain at least one race. Otherwise the screen behaves as if no races exist.
        _races = stored is not null && stored.Season == st.SeasonNumber && stored.Races.Count > 0 ? stored : null;
        _final = _races?.Final == true;
        AddThemeConstantOverride("separation", 12);

        var head = UiKit.HBox(18);
        head.AddChild(UiKit.Title("Premios"));
        // Las dos rachas, cada una en su pestaña.
        var tabs = UiKit.HBox(6);
        for (int i = 0; i < 2; i++)
        {
            // The for variable is shared by every iteration, so capturing i would give both
            // lambdas the value 2 and index past the two-element arrays. idx is a fresh copy per
            // iteration.
            int idx = i;
            // FocusMode None keeps keyboard focus on the entry rows. Tabs change by click or by
            // Q/E in _UnhandledInput.
            var tab = new Button { Text = i == 0 ? "PREMIOS" : "BATE DE PLATA", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 32) };
            tab.AddThemeFontOverride("font", Fonts.DisplayBold); tab.AddThemeFontSizeOverride("font_size", 15);
            tab.Pressed += () => SetTab(idx);
            _tabs[i] = tab; tabs.AddChild(tab);
        }
        tabs.AddChild(UiKit.Mono("Q / E cambia de pestaña"));
        tabs.SizeFlagsVertical = SizeFlags.ShrinkCenter; head.AddChild(tabs);
        head.AddChild(UiKit.Spacer());
        // No subtitle without races. Final standings show the season; otherwise the subtitle names
        // the jornada the races were computed after.
        string sub = _races is null ? "" : _final ? $"Finales · {st.SeasonNumber} Serie Nacional" : $"Tras la J{_races.Jornada} · se actualizan cada jornada";
        if (sub != "") head.AddChild(UiKit.Mono(sub, 13));
        // The honor roll link appears only for final races that also have a season summary.
        if (_final && _c.SeasonSummaryFor(st.SeasonNumber) is not null) head.AddChild(UiKit.Button("Cuadro de honor ›", () => SeasonAwardsScreen.Open(_shell, st.SeasonNumber)));
        AddChild(head);

        // ClipContents hides whatever part of a page, such as the drawn outfield arc, falls
        // outside the host.
        var host = UiKit.Expand(new Control { ClipContents = true });
        AddChild(host);
        // Las dos páginas se montan a la vez; SetTab muestra una.
        _pages[0] = _grid; _pages[1] = _board;
        // Both pages fill the host and overlap; only their Visible flags decide which one shows.
        foreach (var p in _pages) { host.AddChild(p); p.SetAnchorsPreset(LayoutPreset.FullRect); }
        // Sin carreras todavía: el aviso de cuándo arrancan.
        if (_races is null) host.AddChild(Ticket());
        // The callback starts the portrait fill at slot 0 and re-enables _Process, which may
        // already have switched itself off after the build.
        AddChild(new ArtGate(() => { _fillAt = 0; SetProcess(true); }, 1.5));
        // Arranca por la pestaña elegida (la primera si acabas de entrar).
        SetTab(_tab, false);
    }

    /// <summary>Los pasos del montaje por piezas; _Process termina los que queden.</summary>
    public IEnumerator<bool> StagedSteps() => _steps ??= BuildSteps();
    public override void _Process(double delta)
    {
        // Without a staged builder, the first frame creates the iterator here.
        _steps ??= BuildSteps();
        // Runs whatever build steps remain synchronously within this frame.
        while (_steps.MoveNext()) { } // termina lo que quede del montaje
        if (_fillAt >= 0)
        {
            // Fills at most SlotsPerFrame portraits per frame and skips slots that have already
            // been freed. With 34 slots, the frames fill 10, 10, 10 and 4. After the fourth,
            // _fillAt is 34 and is reset to -1.
            for (int i = 0; i < SlotsPerFrame && _fillAt < _slots.Count; i++, _fillAt++)
                if (GodotObject.IsInstanceValid(_slots[_fillAt])) _slots[_fillAt].Fill();
            // Processing stays on until every queued slot has been visited.
            if (_fillAt < _slots.Count) return;
            _fillAt = -1;
        }
        // Reached when the build is done and no fill is pending. A later ArtGate callback turns
        // processing back on.
        SetProcess(false);
    }
    /// <summary>Saca el contenido de la tarjeta para montarlo por piezas.</summary>
    static Node Detach(Control card)
    {
        // Takes only the card's first child, which is the content VBox that SpotCard adds first.
        var inner = card.GetChild(0);
        card.RemoveChild(inner);
        return inner;
    }

    /// <summary>La pantalla pieza a pieza: primero la pestaña visible y luego la otra; al final arrancan los retratos.</summary>
    IEnumerator<bool> BuildSteps()
    {
        // Pass 0 builds the visible tab and pass 1 builds the other one. With _tab = 1, the
        // diamond is built before the award columns.
        for (int pass = 0; pass < 2; pass++)
        {
            int k = (pass == 0 ? _tab : 1 - _tab);
            if (k == 0)
            {
                // Una columna por premio mayor.
                foreach (var kind in Majors)
                {
                    Control? col = null;
                    // The finally block runs even if the iterator is disposed mid-build. A column
                    // that was created but never attached to _grid is then handed to
                    // NodeReaper.Bury instead of being left orphaned.
                    try
                    {
                        // MajorColumn reports its column through this callback before its first
                        // yield, so col is set even if iteration stops early.
                        var made = new Action<Control>(c => col = c);
                        // Each yield inside MajorColumn becomes one build step here.
                        foreach (var step in MajorColumn(kind, Race(kind), made)) yield return true;
                        UiKit.Expand(col!);
                        yield return true;
                        foreach (var step in ScreenStage.AddInPieces(_grid, col!)) yield return true;
                    }
                    finally { if (col is not null && GodotObject.IsInstanceValid(col) && col.GetParent() is null) NodeReaper.Bury(col); }
                }
            }
            else
            {
                foreach (var spot in BateDePlata.Spots)
                {
                    RaceKind kind = BateDePlata.RaceOf(spot);
                    // The catcher card is 480 wide and every other card is 262.
                    // DiamondBoard.Layout places cards using these same widths.
                    var card = SpotCard(kind, Race(kind), spot == Spot.C ? 480 : 262);
                    Node? inner = null;
                    // The card's content is detached, the empty card is placed on the board, and
                    // the content is re-added in pieces. The finally block frees whichever of card
                    // or content is left without a parent if building stops partway.
                    try
                    {
                        yield return true; inner = Detach(card);
                        _board.AddCard(spot, card);
                        foreach (var step in ScreenStage.AddInPieces(card, inner)) yield return true;
                    }
                    finally { if (GodotObject.IsInstanceValid(card) && card.GetParent() is null) NodeReaper.Bury(card); if (inner is not null && GodotObject.IsInstanceValid(inner) && inner.GetParent() is null) NodeReaper.Bury(inner); }
                    inner = null;
                }
                // The legend is added last. Layout returns early until a legend exists, so the
                // board is first laid out here.
                _board.AddLegend(Legend());
                yield return true;
            }
        }
        // Runs only after both passes have finished.
        Art.StartPending(); // los retratos, al final
    }

    /// <summary>
    /// Refocusing happens only when focus is requested and the current focus owner lies inside the
    /// page being left, because _pages[_tab] still refers to the old tab at this point.
    /// </summary>
    void SetTab(int tab, bool focus = true)
    {
        // El foco sigue a la pestaña solo si estaba dentro de la página que se deja.
        bool refocus = focus && GetViewport()?.GuiGetFocusOwner() is { } owner && _pages[_tab].IsAncestorOf(owner);
        _tab = tab;
        for (int i = 0; i < 2; i++)
        {
            bool on = i == tab; _pages[i].Visible = on;
            var tb = _tabs[i];
            // The selected tab gets an ink fill and the other a card fill. The same stylebox is
            // applied to all four states so hovering or pressing does not change a tab's look.
            var sb = ThemeFactory.BoxCached(on ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 14, 3);
            foreach (var s in new[] { "normal", "hover", "pressed", "focus" }) tb.AddThemeStyleboxOverride(s, sb);
            var ftb = on ? Palette.OnInk : Palette.Ink;
            tb.AddThemeColorOverride("font_color", ftb); tb.AddThemeColorOverride("font_hover_color", ftb); tb.AddThemeColorOverride("font_pressed_color", ftb);
        }
        // Skipped when the new page has no rows, because its _firstFocus entry is still null.
        if (refocus) _firstFocus[tab]?.GrabFocus();
    }
    public override void _UnhandledInput(InputEvent e)
    {
        // Ignores key releases, auto-repeat and input while the screen is hidden.
        if (e is not InputEventKey k || !k.Pressed || k.Echo || !IsVisibleInTree()) return;
        // Marking the input as handled stops Q/E from reaching other nodes.
        if (k.Keycode == Key.Q) { SetTab(0); GetViewport().SetInputAsHandled(); }
        else if (k.Keycode == Key.E) { SetTab(1); GetViewport().SetInputAsHandled(); }
    }

    // ---------- building blocks ----------

    static readonly RaceKind[] Majors = { RaceKind.Mvp, RaceKind.Pitcher, RaceKind.Rookie, RaceKind.Reliever };
    /// <summary>
    /// Used to highlight the user's own players in row backgrounds.
    /// </summary>
    bool Mine(RaceEntry e) => e.TeamId == _c.State.UserTeamId;
    Team TeamOf(RaceEntry e) => _c.League.Team(e.TeamId);
    Player PlayerOf(RaceEntry e) => _c.League.Player(e.PlayerId);
    // La línea de ritmo, sin lo que va antes de " OPS · ".
    string Sub(RaceEntry e) => _final ? e.Line : (e.Pace.IndexOf(" OPS · ", System.StringComparison.Ordinal) is int i && i >= 0 ? e.Pace[(i + 7)..] : e.Pace);

    /// <summary>Retrato del jugador; se rellena después, por tandas.</summary>
    PortraitSlot Slot(RaceEntry e, bool bust, float hPx, float? slotH = null)
    {
        var s = new PortraitSlot(TeamOf(e), e.PlayerId, bust, hPx, slotH);
        // Slots are registered in creation order, so portraits fill in build order, visible tab
        // first.
        _slots.Add(s);
        return s;
    }
    // Fila pulsable que abre la ficha del jugador; la primera de cada página se guarda para el foco.
    EntryRow Row(RaceEntry e, bool alt, int padH, int padV, int page)
    {
        int pid = e.PlayerId;
        var btn = new EntryRow(PremiosUi.RowBox(Mine(e), alt, false, padH, padV), PremiosUi.RowBox(Mine(e), alt, true, padH, padV),
            () => _shell.OpenPlayer(pid));
        // page is 0 for the award columns and 1 for the diamond cards, so each page keeps its own
        // first row.
        _firstFocus[page] ??= btn; return btn;
    }

    // Enlaces a la ficha del premio, del equipo y del jugador.
    static Control AwardLink(RaceKind k, Label title) => CardLink.Wrap(title, CardRef.Award(AwardNames.Of(k)));
    static Control TeamLink(RaceEntry e, Control logo) => CardLink.Wrap(logo, CardRef.Team(e.TeamId));
    static Control PlayerLink(RaceEntry e, Label name) => CardLink.Wrap(name, CardRef.Player(e.PlayerId));
    static PanelContainer CardBox(int shadow = 3)
    {
        var box = new PanelContainer { ClipContents = true };
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 2, 2, shadow));
        return box;
    }
    /// <summary>Padding wrapper.</summary>
    static Control Pad(Control c, int l, int t, int r, int b) { var m = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore }; m.AddThemeConstantOverride("margin_left", l); m.AddThemeConstantOverride("margin_top", t); m.AddThemeConstantOverride("margin_right", r); m.AddThemeConstantOverride("margin_bottom", b); m.AddChild(c); return m; }
    static Label Text(string s, int size, Color? col, Font font, bool ell = true)
    {
        // A null color falls back to Palette.Ink.
        var l = UiKit.Label(s, size, col ?? Palette.Ink, font, HorizontalAlignment.Left);
        l.MouseFilter = MouseFilterEnum.Ignore;
        return ell ? PremiosUi.Ell(l) : l;
    }

    /// <summary>
    /// Null when there are no races or no race of that kind.
    /// </summary>
    AwardRace? Race(RaceKind k) => _races?.Get(k);
    /// <summary>
    /// Kinds other than the four majors fall through to their Silver Bat position name.
    /// </summary>
    static string Title(RaceKind k) => k switch { RaceKind.Mvp => "Jugador Más Valioso", RaceKind.Pitcher => "Mejor Lanzador", RaceKind.Rookie => "Novato del Año", RaceKind.Reliever => "Relevista del Año", _ => AwardNames.SpotName(BateDePlata.SpotOf(k)) };
    static string Unit(RaceKind k) => k switch { RaceKind.Mvp => "valor en carreras", RaceKind.Pitcher => "valor + 0.8 × G", RaceKind.Rookie => "valor · primera Serie", RaceKind.Reliever => "salvadas + SV", RaceKind.BateOF => "ganan 3", _ => "OPS" };
    IEnumerable<bool> MajorColumn(RaceKind k, AwardRace? race, Action<Control> made)
    {
        // The column is reported before any yield, so the caller can attach or free it whatever
        // happens later.
        var col = CardBox(3); made(col);
        var v = UiKit.VBox();
        col.AddChild(v);
        var meta = UiKit.HBox(8, AwardLink(k, PremiosUi.Lab(Title(k), 15))); var unit = Text(Unit(k), 10, Palette.InkSoft, Fonts.Mono); unit.HorizontalAlignment = HorizontalAlignment.Right; meta.AddChild(unit);
        v.AddChild(Pad(meta, 12, 5, 12, 3));
        var lead = race?.Leader;
        // With no race or no leader, the column gets a dashed placeholder and ends without
        // yielding.
        if (race is null || lead is null)
        { v.AddChild(UiKit.Expand(Pad(UiKit.Expand(new DashedBox()), 10, 2, 10, 10))); yield break; }
        // The header is one build step. The leader block follows in the next step.
        yield return true;
        v.AddChild(UiKit.Rule());
        // The row's minimum height of 168 matches the 168 slot height of the leader portrait.
        var lr = Row(lead, false, 10, 0, 0); lr.CustomMinimumSize = new Vector2(0, 168);
        var line = UiKit.HBox(8);
        var port = Slot(lead, false, 160, 168); port.SizeFlagsVertical = SizeFlags.ShrinkEnd; line.AddChild(port);
        var (lscore, lmetric) = PremiosUi.SplitScore(lead.ScoreText);
        var text = UiKit.VBox(2, TeamLink(lead, PremiosUi.Logo(TeamOf(lead).Abbr, 40)), Text(lscore, 34, Palette.Ink, Fonts.Display, false), Text(lmetric, 11, Palette.InkSoft, Fonts.Mono, false));
        // The "Ganador" label appears only once the races are final.
        var mr = UiKit.HBox(6, PremiosUi.Move(lead, 13)); if (_final) mr.AddChild(PremiosUi.Lab("Ganador", 12));
        text.AddChild(mr);
        text.SizeFlagsVertical = SizeFlags.ShrinkEnd; text.MouseFilter = MouseFilterEnum.Ignore;
        line.AddChild(Pad(text, 0, 0, 0, 10)); line.MouseFilter = MouseFilterEnum.Ignore;
        lr.AddChild(line); v.AddChild(lr);
        v.AddChild(UiKit.Rule());
        v.AddChild(Pad(UiKit.VBox(-2, PlayerLink(lead, Text(PlayerOf(lead).FullName, 20, Palette.Ink, Fonts.Display))
            , Text(Sub(lead), 12, Palette.InkSoft, Fonts.Mono)), 12, 4, 12, 5));
        v.AddChild(UiKit.Rule());
        // Rows start at Top[1]; Top[0] is not drawn in this list.
        for (int i = 1; i < race.Top.Count; i++)
        {
            // Yields before each odd index (1, 3, 5, …), so every build step adds two rows.
            if (i % 2 == 1) yield return true; // dos filas por frame
            var e = race.Top[i];
            // Even indices get the alternate row shading.
            var row = UiKit.Expand(Row(e, i % 2 == 0, 10, 0, 0)); row.CustomMinimumSize = new Vector2(0, 80);
            var line2 = UiKit.HBox(7); line2.MouseFilter = MouseFilterEnum.Ignore;
            var num = Text($"{e.Rank}", 12, Palette.InkSoft, Fonts.Mono, false); num.CustomMinimumSize = new Vector2(14, 0);
            line2.AddChild(num);
            var fp = Slot(e, true, 72, 80); fp.SizeFlagsVertical = SizeFlags.Fill; line2.AddChild(fp);
            var text2 = UiKit.VBox(-1, PlayerLink(e, Text(PlayerOf(e).ShortName, 14, Palette.Ink, Fonts.BodyBold)), Text(Sub(e), 12, Palette.InkSoft, Fonts.DisplayBold), UiKit.HBox(8, TeamLink(e, PremiosUi.Logo(TeamOf(e).Abbr, 20)), PremiosUi.Move(e, 12)));
            text2.SizeFlagsHorizontal = SizeFlags.ExpandFill; text2.SizeFlagsVertical = SizeFlags.ShrinkCenter; text2.MouseFilter = MouseFilterEnum.Ignore;
            line2.AddChild(text2);
            var (sscore, smetric) = PremiosUi.SplitScore(e.ScoreText);
            var right = UiKit.VBox(-2, Text(sscore, 14, Palette.Ink, Fonts.MonoSemi, false), Text(Gap(e), 11, Palette.InkSoft, Fonts.Mono, false));
            // Both children were made by Text, which returns a Label, so the cast holds.
            foreach (var l in right.GetChildren()) ((Label)l).HorizontalAlignment = HorizontalAlignment.Right;
            right.SizeFlagsVertical = SizeFlags.ShrinkCenter; right.MouseFilter = MouseFilterEnum.Ignore;
            line2.AddChild(right);
            row.AddChild(line2); v.AddChild(row);
        }
    }
    /// <summary>
    /// Rank 1 shows "LÍDER". For other ranks, a leading "a " is dropped from the gap text, and only
    /// the score part that SplitScore returns is shown after a minus sign.
    /// </summary>
    static string Gap(RaceEntry e) => e.Rank == 1 ? "LÍDER" : "−" + PremiosUi.SplitScore((e.GapText.StartsWith("a ", System.StringComparison.Ordinal) ? e.GapText[2..] : e.GapText)).Item1;
    /// <summary>La tarjeta de un puesto del Bate de Plata.</summary>
    Control SpotCard(RaceKind k, AwardRace? race, int width)
    {
        var card = CardBox(3); card.CustomMinimumSize = new Vector2(width, 0);
        var v = UiKit.VBox(); card.AddChild(v);
        v.AddChild(Pad(UiKit.HBox(6, AwardLink(k, PremiosUi.Lab(AwardNames.SpotName(BateDePlata.SpotOf(k)), 13)), UiKit.Spacer(), UiKit.Mono(Unit(k), 10)),
            10, 3, 10, 2));
        var lead = race?.Leader;
        if (race is null || lead is null)
        { var empty = new DashedBox { CustomMinimumSize = new Vector2(0, 160) }; v.AddChild(Pad(empty, 10, 2, 10, 10)); return card; }
        // The number of winners is at least 1. With more than one winner, the leader and every row
        // ranked within the winners get the Plata badge.
        int winners = Math.Max(1, race.Winners);
        v.AddChild(UiKit.Rule());
        // El líder, en su fila grande.
        var lr = Row(lead, false, 0, 0, 1); lr.CustomMinimumSize = new Vector2(0, 62);
        var line = UiKit.HBox(0); line.MouseFilter = MouseFilterEnum.Ignore;
        var port = Slot(lead, true, 60, 62); port.SizeFlagsVertical = SizeFlags.ShrinkEnd; line.AddChild(port);
        // The badge is shown only when the position has more than one winner.
        var name = UiKit.HBox(5, PlayerLink(lead, Text(PlayerOf(lead).ShortName, 14, Palette.Ink, Fonts.BodyBold))); if (winners > 1) name.AddChild(PremiosUi.Plata(10));
        var (dscore, dmetric) = PremiosUi.SplitScore(lead.ScoreText);
        var text = UiKit.VBox(-3, name, UiKit.HBox(7, Text(dscore, 23, Palette.Ink, Fonts.Display, false), PremiosUi.Move(lead, 12)), Text(Sub(lead), 12, Palette.InkSoft, Fonts.DisplayBold));
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill; text.SizeFlagsVertical = SizeFlags.ShrinkCenter; text.MouseFilter = MouseFilterEnum.Ignore;
        line.AddChild(UiKit.Expand(Pad(text, 8, 0, 6, 0), true, false));
        line.AddChild(Pad(TeamLink(lead, PremiosUi.Logo(TeamOf(lead).Abbr, 28)), 0, 0, 8, 0));
        lr.AddChild(line); v.AddChild(lr);
        v.AddChild(UiKit.Rule());
        for (int i = 1; i < race.Top.Count; i++)
        {
            var e = race.Top[i];
            var row = Row(e, i % 2 == 0, 8, 0, 1); row.CustomMinimumSize = new Vector2(0, 28);
            var line2 = UiKit.HBox(6); line2.MouseFilter = MouseFilterEnum.Ignore;
            var num = Text($"{e.Rank}", 11, Palette.InkSoft, Fonts.Mono, false); num.CustomMinimumSize = new Vector2(10, 0);
            line2.AddChild(num);
            var fp = Slot(e, true, 27, 28); fp.SizeFlagsVertical = SizeFlags.ShrinkEnd; line2.AddChild(fp);
            // With winners = 3, ranks 1–3 get the badge and rank 4 onward do not.
            var nm = UiKit.HBox(5, PlayerLink(e, Text(PlayerOf(e).LastName, 13, Palette.Ink, Fonts.BodySemi))); if (winners > 1 && e.Rank <= winners) nm.AddChild(PremiosUi.Plata(10));
            nm.SizeFlagsHorizontal = SizeFlags.ExpandFill; nm.MouseFilter = MouseFilterEnum.Ignore;
            line2.AddChild(nm);
            line2.AddChild(TeamLink(e, PremiosUi.Logo(TeamOf(e).Abbr, 19)));
            var (escore, emetric) = PremiosUi.SplitScore(e.ScoreText);
            var col = UiKit.VBox(-5, Text(escore, 12, Palette.Ink, Fonts.MonoSemi, false), Text(Gap(e), 10, Palette.InkSoft, Fonts.Mono, false));
            foreach (var l in col.GetChildren()) ((Label)l).HorizontalAlignment = HorizontalAlignment.Right;
            col.CustomMinimumSize = new Vector2(44, 0); col.SizeFlagsVertical = SizeFlags.ShrinkCenter; col.MouseFilter = MouseFilterEnum.Ignore;
            line2.AddChild(col);
            // A fixed width keeps the last column aligned across rows.
            var mv = PremiosUi.Move(e, 11); mv.CustomMinimumSize = new Vector2(24, 0); line2.AddChild(mv);
            row.AddChild(line2); v.AddChild(row);
            // La separación punteada va tras el último ganador
            if (winners > 1 && e.Rank == winners && i < race.Top.Count - 1) v.AddChild(new DashedRule());
        }
        return card;
    }
    // La leyenda del Bate de Plata.
    Control Legend()
    {
        var panel = new PanelContainer();
        // A null border color and zero border width give a flat tinted panel.
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.RowAlt, null, 0, 6, 0, 0));
        panel.CustomMinimumSize = new Vector2(262, 0); panel.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        // The dashed outline is added before the padded content, so the content is drawn over it.
        panel.AddChild(new DashedBox { Ink = Palette.Ink });
        var p = UiKit.VBox(5);
        p.AddChild(PremiosUi.Lab("Bate de Plata", 13));
        var lbl = UiKit.Paragraph("El mejor bateador por OPS en cada puesto. Su puesto es donde más juegos jugó.", 13); lbl.CustomMinimumSize = new Vector2(234, 0); p.AddChild(lbl);
        // WordSmart wrapping at a minimum width of 234 keeps the text inside the 262-wide panel
        // after 14-pixel side margins.
        var min = UiKit.Mono("Mínimo 2.7 turnos por juego del equipo · ↑↓ desde la jornada anterior", 11); min.AutowrapMode = TextServer.AutowrapMode.WordSmart; min.CustomMinimumSize = new Vector2(234, 0); p.AddChild(min);
        var sw = new PanelContainer { CustomMinimumSize = new Vector2(26, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        // The same row box used for the user's own rows serves as the legend swatch.
        sw.AddThemeStyleboxOverride("panel", PremiosUi.RowBox(true, false, false, 8, 2));
        p.AddChild(UiKit.HBox(6, sw, UiKit.Label("tus jugadores", 13)));
        panel.AddChild(Pad(p, 14, 10, 14, 10));
        return panel;
    }
    /// <summary>Aviso mientras no hay carreras: cuándo arrancan.</summary>
    Control Ticket()
    {
        var st = _c.State;
        // Jornada 7 gives 11 - 7 = 4, "Faltan 4 jornadas". Jornada 10 or later is clamped to 1.
        // The countdown appears only during the regular phase.
        int left = Math.Max(1, 11 - st.Jornada);
        string when = (st.Phase == SeasonPhase.Regular ? left == 1 ? "Falta 1 jornada" : $"Faltan {left} jornadas" : "La temporada aún no empieza") + " · los mínimos se escalan a los juegos jugados";
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 6, 30, 20, 6));
        var inner = UiKit.VBox(8, UiKit.Label("LAS CARRERAS ARRANCAN EN LA J10", 38, Palette.Ink, Fonts.Display, HorizontalAlignment.Center),
            UiKit.Label(when, 13, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Center));
        panel.AddChild(inner);
        // The CenterContainer fills the host, so the notice stays centered whatever the host's
        // size.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore }; center.AddChild(panel); center.SetAnchorsPreset(LayoutPreset.FullRect);
        return center;
    }

    /// <summary>El diamante del Bate de Plata: las tarjetas de cada puesto colocadas sobre el campo dibujado.</summary>
    sealed partial class DiamondBoard : Control
    {
        /// <summary>
        /// The translucent colors let the field drawing sit faintly behind the cards.
        /// </summary>
        static readonly Color ArcInk = new(0.11f, 0.14f, 0.25f, 0.35f);
        static readonly Color FoulInk = new(0.11f, 0.14f, 0.25f, 0.3f);
        static readonly Color DiamondInk = new(0.11f, 0.14f, 0.25f, 0.45f);
        static readonly Color Dirt = new(0.79f, 0.6f, 0.18f, 0.13f);
        static readonly Color MoundFill = new(0.79f, 0.6f, 0.18f, 0.18f);

        Control? _legend;
        Vector2[] _arc = Array.Empty<Vector2>(), _diamond = Array.Empty<Vector2>(), _diamondLine = Array.Empty<Vector2>();
        /// <summary>
        /// Each of the three bases has four corners, plus a five-point closed outline for
        /// DrawPolyline.
        /// </summary>
        readonly Vector2[][] _bases = { new Vector2[4], new Vector2[4], new Vector2[4] }, _baseLines = { new Vector2[5], new Vector2[5], new Vector2[5] };
        Vector2[] _plate = new Vector2[5], _plateLine = new Vector2[6];
        Vector2 _home, _mound, _foulL, _foulR;
        // Una tarjeta por puesto.
        readonly Dictionary<Spot, Control> _cards = new();

        /// <summary>
        /// Every resize re-runs Layout.
        /// </summary>
        public DiamondBoard() { MouseFilter = MouseFilterEnum.Ignore; Resized += Layout; }
        public void AddCard(Spot s, Control card) { _cards[s] = card; AddChild(card); }
        /// <summary>
        /// Moving the legend to child index 0 draws it behind the cards. Layout runs at once if the
        /// board already has a size.
        /// </summary>
        public void AddLegend(Control c) { _legend = c; AddChild(c); MoveChild(c, 0); if (Size.X > 0) Layout(); }

        Vector2 Place(Control c, float x, float y)
        {
            // Width comes from the card's fixed minimum width (262 or 480), and height from its
            // content's combined minimum.
            var size = new Vector2(c.CustomMinimumSize.X, c.GetCombinedMinimumSize().Y);
            c.Size = size; c.Position = new Vector2(MathF.Round(x), MathF.Round(y));
            return size;
        }

        void Layout()
        {
            float w = Size.X, h = Size.Y;
            // Nothing is placed until the board has a size and the legend exists. Layout also
            // indexes every spot in _cards, so all seven cards must already be added.
            if (w <= 0 || h <= 0 || _legend is null) return;
            float cardH = 0;
            foreach (var c in _cards.Values) cardH = Math.Max(cardH, c.GetCombinedMinimumSize().Y);
            // With h = 700 and a tallest card of 300, inner is 400 and mid is 200. The rows then
            // sit at y = 0, 200 and 400.
            float inner = Math.Max(0, h - cardH), mid = inner / 2;
            Place(_cards[Spot.OF], 0, 0);
            Place(_cards[Spot.C], (w - 480) / 2, 0);
            if (_legend is not null) Place(_legend, w - 262, 0);
            // The middle pair is inset by 14.7% of the width from each side.
            Place(_cards[Spot.SS], w * 0.147f, mid);
            Place(_cards[Spot.B2], w - 262 - w * 0.147f, mid);
            Place(_cards[Spot.B3], 0, inner);
            Place(_cards[Spot.DH], (w - 262) / 2, inner);
            Place(_cards[Spot.B1], w - 262, inner);
            // Home plate sits 40 pixels above the bottom, centered horizontally.
            _home = new Vector2(w / 2, h - 40);
            // El diamante se dibuja sobre el home, abajo al centro.
            float side = MathF.Sqrt(0.5f) * 190 * 1.2f;
            Vector2 first = _home + new Vector2(side, -side), second = _home + new Vector2(0, -2 * side), third = _home + new Vector2(-side, -side);
            // The mound is placed midway between home and second.
            _mound = _home + new Vector2(0, -side);
            _diamond = new[] { _home, first, second, third };
            _diamondLine = new[] { _home, first, second, third, _home };
            // The foul lines run at 45° outward, 560 pixels in each direction.
            _foulL = _home + new Vector2(-560, -560);
            _foulR = _home + new Vector2(560, -560);
            // Check: from o to a pole, dx = 560 and dy = √264000. 560² + 264000 = 577600 = 760²,
            // so the arc meets both poles.
            var o = _home + new Vector2(0, -560 + MathF.Sqrt(264000)); // centro del arco de radio 760 que pasa por los dos postes
            float a0 = MathF.Atan2(_foulL.Y - o.Y, _foulL.X - o.X), a1 = MathF.Atan2(_foulR.Y - o.Y, _foulR.X - o.X);
            var arc = new List<Vector2>(64);
            const int n = 60;
            for (int i = 0; i <= n; i++)
            {
                // Sweeps 61 points evenly from the left pole angle to the right one.
                float a = a0 + (a1 - a0) * i / n;
                var p = o + new Vector2(MathF.Cos(a), MathF.Sin(a)) * 760;
                // Points above y = 1 are dropped, so the arc is cut at the board's top edge.
                if (p.Y >= 1) arc.Add(p);
            }
            _arc = arc.ToArray();
            var baseCenters = new[] { first, second, third };
            for (int i = 0; i < 3; i++)
            {
                var c = baseCenters[i];
                // Each base is a square rotated 45° with corners 10 pixels from its center.
                var b = new[] { c + new Vector2(0, -10), c + new Vector2(10, 0), c + new Vector2(0, 10), c + new Vector2(-10, 0) };
                _bases[i] = b;
                _baseLines[i] = new[] { b[0], b[1], b[2], b[3], b[0] };
            }
            var pl = _home;
            // The plate is a five-point pentagon around home, with its point facing down.
            _plate = new[] { pl + new Vector2(-9, -6), pl + new Vector2(9, -6), pl + new Vector2(9, 0), pl + new Vector2(0, 8), pl + new Vector2(-9, 0) };
            _plateLine = new[] { _plate[0], _plate[1], _plate[2], _plate[3], _plate[4], _plate[0] };
            QueueRedraw();
        }

        public override void _Draw()
        {
            // Nothing is drawn before the first successful Layout.
            if (_diamond.Length == 0) return;
            if (_arc.Length > 1) DrawPolyline(_arc, ArcInk, 3f);
            DrawLine(_home, _foulL, FoulInk, 2f); DrawLine(_home, _foulR, FoulInk, 2f);
            DrawColoredPolygon(_diamond, Dirt);
            DrawPolyline(_diamondLine, DiamondInk, 2.5f);
            DrawCircle(_mound, 16, MoundFill); DrawArc(_mound, 16, 0, MathF.PI * 2, 40, ArcInk, 2f);
            for (int i = 0; i < 3; i++) { DrawColoredPolygon(_bases[i], Palette.Card); DrawPolyline(_baseLines[i], Palette.Ink, 2f); }
            DrawColoredPolygon(_plate, Palette.Card); DrawPolyline(_plateLine, Palette.Ink, 2f);
        }
    }

    /// <summary>Línea roja punteada tras el último ganador del Bate de Plata.</summary>
    sealed partial class DashedRule : Control
    {
        public DashedRule()
        {
            // Two pixels tall. Redrawing on resize keeps the dashes spanning the full width.
            CustomMinimumSize = new Vector2(0, 2); MouseFilter = MouseFilterEnum.Ignore;
            Resized += QueueRedraw;
        }

        public override void _Draw()
        {
            // Dashes are drawn along y = 1, the vertical middle of the 2-pixel control, with a
            // dash length of 6.
            DrawDashedLine(new Vector2(0, 1), new Vector2(Size.X, 1), Palette.Red, 2, 6);
        }
    }
}
