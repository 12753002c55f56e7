/*
 * Builds one team's sheet as a Godot container: a header with logo, record, standing, streak and
 * chemistry, the roster on the left, and recent games, staff and history on the right. Build is a
 * lazy sequence that yields after each chunk of work, so a staged host can spread it over frames
 * through StagedSteps; otherwise _Ready drains it at once. Team history is read from the career's
 * SQLite file on a background task started at the top of Build, and _Process polls it until done,
 * then writes into labels that Header and HistoryCard created. Clickable row panels are registered
 * in _keys so _Input can drive them from the keyboard.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Microsoft.Data.Sqlite;
using QualeNix;
using QualeNix.Development;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Staff;
using QualeNix.Persistence;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.UiKit;
using static Alnora.Game.Ui.FichaParts;
using Ledger = Alnora.Game.Ui.Ledger;

namespace Alnora.Game.Screens;

/// <summary>Ficha de un equipo: identidad, récord y racha, la nómina agrupada por puesto y la agenda
/// reciente; el dueño también encuentra aquí su nómina. Un equipo cualquiera se abre de solo lectura.</summary>
public partial class TeamDialog : VBoxContainer, IStagedBuild
{
    /// <summary>En pantalla completa la ficha vive bajo un <see cref="CardOpen"/>: ESC la cierra él.</summary>
    private readonly Shell _shell;
    private readonly Career _c;
    private readonly Team _t;
    /// <summary>
    /// Set by whichever of StagedSteps or _Ready runs first, so Build runs only once even when a
    /// staged host drives it and the node later enters the tree.
    /// </summary>
    private bool _staged;

    /// <summary>Temporadas de este equipo en su fichero propio, leídas fuera del hilo de juego y mezcladas
    /// con la mortem no persistida.</summary>
    private System.Threading.Tasks.Task<(List<TeamSeasonRow> Rows, TeamHistorySummary Summary)>? _hist;
    /// <summary>
    /// These stay null until Header and HistoryCard create them; Fill and the fault branch of
    /// _Process write into them afterwards.
    /// </summary>
    private Label? _titles, _titleSeasons, _histWait;
    private TrophyRow? _trophies;
    private VBoxContainer? _histBody;
    private const int RowH = 40;
    /// <summary>
    /// Collects each clickable panel with its card reference and stripe flag, in the order they are
    /// added: roster rows, then game boxes, then filled staff posts.
    /// </summary>
    private readonly CardRows _keys = new();

    public TeamDialog(Shell shell, int teamId)
    {
        _shell = shell;
        _c = shell.Career;
        _t = _c.League.Team(teamId);
        AddThemeConstantOverride("separation", 10);
        CustomMinimumSize = new Vector2(1150, 760);
        // Processing stays off until Build finishes, which turns it on only if a history task was
        // started.
        SetProcess(false);
    }

    public IEnumerator<bool> StagedSteps()
    {
        _staged = true;
        // _staged is set before the enumerator is handed over, so a later _Ready will not build a
        // second copy while the host is still stepping.
        return Build().GetEnumerator();
    }

    /// <summary>
    /// Fallback when nobody staged the dialog: the whole sequence runs synchronously inside _Ready.
    /// </summary>
    public override void _Ready() { if (_staged) return; _staged = true; foreach (var _ in Build()) { } }

    private IEnumerable<bool> Build()
    {
        // Must come first: the background read then overlaps the UI construction, and HistoryCard
        // checks _hist to choose between the no-database and loading messages.
        StartHistory();
        // Null when the team has no standings row; Header treats that the same as not having
        // played.
        var st = _c.AllStandings().FirstOrDefault(r => r.Team.Id == _t.Id);
        yield return true;

        var header = Header(st);
        foreach (var _ in ScreenStage.ThenAdd(this, header)) yield return true;

        // Dos columnas: la nómina a la izquierda; los resultados, el cuerpo técnico y la historia a la derecha.
        var body = HBox(12);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        var left = VBox(10);
        left.CustomMinimumSize = new Vector2(590, 0);
        left.SizeFlagsVertical = SizeFlags.ExpandFill;
        var right = UiKit.Expand(VBox(10));
        body.AddChild(left);
        body.AddChild(right);
        AddChild(body);
        yield return true;

        // Materialized once so the count can go into the card title and rows can be indexed for
        // striping.
        var players = Roster().ToList();
        yield return true;
        var (rosterCard, rows) = RosterCard(players.Count);
        // The finally also runs if the host disposes the enumerator before the roster card is
        // added, so rosterCard reaches ScreenStage.BuryLoose on every path out of this block.
        try
        {
            yield return true;
            for (var i = 0; i < players.Count; i++)
            {
                rows.AddChild(PlayerRow(players[i], i));
                // Pauses after every fourth row: at i = 3, 7, 11 and so on, so 26 players give six
                // pauses.
                if ((i & 3) == 3) yield return true;
            }
            foreach (var _ in ScreenStage.AddInPieces(left, rosterCard)) yield return true;
        }
        finally { ScreenStage.BuryLoose(rosterCard); }

        var resultsCard = Results();
        foreach (var _ in ScreenStage.ThenAdd(right, resultsCard)) yield return true;

        var staffCard = StaffCard();
        foreach (var _ in ScreenStage.ThenAdd(right, staffCard)) yield return true;

        var historyCard = HistoryCard();
        foreach (var _ in ScreenStage.ThenAdd(right, historyCard)) yield return true;

        AddChild(Keys("↑↓  elige · Enter  abre su ficha · Esc  cierra"));
        // Without a task there is nothing to poll, and the history card keeps its "Sin base de
        // datos." text.
        SetProcess(_hist != null);
    }

    private Control Header(StandingRow? st)
    {
        var t = _t;
        var card = FichaParts.Header(out var body);

        var logo = Alnora.Game.Ui.Ledger.Logo(t.Abbr, 170, 160);
        var logoBay = new MarginContainer();
        logoBay.AddThemeConstantOverride("margin_left", 24);
        logoBay.AddThemeConstantOverride("margin_right", 16);
        logoBay.AddThemeConstantOverride("margin_top", 12);
        logoBay.AddThemeConstantOverride("margin_bottom", 12);
        logoBay.AddChild(logo);
        body.AddChild(logoBay);

        var info = InfoColumn(body);
        var titleRow = HBox(10, Title(t.Province));
        // The tag appears only on the sheet of the user's own team.
        if (t.Id == _c.State.UserTeamId) titleRow.AddChild(Tag("TU EQUIPO", Palette.Ink, Palette.OnInk));
        info.AddChild(titleRow);
        info.AddChild(Mono($"ZONA {(t.Zone == Zone.Occidental ? "OCCIDENTAL" : "ORIENTAL")} · ESTADIO {t.Ballpark.ToUpperInvariant()}", 14, Palette.Red));
        info.AddChild(Label(t.Nickname.ToUpperInvariant(), 18, Palette.Red, Fonts.DisplayBold, HorizontalAlignment.Left));

        var stats = HBox(8);
        // Needs a standings row with at least one decision; otherwise the record shows 0-0, the
        // position a dash, and streak and last ten are left out.
        var played = st is not null && st.W + st.L > 0;
        stats.AddChild(Chip("Récord", played ? $"{st!.W}-{st.L}" : "0-0", Palette.Ink));
        stats.AddChild(Chip("Posición", played ? $"{Fmt.Ordinal(st!.Rank)} {StaffUi.ZoneShort(t.Zone)}" : "—", Palette.Ink));
        if (played)
        {
            // The streak's first letter picks the colour: 'G' takes band 4, 'P' red, anything else
            // ink.
            stats.AddChild(Chip("Racha", st!.Streak, st.Streak.StartsWith('G') ? DataTable.Bands[4] : st.Streak.StartsWith('P') ? Palette.Red : Palette.Ink));
            stats.AddChild(Chip("Últimos 10", st.Last10, Palette.Ink));
        }
        // La química del vestidor, con su ayuda.
        var chem = PlayerSystems.Chemistry(_c.League, t.Id, _c.State.Year);
        stats.AddChild(Alnora.Game.Ui.Help.WithHelp(Chip("Química", PlayerSystems.ChemistryWord(chem), Palette.Ink), "quimica", true));
        info.AddChild(Spacer(false, true));
        info.AddChild(stats);
        // The count starts as "…" and is replaced by Fill, or by a dash when the history read
        // fails.
        body.AddChild(InkBox("TÍTULOS", "…", out _titles));
        return card;
    }

    /// <summary>La nómina activa por puesto, abridores antes que relevistas: el orden de la nómina, no el de la tabla.</summary>
    private IEnumerable<Player> Roster() => _c.League.ActiveRoster(_t.Id)
        .OrderBy(p => p.IsPitcher ? 1 : 0)
        .ThenBy(p => p.IsPitcher ? (p.PreferredRole == PitcherRole.Starter ? 0 : 1) : (int)p.Position)
        .ThenBy(p => p.LastName);

    /// <summary>
    /// Returns the inner rows box as well, so Build can fill rows step by step before the card goes
    /// into the tree.
    /// </summary>
    private (Control Card, VBoxContainer Rows) RosterCard(int n)
    {
        var rows = VBox();
        var scroll = Scroll(rows);
        scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        Control card = Card($"Nómina · {n}", scroll, null, Mono($"temporada {Ledger.Sn(_c.State.SeasonNumber)}", 12));
        card.SizeFlagsVertical = SizeFlags.ExpandFill;
        return (card, rows);
    }

    private Control PlayerRow(Player p, int i)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(0, RowH), MouseFilter = MouseFilterEnum.Ignore };
        // Odd indexes get the alternate stripe; because rows are added in roster order, keyboard
        // order matches display order.
        _keys.Add(panel, CardRef.Player(p.Id), i % 2 == 1);
        // Cara clicable, puesto, edad y lo que va de temporada; la línea se calcula al construir, no por frame.
        var face = new LedgerFace(36, true);
        face.Set(_t, p.Id);
        var r = CardRef.Player(p.Id);
        var who = p.IsPitcher
            ? (p.PreferredRole == PitcherRole.Starter ? "Abridor" : "Relevista")
            : PlayerDialog.PositionName(p.Position);
        var name = CardLink.Name($"#{p.JerseyNumber} {p.FullName}", 15, r, Fonts.BodyBold, null, true);
        var sub = Label($"{who} · {p.Age(_c.State.Year)} años", 11, Palette.InkSoft, Fonts.Mono);
        // Sin expandir la columna el ancho natural de la etiqueta (nombre y subtítulo) se imponía a todo el
        // renglón en vez de quedarse con su flex: la columna entraba fuera de la tarjeta.
        var whoCol = UiKit.Expand(VBox(-3, name, sub));
        // Centres the name column vertically in the 40-pixel row instead of stretching it.
        whoCol.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var seasonLine = Label(SeasonLine(p), 12, Palette.Ink, Fonts.Mono, HorizontalAlignment.Right);
        seasonLine.CustomMinimumSize = new Vector2(170, 0);
        seasonLine.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        panel.AddChild(HBox(10, CardLink.Wrap(face, r), whoCol, seasonLine));
        return panel;
    }

    // Lo que va de temporada regular: récord, efectividad y ponches del lanzador; promedio, jonrones e
    // impulsadas del bateador.
    private string SeasonLine(Player p)
    {
        if (p.IsPitcher)
        {
            var l = _c.Stats.PitchingFor(p.Id, GamePhase.Regular);
            // A pitcher with no outs recorded shows a dash; otherwise for example "2-1 · 3.45 PCL
            // · 20 K".
            return l.Outs > 0 ? $"{l.W}-{l.L} · {l.Era:0.00} PCL · {l.SO} K" : "—";
        }
        var b = _c.Stats.BattingFor(p.Id, GamePhase.Regular);
        // No at-bats gives a dash; the ".000" format drops the leading zero, so 0.312 prints as
        // ".312".
        return b.AB > 0 ? $"{b.Avg.ToString(".000")} · {b.HR} HR · {b.RBI} CI" : "—";
    }

    private Control Results()
    {
        // The last five played games involving the team in schedule order, reversed so the last of
        // them is shown first; an empty list leaves only the not-played-yet note.
        var last = _c.State.Schedule.Where(g => g.Played && g.Involves(_t.Id)).TakeLast(5).Reverse().ToList();
        var row = HBox(8);
        if (last.Count == 0) row.AddChild(Mono("Todavía no ha jugado.", 13));
        foreach (var g in last)
        {
            var home = g.HomeId == _t.Id;
            var won = g.WinnerId == _t.Id;
            // Runs are taken from the team's side: at home its runs are HomeRuns, away they are
            // AwayRuns.
            var mine = home ? g.HomeRuns : g.AwayRuns;
            var theirs = home ? g.AwayRuns : g.HomeRuns;
            var opp = _c.League.Team(home ? g.AwayId : g.HomeId);
            var box = new PanelContainer { CustomMinimumSize = new Vector2(92, 0), MouseFilter = MouseFilterEnum.Ignore };
            // Registered under the game's card reference without striping; the wrapper below opens
            // the same reference on click.
            _keys.Add(box, CardRef.Game(g.Id), false);
            var inner = VBox();
            inner.Alignment = BoxContainer.AlignmentMode.Center;
            var logo = new LogoCell(opp.Abbr, 34, 80) { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
            inner.AddChild(logo);
            // Todo el cuadro es el enlace a la anotación: la celda ignora el ratón y el clic lo recoge el enlace.
            inner.AddChild(Label($"{(won ? "G" : "P")} {mine}-{theirs}", 17, won ? Palette.Ink : Palette.Red, Fonts.Display, HorizontalAlignment.Center));
            // "vs" marks a home game and "en" an away game; playoff games show PO instead of the
            // jornada number.
            inner.AddChild(Label((home ? "vs" : "en") + " · " + (g.Phase == GamePhase.Playoff ? "PO" : $"J{g.Jornada}"), 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Center));
            box.AddChild(inner);
            row.AddChild(CardLink.Wrap(box, CardRef.Game(g.Id)));
        }
        return Card("Últimos juegos", row, null, Mono("clic: la anotación", 12));
    }

    /// <summary>El cuerpo técnico del equipo: cada puesto con su titular y su nivel, o vacante.</summary>
    private Control StaffCard()
    {
        var body = VBox();
        var league = _c.League.Staff;
        // With no league staff the card holds only the notice and the loop never runs.
        if (league is null)
        {
            body.AddChild(Mono("Esta carrera no tiene cuerpo técnico.", 13));
            return Card("Cuerpo técnico", body);
        }

        // Walks StaffRole values 0 through 3 by cast, one panel per post.
        for (var i = 0; i < 4; i++)
        {
            var role = (StaffRole)i;
            var member = league.Holder(_t.Id, role);
            var panel = new PanelContainer { CustomMinimumSize = new Vector2(0, 38), MouseFilter = MouseFilterEnum.Ignore };
            var who = StaffPerks.RoleName(role).ToUpperInvariant();
            var label = Label(who, 11, Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 1));
            label.CustomMinimumSize = new Vector2(132, 0);
            label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            // Vacant posts get the plain row style and are not added to _keys, so keyboard
            // navigation skips them.
            if (member is null)
            {
                panel.AddThemeStyleboxOverride("panel", CardRows.Box(false, false));
                panel.AddChild(HBox(10, label, Label("Vacante", 15, Palette.Muted, Fonts.Body)));
                body.AddChild(panel);
                continue;
            }
            var r = CardRef.Staff(member.Id);
            _keys.Add(panel, r, false);
            // The portrait request is made before the slot is created and shown, keeping that
            // order for each member.
            StaffPortraitSlot.Request(_c.League, member);
            var face = new StaffPortraitSlot(36, true);
            face.Show(_c.League, member, _t);
            var name = CardLink.Name(member.FullName, 15, r, Fonts.BodyBold, null, true);
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            // Tier and maestro flag combine, for example tier 3 as maestro gives "P3 · MAESTRO".
            var tier = Label($"P{member.Tier}{(member.IsMaestro ? " · MAESTRO" : "")}", 12, Palette.Red, Fonts.MonoSemi,
                HorizontalAlignment.Right);
            tier.CustomMinimumSize = new Vector2(110, 0);
            tier.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            panel.AddChild(HBox(10, CardLink.Wrap(face, r), label, name, tier));
            body.AddChild(panel);
        }
        return Card("Cuerpo técnico", body);
    }

    /// <summary>Los títulos y el histórico por equipo; lo que aún no tiene conformado el fichero sale de la
    /// mortem no persistida. Sin fichero que consultar —un juego en memoria— la tarjeta dice que le falta.</summary>
    private Control HistoryCard()
    {
        var body = VBox(6);
        _trophies = new TrophyRow(30, 300);
        _titleSeasons = Label("", 12, Palette.InkSoft, Fonts.Mono);
        _titleSeasons.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _titleSeasons.CustomMinimumSize = new Vector2(10, 0);
        body.AddChild(_trophies);
        body.AddChild(_titleSeasons);
        // _hist is null only when StartHistory returned early, so this text settles before the
        // task could finish.
        _histWait = Mono(_hist is null ? "Sin base de datos." : "Cargando…");
        body.AddChild(_histWait);
        _histBody = VBox(2);
        body.AddChild(_histBody);
        var card = Card("Historia", body);
        card.SizeFlagsVertical = SizeFlags.ExpandFill;
        return card;
    }

    /// <summary>La historia del equipo, leída en otro hilo del fichero de la carrera y completada con las
    /// temporadas aún sin volcar. Hasta que llega, la tarjeta dice que carga.</summary>
    private void StartHistory()
    {
        // Leaves _hist null, and so no polling, when there is no history database or the store is
        // not SQLite with a file path.
        if (CareerHistory.HistoryDb(_c) is null || (_c.Store as SqliteCareerStore)?.Path is not { } path) return;
        var id = _t.Id;
        // Pending rows are copied on the game thread before Task.Run, so the worker never touches
        // _c.History.
        var pending = _c.History.PendingTeamSeasons.Where(r => r.TeamId == id).ToList();
        _hist = System.Threading.Tasks.Task.Run(() =>
        {
            // The worker opens its own read-only, unpooled connection, disposed when the lambda
            // ends.
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var con = new SqliteConnection(builder.ToString());
            con.Open();
            var q = new HistoryQueries(con);
            var rows = q.TeamSeasons(id);
            // La temporada acabada de partir no se ha conformado aún: puede no estar en el fichero todavía.
            foreach (var p in pending) if (rows.TrueForAll(x => x.Season != p.Season)) rows.Add(p);
            return (rows, q.TeamSummary(id));
        });
    }

    public override void _Process(double delta)
    {
        // Waits each frame until the task has finished and the history card has been built.
        if (_hist is not { IsCompleted: true } || _histWait is null) return;
        var t = _hist;
        // Clearing the task and stopping processing make this a one-shot handler.
        _hist = null;
        SetProcess(false);
        // On failure the error is logged, the wait label says the read failed and the title count
        // becomes a dash; the body stays empty.
        if (t.IsFaulted)
        {
            GD.PushError(t.Exception?.ToString());
            _histWait.Text = "No se pudo leer la historia.";
            _titles!.Text = "—";
            return;
        }
        Fill(t.Result.Rows, t.Result.Summary);
    }

    private void Fill(List<TeamSeasonRow> rows, TeamHistorySummary s)
    {
        // Champion seasons newest first; titles in seasons 3 and 7 give a count of 2 and "Campeón
        // en 7 · 3 SN".
        var years = rows.Where(r => r.Champion).Select(r => r.Season).OrderByDescending(x => x).ToList();
        _titles!.Text = years.Count.ToString();
        _trophies!.Count = years.Count;
        _trophies.Visible = years.Count > 0;
        _titleSeasons!.Text = years.Count == 0 ? "Nunca campeón." : "Campeón en " + string.Join(" · ", years) + " SN";
        _histWait!.Visible = false;
        // With no finished seasons the trophy and title lines are still set, but only a note
        // replaces the grid and best seasons.
        if (rows.Count == 0) { _histBody!.AddChild(Mono("Aún no ha terminado ninguna temporada.")); return; }
        var grid = Grid();
        // The win percentage is W/(W+L), e.g. 90-70 gives 90/160 = 0.5625 for Fmt.Pct; zero games
        // shows a dash instead of dividing by zero.
        Kv(grid, "Histórico", s.W + s.L == 0 ? "—" : $"{s.W}-{s.L} · {Fmt.Pct((double)s.W / (s.W + s.L))} · {s.Seasons} temporadas");
        Kv(grid, "Postemporadas", $"{s.PlayoffAppearances} de {s.Seasons} · {s.Finals} finales");
        // Never having won counts every season as drought; a current drought of 0 means reigning
        // champion.
        Kv(grid, "Sequía", years.Count == 0 ? $"{s.Seasons} temporadas sin título" : s.CurrentDrought == 0 ? "Campeón vigente" : $"{s.CurrentDrought} temporadas");
        if (s.Worst is not null) Kv(grid, "Peor temporada", $"{s.Worst.W}-{s.Worst.L} · {Ledger.Sn(s.Worst.Season)}");
        _histBody!.AddChild(grid);
        _histBody.AddChild(Ledger.Kick("Mejores temporadas"));
        // Top three seasons by percentage, ties broken by the higher playoff result value.
        foreach (var r in rows.OrderByDescending(r => r.Pct).ThenByDescending(r => (int)r.Playoff).Take(3))
        {
            var pill = Ledger.Pill(out var pillLabel);
            Ledger.SetPill(pill, pillLabel, HistoryScreen.ResultWord(r.Playoff), (int)r.Playoff);
            _histBody.AddChild(HBox(10, Label(Ledger.Sn(r.Season), 15, Palette.Ink, Fonts.Display), Label($"{r.W}-{r.L}", 14, Palette.Ink, Fonts.Mono),
                Label(Fmt.Ordinal(r.ZoneRank) + " " + StaffUi.ZoneShort(r.Zone), 12, Palette.InkSoft, Fonts.Mono), Spacer(), pill));
        }
    }

    public override void _Input(InputEvent e)
    {
        // Only key presses, only while visible, and only when this dialog is CardOpen's top
        // content, so a card opened on top receives the keys instead.
        if (e is not InputEventKey { Pressed: true } key || !IsVisibleInTree() || !ReferenceEquals(CardOpen.TopContent, this)) return;
        // The event is marked handled only when _keys actually used the key.
        if (_keys.Key(key)) GetViewport().SetInputAsHandled();
    }
}
