/*
 * Builds a league statistics screen with a tab of twelve leader cards and two full tables, one for
 * batting and one for pitching, from the career's stored stat lines. All of the building happens
 * in one iterator, BuildSteps, which yields between chunks. An outside caller can pull it through
 * StagedSteps, and _Process drains whatever is left; both work on the same enumerator. Three
 * static filters (team, qualified only, postseason) outlive each screen instance, and changing one
 * stores the new value and asks the shell to refresh. LeaderCard keeps a bounded top five per stat
 * and renders it, while the tables receive their rows through SetRowsLater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class StatsScreen : VBoxContainer, IStagedBuild
{
    private readonly Shell _shell;
    private readonly Career _c;
    private readonly TabContainer _tabs;
    private readonly GridContainer _leaders;

    /// <summary>
    /// Created lazily and shared by StagedSteps and _Process, so whichever starts the build first,
    /// the other continues the same enumeration instead of starting a second build.
    /// </summary>
    private IEnumerator<bool>? _steps;
    public IEnumerator<bool> StagedSteps() => _steps ??= BuildSteps().GetEnumerator();

    public override void _Process(double delta)
    {
        // Runs every remaining step in this one call, then turns processing off so the build does
        // not repeat on later frames. Steps already consumed through StagedSteps are not redone.
        _steps ??= BuildSteps().GetEnumerator();
        while (_steps.MoveNext()) { }
        SetProcess(false);
    }

    /// <summary>
    /// These are static, so their values outlive this instance and are restored into the controls
    /// the next time the screen is built. The 0 matches the item id of the whole-league entry added
    /// in the constructor.
    /// </summary>
    private static int _teamFilter;      // 0 = whole league
    private static bool _qualified = true;
    private static bool _playoffs;       // Temporada vs postemporada (modo + estado se conservan entre visitas)

    public StatsScreen(Shell shell)
    {
        _shell = shell;
        _c = shell.Career;
        AddThemeConstantOverride("separation", 10);

        var head = UiKit.HBox(16,
            Help.WithHelp(UiKit.Title("Estadísticas", 30), "abreviaturas"),
            UiKit.Spacer());
        var team = new OptionButton();
        team.AddItem("TODA LA LIGA", 0);
        // Each team's item id is its team id, so the selected id can be stored in _teamFilter and
        // compared directly with the TeamId of the stat keys.
        foreach (var t in _c.League.Teams) team.AddItem(t.Province, t.Id);
        // Restores the previous choice by mapping the stored id back to an item index.
        team.Select(team.GetItemIndex(_teamFilter));
        var qual = new CheckBox { Text = "Solo calificados", ButtonPressed = _qualified };
        qual.AddThemeColorOverride("font_color", Palette.Ink);
        var postM = new CheckBox { Text = "Postemporada", ButtonPressed = _playoffs };
        postM.AddThemeColorOverride("font_color", Palette.Ink);
        head.AddChild(postM); head.AddChild(qual); head.AddChild(team);
        AddChild(head);
        // The handlers only store the new value in a static field and ask the shell to refresh;
        // they do not change this instance's content.
        team.ItemSelected += i => { _teamFilter = team.GetItemId((int)i); shell.Refresh(); };
        qual.Toggled += v => { _qualified = v; shell.Refresh(); };
        postM.Toggled += v => { _playoffs = v; shell.Refresh(); };

        _tabs = UiKit.Expand(new TabContainer(), true, true);
        AddChild(_tabs);
        _leaders = new GridContainer { Columns = 4, Name = "Líderes" };
        _leaders.AddThemeConstantOverride("h_separation", 12);
        _leaders.AddThemeConstantOverride("v_separation", 12);
        _tabs.AddChild(UiKit.Scroll(_leaders));
        // The tab title comes from the child node's name, and the child here is the scroll wrapper
        // rather than the grid, so the wrapper is the one renamed.
        _tabs.GetChild<Control>(0).Name = "Líderes";
    }

    /// <summary>Una tarjeta de líder. La cabecera (título + récord) va dentro del panel coloreado.</summary>
    private IEnumerable<bool> LeaderCard<T>(string title, string stat, bool pitching, IEnumerable<(QualeNix.Models.Player P, int Team, T L)> top, Func<T, double> key, Func<T, string> fmt, bool asc = false)
    {
        // No record reference in postseason mode, because records come from the season board; the
        // header then gets a null link target.
        CardRef? rec = _playoffs ? null : CardRef.Record(stat, pitching, RecordBoard.Season, _teamFilter);

        var top5 = new List<(QualeNix.Models.Player P, int Team, T L)>(6); // inserción ordenada: solo se guardan los 5 primeros
        foreach (var x in top)
        {
            double k = key(x.L); int i = top5.Count;
            // Walks left while the new key is strictly better than its neighbour (greater, or
            // smaller when asc), so on a tie the earlier entry stays ahead. Example: with
            // descending keys [30,25,20,18,15] and a new 22, i goes 5, 4, 3, 2 and stops at 25.
            // Inserting at 2 gives six entries, and 15 is dropped. A new 10 stops at i=5 and is
            // not kept.
            while (i > 0)
            {
                int cmp = Comparer<double>.Default.Compare(k, key(top5[i - 1].L));
                if (!(asc ? cmp < 0 : cmp > 0)) break;
                i--;
            }
            if (i < 5) { top5.Insert(i, x); if (top5.Count > 5) top5.RemoveAt(5); }
        }
        // The first step does selection only, before any node is created.
        yield return true;

        var card = UiKit.Expand(new PanelContainer(), true, false);
        card.AddThemeStyleboxOverride("panel", Ui.ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 2, 2, 3));
        card.ClipContents = true;
        var inner = UiKit.VBox(0);
        card.AddChild(inner);
        // The card joins the grid before its rows are filled, so it holds its place in card order
        // across the following yields.
        _leaders.AddChild(card);

        // With no candidates, for example when nobody meets the qualifying threshold, the card
        // shows only its header and a dash.
        if (top5.Count == 0)
        {
            inner.AddChild(Head(14));
            inner.AddChild(UiKit.Mono("—"));
        }
        for (int j = 0; j < top5.Count; j++)
        {
            var (p, tm, l) = top5[j];
            var t = _c.League.Team(tm);
            int pid = p.Id;
            // The leader gets a size-74 portrait, the header, a linked name and the value in large
            // type, followed by a 2-pixel rule.
            if (j == 0)
            {
                // Primer puesto: un retrato mayor al lado de la cabecera
                var live = new PanelContainer();
                live.AddThemeStyleboxOverride("panel", Ui.ThemeFactory.BoxCached(new Color(0, 0, 0, 0)));
                live.AddChild(new Portrait(t, pid, true, 74));
                var textCol = UiKit.VBox(-3, Head(13),
                    Ui.CardLink.Wrap(RowTable.Text($"{p.ShortName} · {t.Abbr}", 14), Ui.CardRef.Player(pid)),
                    UiKit.Label(fmt(l), 28, Palette.Ink, Fonts.Display));
                textCol.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                var textWrap = new MarginContainer();
                textWrap.AddThemeConstantOverride("margin_left", 10);
                textWrap.AddChild(textCol);
                var first = UiKit.HBox(0, live, UiKit.Expand(textWrap, true, false));
                inner.AddChild(first);
                inner.AddChild(new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(0, 2) });
                first.MouseFilter = MouseFilterEnum.Stop;
                // A left click anywhere on the leader block opens that player. pid is a
                // per-iteration local, so each handler keeps its own id.
                first.GuiInput += e =>
                {
                    if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                        _shell.OpenPlayer(pid);
                };
                // This is the only per-row yield; all remaining rows are built together in the
                // next step.
                yield return true;
                continue;
            }
            var rowPanel = new PanelContainer();
            // Rank 1 is the leader block, so the alternation starts here: ranks 3 and 5 (j equal
            // to 2 and 4) get the alternate row colour.
            rowPanel.AddThemeStyleboxOverride("panel", Ui.ThemeFactory.BoxCached(j % 2 == 0 ? Palette.RowAlt : Palette.Card, null, 0, 0, 10, 2));
            rowPanel.AddChild(UiKit.HBox(8,
                UiKit.Mono($"{j + 1}", 12),
                RosterScreen.PortraitCell(t, pid, 30),
                Ui.CardLink.Wrap(UiKit.Expand(RowTable.Text($"{p.ShortName} · {t.Abbr}", 13), true, false), Ui.CardRef.Player(pid)),
                UiKit.Label(fmt(l), 14, Palette.Ink, Fonts.MonoSemi)));
            inner.AddChild(rowPanel);
            rowPanel.MouseFilter = MouseFilterEnum.Stop;
            rowPanel.GuiInput += e =>
            {
                if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                    _shell.OpenPlayer(pid);
            };
        }

        // Cabecera de cada tarjeta de líder (título + enlace al récord)
        Control Head(int size) =>
            Ui.CardLink.Wrap(UiKit.Label(title.ToUpperInvariant(), size, Palette.Red, Fonts.DisplayBold), rec);
    }

    /// <summary>Construye la pantalla por pasos, un trozo por cuadro.</summary>
    private IEnumerable<bool> BuildSteps()
    {
        var phase = _playoffs ? GamePhase.Playoff : GamePhase.Regular;
        // The game count used for qualification is the largest number of played regular-season
        // games of any team. It is counted from the schedule even in postseason mode, and with no
        // teams the maximum defaults to 0.
        int teamGames = _c.League.Teams.Select(t => _c.State.Schedule.Count(g =>
            g.Played && g.Phase == GamePhase.Regular && g.Involves(t.Id))).DefaultIfEmpty(0).Max();
        yield return true;
        bool qualified = _qualified && !_playoffs;
        // The thresholds scale with teamGames: 40 games give 108 plate appearances and 96 outs (32
        // innings). With the filter off, both become 1, which still drops lines with zero plate
        // appearances or zero outs. Math.Max keeps that same floor of 1 early in the season.
        double qualPA = qualified ? Math.Max(1, teamGames * 2.7) : 1;
        double qualOuts = qualified ? Math.Max(1, teamGames * 0.8 * 3) : 1;  // 0.8 IP por partido

        // Sums every matching stat line of a player into one fresh BattingLine; with a team
        // filter, only that team's lines count. The team shown is the TeamId of the last entry in
        // the group.
        var bats = _c.Stats.Batting.Where(kv => kv.Key.Phase == phase && (_teamFilter == 0 || kv.Key.TeamId == _teamFilter))
            .GroupBy(kv => kv.Key.PlayerId)
            .Select(g => { var t = new BattingLine(); foreach (var kv in g) t.Add(kv.Value); return (P: _c.League.Player(g.Key), Team: g.Last().Key.TeamId, L: t); })
            .ToList();
        yield return true;
        // Applies the same aggregation to pitching lines.
        var pits = _c.Stats.Pitching.Where(kv => kv.Key.Phase == phase && (_teamFilter == 0 || kv.Key.TeamId == _teamFilter))
            .GroupBy(kv => kv.Key.PlayerId)
            .Select(g => { var t = new PitchingLine(); foreach (var kv in g) t.Add(kv.Value); return (P: _c.League.Player(g.Key), Team: g.Last().Key.TeamId, L: t); })
            .ToList();
        yield return true;
        // The rate leaders (AVG, OPS, ERA) use these qualified lists; the counting leaders use the
        // full lists.
        var bq = bats.Where(b => b.L.PA >= qualPA).ToList();
        var pq = pits.Where(p => p.L.Outs >= qualOuts).ToList();
        yield return true;

        // Each card's steps are passed straight through, so the caller can pause between parts of
        // a single card.
        foreach (bool y in LeaderCard("Average", "AVG", false, bq, l => l.Avg, l => Fmt.Avg(l.Avg))) yield return true;
        foreach (bool y in LeaderCard("Jonrones", "HR", false, bats, l => l.HR, l => l.HR.ToString())) yield return true;
        foreach (bool y in LeaderCard("Impulsadas", "RBI", false, bats, l => l.RBI, l => l.RBI.ToString())) yield return true;
        foreach (bool y in LeaderCard("OPS", "OPS", false, bq, l => l.Ops, l => l.Ops.ToString(".000"))) yield return true;
        foreach (bool y in LeaderCard("Hits", "H", false, bats, l => l.H, l => l.H.ToString())) yield return true;
        foreach (bool y in LeaderCard("Bases robadas", "SB", false, bats, l => l.SB, l => l.SB.ToString())) yield return true;
        foreach (bool y in LeaderCard("Anotadas", "R", false, bats, l => l.R, l => l.R.ToString())) yield return true;
        foreach (bool y in LeaderCard("Dobles", "2B", false, bats, l => l.D2, l => l.D2.ToString())) yield return true;
        foreach (bool y in LeaderCard("PCL", "ERA", true, pq, l => l.Era, l => Fmt.Era(l.Era), asc: true)) yield return true;   // lower is better
        foreach (bool y in LeaderCard("Victorias", "W", true, pits, l => l.W, l => $"{l.W}-{l.L}")) yield return true;
        foreach (bool y in LeaderCard("Ponches", "SO", true, pits, l => l.SO, l => l.SO.ToString())) yield return true;
        foreach (bool y in LeaderCard("Salvados", "SV", true, pits, l => l.SV, l => l.SV.ToString())) yield return true;
        yield return true;

        // TeamId por jugador de una sola pasada, para el enlace de la columna EQ
        var teamOf = new Dictionary<int, int>(bats.Count + pits.Count);
        foreach (var b in bats) teamOf[b.P.Id] = b.Team;
        foreach (var p in pits) teamOf[p.P.Id] = p.Team;

        // Las tablas completas de bateo y pitcheo
        DataTable? batTbl = null, pitTbl = null;
        // If the enumeration is abandoned before a table is added to the tab container, the
        // finally block hands the orphan node to NodeReaper.Bury. Once a table is added, its
        // parent is set and it is left alone.
        try
        {
            batTbl = new DataTable { Name = "Bateo" };
            yield return true;
            batTbl.SetColumns(new DataTable.Column("Jugador", 180, false, true, true), new DataTable.Column("EQ", 44, false, false, true), new DataTable.Column("POS", 40, false, false, true),
                new DataTable.Column("G", 36, true, false, true), new DataTable.Column("VB", 42, true, false, true), new DataTable.Column("C", 38, true, false, true), new DataTable.Column("H", 38, true, false, true),
                new DataTable.Column("2B", 36, true, false, true), new DataTable.Column("3B", 36, true, false, true), new DataTable.Column("HR", 36, true, false, true), new DataTable.Column("CI", 38, true, false, true),
                new DataTable.Column("BB", 38, true, false, true), new DataTable.Column("K", 38, true, false, true), new DataTable.Column("BR", 36, true, false, true),
                new DataTable.Column("AVE", 52, true, false, true), new DataTable.Column("OBP", 52, true, false, true), new DataTable.Column("SLG", 52, true, false, true), new DataTable.Column("OPS", 56, true, false, true));
            yield return true;
            // The rows repeat the qualified filter on bats, so the table lists the same players as
            // bq. Rows of the user's team are bold.
            batTbl.SetRowsLater(() => bats.Where(b => b.L.PA >= qualPA).Select(b =>
            {
                var row = new DataTable.Row(b.P.Id)
                    .Add(b.P.ShortName).Add(_c.League.Team(b.Team).Abbr).Add(PositionInfo.Abbr(b.P.Position))
                    .Add(b.L.G).Add(b.L.AB).Add(b.L.R).Add(b.L.H).Add(b.L.D2).Add(b.L.D3).Add(b.L.HR).Add(b.L.RBI).Add(b.L.BB).Add(b.L.SO).Add(b.L.SB)
                    .Add(b.L.Avg, ".000").Add(b.L.Obp, ".000").Add(b.L.Slg, ".000").Add(b.L.Ops, ".000");
                if (b.Team == _c.State.UserTeamId) row.Bold = true;
                return row;
            }).ToList(), 14);
            batTbl.RowActivated += _shell.OpenPlayer;
            batTbl.SetLink(0, id => Ui.CardRef.Player(id));
            // The team column links through teamOf and gives no link when the row's player is
            // missing from it.
            batTbl.SetLink(1, pid => teamOf.TryGetValue(pid, out int t) ? Ui.CardRef.Team(t) : (Ui.CardRef?)null);
            yield return true;
            _tabs.AddChild(batTbl);
            yield return true;

            pitTbl = new DataTable { Name = "Pitcheo" };
            pitTbl.SetColumns(new DataTable.Column("Lanzador", 180, false, true, true), new DataTable.Column("EQ", 44, false, false, true), new DataTable.Column("JJ", 36, true, false, true),
                new DataTable.Column("JI", 36, true, false, true), new DataTable.Column("JG", 36, true, false, true), new DataTable.Column("JP", 36, true, false, true), new DataTable.Column("JS", 36, true, false, true),
                new DataTable.Column("EL", 52, true, false, true), new DataTable.Column("H", 38, true, false, true), new DataTable.Column("C", 38, true, false, true), new DataTable.Column("CL", 38, true, false, true),
                new DataTable.Column("BB", 38, true, false, true), new DataTable.Column("K", 40, true, false, true), new DataTable.Column("HR", 36, true, false, true),
                new DataTable.Column("PCL", 52, true, false, false), new DataTable.Column("WHIP", 56, true, false, false), new DataTable.Column("K/9", 50, true, false, true));
            yield return true;
            // Uses the same out threshold as pq, so the pitching table lists the qualified
            // pitchers.
            pitTbl.SetRowsLater(() => pits.Where(p => p.L.Outs >= qualOuts).Select(p =>
            {
                var row = new DataTable.Row(p.P.Id)
                    .Add(p.P.ShortName).Add(_c.League.Team(p.Team).Abbr)
                    .Add(p.L.G).Add(p.L.GS).Add(p.L.W).Add(p.L.L).Add(p.L.SV)
                    .Add(p.L.IPDisplay, p.L.Outs).Add(p.L.H).Add(p.L.R).Add(p.L.ER).Add(p.L.BB).Add(p.L.SO).Add(p.L.HR)
                    .Add(p.L.Era, "0.00").Add(p.L.Whip, "0.00").Add(p.L.K9, "0.0");
                if (p.Team == _c.State.UserTeamId) row.Bold = true;
                return row;
            }).ToList(), 14, true);
            pitTbl.RowActivated += _shell.OpenPlayer;
            pitTbl.SetLink(0, id => Ui.CardRef.Player(id));
            pitTbl.SetLink(1, pid => teamOf.TryGetValue(pid, out int t) ? Ui.CardRef.Team(t) : (Ui.CardRef?)null);
            yield return true;
            _tabs.AddChild(pitTbl);
        }
        finally
        {
            if (batTbl != null && batTbl.GetParent() == null) NodeReaper.Bury(batTbl);
            if (pitTbl != null && pitTbl.GetParent() == null) NodeReaper.Bury(pitTbl);
        }
    }
}
