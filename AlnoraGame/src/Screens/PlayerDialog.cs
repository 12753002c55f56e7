/*
 * Builds the player card shown in a popup: a header with portrait and potential grade, a page of
 * attributes, scout report, contract, personality, awards and a regular-season career table, a row
 * of roster actions, and a history page behind a second tab. Construction is a single iterator,
 * Build, which either runs in frame-sized steps when a host drives StagedSteps or runs to the end
 * in _Ready. The _staged flag makes sure only one of those two paths runs it. Whether attributes
 * show as exact numbers or estimated ranges depends on Scouting.Exact for the user's team, and
 * that one flag is threaded through every attribute helper. The history page is built only the
 * first time its tab is picked, and it too is built in steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.History;
using QualeNix.Models;
using Pos = QualeNix.Models.Position;
using QualeNix.Persistence;
using QualeNix.Season;
using QualeNix.Util;
using Alnora.Game.Ui;
using static Godot.Control;

namespace Alnora.Game.Screens;

/// <summary>
/// Ficha del jugador: atributos (exactos o en rango estimado según lo scouteado), contrato,
/// personalidad, carrera e historia.
/// </summary>
public partial class PlayerDialog : VBoxContainer, IStagedBuild
{
    /// <summary>
    /// Background used both for the legend swatch and for marking a player's best season in each
    /// career column, so the legend and the highlighted cells always share a colour.
    /// </summary>
    private static readonly Color BestBg = Color.FromHtml("#EAD9A6");
    /// <summary>
    /// Tab index read once from the command line by the static constructor; zero means leave the
    /// card on its first page.
    /// </summary>
    private static readonly int QaFichaTab;

    private readonly Shell _shell;
    private readonly Career _c;
    private readonly Player _p;
    /// <summary>
    /// Set by whichever of StagedSteps or _Ready runs first, so Build never runs twice on the same
    /// node.
    /// </summary>
    private bool _staged;

    static PlayerDialog()
    {
        // Only user arguments are scanned, so the flag must appear after the engine's own argument
        // separator.
        var args = OS.GetCmdlineUserArgs();
        var at = Array.IndexOf(args, "--ficha-tab");
        // The value must follow the flag and parse as an int. For example, "--ficha-tab 1" gives
        // 1. A trailing flag with no value, or a non-numeric value such as "--ficha-tab x", leaves
        // it at 0.
        QaFichaTab = at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var tab) ? tab : 0;
    }

    public PlayerDialog(Shell shell, int playerId)
    {
        _shell = shell;
        _c = shell.Career;
        // The player is resolved once here, and every later step reads this same object rather
        // than looking the id up again.
        _p = _c.League.Player(playerId);
        AddThemeConstantOverride("separation", 10);
        CustomMinimumSize = new Vector2(1150, 760);
    }

    // En un cuadro emergente el panel se abre con todo detrás: el reparto por fotogramas evita
    // que la construcción cuelgue la ventana.
    public System.Collections.Generic.IEnumerator<bool> StagedSteps()
    {
        // Marking staged before handing out the enumerator stops _Ready from running a second,
        // synchronous build when the node enters the tree.
        _staged = true;
        return Build().GetEnumerator();
    }

    public override void _Ready()
    {
        // When a host is already stepping the build through StagedSteps, _Ready must not start
        // another one.
        if (_staged) return;
        _staged = true;
        // Without a staging host, the whole iterator is drained at once, so every section is built
        // before the first frame.
        foreach (var _ in Build()) { }
    }

    private System.Collections.Generic.IEnumerable<bool> Build()
    {
        var c = _c;
        var p = _p;
        // Computed once and passed to each section, so header grade, attribute bars and scout
        // report agree on exact versus estimated.
        var exact = Scouting.Exact(p, c.State.UserTeamId);
        var team = c.League.Teams.FirstOrDefault(t => t.Id == p.TeamId);
        // A retired player is drawn in the uniform of the team recorded for him, if that team
        // still exists.
        var uniform = p.Status == PlayerStatus.Retired && p.UniformTeamId is { } ut
            ? c.League.Teams.FirstOrDefault(t => t.Id == ut) : null;
        // The portrait uniform falls back in order: the current team, then a team whose Abbr
        // equals the birth province, then the user's team. A free agent born in a province with a
        // matching club therefore wears that club's colours.
        uniform ??= team ?? c.League.Teams.FirstOrDefault(t => t.Abbr == p.BirthProvince) ?? c.UserTeam;

        // Retrato + cabecera (dos filas + posición y edad) + una chapa con el potencial.
        var header = Header(c, p, team, uniform, exact);
        // Each step ThenAdd yields is passed straight up, so the caller can spread the header's
        // work across frames.
        foreach (var _ in ScreenStage.ThenAdd(this, header)) yield return true;

        // ── PÁGINAS · la conmutación entre una y otra es instantánea ───────────────────────────
        var holder = UiKit.VBox(10);
        holder.SizeFlagsVertical = SizeFlags.ExpandFill;
        // The history page is created before the tabs because PageTabs needs both pages to toggle
        // their visibility.
        var historia = HistoriaPage(c, p);
        // Child order fixes the layout: tab selector on top, then the attributes page, then the
        // hidden history page.
        AddChild(PageTabs(holder, historia));
        AddChild(holder);
        AddChild(historia);

        // Atributos · rendimiento.
        var grid = UiKit.HBox(12);
        grid.SizeFlagsVertical = SizeFlags.ExpandFill;
        holder.AddChild(grid);

        var left = UiKit.VBox(10);  left.CustomMinimumSize  = new(560, 0);
        var right = UiKit.Expand(UiKit.VBox(10));
        grid.AddChild(left);
        grid.AddChild(right);

        // Carrera · estadísticas por temporada. El cálculo va repartido en fotogramas.
        var careerSlot = UiKit.VBox(0);
        careerSlot.CustomMinimumSize = new Vector2(0, 180);
        holder.AddChild(careerSlot);
        // Yields once the empty skeleton is in place, before the heavier sections fill it.
        yield return true;

        // The left column gets attributes then awards, and the right column gets the scout report
        // then contract and personality. Order of ThenAdd calls is the visual order within each
        // column.
        var attrs = Attributes(p, exact);
        foreach (var _ in ScreenStage.ThenAdd(left, attrs)) yield return true;
        var awards = Awards(p);
        foreach (var _ in ScreenStage.ThenAdd(left, awards)) yield return true;
        var report = Card("Informe del scout", Wrap(ScoutReport.For(p, exact), 16, Palette.Ink, Fonts.Body), "informe_scout");
        foreach (var _ in ScreenStage.ThenAdd(right, report)) yield return true;
        var yearLine = UiKit.HBox(10);
        yearLine.AddChild(UiKit.Expand(ContractCard(p)));
        yearLine.AddChild(UiKit.Expand(PersonalityCard(p)));
        foreach (var _ in ScreenStage.ThenAdd(right, yearLine)) yield return true;

        // The career table fills careerSlot, which was already placed below the grid, so its later
        // arrival does not reorder the page.
        foreach (var _ in CareerSteps(careerSlot, c, p)) yield return true;

        var actions = Actions(_shell, c, p);
        // The yield sits inside try so that ScreenStage.BuryLoose(actions) still runs if the
        // enumerator is disposed before AddChild is reached, for example when stepping stops
        // early.
        try { yield return true; AddChild(actions); } finally { ScreenStage.BuryLoose(actions); }

        // Runs last, after the tabs exist, so QaTab has a selector to pick on.
        if (QaFichaTab > 0) QaTab(QaFichaTab);
    }

    // ── Retrato + cabecera + banda de potencial ───────────────────────────────────────────

    private static Control Header(Career c, Player p, Team? team, Team uniform, bool exact)
    {
        // ClipContents keeps the portrait and the potential block from drawing outside the card
        // border.
        var deck = new PanelContainer();
        deck.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 0, 0, 0, 4));
        deck.ClipContents = true;
        var row = UiKit.HBox(0);
        deck.AddChild(row);

        var left = new MarginContainer();
        left.AddThemeConstantOverride("margin_left", 24);
        left.AddThemeConstantOverride("margin_right", 16);
        left.AddThemeConstantOverride("margin_top", 8);
        var shot = new Portrait(uniform, p.Id, false, 170f);
        // Free agents get the portrait switched to street clothes, keyed by player id.
        if (p.Status == PlayerStatus.FreeAgent) shot.StreetClothes(p.Id);
        left.AddChild(shot);
        row.AddChild(left);

        // Los rasgos se anclan abajo con un `Spacer(false, true)` encima.
        var stack = UiKit.VBox(6);
        var stackWrap = new MarginContainer();
        stackWrap.AddThemeConstantOverride("margin_top", 16);
        stackWrap.AddThemeConstantOverride("margin_bottom", 14);
        stackWrap.AddChild(stack);
        row.AddChild(UiKit.Expand(stackWrap));

        // Pitchers are named by preferred role, with Starter as abridor and every other role as
        // relevista. Position players go through PositionName.
        var position = p.IsPitcher ? (p.PreferredRole == PitcherRole.Starter ? "Lanzador abridor" : "Lanzador relevista") : PositionName(p.Position);
        var star = $"#{p.JerseyNumber} {p.FullName}".ToUpperInvariant();
        // Nombre y sello en una misma fila: el nombre se recorta antes que el sello.
        var nameRow = UiKit.HBox(10);
        // Long names drop from 36 to 30 points. For example, a 31-character "#12 ..." string uses
        // 30, and TrimEllipsis handles whatever still does not fit.
        var name = UiKit.Label(star, star.Length > 30 ? 30 : 36, Palette.Ink, Fonts.Display);
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // ExpandFill with a 320 minimum lets the name take the spare width but also be squeezed
        // first, leaving the stamp intact.
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill; name.CustomMinimumSize = new(320, 0);
        nameRow.AddChild(name);
        // An active, healthy player gets an empty stamp and no panel at all. Injured players show
        // remaining jornadas, for example "LESIONADO · 3 J".
        var stamp = p.Status switch { PlayerStatus.Cantera => "SUB-23", PlayerStatus.Retired => "RETIRADO",
            PlayerStatus.FreeAgent => "AGENTE LIBRE",
            _ => p.IsInjured ? $"LESIONADO · {p.InjuredJornadas} J" : "" };
        if (stamp != "")
        {
            var stampPanel = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
            stampPanel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 3, 10, 2, 0));
            stampPanel.AddChild(UiKit.Label(stamp, 14, Palette.Card, Fonts.DisplayBold));
            // Only Sub-23, free agent and injured active players get a help anchor. Retired stamps
            // have none.
            var anchor = p.Status switch { PlayerStatus.Cantera => "sub23", PlayerStatus.FreeAgent => "agentes_libres",
                PlayerStatus.Active => "lesion", _ => null };
            if (anchor != null) stampPanel.WithHelp(anchor, false);
            nameRow.AddChild(stampPanel);
        }
        stack.AddChild(nameRow);

        // La línea de datos: posición, edad, manos y debut.
        stack.AddChild(UiKit.Mono($"{position.ToUpperInvariant()} · {p.Age(c.State.Year)} AÑOS · BATEA {Fmt.Hand(p.Bats)} · LANZA {Fmt.Hand(p.Throws)}"
            + (p.DebutSeason is { } deb ? $" · DEBUT {deb} SN" : ""), 14, Palette.Red));
        // A free agent shows SIN EQUIPO even if TeamId still points at a team. Otherwise the
        // province is a link to that team's card and the nickname is plain text.
        stack.AddChild(team == null || p.Status == PlayerStatus.FreeAgent
            ? UiKit.Label("SIN EQUIPO", 18, Palette.Red, Fonts.DisplayBold)
            : UiKit.HBox(8,
                new CardLink(UiKit.Label(team.Province.ToUpperInvariant(), 18, Palette.Ink, Fonts.DisplayBold), CardRef.Team(team.Id)),
                UiKit.Label(team.Nickname.ToUpperInvariant(), 18, Palette.Red, Fonts.DisplayBold)));

        var traits = UiKit.HBox(8);
        traits.AddChild(Chip("Personalidad", PlayerText.Personality(p.Personality), Palette.Ink).WithHelp(PersonalityHelp(p.Personality), true));
        traits.AddChild(Chip("Nació en", p.BirthPlace + ", " + p.BirthProvince, Palette.Ink));
        traits.AddChild(Chip("Región preferida", PlayerText.Region(p.PreferredRegion), Palette.Ink).WithHelp("region", true));
        var trend = PlayerText.MoraleTrend(p);
        // Morale colour follows the trend's sign: positive uses the fifth band colour of
        // DataTable, negative red, and zero plain ink.
        traits.AddChild(Chip("Moral", PlayerText.Morale(p.Morale) + " " + PlayerText.MoraleArrow(p),
            trend > 0 ? DataTable.Bands[4] : trend < 0 ? Palette.Red : Palette.Ink).WithHelp("moral", true));
        stack.AddChild(UiKit.Spacer(false, true));
        stack.AddChild(traits);

        var stamp2 = new PanelContainer { CustomMinimumSize = new(138, 0) };
        stamp2.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, 10, 8, 0));
        // The shown grade comes from Scouting with the same exact flag, so it can differ from the
        // player's true potential when the club has not scouted him fully.
        var grade = Scouting.GradeShown(p, exact, c.League, c.State.UserTeamId);
        stamp2.WithHelp("potencial", false);
        var num = UiKit.VBox(-4,
            UiKit.Label("POTENCIAL", 13, Palette.OnInk, Fonts.DisplayBold, HorizontalAlignment.Center).WithHelp("potencial", true),
            UiKit.Label(grade, grade.Length > 1 ? 56 : 84, Palette.OnInk, Fonts.Display, HorizontalAlignment.Center));
        num.Alignment = BoxContainer.AlignmentMode.Center;
        stamp2.AddChild(num);
        var wrap2 = new MarginContainer();
        // Margins are set on top, bottom and right only. The left side abuts the expanding text
        // stack.
        foreach (var side in new[] { "top", "bottom", "right" }) wrap2.AddThemeConstantOverride($"margin_{side}", 12);
        wrap2.AddChild(stamp2);
        row.AddChild(wrap2);
        return deck;
    }

    /// <summary>
    /// Help keys for the five personalities. Any value not listed falls through to "bonchero".
    /// </summary>
    public static string PersonalityHelp(Personality p) => p switch
    { Personality.Lider => "lider", Personality.Profesional => "profesional",
        Personality.Guerrero => "guerrero", Personality.Estrella => "estrella", _ => "bonchero" };

    /// <summary>Clave de ayuda del atributo; null cuando no tiene descripción.</summary>
    public static string? AttrHelp(string name, bool pitcher) => name.ToLowerInvariant() switch
    {
        var n when n.StartsWith("contacto") => "contacto",
        var n when n.StartsWith("poder") => "poder",
        var n when n.StartsWith("velocidad") => pitcher ? "velocidad_lanz" : "velocidad",
        var n when n.StartsWith("inteligencia") => "inteligencia",
        "defensa" or "fildeo" => "defensa",
        "brazo" => "brazo",
        "control" => "control",
        "movimiento" => "movimiento",
        "resistencia" => "resistencia",
        "sangre fría" => "sangre_fria",
        "liderazgo" => "liderazgo",
        "consistencia" => "consistencia",
        "durabilidad" => "durabilidad",
        _ => null,
    };

    private static PanelContainer Chip(string label, string value, Color valueColor)
    {
        // ShrinkEnd keeps chips bottom-aligned when their labels differ in height.
        var box = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkEnd };
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Paper, Palette.Ink, 2, 0, 12, 5, 0));
        box.AddChild(UiKit.VBox(0,
            UiKit.Label(label.ToUpperInvariant(), 11, Palette.InkSoft, Fonts.DisplayBold),
            UiKit.Label(value.ToUpperInvariant(), 21, valueColor, Fonts.Display)));
        return box;
    }

    // ── Posición en romance, para la ficha ───────────────────────────────────────

    public static string PositionName(Position p) => p switch
    {
        Pos.C => "Receptor", Pos.B1 => "Primera base", Pos.B2 => "Segunda base",
        Pos.B3 => "Tercera base", Pos.SS => "Campo corto",
        Pos.LF => "Jardinero izquierdo", Pos.CF => "Jardinero central",
        Pos.RF => "Jardinero derecho", Pos.DH => "Bateador designado", _ => "Lanzador",
    };

    // ── Atributos; cuando el club no mira a fondo, rango en barra ──

    private static Control Attributes(Player p, bool exact)
    {
        var cols = UiKit.HBox(22);
        var left = UiKit.Expand(UiKit.VBox(2));
        var right = UiKit.Expand(UiKit.VBox(2));
        cols.AddChild(left);
        cols.AddChild(right);

        // Adds a red heading, a rule and one AttrRow per (name, value) pair to the given column,
        // all sharing this player's exact flag.
        void section(VBoxContainer col, string title, params (string Name, int V)[] rows)
        {
            var heading = UiKit.Label(title.ToUpperInvariant(), 13, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 2));
            if (title == "Bateo") heading.WithHelp("splits", true);
            col.AddChild(heading);
            col.AddChild(UiKit.Rule(2));
            foreach (var (name, v) in rows) col.AddChild(AttrRow(p, name, v, exact));
        }

        // A pitcher without Pitch data falls through to the batting layout and reads p.Bat
        // instead.
        if (p.IsPitcher && p.Pitch != null)
        {
            // The four pitching ratings go in this order, and their names also serve as scouting
            // keys inside AttrRow.
            section(left, "Pitcheo", ("Velocidad", p.Pitch.Velocity), ("Control", p.Pitch.Control), ("Movimiento", p.Pitch.Movement), ("Resistencia", p.Pitch.Stamina));
            var (lineHead, line) = (UiKit.Label("REPERTORIO", 13, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 2)), Duel.PitchArsenal.Line(p));
            lineHead.WithHelp("tipo_lanzamiento", true);
            left.AddChild(lineHead);
            left.AddChild(UiKit.Rule(2));
            left.AddChild(UiKit.Label(line, 15, Palette.Ink, Fonts.DisplayBold).WithHelp("tipo_lanzamiento", false));
            left.AddChild(UiKit.Label("ESTADO", 13, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 2)));
            left.AddChild(UiKit.Rule(2));
            left.AddChild(UiKit.HBox(8,
                UiKit.Expand(UiKit.Label("CANSANCIO ACTUAL", 14, Palette.Ink, Fonts.DisplayBold)).WithHelp("cansancio", true),
                UiKit.Label($"{Math.Round(p.Fatigue)}%", 17, Palette.Ink, Fonts.MonoSemi)).WithHelp("cansancio", false));
        }
        else
        {
            var bat = p.Bat;
            var heading = UiKit.Label("BATEO · CONTRA ZURDOS Y DERECHOS", 13, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 2)).WithHelp("splits", true);
            left.AddChild(heading);
            left.AddChild(UiKit.Rule(2));
            left.AddChild(SplitHead());
            // Contact and power are shown per opposing hand, so they use SplitRow rather than the
            // single-value section rows.
            left.AddChild(SplitRow(p, "Contacto", bat.ContactL, bat.ContactR, exact));
            left.AddChild(SplitRow(p, "Poder", bat.PowerL, bat.PowerR, exact));
            // The label here is "Fildeo", which ScoutKey turns into "Defensa" when asking Scouting
            // for its range.
            section(left, "Corrido y fildeo", ("Velocidad", bat.Speed), ("Fildeo", bat.Defense), ("Brazo", bat.Arm));
        }

        var mind = p.Mind;
        // Mental and physical ratings appear for pitchers and position players alike.
        section(right, "Mental", ("Sangre fría", mind.Clutch), ("Liderazgo", mind.Leadership), ("Consistencia", mind.Consistency), ("Inteligencia de juego", mind.GameSense));
        section(right, "Físico", ("Durabilidad", mind.Durability));

        var inner = UiKit.VBox(6, cols);
        // With exact values the footer is left out entirely. Otherwise it shows how much of the
        // player the club knows.
        if (!exact)
        {
            inner.AddChild(UiKit.Rule(2));
            inner.AddChild(UiKit.Mono($"Conocido {Scouting.KnownPercent(p)}%", 12).WithHelp("rangos", true));
        }
        var card = UiKit.Card(inner, 12);
        return card;
    }

    /// <summary>El scout guarda el fildeo como «Defensa»; el resto, con su propio nombre.</summary>
    private static string ScoutKey(string name) => name == "Fildeo" ? "Defensa" : name;

    private static Control SplitHead()
    {
        var head = UiKit.HBox(8);
        // The leading spacer takes up the row's free width, pushing both hand headers to the right
        // so they line up with SplitRow's 84-pixel cells.
        head.AddChild(UiKit.Spacer(true, false));
        foreach (var title in new[] { "VS ZURDO", "VS DERECHO" })
        {
            var lbl = UiKit.Label(title, 11, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1), HorizontalAlignment.Center);
            lbl.CustomMinimumSize = new Vector2(84, 0);
            head.AddChild(lbl);
        }

        return head;
    }

    private static Control SplitRow(Player p, string name, int vsL, int vsR, bool exact)
    {
        var row = UiKit.HBox(8);
        row.CustomMinimumSize = new Vector2(0, 25);
        var label = UiKit.Expand(UiKit.Label(name.ToUpperInvariant(), 14, Palette.Ink, Fonts.DisplayBold));
        row.AddChild(label);
        // SplitRow always asks for non-pitcher help, since splits are only shown for batters.
        if (AttrHelp(name, pitcher: false) is { } help) { row.WithHelp(help, false); label.WithHelp(help, true); }
        // Each hand has its own scouting key, built from the name plus " vs Z" or " vs D", so
        // contact against lefties and against righties are estimated separately.
        foreach (var (v, key) in new[] { (vsL, name + " vs Z"), (vsR, name + " vs D") })
        {
            var display = RatingMath.Display(v);
            int lo, hi;
            // Range is asked around the displayed value, not the internal one.
            if (!exact) (lo, hi) = Scouting.Range(p, key, display);
            else lo = hi = display;
            // A range is coloured by its rounded-down midpoint. For example, lo 40 and hi 55 give
            // the colour of 47.
            var color = DataTable.BandColor(exact ? display : (lo + hi) / 2);
            var bar = new AttrBar(38f, 9f);
            bar.Set(lo, hi, color);
            // La cifra al lado de la barra: exacta o el rango estimado.
            var number = UiKit.Label(lo == hi ? display.ToString() : $"{lo}–{hi}",
                lo == hi ? 17 : 14, color, Fonts.MonoSemi, HorizontalAlignment.Right);
            number.CustomMinimumSize = new Vector2(38, 0);
            var cell = UiKit.HBox(4, bar, number);
            cell.CustomMinimumSize = new Vector2(84, 0);
            row.AddChild(cell);
        }

        return row;
    }

    private static Control AttrRow(Player p, string name, int internalValue, bool exact)
    {
        // Internal ratings are converted with RatingMath.Display before anything else, so bars,
        // numbers and ranges all use the display scale.
        var v = RatingMath.Display(internalValue);
        int lo, hi;
        if (!exact) (lo, hi) = Scouting.Range(p, ScoutKey(name), v);
        else lo = hi = v;
        // The colour rule matches SplitRow: the exact value, or the integer midpoint of the
        // estimated range.
        var color = DataTable.BandColor(exact ? v : (lo + hi) / 2);

        var bar = new AttrBar(70f, 10f);
        // The bar gets the range ends, so an exact value draws as a single point (lo equal to hi).
        bar.Set(lo, hi, color);

        var row = UiKit.HBox(8);
        row.CustomMinimumSize = new Vector2(0, 23);
        var nameLabel = UiKit.Expand(UiKit.Label(name.ToUpperInvariant(), 14, Palette.Ink, Fonts.DisplayBold));
        row.AddChild(nameLabel);
        row.AddChild(bar);
        // La ayuda se elige por nombre; lo que no tiene descripción no lleva caja.
        if (AttrHelp(name, p.IsPitcher) is { } key)
        {
            row.WithHelp(key, false);
            nameLabel.WithHelp(key, true);
        }

        var num = UiKit.Label(lo == hi ? v.ToString() : $"{lo}–{hi}", lo == hi ? 18 : 15, color, Fonts.MonoSemi, HorizontalAlignment.Right);
        // The 46-pixel minimum keeps numbers right-aligned in one column whether they show "72" or
        // "60–80".
        num.CustomMinimumSize = new Vector2(46, 0);
        row.AddChild(num);
        return row;
    }

    private static Label Wrap(string text, int size, Color color, Font font)
    {
        var label = UiKit.Label(text, size, color, font);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Autowrap needs a minimum width. Without one the label can collapse and wrap one word per
        // line.
        label.CustomMinimumSize = new Vector2(200, 0);
        return label;
    }

    private static PanelContainer Card(string title, Control content, string? help = null)
    {
        var head = UiKit.Label(title.ToUpperInvariant(), 13, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 2));
        // With a help key, the heading shrinks to its text width instead of filling the card's
        // row.
        if (help != null) head.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        if (help != null) head.WithHelp(help, true);
        return UiKit.Card(UiKit.VBox(6, head, content), 12);
    }

    private static Control ContractCard(Player p)
    {
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 4);
        void row(string k, string v, string? help = null)
        {
            var key = UiKit.Label(k.ToUpperInvariant(), 12, Palette.InkSoft, Fonts.DisplayBold);
            if (help != null) key.WithHelp(help, true);
            grid.AddChild(key);
            grid.AddChild(UiKit.Expand(Wrap(v, 14, Palette.Ink, Fonts.BodySemi)));
        }

        // Branch order matters. A Sub-23 player who already has a contract skips this first case
        // and falls through to the salary rows.
        if (p.Status == PlayerStatus.Cantera && !Market.HasContract(p))
            row("Contrato", "Sub-23 (sin contrato)", "contrato_novato");
        else if (p.Status == PlayerStatus.FreeAgent)
            row("Contrato", "Agente libre");
        else if (p.Status is PlayerStatus.Retired)
            row("Contrato", "—");
        else
        {
            var k = p.Contract;
            row("Salario", PlayerText.Cup(k.Salary) + " / temporada");
            // One year or fewer reads as the last season. For example, Years 3 shows "3 temporadas
            // más".
            row("Contrato", k.Years <= 1 ? "Última temporada" : $"{k.Years} temporadas más");
            row("Promesa", PlayerText.Promise(k.Promise), "promesa");
        }

        return Card("Contrato", grid, "contrato");
    }

    private static Control PersonalityCard(Player p)
    {
        static Control item(string t, Color edge)
        {
            var box = new PanelContainer();
            // Fully transparent panel with no border; it only holds the coloured edge and the text
            // together.
            box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), null, 0, 0, 0, 0, 0));
            var row = UiKit.HBox(7, new ColorRect { Color = edge, CustomMinimumSize = new Vector2(3, 0) },
                UiKit.Expand(Wrap(t, 13, Palette.Ink, Fonts.Body)));
            box.AddChild(row);
            return box;
        }

        // Strengths are drawn with an ink edge and flaws with a red edge, strengths first.
        var (standouts, flaws) = PlayerText.ProsCons(p.Personality);
        var col = UiKit.VBox(3);
        foreach (var s in standouts) col.AddChild(item(s, Palette.Ink));
        foreach (var f in flaws) col.AddChild(item(f, Palette.Red));
        return Card(PlayerText.Personality(p.Personality), col, PersonalityHelp(p.Personality));
    }

    // ── Reconocimientos ──────

    private static Control Awards(Player p)
    {
        var box = new HFlowContainer();
        box.AddThemeConstantOverride("h_separation", 6);
        box.AddThemeConstantOverride("v_separation", 6);

        // Empty awards get a placeholder. The loop below then adds nothing.
        if (p.Awards.Count == 0) box.AddChild(UiKit.Mono("Todavía ninguno", 13));

        static Control chip(string name, int first, int count)
        {
            var item = new PanelContainer();
            item.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Paper, Palette.Gold, 2, 0, 8, 3, 0));
            // Repeats show a count and single wins show their season. Two wins give "×2"; one win
            // in season 4 gives "4 SN".
            var made = count > 1 ? $"×{count}" : $"{first} SN";
            item.AddChild(UiKit.HBox(5, UiKit.Label("★", 13, Palette.Gold, Fonts.Body),
                UiKit.Label(name.ToUpperInvariant(), 14, Palette.Ink, Fonts.DisplayBold),
                UiKit.Label(made, 12, Palette.Gold, Fonts.Mono)));
            return item;
        }

        // Awards are grouped by name and ordered by the first season each was won.
        foreach (var g in p.Awards.GroupBy(a => a.Name).OrderBy(g => g.Min(a => a.Season)))
        {
            // Campeón nacional y Juego de Estrellas no llevan enlace; el resto abre la ficha del premio.
            var internalAward = g.Key == "Campeón nacional" || g.Key == "Juego de Estrellas";
            // The two internal awards render as plain chips. All others are wrapped in a CardLink
            // to the award's own card.
            box.AddChild(internalAward ? chip(g.Key, g.Min(a => a.Season), g.Count())
                : CardLink.Wrap(chip(g.Key, g.Min(a => a.Season), g.Count()), CardRef.Award(g.Key)));
        }

        return Card("Reconocimientos", box);
    }

    // ── Carrera: una hoja por tabla, coloreando las mejores marcas ──

    private static IEnumerable<bool> CareerSteps(Control slot, Career c, Player p)
    {
        var holder = UiKit.VBox(4);
        holder.SizeFlagsVertical = SizeFlags.ExpandFill;

        var bestKey = UiKit.HBox(6,
            new ColorRect { Color = BestBg, CustomMinimumSize = new Vector2(22, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter },
            UiKit.Mono("Mejor marca personal", 12));
        holder.AddChild(UiKit.HBox(8, UiKit.Heading("Carrera (serie regular)", 16), UiKit.Spacer(true, false), bestKey));
        var table = new DataTable { Sortable = false, CustomMinimumSize = new Vector2(0, 150) };
        // The finally passes holder and table to ScreenStage.BuryLoose even when stepping stops
        // midway, before they are attached to slot.
        try
        {
        // Without a Store the table gets no columns or rows, but it is still placed so the heading
        // and legend appear.
        if (c.Store != null)
        {
            if (p.IsPitcher)
            {
                table.SetColumns(
                    new DataTable.Column("SN", 44), new DataTable.Column("EQ", 50, false, true),
                    new DataTable.Column("JJ", 40), new DataTable.Column("JI", 40),
                    new DataTable.Column("JG", 40), new DataTable.Column("JP", 40),
                    new DataTable.Column("JS", 40), new DataTable.Column("EL", 56),
                    new DataTable.Column("H", 44), new DataTable.Column("CL", 44),
                    new DataTable.Column("BB", 44), new DataTable.Column("K", 44),
                    new DataTable.Column("PCL", 56), new DataTable.Column("WHIP", 56));
                // Only regular-season lines are kept, matching the heading's "serie regular".
                var rows = c.Store.PlayerPitching(p.Id).Where(r => r.Phase == GamePhase.Regular).ToList();
                yield return true;
                // Best marks need at least two seasons. With one season ls is empty, every max is
                // 0, and the "> 0" guards below mark nothing.
                var ls = rows.Count > 1 ? rows.Select(r => r.Line).ToList() : new List<PitchingLine>();
                var maxW = ls.Select(l => l.W).DefaultIfEmpty(0).Max();
                var maxK = ls.Select(l => l.SO).DefaultIfEmpty(0).Max();
                var maxOuts = ls.Select(l => l.Outs).DefaultIfEmpty(0).Max();
                // ERA is compared only across seasons with outs recorded. With none, minEra stays
                // at double.MaxValue and no cell matches it.
                var minEra = ls.Where(l => l.Outs > 0).Select(l => l.Era).DefaultIfEmpty(double.MaxValue).Min();
                var tot = new PitchingLine();
                // tot is filled as a side effect of this projection. The ToList right after forces
                // it to run once and fully before the totals row reads tot.
                var dataRows = rows.Select(r =>
                {
                    tot.Add(r.Line);
                    var l = r.Line;
                    return new DataTable.Row(r.Season)
                        .Add(r.Season).Add(c.League.Team(r.TeamId).Abbr).Add(l.G).Add(l.GS)
                        .Add(l.W).Mark(l.W == maxW && maxW > 0, BestBg)
                        .Add(l.L).Add(l.SV).Add(l.IPDisplay).Mark(l.Outs == maxOuts && maxOuts > 0, BestBg)
                        .Add(l.H).Add(l.ER).Add(l.BB).Add(l.SO).Mark(l.SO == maxK && maxK > 0, BestBg)
                        .Add(l.Era, "0.00").Mark(l.Outs > 0 && Math.Abs(l.Era - minEra) < 1e-9, BestBg)
                        .Add(l.Whip, "0.00");
                }).ToList();
                // The totals row uses key 0 and labels its season cell with the count. Three
                // seasons read "3 SN".
                if (rows.Count > 0) dataRows.Add(new DataTable.Row(0) { Bold = true, Background = Palette.PaperDark }
                    .Add($"{rows.Count} SN").Add("Total").Add(tot.G).Add(tot.GS).Add(tot.W)
                    .Add(tot.L).Add(tot.SV).Add(tot.IPDisplay).Add(tot.H).Add(tot.ER).Add(tot.BB).Add(tot.SO)
                    .Add(tot.Era, "0.00").Add(tot.Whip, "0.00"));
                // The yield separates the row computation from SetRows, so each lands in its own
                // frame.
                yield return true;
                table.SetRows(dataRows);
                yield return true;
            }
            else
            {
                table.SetColumns(
                    new DataTable.Column("SN", 44), new DataTable.Column("EQ", 50, false, true),
                    new DataTable.Column("J", 40), new DataTable.Column("VB", 44),
                    new DataTable.Column("C", 40), new DataTable.Column("H", 40),
                    new DataTable.Column("2B", 40), new DataTable.Column("3B", 40), new DataTable.Column("HR", 40),
                    new DataTable.Column("CI", 40), new DataTable.Column("BB", 40), new DataTable.Column("K", 40),
                    new DataTable.Column("BR", 40), new DataTable.Column("AVE", 56), new DataTable.Column("OPS", 56));
                var rows = c.Store.PlayerBatting(p.Id).Where(r => r.Phase == GamePhase.Regular).ToList();
                yield return true;
                // Same single-season rule as the pitching table: with one row, no batting cell is
                // highlighted.
                var ls = rows.Count > 1 ? rows.Select(r => r.Line).ToList() : new List<BattingLine>();
                // Local helper that takes the maximum of one counting stat over ls, or 0 when ls
                // is empty.
                int MaxOf(Func<BattingLine, int> f) => ls.Select(f).DefaultIfEmpty(0).Max();
                var mH = MaxOf(l => l.H);
                var m2 = MaxOf(l => l.D2);
                var m3 = MaxOf(l => l.D3);
                var mHR = MaxOf(l => l.HR);
                var mCI = MaxOf(l => l.RBI);
                var mBB = MaxOf(l => l.BB);
                // Average maxima skip seasons with no at-bats. The extra mAvg > 0 check below
                // keeps an all-.000 career from highlighting.
                var mAvg = ls.Where(l => l.AB > 0).Select(l => l.Avg).DefaultIfEmpty(0.0).Max();
                var tot = new BattingLine();
                var dataRows = rows.Select(r =>
                {
                    tot.Add(r.Line);
                    var l = r.Line;
                    return new DataTable.Row(r.Season)
                        .Add(r.Season).Add(c.League.Team(r.TeamId).Abbr).Add(l.G).Add(l.AB).Add(l.R)
                        .Add(l.H).Mark(l.H == mH && mH > 0, BestBg).Add(l.D2).Mark(l.D2 == m2 && m2 > 0, BestBg)
                        .Add(l.D3).Mark(l.D3 == m3 && m3 > 0, BestBg).Add(l.HR).Mark(l.HR == mHR && mHR > 0, BestBg)
                        .Add(l.RBI).Mark(l.RBI == mCI && mCI > 0, BestBg).Add(l.BB).Mark(l.BB == mBB && mBB > 0, BestBg)
                        .Add(l.SO).Add(l.SB).Add(l.Avg, ".000").Mark(l.AB > 0 && Math.Abs(l.Avg - mAvg) < 1e-9 && mAvg > 0, BestBg)
                        .Add(l.Ops, ".000");
                }).ToList();
                if (rows.Count > 0) dataRows.Add(new DataTable.Row(0) { Bold = true, Background = Palette.PaperDark }
                    .Add($"{rows.Count} SN").Add("Total").Add(tot.G).Add(tot.AB).Add(tot.R)
                    .Add(tot.H).Add(tot.D2).Add(tot.D3).Add(tot.HR).Add(tot.RBI).Add(tot.BB).Add(tot.SO).Add(tot.SB)
                    .Add(tot.Avg, ".000").Add(tot.Ops, ".000"));
                yield return true;
                table.SetRows(dataRows);
                yield return true;
            }
        }

        // The table is added to holder and holder to slot only after every row is set.
        holder.AddChild(UiKit.Expand(table, true, true));
        slot.AddChild(holder);
        }
        finally { ScreenStage.BuryLoose(holder); ScreenStage.BuryLoose(table); }
    }

    // ── Acciones ──────────────────────

    /// <summary>Firmar / subir / bajar / liberar, según el caso.</summary>
    private Control Actions(Shell shell, Career c, Player p)
    {
        var row = UiKit.HBox(10, UiKit.Spacer(true, false));

        if (p.Status == PlayerStatus.FreeAgent)
        {
            // The asking price depends on the current year and on the region of the user's team.
            var y = PlayerTraits.Asking(p, c.State.Year, LeagueData.RegionOf(c.UserTeam.Abbr));
            row.AddChild(UiKit.Mono("Pide " + PlayerText.Cup(y) + " por temporada", 13).WithHelp("agentes_libres", true));
            row.AddChild(UiKit.PrimaryButton("Firmar", () =>
            {
                // GameState.Act returns an error message or null. On an error the dialog stays
                // open and nothing is saved.
                var bad = GameState.Act(new QualeNix.Online.Sign(p.Id));
                if (bad != null) { shell.Alert("No se pudo firmar", bad); return; }
                // Save, close and refresh run in that order. The shell is refreshed after the
                // dialog is queued for freeing.
                GameState.Save();
                CloseDialog();
                shell.Refresh();
            }));
            // A free agent gets only the price and the sign button; none of the roster or trade
            // actions below apply.
            return row;
        }

        // Roster actions are offered only for the user's own Sub-23 or active players. Retired
        // players, and any other status, get only the spacer.
        if (p.TeamId == c.State.UserTeamId && p.Status is PlayerStatus.Cantera or PlayerStatus.Active)
        {
            if (p.Status == PlayerStatus.Cantera)
                row.AddChild(UiKit.PrimaryButton("Subir a la nómina", () =>
                {
                    var bad = GameState.Act(new QualeNix.Online.Promote(p.Id));
                    if (bad != null) { shell.Alert("No permitido", bad); return; }
                    GameState.Save(); CloseDialog(); shell.Refresh();
                }));
            else if (p.Age(c.State.Year) < 24)
                row.AddChild(UiKit.Button("Bajar al Sub-23", () =>
                {
                    var bad = GameState.Act(new QualeNix.Online.SendDown(p.Id));
                    if (bad != null) { shell.Alert("No permitido", bad); return; }
                    GameState.Save(); CloseDialog(); shell.Refresh();
                }));

            // Release goes through shell.Confirm first. The Act, save and close run only if the
            // user accepts.
            row.AddChild(UiKit.Button("Liberar", () =>
                shell.Confirm("Liberar jugador", "¿Liberar a " + p.FullName + "?", () =>
                {
                    var bad = GameState.Act(new QualeNix.Online.Release(p.Id));
                    if (bad != null) { shell.Alert("No permitido", bad); return; }
                    GameState.Save(); CloseDialog(); shell.Refresh();
                })));
            // Help is attached by matching each button's Text against these strings, so renaming a
            // button label means updating this list.
            foreach (var child in row.GetChildren())
                if (child is Button b && b.Text is "SUBIR A LA NÓMINA" or "BAJAR AL SUB-23" or "LIBERAR")
                    b.WithHelp("subir_bajar", false);

            // Si la ventana está abierta, se puede poner en un cambio desde aquí.
            if (c.TradeWindowOpen)
                row.AddChild(UiKit.Button("Ofrecer en un cambio", () =>
                {
                    CloseDialog();
                    // Passes no partner team, leaving the user's player as the offered piece.
                    shell.OpenTrade(null, p.Id);   // poner al jugador en oferta
                }));
        }
        else if (p.Status is PlayerStatus.Cantera or PlayerStatus.Active && p.TeamId != 0 && c.TradeWindowOpen)
        {
            row.AddChild(UiKit.PrimaryButton("Proponer cambio", () =>
            {
                CloseDialog();
                shell.OpenTrade(p.TeamId, p.Id);
            }));
        }

        return row;
    }

    private void CloseDialog()
    {
        // Only frees a Window parent. If the card is hosted in any other container, this does
        // nothing.
        if (GetParent() is Window w) w.QueueFree();
    }

    // ── Historia · a la izquierda los sucesos del jugador; a la derecha su placa y sus marcas ──

    /// <summary>La página de historia se arma a la primera apertura: el Salón, las marcas y la cronología
    /// cuentan la carrera entera, y rearmarla con cada cambio de pestaña no paga su coste.</summary>
    private Action? _historiaFill;

    /// <summary>El contenedor de la historia; su contenido se arma en escalones la primera vez que se abre.</summary>
    private Control HistoriaPage(Career c, Player p)
    {
        var holder = UiKit.VBox(0);
        holder.SizeFlagsVertical = SizeFlags.ExpandFill;
        // The closure captures holder, career and player. It stays unrun until the history tab is
        // first picked, and then feeds HistoriaBuild to a Slicer added to holder.
        _historiaFill = () => holder.AddChild(new Slicer(HistoriaBuild(holder, c, p), 5d));
        return holder;
    }

    private LedgerSeg? _pageTabs;

    /// <summary>Selector entre la ficha y la historia.</summary>
    private Control PageTabs(Control ficha, Control historia)
    {
        _pageTabs = new LedgerSeg(new[] { "Atributos y estadísticas", "Historia" });
        // Tab 0 shows the attributes page and tab 1 the history page.
        _pageTabs.Picked += i =>
        {
            ficha.Visible = i == 0;
            historia.Visible = i == 1;
            // The fill action is cleared before it is invoked, so picking the tab again, even from
            // inside the fill, never builds the history twice.
            if (i == 1 && _historiaFill is { } fill) { _historiaFill = null; fill(); }
        };
        // The initial pick passes false. History is then hidden explicitly, so it starts invisible
        // whatever that pick did.
        _pageTabs.Pick(0, false);
        historia.Visible = false;
        return _pageTabs;
    }

    /// <summary>
    /// Any index above 1 is clamped to the history tab. Before PageTabs has run, the call does
    /// nothing.
    /// </summary>
    public void QaTab(int i) => _pageTabs?.Pick(Math.Min(i, 1), true);

    /// <summary>
    /// Unlisted kinds produce an empty tag.
    /// </summary>
    private static string KindWord(PlayerEventKind k) => k switch
    {
        PlayerEventKind.Drafted => "DRAFT", PlayerEventKind.Debut => "DEBUT", PlayerEventKind.Promoted => "SUBE",
        PlayerEventKind.SentDown => "SUB-23", PlayerEventKind.Traded => "CAMBIO", PlayerEventKind.Signed => "FIRMA",
        PlayerEventKind.Renewed => "RENUEVA", PlayerEventKind.Released => "LIBRE", PlayerEventKind.Retired => "BAJA",
        PlayerEventKind.Injury => "LESIÓN", PlayerEventKind.Award => "PREMIO", PlayerEventKind.Champion => "TÍTULO",
        PlayerEventKind.Hall => "SALÓN",
        PlayerEventKind.TradeVetoed => "VETO", _ => "",
    };

    /// <summary>
    /// Named phases take priority. During the regular season a positive jornada shows as, for
    /// example, "J12", and jornada 0 shows "Temporada".
    /// </summary>
    private static string When(PlayerEvent e) => e.Phase switch
    {
        SeasonPhase.Offseason => "Receso",
        SeasonPhase.Draft => "Draft",
        SeasonPhase.Preseason => "Pretemporada",
        SeasonPhase.Playoffs => "Playoff",
        _ when e.Jornada > 0 => $"J{e.Jornada}",
        _ => "Temporada",
    };

    private static void EventTag(PanelContainer p, Label l, PlayerEventKind k)
    {
        l.Text = KindWord(k);
        // Honours are filled dark with gold text, Hall entries red, and exits and injuries
        // outlined in red. Transactions, including vetoed trades, are outlined in ink, and
        // everything else uses a plain paper fill.
        var (fill, edge, edgeW, word) = k switch
        {
            PlayerEventKind.Award or PlayerEventKind.Champion => (Palette.Ink, Palette.Ink, 0, Palette.Gold),
            PlayerEventKind.Hall => (Palette.Red, Palette.Red, 0, Palette.Card),
            PlayerEventKind.Released or PlayerEventKind.Retired or PlayerEventKind.Injury => (new Color(0, 0, 0, 0), Palette.Red, 2, Palette.Red),
            PlayerEventKind.Traded or PlayerEventKind.Signed or PlayerEventKind.Renewed or PlayerEventKind.TradeVetoed => (new Color(0, 0, 0, 0), Palette.Ink, 2, Palette.Ink),
            _ => (Palette.PaperDark, Palette.PaperDark, 0, Palette.Ink),
        };
        p.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(fill, edge, edgeW, 3, 6, 0, 0));
        l.AddThemeColorOverride("font_color", word);
    }

    /// <summary>Arma la página de historia por escalones: la placa y las marcas primero, luego un
    /// suceso de la cronología por fotograma.</summary>
    private static IEnumerable<bool> HistoriaBuild(Control holder, Career c, Player p)
    {
        var page = UiKit.HBox(16);
        page.SizeFlagsVertical = SizeFlags.ExpandFill;
        page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The page is attached before the database check, so the "Sin base de datos." message has
        // somewhere to show.
        holder.AddChild(page);

        var hdb = CareerHistory.HistoryDb(c);
        if (hdb == null)
        {
            page.AddChild(UiKit.Paragraph("Sin base de datos.", 15));
            yield break;
        }

        var table = UiKit.Expand(new LedgerTable(new[]
        {
            new LCol("Serie", 62), new LCol("Cuándo", 100), new LCol("Tipo", 84), new LCol("Suceso", 300, HorizontalAlignment.Left, true), new LCol("", 44, HorizontalAlignment.Center),
        }, true, 13), true, true);
        page.AddChild(table);

        var col = UiKit.VBox(10);
        col.CustomMinimumSize = new Vector2(300, 0);

        // La placa del Salón; si aún está pendiente de ingreso, la de la lista de pendientes.
        var plaque = hdb.HallOfFameOf(p.Id) ?? c.History.PendingHallOfFame.FirstOrDefault(x => x.PlayerId == p.Id);
        if (plaque != null)
        {
            var deck = new PanelContainer();
            deck.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 2, 6, 14, 8, 3));
            deck.AddChild(UiKit.VBox(2,
                UiKit.Label($"SALÓN DE LA FAMA · CLASE {plaque.ClassSeason} SN", 14, Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 1)),
                UiKit.Label(Plaque.Signed(plaque.Plaque.CareerValue) + " carreras sobre el promedio", 15, Palette.OnInk, Fonts.BodySemi),
                UiKit.Label(Plaque.AwardsLine(plaque.Plaque), 13, Palette.OnInk, Fonts.Mono)));
            col.AddChild(deck);
        }

        // Su sitio en la serie, tabla a tabla, sin el resto de sus vecinos.
        var tops = hdb.SavedRanks(p.Id).Where(r => r.Stat != "L" && r.Stat != "GS").OrderBy(r => r.Rank).ThenBy(r => r.Pitching != p.IsPitcher).Take(8).ToList();
        var marks = UiKit.VBox(0);
        foreach (var r in tops)
        {
            var item = new PanelContainer { CustomMinimumSize = new Vector2(0, 50) };
            item.AddThemeStyleboxOverride("panel", Ledger.RowBox(false, 0, false));
            item.AddChild(UiKit.HBox(14,
                UiKit.Label(Fmt.Ordinal(r.Rank), 28, r.Rank <= 3 ? Palette.Red : Palette.Ink, Fonts.Display).With(l =>
                {
                    l.CustomMinimumSize = new Vector2(64, 0);
                    l.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                }),
                UiKit.VBox(-3,
                    new CardLink(UiKit.Label(HistoryScreen.StatName(r.Stat, r.Pitching).ToUpperInvariant(), 15, Palette.Ink,
                        Fonts.Spaced(Fonts.DisplayBold, 1)), CardRef.Record(r.Stat, r.Pitching, RecordBoard.Career, 0))
                    { SizeFlagsHorizontal = SizeFlags.ShrinkBegin },
                    UiKit.Mono(r.Display, 13)).With(v => v.SizeFlagsVertical = SizeFlags.ShrinkCenter)));
            marks.AddChild(item);
        }
        if (tops.Count == 0) marks.AddChild(UiKit.Mono("Fuera del top 100 de todos los tiempos.", 12));

        // Sin temporadas jugadas, se cuenta desde la actual.
        var since = CareerHistory.TeamSeasons(c, c.State.UserTeamId).FirstOrDefault()?.Season ?? c.State.SeasonNumber;
        var notches = LedgerCard.Titled("De todos los tiempos", $"desde {since} SN", UiKit.Scroll(marks), out var notchCaption, 18);
        notches.SizeFlagsVertical = SizeFlags.ExpandFill;
        col.AddChild(notches);

        page.AddChild(col);
        // The right column is complete before the timeline is fetched, so the plaque and marks
        // appear a frame ahead of the events.
        yield return true;

        var events = CareerHistory.PlayerTimeline(c, p.Id);
        yield return true;
        foreach (var e in events)
        {
            var tag = Ledger.Pill(out var tagLabel, 11);
            EventTag(tag, tagLabel, e.Kind);
            // A logo is drawn only when the event's team id exists in the league. Otherwise an
            // empty Control keeps the column aligned.
            var logo = e.TeamId > 0 && c.League.Teams.Any(t => t.Id == e.TeamId)
                ? Ledger.TeamLogo(c.League.Team(e.TeamId).Abbr, 40f, 26f, 1f) : new Control();
            var row = table.AddRow(34,
                RowTable.Big(Ledger.Sn(e.Season), 16), RowTable.Mono(When(e), 13), tag,
                Ledger.Ell(UiKit.Label(e.Detail, 14, Palette.Ink, Fonts.BodySemi), 20), logo);
            // Hall of Fame events are flagged as the row's Mine.
            row.Mine = e.Kind == PlayerEventKind.Hall;
            // Each new row's labels are asked for their minimum size inside this step, so that
            // sizing work happens in the same frame as the row it belongs to.
            foreach (var f in row.FindChildren("*", "Label", true, false)) ((Label)f).GetMinimumSize();
            yield return true;
        }
        // With no events the table gets a single card-coloured band instead of rows.
        if (events.Count == 0)
            table.AddBand(UiKit.Mono("Todavía no hay sucesos en su carrera.", 13), Palette.Card);
    }
}
