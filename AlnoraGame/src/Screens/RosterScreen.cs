/*
 * Builds the user team's roster screen as one Godot container. A header shows roster counts, team
 * chemistry as a word, and payroll against the budget. Below it, a tab bar chooses one body: the
 * free-agent board, a batters table or a pitchers table. The chosen tab lives in a static field,
 * so it outlasts each screen instance; pressing a tab stores its index and then asks the shell to
 * refresh. Static helpers build the portrait, potential, rating, morale and name cells for both
 * tables.
 */
using Godot;
using System.Linq;
using QualeNix.Models;
using QualeNix.Util;
using QualeNix.Development;
using Alnora.Game.Ui;
using Fmt = Alnora.Game.Ui.Fmt;

namespace Alnora.Game.Screens;

/// <summary>Plantilla: pestañas bateo/pitcheo (y agentes libres en off-season), lesionados con jornadas.</summary>
public partial class RosterScreen : VBoxContainer
{
    /// <summary>
    /// Selected tab (0 batters, 1 pitchers, 2 free agents). Being static, every RosterScreen
    /// instance shares it, and it keeps its value across rebuilds.
    /// </summary>
    static int _tab;

    public RosterScreen(Shell shell)
    {
        var team = shell.Career.UserTeam;
        // The roster is turned into a list because the code goes through it several times: for the
        // header counts and again to filter batters or pitchers.
        var roster = shell.Career.League.ActiveRoster(team.Id).ToList();
        AddThemeConstantOverride("separation", 10);
        // Cabecera útil: los números del equipo junto al título.
        double chem = PlayerSystems.Chemistry(shell.Career.League, team.Id, shell.Career.State.Year);
        // Payroll is compared with team.Budget further down, and the salary label turns red only
        // when payroll is strictly above the cap.
        int payroll = Market.Payroll(shell.Career.League, team.Id);
        const int hPad = 14;
        AddChild(UiKit.HBox(hPad,
            UiKit.Title("Nómina"),
            Help.WithHelp(UiKit.Mono($"{roster.Count}/25 · {roster.Count(p => p.IsPitcher)} lanzadores · {roster.Count(p => !p.IsPitcher)} jugadores de posición · escala 1-20"), "roster"),
            UiKit.Spacer(),
            Help.WithHelp(UiKit.Label($"QUÍMICA: {PlayerSystems.ChemistryWord(chem).ToUpperInvariant()}", 16, Palette.Ink), "quimica"),
            UiKit.Spacer(false, false, 6),
            Help.WithHelp(UiKit.Mono($"Salarios {PlayerText.Cup(payroll)} · tope {PlayerText.Cup(team.Budget)}", 13,
                payroll > team.Budget ? Palette.Red : Palette.InkSoft), "tope")));

        // Pestañas: Bateadores / Lanzadores. La de agentes libres solo en off-season.
        bool offSeason = shell.Career.State.Phase is SeasonPhase.Offseason or SeasonPhase.Preseason;
        // Tab 2 exists only while free agency is open (off-season and pre-season). Once the phase moves on, a
        // stale 2 falls back to batters instead of opening a tab that has no button.
        if (!offSeason && _tab == 2) _tab = 0;
        // Buttons are added in label order, so each button's index matches the _tab value it
        // selects.
        var tabBar = UiKit.HBox(6);
        var tabLabels = offSeason ? new[] { "Bateadores", "Lanzadores", "Agentes libres" } : new[] { "Bateadores", "Lanzadores" };
        for (int i = 0; i < tabLabels.Length; i++)
        {
            // The loop variable is copied so that each Pressed lambda captures its own index;
            // capturing i directly would make every button see the value i has after the loop.
            int idx = i;
            bool on = i == _tab;
            var b = new Button { Text = tabLabels[i].ToUpperInvariant() };
            // The selected tab is filled with ink and the others with card colour. Removing the
            // bottom border and bottom corners leaves each tab open at its lower edge.
            var normal = ThemeFactory.Box(on ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 14, 4);
            normal.CornerRadiusBottomLeft = normal.CornerRadiusBottomRight = 0; normal.BorderWidthBottom = 0;
            b.AddThemeStyleboxOverride("normal", normal);
            b.AddThemeColorOverride("font_color", on ? Palette.OnInk : Palette.Ink);
            b.AddThemeFontOverride("font", Fonts.DisplayBold);
            b.AddThemeFontSizeOverride("font_size", 16);
            // The handler only stores the index and calls shell.Refresh; the button itself does
            // not change the body.
            b.Pressed += () => { _tab = idx; shell.Refresh(); };
            // Only the free-agent tab gets help, without the «?» mark, so the click still
            // switches tabs instead of opening help.
            if (i == 2) Help.WithHelp(b, "agentes_libres", false);   // ⓘ con la explicación de la pestaña
            tabBar.AddChild(b);
        }
        var tabWrap = new MarginContainer();
        tabWrap.AddThemeConstantOverride("margin_left", 10);
        tabWrap.AddChild(tabBar);
        var box = UiKit.VBox();
        box.AddChild(tabWrap);

        // The free-agent branch returns early. Its board is added without the scroll wrapper and
        // without the footer hint used by the two tables, and the box expands to fill the height.
        if (_tab == 2)   // Agentes libres: el tablero del mercado de fichajes
        {
            box.SizeFlagsVertical = SizeFlags.ExpandFill;
            box.AddChild(new FreeAgentBoard(shell));
            AddChild(box);
            var hintFA = UiKit.Mono("↑↓ elegir · Enter o clic: su ficha, para firmarlo · ←→ o clic en la columna: ordenar · I invierte · 1–5 filtros (Mayús. atrás) · 0 sin filtros",
                13, Palette.Muted);
            hintFA.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            AddChild(hintFA);
            return;
        }

        // Any _tab other than 0 goes to the pitching branch, including 1 and any other value set
        // through QaTab.
        if (_tab == 0)
        {
            var btBatting = new RowTable(
                new RowTable.Col("#", 30),
                new RowTable.Col("", 56),
                new RowTable.Col("Jugador", 180, HorizontalAlignment.Left, true),
                new RowTable.Col("Pos", 40, align: HorizontalAlignment.Left),
                new RowTable.Col("Edad", 40, align: HorizontalAlignment.Right),
                new RowTable.Col("B", 24, align: HorizontalAlignment.Center),
                new RowTable.Col("POT", 38, tip: "potencial", align: HorizontalAlignment.Center),
                new RowTable.Col("Moral", 92, tip: "moral"),
                new RowTable.Col("CON Z", 44, tip: "contacto", align: HorizontalAlignment.Center),
                new RowTable.Col("CON D", 44, tip: "contacto", align: HorizontalAlignment.Center),
                new RowTable.Col("POD Z", 44, tip: "poder", align: HorizontalAlignment.Center),
                new RowTable.Col("POD D", 44, tip: "poder", align: HorizontalAlignment.Center),
                new RowTable.Col("VEL", 36, tip: "velocidad", align: HorizontalAlignment.Center),
                new RowTable.Col("FIL", 36, tip: "defensa", align: HorizontalAlignment.Center),
                new RowTable.Col("BRA", 36, tip: "brazo", align: HorizontalAlignment.Center),
                new RowTable.Col("G", 32, align: HorizontalAlignment.Right),
                new RowTable.Col("AVE", 48, align: HorizontalAlignment.Right),
                new RowTable.Col("HR", 32, align: HorizontalAlignment.Right),
                new RowTable.Col("OPS", 52, align: HorizontalAlignment.Right))
            { Gap = 6 };
            // Batters are sorted by the integer value of their Position enum, then by last name.
            foreach (var p in roster.Where(p => !p.IsPitcher).OrderBy(p => (int)p.Position).ThenBy(p => p.LastName))
            {
                // Only regular-season lines feed the G, AVE, HR and OPS columns.
                var line = shell.Career.Stats.BattingFor(p.Id, GamePhase.Regular);
                // Rows are 46 high, so the 44-high portrait fits inside. Clicking a row opens that
                // player's profile through the shell.
                btBatting.AddRow(46, new Control[] {
                    RowTable.Big(p.JerseyNumber.ToString(), 18), PortraitCell(team, p.Id, 44), NameCell(p), UiKit.Label(PositionInfo.Abbr(p.Position), 16, Palette.Ink, Fonts.DisplayBold),
                    RowTable.Mono(p.Age(shell.Career.State.Year).ToString(), 13), RowTable.Mono(Fmt.Hand(p.Bats), 13), PotentialPill(p.PotentialGrade),
                    MoraleCell(p),
                    RatingCell(p.Bat.ContactL), RatingCell(p.Bat.ContactR), RatingCell(p.Bat.PowerL), RatingCell(p.Bat.PowerR),
                    RatingCell(p.Bat.Speed), RatingCell(p.Bat.Defense), RatingCell(p.Bat.Arm),
                    RowTable.Mono(line.G.ToString(), 13), RowTable.Mono(Fmt.Avg(line.Avg), 13, bold: true),
                    RowTable.Mono(line.HR.ToString(), 13), RowTable.Mono(line.Ops.ToString(".000"), 13) },
                    false,
                    () => shell.OpenPlayer(p.Id));
            }
            box.AddChild(btBatting);
        }
        else
        {
            // STAFF: quién es abridor/cerrador/relevo según la rotación.
            var staff = QualeNix.Sim.LineupAI.StaffFor(team, shell.Career.League);
            // Starters are labelled by their 1-based slot in the rotation. For example, a player
            // at index 0 shows "Abridor 1". The closer is labelled Cerrador, and everyone else is
            // labelled Relevo.
            string Role(Player p) => staff.Rotation.Contains(p.Id) ? $"Abridor {staff.Rotation.IndexOf(p.Id) + 1}"
                                      : staff.Closer == p.Id ? "Cerrador" : "Relevo";
            // Sort key: starters take their rotation index, the closer takes 10 and relievers take
            // 20, so a five-man rotation sorts as 0–4, then the closer, then the bullpen, with
            // last name breaking ties.
            int RoleOrder(Player p) => staff.Rotation.Contains(p.Id) ? staff.Rotation.IndexOf(p.Id)
                                      : staff.Closer == p.Id ? 10 : 20;
            var btPitching = new RowTable(
                new RowTable.Col("#", 30),
                new RowTable.Col("", 56),
                new RowTable.Col("Jugador", 180, HorizontalAlignment.Left, true),
                new RowTable.Col("Rol", 84, align: HorizontalAlignment.Left),
                new RowTable.Col("Edad", 40, align: HorizontalAlignment.Right),
                new RowTable.Col("L", 24, align: HorizontalAlignment.Center),
                new RowTable.Col("POT", 38, tip: "potencial", align: HorizontalAlignment.Center),
                new RowTable.Col("Moral", 92, tip: "moral"),
                new RowTable.Col("VEL", 40, tip: "velocidad_lanz", align: HorizontalAlignment.Center),
                new RowTable.Col("CTL", 40, tip: "control", align: HorizontalAlignment.Center),
                new RowTable.Col("RES", 40, tip: "resistencia", align: HorizontalAlignment.Center),
                new RowTable.Col("Cans", 48, tip: "cansancio", align: HorizontalAlignment.Right),
                new RowTable.Col("G-P", 48, align: HorizontalAlignment.Right),
                new RowTable.Col("PCL", 50, align: HorizontalAlignment.Right),
                new RowTable.Col("EL", 50, align: HorizontalAlignment.Right),
                new RowTable.Col("K", 38, align: HorizontalAlignment.Right),
                new RowTable.Col("JS", 34, align: HorizontalAlignment.Right))
            { Gap = 6 };
            foreach (var p in roster.Where(p => p.IsPitcher).OrderBy(RoleOrder).ThenBy(p => p.LastName))
            {
                var line = shell.Career.Stats.PitchingFor(p.Id, GamePhase.Regular);
                var pt = p.Pitch;
                // Fatigue is rounded before it is coloured. Values above 45 are red, 16–45 gold,
                // and 15 or less green. For example, 45.4 rounds to 45 and shows gold, while 45.6
                // rounds to 46 and shows red.
                int fat = (int)System.Math.Round(p.Fatigue);
                btPitching.AddRow(46, new Control[] {
                    RowTable.Big(p.JerseyNumber.ToString(), 18), PortraitCell(team, p.Id, 44), NameCell(p), UiKit.Label(Role(p).ToUpperInvariant(), 14, Palette.Ink, Fonts.DisplayBold),
                    RowTable.Mono(p.Age(shell.Career.State.Year).ToString(), 13), RowTable.Mono(Fmt.Hand(p.Throws), 13), PotentialPill(p.PotentialGrade),
                    MoraleCell(p),
                    RatingCell(pt.Velocity), RatingCell(pt.Control), RatingCell(pt.Stamina),
                    RowTable.Mono($"{fat}%", 13, fat > 45 ? Palette.Red : fat > 15 ? Palette.Gold : Palette.Green, bold: true),
                    RowTable.Mono($"{line.W}-{line.L}", 13), RowTable.Mono(Fmt.Era(line.Era), 13, bold: true),
                    RowTable.Mono(line.IPDisplay, 13), RowTable.Mono(line.SO.ToString(), 13), RowTable.Mono(line.SV.ToString(), 13) },
                    false,
                    () => shell.OpenPlayer(p.Id));
            }
            box.AddChild(btPitching);
        }
        // Only the tab bar and table scroll; the footer hint added next stays fixed below them.
        AddChild(UiKit.Scroll(box));
        AddChild(UiKit.Mono("Clic en un jugador para abrir su ficha (desde la ficha puedes liberarlo o, si tiene menos de 24 años, bajarlo al Sub-23).",
            13, Palette.Muted));
    }

    /// <summary>
    /// Sets the tab directly with no range check. A stored 2 outside the off-season is reset to 0
    /// the next time the constructor runs.
    /// </summary>
    internal static void QaTab(int tab)
    {
        _tab = tab;
    }

    /// <summary>Retrato pixel-art del jugador (sin marco; fila más alta). Lo usan plantilla y fichas.</summary>
    public static Control PortraitCell(Team team, int playerId, int height)
    {
        // A fully transparent panel adds padding around the portrait without drawing a frame.
        var cell = new PanelContainer();
        cell.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0f, 0f, 0f, 0f),
            null, 0, 0, 3, 3));
        cell.AddChild(new Portrait(team, playerId, true, height));
        return cell;
    }

    /// <summary>Pastilla con la nota de potencial.</summary>
    internal static Control PotentialPill(string g)
    {
        var pill = new PanelContainer();
        pill.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, 3, 3));
        // Single-character grades use size 17; longer grades drop to 13 so they still fit in the
        // pill.
        pill.AddChild(UiKit.Label(g, g.Length > 1 ? 13 : 17, Palette.Card, Fonts.Display, HorizontalAlignment.Center));
        return pill;
    }

    /// <summary>Valoración con banda de color.</summary>
    internal static Label RatingCell(int v)
    {
        // The stored rating is first converted with RatingMath.Display. The band colour is then
        // picked from that displayed value, not from the raw one.
        int d = RatingMath.Display(v);
        return RowTable.Mono(d.ToString(), 13, DataTable.BandColor(d), true);
    }

    /// <summary>Moral como etiqueta + flecha de tendencia; el color sigue la tendencia.</summary>
    internal static Label MoraleCell(Player p) {
        // Only the sign of the trend matters for colour: positive uses DataTable.Bands[4],
        // negative uses red, and zero stays ink.
        int trend = PlayerText.MoraleTrend(p);
        return UiKit.Label(PlayerText.Morale(p.Morale).ToUpperInvariant() + " " + PlayerText.MoraleArrow(p),
            13, trend > 0 ? DataTable.Bands[4] : (trend < 0 ? Palette.Red : Palette.Ink), Fonts.DisplayBold);
    }

    /// <summary>Nombre + jornadas de lesión.</summary>
    internal static Control NameCell(Player p)
    {
        // Healthy players get plain text. Injured players get a red badge with the number of match
        // days left; its help has no «?» mark to take the click, so clicking the row still opens the
        // profile.
        if (!p.IsInjured) return RowTable.Text(p.FullName, 15);
        // The badge shows the number of match days the player is still injured, next to the name
        // in the same row.
        return UiKit.HBox(6, RowTable.Text(p.FullName, 15),
            Help.WithHelp(UiKit.Label($"LES · {p.InjuredJornadas} J", 12, Palette.Red, Fonts.DisplayBold), "lesion", false));
    }
}
