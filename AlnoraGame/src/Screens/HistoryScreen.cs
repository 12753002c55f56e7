/*
 * Builds part of a Spanish-language league history screen: it filters a prebuilt list of trades,
 * lays out the champions page and fills its per-season cells from the loaded history data. Trade
 * rows are created once and paired with their records, so filtering only toggles row visibility
 * and rewrites the subtitle. Page builders are iterators that yield after each row they add, and
 * pending builders sit in a queue. Builders read from `_d`, which must be loaded before they run.
 * The screen counts as built only when that data is present and the builder queue is empty.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    // ── Cambios ──────────────────────────────────────────────────────────
    private LedgerIndex _tradeIndex;
    private TeamFilter _tradeTeam;
    private Label _tradeSub, _tradeEmpty;
    private LedgerTable _tradeTable;

    /// <summary>
    /// Each trade's table row is kept next to its record so ShowTrades can show or hide rows
    /// without rebuilding them.
    /// </summary>
    private readonly List<(LedgerRow Row, TradeRow T)> _tradeRows = new();
    /// <summary>
    /// Seasons listed in the same order as the trade season selector; a negative entry means every
    /// season.
    /// </summary>
    private readonly System.Collections.Generic.List<int> _tradeSeasons = new();

    private readonly Shell _shell;
    private readonly Career _c;
    private readonly TabContainer _tabs;
    /// <summary>
    /// One page container per tab, sized by the number of tab names.
    /// </summary>
    private readonly VBoxContainer[] _pages = new VBoxContainer[TabNames.Length];
    private readonly Label _since = UiKit.Mono("", 13);
    private readonly string _path;
    private Task<Data> _mainTask;
    private Data _d;
    /// <summary>Remaining page builders.</summary>
    private readonly System.Collections.Generic.Queue<System.Collections.Generic.IEnumerator<bool>> _build = new();
    /// <summary>
    /// Team ids waiting for their team page, with at most one page task tracked in `_teamTask` and
    /// finished pages cached by team id in `_teamPages`.
    /// </summary>
    private readonly System.Collections.Generic.Queue<int> _teamQueue = new();
    private Task<TeamPage> _teamTask;
    private readonly System.Collections.Generic.Dictionary<int, TeamPage> _teamPages = new();
    internal static bool QaTiming;
    private const double BuildBudgetMs = 5.0;
    private static double _qaWorst;

    private readonly List<Node> _loose = new();

    // ── Draft ────────────────────────────────────────────────────────────
    private LedgerIndex _draftIndex;
    private TeamFilter _draftTeam;
    private Label _draftTitle, _draftSub, _draftEmpty;
    private LedgerTable _draftTable;
    private readonly List<DraftSlot> _draftRows = new();
    private int _draftGen;

    // ── Equipos ──────────────────────────────────────────────────────────
    private Control _teamList;
    private VBoxContainer _teamView;
    private int _shownTeam = -1;
    private Label _tvTitle, _tvSpan;
    private CardLink _tvTitleLink;
    private readonly List<(Label Zone, Label Post)> _band = new();
    private TrophyRow _bandTrophies;
    private LedgerTable _tvSeasons;
    private readonly List<(LedgerRow Row, Label Rk, Label Result, Label Champ,
        PanelContainer Post, Label Finals, PCell Mvp,
        (Label Coach, Label Master) Role)> _tvRows = new();
    private readonly List<(Control Row, TextureRect Logo, Label Record, PctBar Bar, Label Pct)> _h2hRows = new();
    private readonly List<(PanelContainer Box, Label Season, Label Round, TextureRect Opp, Label Score, Label Result)> _serRows = new();
    private Label _serSub;
    private Label _h2hWait;
    private Label _frWait;
    private readonly List<(Control Row, LedgerFace Face, Label Num, Label Who, Label Value)> _frRows = new();
    private VBoxContainer _frList;

    // ── Líderes ──────────────────────────────────────────────────────────
    private LedgerIndex _leadIndex;
    private LedgerSeg _poSeg;
    private LedgerTable _leadTable;
    private Label _leadTitle, _leadSub;
    private CardLink _leadLink;
    private readonly List<(LedgerRow Row, Label Rk, PCell Who, Chips Teams, Label Value, Label Span,
        Control Track)> _lRows = new();

    // ── Records ──────────────────────────────────────────────────────────
    private LedgerSeg _recMode, _recScope;
    private LedgerIndex _seasonIndex, _gameIndex;
    private LedgerTable _seasonTable, _gameTable;
    private Label _recTitle;
    private CardLink _recLink;
    private readonly int[] _gGameIds = new int[60];
    private readonly List<StatDef> _seasonKeys = new(), _leadKeys = new();
    private readonly List<GameStat> _gameKeys = new();
    private readonly List<(LedgerRow Row, Label Pos, Label Val, PCell Who,
        TextureRect Logo, Label Sn)> _sRows = new();
    private readonly List<(LedgerRow Row, Label Pos, Label Score, PCell Who, TextureRect Logo,
        TextureRect OppLogo, Label Sn, Label When)> _gRows = new();
    private Plaque _plaque;

    private readonly List<(LedgerRow Row, int Id)> _hofRows = new();

    /// <summary>
    /// Gives the trade's label by phase: regular-season trades show their matchday (jornada 12
    /// gives "J12"), and any phase not listed falls back to "Receso".
    /// </summary>
    private static string TradeWhen(TradeRow t) => t.Phase switch
    {
        SeasonPhase.Regular => $"J{t.Jornada}",
        SeasonPhase.Preseason => "Pretemp.",
        SeasonPhase.Draft => "Draft",
        SeasonPhase.Playoffs => "Postemp.",
        _ => "Receso",
    };

    /// <summary>
    /// Builds a column listing only what `team` sends away in the trade and returns it with the
    /// number of such pieces. Players get a linked face and name, and draft picks get a TURNO tag
    /// with round and year. A side that sends nothing shows an em dash and reports 0.
    /// </summary>
    private (VBoxContainer, int) Pieces(TradeRow t, int team)
    {
        var col = UiKit.VBox(2);
        col.MouseFilter = MouseFilterEnum.Ignore;
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        int n = 0;
        foreach (var p in t.Pieces)
        {
            if (p.FromTeamId != team) continue;
            n++;
            if (p.PlayerId is { } id)
            {
                var face = new LedgerFace(32, true) { SizeFlagsVertical = SizeFlags.ShrinkCenter };
                // The face is registered with the trade table, which ShowTrades asks to reveal its
                // faces after each filter change.
                _tradeTable.Track(face);
                face.Set(T(p.FromTeamId), id);
                // Uses the piece's own label when it is non-empty and otherwise looks up the
                // player's name; the label is then cut to 20 by Ell.
                var name = Ledger.Ell(UiKit.Label(p.Label.Length > 0 ? p.Label : PName(id), 13, Palette.Ink, Fonts.BodyBold,
                    HorizontalAlignment.Left), 20);
                name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                var card = CardRef.PlayerIf(id);
                var line = UiKit.HBox(8, CardLink.Wrap(face, card), CardLink.Wrap(name, card));
                line.MouseFilter = MouseFilterEnum.Ignore;
                col.AddChild(line);
            }
            else
            {
                var tag = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
                tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.PaperDark, null, 0, 3, 6, 0, 0));
                tag.AddChild(UiKit.Label("TURNO", 11, Palette.Ink, Fonts.Spaced(Fonts.DisplayBold, 1), HorizontalAlignment.Left));
                var line = UiKit.HBox(8, tag,
                    UiKit.Label($"R{p.PickRound} · {p.PickYear}", 13, Palette.Ink, Fonts.BodyBold, HorizontalAlignment.Left));
                // The original owner's logo appears only when the pick belongs to a team other
                // than the sender and that team id is still among the league's teams.
                if (p.PickTeamId is { } pt && pt != p.FromTeamId && _c.League.Teams.Any(x => x.Id == pt))
                    line.AddChild(Ledger.TeamLogo(T(pt).Abbr, 40, 24));
                line.CustomMinimumSize = new Vector2(0, 32);
                line.MouseFilter = MouseFilterEnum.Ignore;
                // Every child is centred vertically so the tag, text and logo line up inside the
                // 32-pixel minimum height.
                foreach (var child in line.GetChildren())
                    if (child is Control ctl) ctl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                col.AddChild(line);
            }
        }
        if (n == 0) col.AddChild(RowTable.Mono("—", 13, Palette.Muted));
        return (col, n);
    }

    private void ShowTrades()
    {
        // Math.Max turns a selection of -1 into index 0, so the list is never indexed with a
        // negative value.
        int season = _tradeSeasons[Math.Max(0, _tradeIndex.Selected)];
        int? team = _tradeTeam.Selected;
        int shown = 0, vetoed = 0;
        foreach (var (row, t) in _tradeRows)
        {
            // Both filters must pass. For example, season -1 with team 4 selected shows every
            // trade that involves team 4, in any season.
            bool on = (season < 0 || t.Season == season) && (team == null || t.Involves(team.Value));
            row.Visible = on;
            if (on)
            {
                shown++;
                if (t.Vetoed) vetoed++;
            }
        }
        // The scope names the season or "todas las temporadas", plus the selected team's province
        // when a team filter is set.
        var scope = (season < 0 ? "todas las temporadas" : Ledger.Sn(season))
            + (team is { } tm ? " · " + T(tm).Province : "");
        // Singular and plural follow the counts: 1 shown and 0 vetoed gives "1 cambio", while 3
        // shown with 1 vetoed gives "3 cambios · 1 vetado".
        var vetoes = vetoed > 0 ? $" · {vetoed} vetado{(vetoed == 1 ? "" : "s")}" : "";
        _tradeSub.Text = $"{shown} cambio{(shown == 1 ? "" : "s")}{vetoes} · {scope}";
        // The empty notice and the table are shown in turn, so exactly one of them is visible.
        _tradeEmpty.Visible = shown == 0;
        _tradeEmpty.Text = "Ningún cambio con este filtro.";
        _tradeTable.Visible = shown > 0;
        _tradeTable.ScrollTop();
        _tradeTable.RevealFaces();
    }

    /// <summary>
    /// Lays out the champions table, the user's career card and the title ranking. It yields after
    /// each added row or box so the caller can spread the work over several steps.
    /// </summary>
    private IEnumerable<bool> BuildCampeones(VBoxContainer page)
    {
        // The data reference is read once and kept in `d` for the whole build.
        var d = _d;
        var row = UiKit.HBox(18).Expand();
        page.AddChild(row);
        if (d.Seasons.Count == 0)
            row.AddChild(UiKit.Paragraph("Aún no ha terminado ninguna temporada.", 15).Expand(true, false));
        else
        {
            var table = Loose(new LedgerTable(new[]
            {
                new LCol("Serie", 66, HorizontalAlignment.Left, false), new LCol("Campeón", 86, HorizontalAlignment.Center, false),
                new LCol("Finalista", 86, HorizontalAlignment.Center, false), new LCol("Final", 50, HorizontalAlignment.Center, false),
                new LCol("MVP de la Final", 170, HorizontalAlignment.Left, true),
                new LCol("Serie regular", 120, HorizontalAlignment.Right, false), new LCol("Sub-23", 84, HorizontalAlignment.Center, false),
                new LCol("Estrellas", 104, HorizontalAlignment.Left, false),
            }, true, 14).Expand());
            foreach (var sm in d.Seasons)
            {
                // The final is the round-3 series for that season; it is null when the season has
                // no series or no round 3.
                var fs = d.SeriesBySeason.TryGetValue(sm.Season, out var fr) ? fr.FirstOrDefault(f => f.Round == 3) : null;
                var mvp = new PCell(42, 15);
                table.Track(mvp.Face);
                if (fs?.MvpId != null)
                {
                    var mid = fs.MvpId.Value;
                    // The MVP face uses the winning team's uniform.
                    mvp.Set(Uniform(mid, fs.WinnerId), mid, PName(mid), fs.MvpLine);
                }
                else mvp.Set(null, -1, "—", "");

                var seasonLine = "";
                // The champion's regular-season line comes from that team's row for the same
                // season, e.g. "95-67 · " followed by the zone rank ordinal and short zone name;
                // it stays empty if there is no such row.
                if (sm.ChampionId is { } cq && d.TeamSeasons.TryGetValue(cq, out var rs))
                {
                    var cr = rs.FirstOrDefault(r => r.Season == sm.Season);
                    if (cr != null) seasonLine = $"{cr.W}-{cr.L} · {Fmt.Ordinal(cr.ZoneRank)} {ZoneShort(cr.Zone)}";
                }

                // When a season has no final, the final cell shows an em dash; otherwise the
                // larger win total comes first, so HighWins 2 and LowWins 4 gives "4-2".
                var w = table.AddRow(56,
                    RowTable.Big(Ledger.Sn(sm.Season), 20),
                    sm.ChampionId is { } c ? Ledger.TeamLogo(T(c).Abbr, 84, 46) : RowTable.Mono("—"),
                    sm.RunnerUpId is { } ru ? Ledger.TeamLogo(T(ru).Abbr, 84, 46, alpha: .55f) : RowTable.Mono("—"),
                    RowTable.Big(fs == null ? "—" : $"{Math.Max(fs.HighWins, fs.LowWins)}-{Math.Min(fs.HighWins, fs.LowWins)}"),
                    mvp.Root,
                    RowTable.Mono(seasonLine, 13, Palette.InkSoft),
                    Sub23Cell(sm),
                    AllStarCell(sm));
                // Marks the row when the user's team won that season.
                w.Mine = sm.ChampionId == _c.State.UserTeamId;
                yield return Warm(w);
            }
            row.AddChild(table);
        }

        var aside = Loose(UiKit.VBox(12));
        aside.CustomMinimumSize = new Vector2(300, 0);
        // A team with no season rows gets an empty list, so every total below starts at zero.
        var seas = d.TeamSeasons.TryGetValue(_c.State.UserTeamId, out var ts) ? ts : new System.Collections.Generic.List<TeamSeasonRow>();
        int tw = 0, tl = 0, titles = 0, po = 0;
        foreach (var s in seas) { tw += s.W; tl += s.L; if (s.Champion) titles++; if (s.Playoff != PlayoffResult.None) po++; }
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 2);
        // The winning average is wins over games played, e.g. 90-72 gives 90/162; with no games it
        // shows a dash instead of dividing by zero.
        foreach (var (k, val) in new[] { ("Temporadas", seas.Count.ToString()), ("G-P", $"{tw}-{tl}"),
            ("Ave", tw + tl == 0 ? "—" : Fmt.Pct((double)tw / (tw + tl))), ("Títulos", titles.ToString()),
            ("Postemporadas", po.ToString()) })
            grid.AddChild(UiKit.VBox(-4, Ledger.Kick(k), UiKit.Label(val, 24, Palette.Ink, Fonts.Display, HorizontalAlignment.Left)));
        aside.AddChild(LedgerCard.Titled("Mi carrera · GM", _c.UserTeam.Province, grid, out _));

        var list = Loose(UiKit.VBox(0));
        // Teams are ranked by titles, and ties are broken by winning rate; a team missing from the
        // summaries counts as 0 titles and rate 0.
        var order = _c.League.Teams
            .Select(t => (Team: t,
                Titles: d.Summaries.TryGetValue(t.Id, out var s) ? s.Titles : 0,
                Rate: d.Summaries.TryGetValue(t.Id, out var z) && z.W + z.L > 0 ? (double)z.W / (z.W + z.L) : 0))
            .OrderByDescending(x => x.Titles).ThenByDescending(x => x.Rate);
        // The rate is only used for ordering and is discarded here.
        foreach (var (t, n, _) in order)
        {
            var trophies = new TrophyRow(28, 150) { Count = n };
            trophies.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            var box = new PanelContainer { CustomMinimumSize = new Vector2(0, 40) };
            box.AddThemeStyleboxOverride("panel", Ledger.RowBox(t.Id == _c.State.UserTeamId));
            box.AddChild(UiKit.HBox(8, Ledger.TeamLogo(t.Abbr, 52, 34), trophies,
                UiKit.Label(n.ToString(), 24, n == 0 ? Palette.Muted : Palette.Ink,
                    Fonts.Display, HorizontalAlignment.Right)));
            list.AddChild(box);
            yield return Warm(box);
        }
        var card = LedgerCard.Titled("Títulos", null, UiKit.Scroll(list), out _);
        card.SizeFlagsVertical = SizeFlags.ExpandFill;
        aside.AddChild(card);
        row.AddChild(aside);
    }

    /// <summary>
    /// Shows a muted dash when there is no Sub-23 champion or its id no longer matches a league
    /// team; otherwise it shows the logo above the final's text.
    /// </summary>
    private Control Sub23Cell(SeasonSummary sm)
    {
        if (sm.Sub23ChampionId is not { } sc || !_c.League.Teams.Any(t => t.Id == sc))
            return RowTable.Mono("—", 13, Palette.Muted);
        var halo = Ledger.TeamLogo(T(sc).Abbr, 60, 32).With(l => l.SizeFlagsHorizontal = SizeFlags.ShrinkCenter);
        var cell = UiKit.VBox(-2,
            halo,
            UiKit.Label(sm.Sub23Final, 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Center));
        cell.MouseFilter = MouseFilterEnum.Ignore;
        return cell;
    }

    private Control AllStarCell(SeasonSummary sm)
    {
        var ar = sm.AllStar?.Result;
        if (ar == null) return RowTable.Mono("—", 13, Palette.Muted);
        // The score names the winning zone, then the higher and lower run totals, e.g. 3 and 5
        // runs gives "5-3".
        var score = $"{ZoneShort(ar.Winner)} {Math.Max(ar.OccidenteRuns, ar.OrienteRuns)}-{Math.Min(ar.OccidenteRuns, ar.OrienteRuns)}";
        var col = UiKit.VBox(-3,
            UiKit.Label(score, 16, Palette.Ink, Fonts.Display),
            Ledger.Ell(UiKit.Label(ar.MvpId is int m ? "MVP " + Last(m) : "", 11, Palette.InkSoft, Fonts.Mono), 20));
        col.MouseFilter = MouseFilterEnum.Ignore;
        return col;
    }

    /// <summary>
    /// True only after the main data has arrived and every queued page builder has been removed
    /// from the queue.
    /// </summary>
    public bool Built => _d != null && _build.Count == 0;
}
