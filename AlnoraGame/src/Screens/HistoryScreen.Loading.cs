/*
 * Loads the history screen's data from a save file opened read-only and builds its draft tab.
 * LoadMain reads saved seasons, series, stat leaders, Hall of Fame entries, drafts and trades
 * through HistoryQueries. It then merges in each pending list from the live session only where no
 * saved row shares its key, so unsaved rows show without duplicating saved ones. LoadTeam gathers
 * one team's head-to-head record, streaks and franchise leaders and records. BuildDrafts is an
 * iterator that reads the loaded data in _d and yields between construction steps, so a caller can
 * build the draft page piecewise; it ends by wiring the pickers and picking the first season.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Microsoft.Data.Sqlite;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>The dynasty: who the Hall knows, lifetime leaders, best seasons, postseasons, every draft, and the tenure of each team.</summary>
public partial class HistoryScreen : VBoxContainer
{
    /// <summary>Reads the history off the save and merges in the rows the live session hasn't written yet.</summary>
    private static Data LoadMain(string path, int[] teamIds, int userTeam,
        List<TeamSeasonRow> pendingSeasons, List<SeriesRow> pendingSeries,
        List<HallOfFameEntry> pendingHof, List<HallOfFameClassInfo> pendingVotes, List<DraftRow> pendingDrafts,
        List<TradeRow> pendingTrades, List<int> pendingVetoes)
    {
        // The connection is disposed when the using block closes, before the filled Data is
        // returned.
        var d = new Data();
        using (var conn = OpenReadOnly(path))
        {
            var q = new HistoryQueries(conn);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT json FROM seasons ORDER BY season DESC"; // newest first
                // Each row holds a JSON SeasonSummary; the null-forgiving operator assumes every
                // row deserializes to an object.
                using var r = cmd.ExecuteReader();
                while (r.Read()) d.Seasons.Add(JsonSerializer.Deserialize<SeasonSummary>(r.GetString(0), SqliteCareerStore.Json)!);
            }
            foreach (var t in teamIds)
            {
                var rows = q.TeamSeasons(t);
                // A pending line is added only when the saved rows have no line for that season,
                // and pending lines for teams outside teamIds are never read.
                foreach (var p in pendingSeasons) // the current season's line isn't saved yet
                    if (p.TeamId == t && rows.TrueForAll(x => x.Season != p.Season)) rows.Add(p);
                d.TeamSeasons[t] = rows;
                d.Summaries[t] = q.TeamSummary(t);
            }
            foreach (var s in d.Seasons)
            {
                // Series are loaded only for seasons that have a saved summary, so a pending
                // series for any other season is dropped.
                var rows = q.SeasonSeries(s.Season);
                foreach (var p in pendingSeries)
                    if (p.Season == s.Season && rows.TrueForAll(x => x.Id != p.Id)) rows.Add(p);
                d.SeriesBySeason[s.Season] = rows;
            }
            // Counts, per team id, the series it took part in as either side across all seasons; a
            // team in two series one year and one the next scores 3, and MaxSeries ends as the
            // largest count, or 0 with no series.
            var playSeasons = new Dictionary<int, int>();
            foreach (var rows in d.SeriesBySeason.Values)
                foreach (var x in rows)
                {
                    playSeasons[x.HighId] = playSeasons.GetValueOrDefault(x.HighId) + 1;
                    playSeasons[x.LowId] = playSeasons.GetValueOrDefault(x.LowId) + 1;
                }
            foreach (var n in playSeasons.Values) d.MaxSeries = Math.Max(d.MaxSeries, n);

            // Filled below with games per player, season and team.
            var banked = new Dictionary<(int Player, int Season, int Team), int>();
            foreach (var s in BatStats)
            {
                // Keys are "b:" or "p:" plus the stat, with "|po" for playoff career leaders and
                // "|t" for single seasons on the user's team; each list holds up to 10.
                d.Career["b:" + s.Key] = q.CareerBattingLeaders(s.Key, 10);
                d.Career["b:" + s.Key + "|po"] = q.CareerBattingLeaders(s.Key, 10, phase: GamePhase.Playoff);
                d.Season["b:" + s.Key] = q.SingleSeasonBatting(s.Key, 10);
                d.Season["b:" + s.Key + "|t"] = q.SingleSeasonBatting(s.Key, 10, teamId: userTeam);
            }
            foreach (var s in PitStats)
            {
                d.Career["p:" + s.Key] = q.CareerPitchingLeaders(s.Key, 10);
                d.Career["p:" + s.Key + "|po"] = q.CareerPitchingLeaders(s.Key, 10, phase: GamePhase.Playoff);
                d.Season["p:" + s.Key] = q.SingleSeasonPitching(s.Key, 10);
                d.Season["p:" + s.Key + "|t"] = q.SingleSeasonPitching(s.Key, 10, teamId: userTeam);
            }
            foreach (var tbl in new[] { "batting", "pitching" })
            {
                using var cmd = conn.CreateCommand();
                // Only phase 0 rows are summed; the table name comes from the fixed two-item
                // array.
                cmd.CommandText = $"SELECT player_id, season, team_id, SUM(g) FROM {tbl} WHERE phase = 0 GROUP BY player_id, season, team_id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var k = (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2));
                    // A player in both tables keeps the larger games total, not the sum.
                    banked[k] = Math.Max(banked.GetValueOrDefault(k), r.GetInt32(3));
                }
            }

            var lead = new Dictionary<(int Player, int Season), (int Team, int Games)>();
            foreach (var kv in banked) // the team a player logged most games for that year
            {
                var ((p, s, t), g) = kv;
                // Strict greater-than means a tie keeps the team met first.
                if (!lead.TryGetValue((p, s), out var b) || g > b.Games) lead[(p, s)] = (t, g);
                // A new span starts with no teams and both ends at this season, then widens to the
                // earliest and latest seasons seen.
                d.Spans[p] = d.Spans.TryGetValue(p, out var sp) ? sp with { First = Math.Min(sp.First, s), Last = Math.Max(sp.Last, s) } : new Span([], s, s);
            }
            foreach (var (key, (team, _)) in lead) d.SeasonTeam[key] = team;
            // Keeps the earliest season per player and team, so a player's teams can be listed
            // once each in order of arrival; team 4 in 2001 and 2005 and team 7 in 2003 give [4,
            // 7].
            var first = new Dictionary<(int Player, int Team), int>(); // a player might have played for a team in two seasons
            foreach (var kv in banked)
            {
                var ((p, s, t), _) = kv;
                if (!first.TryGetValue((p, t), out var f) || s < f) first[(p, t)] = s;
            }
            // Every player key here also got a span above, so the indexer finds it.
            foreach (var g in first.GroupBy(kv => kv.Key.Player)) d.Spans[g.Key].Teams.AddRange(g.OrderBy(kv => kv.Value).Select(kv => kv.Key.Team));

            d.Hof = q.HallOfFame();
            foreach (var p in pendingHof)
                if (d.Hof.TrueForAll(x => x.PlayerId != p.PlayerId)) d.Hof.Add(p);
            // Newest class first, and within a class the highest score first.
            d.Hof.Sort((a, b) => a.ClassSeason == b.ClassSeason ? b.Score.CompareTo(a.Score) : b.ClassSeason.CompareTo(a.ClassSeason));
            d.Votes = q.HallOfFameVotes();
            foreach (var p in pendingVotes)
                if (d.Votes.TrueForAll(x => x.ClassSeason != p.ClassSeason)) d.Votes.Add(p);
            // Best ranks are looked up only for Hall members, pending ones included.
            foreach (var h in d.Hof) d.BestRank[h.PlayerId] = BestOf(q.SavedRanks(h.PlayerId));

            var drafts = q.Drafts();
            foreach (var p in pendingDrafts)
                if (!drafts.Exists(x => x.Season == p.Season && x.Number == p.Number)) drafts.Add(p);
            foreach (var p in drafts)
            {
                if (!d.Drafts.TryGetValue(p.Season, out var rows)) d.Drafts[p.Season] = rows = [];
                rows.Add(p);
            }
            foreach (var rows in d.Drafts.Values) rows.Sort((a, b) => a.Number.CompareTo(b.Number));
            // Picks are grouped per season and sorted by pick number; seasons are listed newest
            // first.
            d.DraftSeasons = [.. d.Drafts.Keys.OrderByDescending(s => s)];
            d.Outcomes = q.CareerOutcomes([.. drafts.Select(p => p.PlayerId)]);

            d.Trades = q.Trades();
            // Pending vetoes mark the matching saved trades; pending trades are added only by
            // unseen id, then all are sorted by id, highest first.
            var vetoed = pendingVetoes.ToHashSet(); // saved rows may be stale (live day not yet on disk)
            foreach (var t in d.Trades) if (vetoed.Contains(t.Id)) t.Vetoed = true;
            foreach (var p in pendingTrades)
                if (d.Trades.TrueForAll(x => x.Id != p.Id)) d.Trades.Add(p);
            d.Trades.Sort((a, b) => b.Id.CompareTo(a.Id));
        }
        return d;
    }

    /// <summary>The player's best saved rank, leaving out games, starts and losses.</summary>
    internal static StatRank? BestOf(List<StatRank> ranks)
    {
        // Keeps the lowest rank number, skipping G, GS and L; a tie keeps the earlier entry, and
        // an empty or all-skipped list gives null.
        StatRank? best = null;
        foreach (var r in ranks)
            if (r.Stat is not ("G" or "GS" or "L") && (best is null || r.Rank < best.Rank)) best = r;
        return best;
    }

    /// <summary>
    /// Opens its own read-only connection and fills a TeamPage for one team; for each
    /// FranchiseLeaders entry it asks for the team's top career and top single-season mark,
    /// skipping the label when a query returns nothing, so Leaders and Records can be shorter than
    /// FranchiseLeaders.
    /// </summary>
    private static TeamPage LoadTeam(string path, int teamId)
    {
        TeamPage page;
        using (var conn = OpenReadOnly(path))
        {
            var q = new HistoryQueries(conn);
            page = new TeamPage { TeamId = teamId, H2H = q.HeadToHead(teamId) };
            (page.Win, page.Loss) = q.LongestStreaks(teamId, true);
            foreach (var (stat, pitching, label) in FranchiseLeaders)
            {
                var career = pitching
                    ? q.CareerPitchingLeaders(stat, 1, teamId: teamId)
                    : q.CareerBattingLeaders(stat, 1, teamId: teamId);
                if (career.Count > 0) page.Leaders.Add((label, career[0]));
                var best = pitching
                    ? q.SingleSeasonPitching(stat, 1, teamId: teamId)
                    : q.SingleSeasonBatting(stat, 1, teamId: teamId);
                if (best.Count > 0) page.Records.Add((label, best[0].Item1, best[0].Item2));
            }
        }
        return page;
    }

    private IEnumerable<bool> BuildDrafts(VBoxContainer page)
    {
        var d = _d;
        // With no drafts it shows only a message and ends without yielding.
        if (d.DraftSeasons.Count == 0)
        {
            page.AddChild(UiKit.Paragraph("Aún no se ha cerrado ningún draft. Cada receso deja aquí sus turnos: quién eligió a quién y cómo salió.", 15));
            yield break;
        }

        var body = UiKit.Expand(UiKit.HBox(18), true, true);
        page.AddChild(body);
        var left = Loose(UiKit.VBox(8));
        left.CustomMinimumSize = new Vector2(180, 0);
        // The index gets a "Draft" group and then one item per season in DraftSeasons order,
        // yielding after each.
        _draftIndex = Loose(UiKit.Expand(new LedgerIndex(), true, true));
        _draftIndex.AddGroup("Draft");
        foreach (var season in d.DraftSeasons)
        {
            _draftIndex.AddItem(Ledger.Sn(season), "");
            yield return true;
        }
        left.AddChild(_draftIndex);
        body.AddChild(left);

        var right = Loose(UiKit.Expand(UiKit.VBox(8), true, true));
        _draftTitle = Ledger.H2("", 22);
        _draftSub = UiKit.Mono("", 12);
        _draftTeam = new TeamFilter(_c);
        right.AddChild(UiKit.HBox(12, _draftTitle, _draftSub));
        right.AddChild(_draftTeam.Root);
        yield return true;

        // Nine columns; the cells of each row are passed in this same order further down.
        _draftTable = UiKit.Expand(new LedgerTable(new LCol[]
        {
            new("#", 38, HorizontalAlignment.Right, false),
            new("R", 30, HorizontalAlignment.Center, false),
            new("Equipo", 76, HorizontalAlignment.Center, false),
            new("Jugador", 220, HorizontalAlignment.Left, true),
            new("Pot", 44, HorizontalAlignment.Center, false),
            new("Vía", 70, HorizontalAlignment.Center, false),
            new("Hoy", 150, HorizontalAlignment.Left, false),
            new("Carrera", 118, HorizontalAlignment.Left, false),
            new("Valor", 62, HorizontalAlignment.Right, false),
        }, true, 14), true, true);
        _draftEmpty = UiKit.Mono("", 13);
        _draftEmpty.Visible = false;
        right.AddChild(_draftEmpty);
        right.AddChild(_draftTable);
        right.AddChild(UiKit.Mono("Valor = carreras sobre el promedio en toda su carrera (la fórmula del Salón), hasta el último guardado.", 11));
        body.AddChild(right);

        // Builds as many row slots as the largest season's draft has picks; Max has a nonempty
        // sequence here because DraftSeasons is not empty.
        var max = d.Drafts.Values.Max(l => l.Count);
        for (var i = 0; i < max; i++)
        {
            var slot = new DraftSlot
            {
                Num = RowTable.Big("", 20),
                Round = RowTable.Mono("", 13),
                Team = Ledger.Logo("SSP", 72, 38, 1),
                Who = new PCell(40, 14),
                Via = Ledger.Logo("SSP", 44, 26, 1),
                NowTeam = Ledger.Logo("SSP", 44, 26, 1),
                Now = UiKit.Label("", 13, Palette.Ink, Fonts.BodyBold, HorizontalAlignment.Left),
                Career = RowTable.Mono("", 12, Palette.InkSoft),
                Value = RowTable.Big("", 18),
            };
            _draftTable.Track(slot.Who.Face);
            var pot = new PanelContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            // The potential value sits in a dark rounded badge built from a cached style box.
            pot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 3, 7, 0, 0));
            slot.Pot = UiKit.Label("", 16, Palette.Card, Fonts.Display, HorizontalAlignment.Center);
            pot.AddChild(slot.Pot);
            slot.ViaBox = UiKit.HBox(4, UiKit.Label("vía", 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Left), Ledger.Link(slot.Via, null));
            // These wrappers ignore the mouse, so they do not take mouse events themselves.
            slot.ViaBox.MouseFilter = Control.MouseFilterEnum.Ignore;
            var now = UiKit.HBox(6, slot.Now, Ledger.Link(slot.NowTeam, null));
            now.MouseFilter = Control.MouseFilterEnum.Ignore;
            slot.Row = _draftTable.AddRow(52, new Control[]
            {
                slot.Num, slot.Round, Ledger.Link(slot.Team, null), slot.Who.Root, pot, slot.ViaBox, now, slot.Career, slot.Value
            });
            // The closure reads slot.PlayerId at click time and opens the player only for a
            // nonnegative id still present in the league.
            slot.Row.OnClick(() =>
            {
                if (slot.PlayerId >= 0 && _c.League.Players.ContainsKey(slot.PlayerId)) _shell.OpenPlayer(slot.PlayerId);
            });
            _draftRows.Add(slot);
            yield return Warm(slot.Row);
        }
        // Handlers are attached before Pick(0), so that first selection can reach ShowDrafts.
        _draftIndex.Picked += _ => ShowDrafts();
        _draftTeam.Picked += ShowDrafts;
        _draftIndex.Pick(0);
    }
}
