/*
 * Fills three parts of the history screen from the precomputed snapshot `_d` and the live league
 * `_c`: the draft board, one team's history and the all-time leaders page. Long fills are
 * iterators that yield `bool`. `ShowDrafts` and `FillTeam` push them onto `_build` and turn on
 * Godot process callbacks, so the rows get built a slice at a time. Every table reuses a pool of
 * prebuilt rows: the first N are filled and shown, and the rest are hidden. The team view draws
 * its summary at once; if `_teamPages` lacks the team, it calls `WantTeam` and finishes when
 * `OnTeamData` reports that same team while it is still shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using Alnora.Game.Ui;
using F = Alnora.Game.Ui.Fmt;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    /// <summary>
    /// Gives a drafted player's current situation as a label plus a team whose logo to show. A team
    /// id comes back only for Active or Cantera players. An id missing from `League.Players` reads
    /// as out of baseball, and retired players get their retirement season when it is known. Any
    /// other status reads as free agent.
    /// </summary>
    private (string, int?) DraftNow(int playerId)
    {
        if (!_c.League.Players.TryGetValue(playerId, out Player? p)) return ("Fuera del béisbol", null);
        // A `TeamId` that matches no team in `League.Teams` yields no logo, even for an active
        // player.
        bool alive = _c.League.Teams.Any(t => t.Id == p.TeamId);
        return p.Status switch
        {
            PlayerStatus.Active => ("Roster", alive ? p.TeamId : null),
            PlayerStatus.Cantera => ("Sub-23", alive ? p.TeamId : null),
            PlayerStatus.Retired => (p.RetiredSeason is { } s ? $"Retirado {s} SN" : "Retirado", null),
            _ => ("Agente libre", null),
        };
    }

    // Un draft entero son cientos de filas: se pintan de a cuatro entre frames, y si se abre
    // otro sorteo a media pintura el contador hace que el anterior no siga.
    private void ShowDrafts()
    {
        // The counter is raised before the iterator is created, so any earlier draft iterator
        // still in `_build` sees a different `gen` at its next check and stops.
        _build.Enqueue(DraftSlices(++_draftGen).GetEnumerator());
        SetProcess(true);
    }

    private IEnumerable<bool> DraftSlices(int gen)
    {
        Data d = _d!;
        // A negative `Selected` falls back to the first draft season.
        int year = d.DraftSeasons[System.Math.Max(0, _draftIndex.Selected)];
        List<DraftRow> all = d.Drafts[year];
        int? team = _draftTeam.Selected;
        // Rounds come from the whole draft, not the team filter; an empty draft gives 0 instead of
        // calling `Max` on an empty list, which would throw.
        int rounds = all.Count == 0 ? 0 : all.Max(x => x.Round);
        List<DraftRow> rows = team is { } t ? all.FindAll(x => x.TeamId == t) : all;
        int shown = rows.Count;

        _draftTitle.Text = "DRAFT " + Ledger.Sn(year);
        for (int i = shown; i < _draftRows.Count; i++)
        {
            _draftRows[i].Row.Visible = false;
            _draftRows[i].PlayerId = -1; // si se ha abierto antes, que no salte al Perfil por lo que ya no está
        }
        // With a team filter and 1 pick this reads "1 turno de …"; unfiltered, a draft of 7 rounds
        // and 210 picks reads "7 rondas · 210 turnos".
        _draftSub.Text = team is { } ts
            ? $"{shown} turno{(shown == 1 ? "" : "s")} de {T(ts).Province}"
            : $"{rounds} ronda{(rounds == 1 ? "" : "s")} · {all.Count} turnos";
        _draftEmpty.Visible = shown == 0;
        _draftEmpty.Text = team is { } tn ? T(tn).Province + " no eligió en este draft." : "";
        _draftTable.Visible = shown > 0;
        _draftTable.ScrollTop();

        // `rows[i]` is paired with pool slot `i`, so `_draftRows` must hold at least as many slots
        // as the draft has picks.
        for (int i = 0; i < shown; i++)
        {
            DraftRow dr = rows[i];
            DraftSlot s = _draftRows[i];
            s.Row.Visible = true;
            s.PlayerId = dr.PlayerId;
            s.Num.Text = dr.Number.ToString();
            s.Round.Text = $"R{dr.Round}";
            Ledger.SetLogo(s.Team, T(dr.TeamId).Abbr);
            s.Who.Set(T(dr.TeamId), dr.PlayerId, dr.Name,
                $"{PositionInfo.Abbr(dr.Position)} · {dr.Age} años");
            s.Pot.Text = dr.PotentialGrade.Length == 0 ? "—" : dr.PotentialGrade;
            s.ViaBox.Visible = dr.ViaTeamId is { };
            if (dr.ViaTeamId is { } v) Ledger.SetLogo(s.Via, T(v).Abbr);
            var (now, nowTeam) = DraftNow(dr.PlayerId);
            s.Now.Text = now;
            // The current-team logo appears only when the player now belongs to a team other than
            // the one that drafted him; its parent is hidden along with it.
            s.NowTeam.Visible = nowTeam is { } n && n != dr.TeamId;
            s.NowTeam.GetParent<Control>().Visible = s.NowTeam.Visible;
            if (nowTeam is { } nt) Ledger.SetLogo(s.NowTeam, T(nt).Abbr);
            // Players with no outcome entry get the default tuple (0, 0, 0) and so read as "sin
            // debutar".
            var (ps, pr, val) = d.Outcomes.GetValueOrDefault(dr.PlayerId);
            s.Career.Text = ps == 0 ? "sin debutar" : $"{ps} temp. · {pr} J";
            // The ±0.05 band keeps rounding from printing a signed zero: 1.26 gives "+1.3", −0.5
            // gives "−0.5", and 0.04 gives "0.0".
            s.Value.Text = ps == 0 ? "—" :
                val >= 0.05 ? $"+{val:0.0}" : val <= -0.05 ? $"−{-val:0.0}" : "0.0";
            s.Value.AddThemeColorOverride("font_color",
                ps == 0 ? Palette.Muted : val < 0 ? Palette.Red : Palette.Ink);
            s.Row.Mine = dr.TeamId == _c.State.UserTeamId;
            Warm(s.Row);
            // Yields after rows 3, 7, 11 and so on, so four rows are painted per slice; on
            // resumption a newer draft request ends this one.
            if (i % 4 == 3)
            {
                yield return true;
                if (gen != _draftGen) yield break;
            }
        }
        // Reached only when the iterator was not superseded partway through.
        _draftTable.RevealFaces(); // las caras van llegando, no estalla un muro
    }

    /// <summary>
    /// Setting `_shownTeam` to −1 makes `OnTeamData` ignore data that arrives late for the team
    /// just closed.
    /// </summary>
    private void CloseTeam()
    {
        _shownTeam = -1;
        _teamView.Visible = false;
        _teamList.Visible = true;
    }

    internal void PerfOpenTeam(int teamId)
    {
        // Switches the tab container to index 4, when it exists, before opening the team.
        if (_tabs != null) _tabs.CurrentTab = 4;
        OpenTeam(teamId);
    }

    private void OpenTeam(int teamId)
    {
        // Does nothing until both the snapshot and the team view exist.
        if (_d == null || _teamView == null) return;
        Data d = _d;
        _shownTeam = teamId;
        Team team = T(teamId);
        TeamHistorySummary sum = d.Summaries[teamId];
        List<TeamSeasonRow> seasons = d.TeamSeasons[teamId];
        _teamList.Visible = false;
        _teamView.Visible = true;
        _tvTitleLink.Text = "HISTORIA · " + team.Province.ToUpperInvariant();
        _tvTitleLink.Target = CardRef.Team(team.Id);
        // The first and last entries of the list are taken as the span's ends; 12 seasons listed
        // from 3 to 14 read "12 TEMPORADAS · 3–14 SN".
        _tvSpan.Text = seasons.Count == 0 ? "" :
            $"{seasons.Count} TEMPORADA{(seasons.Count == 1 ? "" : "S")} · {seasons[0].Season}–{seasons[seasons.Count - 1].Season} SN";

        // Championship seasons are listed newest first.
        List<int> titles = seasons.Where(r => r.Champion).Select(r => r.Season).Reverse().ToList();
        _band[0].Item1.Text = sum.Titles.ToString();
        _bandTrophies.Count = sum.Titles;
        _band[0].Item2.Text = titles.Count == 0 ? "nunca campeón" : string.Join(" · ", titles) + " SN";
        _band[1].Item1.Text = $"{sum.W}-{sum.L}";
        _band[1].Item2.Text = sum.W + sum.L == 0 ? "" : F.Pct((double)sum.W / (sum.W + sum.L));
        _band[2].Item1.Text = sum.Best == null ? "—" : $"{sum.Best.W}-{sum.Best.L}";
        _band[2].Item2.Text = sum.Best == null ? "" : Ledger.Sn(sum.Best.Season);
        _band[3].Item1.Text = sum.Worst == null ? "—" : $"{sum.Worst.W}-{sum.Worst.L}";
        _band[3].Item2.Text = sum.Worst == null ? "" : Ledger.Sn(sum.Worst.Season);
        // A team with titles shows its current drought; a team that never won shows its total
        // seasons instead.
        _band[6].Item1.Text = (sum.Titles != 0 ? sum.CurrentDrought : sum.Seasons).ToString();
        _band[6].Item2.Text = sum.LongestDroughtFrom is { } from && sum.LongestDroughtTo is { } to
            ? $"la más larga {sum.LongestDrought} ({from}–{to} SN)"
            : sum.Titles != 0 ? "sin sequía" : "sin título";

        // Rows run newest first: `q` = 0 takes the last season in the list.
        for (int q = 0; q < _tvRows.Count; q++)
        {
            var t = _tvRows[q];
            t.Item1.Visible = q < seasons.Count;
            if (q >= seasons.Count) continue;
            TeamSeasonRow ts = seasons[seasons.Count - 1 - q];
            t.Item2.Text = Ledger.Sn(ts.Season);
            t.Item3.Text = $"{ts.W}-{ts.L}";
            t.Item4.Text = F.Ordinal(ts.ZoneRank);
            Ledger.SetPill(t.Item5, t.Item6, ResultWord(ts.Playoff), (int)ts.Playoff);
            // The Sub-23 mark shows when that season's Sub-23 champion is this team.
            t.Item8.Item2.Visible = d.Seasons.Exists(x => x.Season == ts.Season && x.Sub23ChampionId == teamId);
            if (ts.TeamMvpId is { } mvp) t.Item7.Set(team, mvp, PName(mvp), "");
            else t.Item7.Set(null, -1, "—", "");
            string hr = SeasonLeader(teamId, ts, "HR", "HR");
            string w = SeasonLeader(teamId, ts, "W", "G");
            // With both leaders present, HR and W sit on two lines; with one, only that one shows.
            t.Item8.Item1.Text = w.Length == 0 ? hr : hr.Length == 0 ? w : hr + "\n" + w;
            t.Item1.Mine = ts.Champion;
        }
        _tvSeasons.ScrollTop();
        _tvSeasons.RevealFaces();

        var series = new List<SeriesRow>();
        foreach (KeyValuePair<int, List<SeriesRow>> kv in d.SeriesBySeason)
            foreach (SeriesRow sr in kv.Value)
                if (sr.Involves(teamId)) series.Add(sr);
        // Orders series by season descending, and within a season by round descending.
        series.Sort((a, b) => a.Season == b.Season ? b.Round.CompareTo(a.Round) : b.Season.CompareTo(a.Season));
        int won = 0;
        for (int i = 0; i < _serRows.Count; i++)
        {
            var row = _serRows[i];
            row.Item1.Visible = i < series.Count;
            if (i >= series.Count) continue;
            SeriesRow sr = series[i];
            bool high = sr.HighId == teamId;
            bool win = sr.WinnerId == teamId;
            if (win) won++;
            row.Item2.Text = Ledger.Sn(sr.Season);
            row.Item3.Text = RoundWord(sr.Round);
            Ledger.SetLogo(row.Item4, T(high ? sr.LowId : sr.HighId).Abbr);
            // The score is written from this team's side, so a low seed that won 4-2 shows "4-2",
            // not "2-4".
            row.Item5.Text = $"{(high ? sr.HighWins : sr.LowWins)}-{(high ? sr.LowWins : sr.HighWins)}";
            row.Item5.AddThemeColorOverride("font_color", win ? Palette.Ink : Palette.Red);
            row.Item6.Text = sr.MvpId is { } serMvp ? Last(serMvp) : "";
            // The row is highlighted only for a series in round 3 that this team won.
            row.Item1.AddThemeStyleboxOverride("panel", Ledger.RowBox(win && sr.Round == 3, 0, false));
        }
        // Seven series with four won read "4-3 · con su MVP".
        _serSub.Text = series.Count == 0 ? "ninguna" : $"{won}-{series.Count - won} · con su MVP";

        // The head-to-head rows, the franchise rows and bands 4 and 5 depend on `_teamPages`. They
        // are cleared first so the previous team's values do not linger, and "…" shows while
        // waiting.
        bool ready = _teamPages.ContainsKey(teamId);
        _h2hWait.Visible = !ready;
        _frWait.Visible = !ready;
        foreach (var h in _h2hRows) h.Item1.Visible = false;
        foreach (var fr in _frRows) fr.Item1.Visible = false;
        _band[4].Item1.Text = _band[5].Item1.Text = ready ? "" : "…";
        _band[4].Item2.Text = _band[5].Item2.Text = "";
        if (ready)
        {
            FillTeam(teamId);
            return;
        }
        // The requested data is drawn later through `OnTeamData`.
        WantTeam(teamId);
    }

    /// <summary>
    /// The team's leader in one stat that season, as "HR 34 Pérez"; empty when the row has no
    /// leader for the stat.
    /// </summary>
    private string SeasonLeader(int teamId, TeamSeasonRow ts, string stat, string label) =>
        ts.TeamId == teamId && ts.Leaders.FirstOrDefault(l => l.Stat == stat) is { } l
            ? $"{label} {l.Display} {Last(l.PlayerId)}" : "";

    /// <summary>
    /// Returns "?" for a player id missing from the league.
    /// </summary>
    private string Last(int playerId) =>
        _c.League.Players.TryGetValue(playerId, out Player? p) ? p.LastName : "?";

    private void OnTeamData(int teamId)
    {
        // Fills only if this team is still the one shown and the view is visible.
        if (teamId == _shownTeam && _teamView.Visible) FillTeam(teamId);
    }

    /// <summary>
    /// A streak within one season reads "J3–J17 · 5 SN"; one that crosses seasons reads "5 SN J30 –
    /// 6 SN J4".
    /// </summary>
    private static string StreakSpan(TeamStreak s) =>
        s.StartSeason != s.EndSeason
            ? $"{s.StartSeason} SN J{s.StartJornada} – {s.EndSeason} SN J{s.EndJornada}"
            : $"J{s.StartJornada}–J{s.EndJornada} · {s.StartSeason} SN";

    /// <summary>
    /// Uses the same queue-and-process pattern as `ShowDrafts`.
    /// </summary>
    private void FillTeam(int teamId)
    {
        _build.Enqueue(FillTeamSlices(teamId).GetEnumerator());
        SetProcess(true);
    }

    /// <summary>
    /// Builds the leaders page into `page`, yielding after each stat entry and each table row so
    /// that construction spreads over several slices. The change handlers are wired only after
    /// every row exists.
    /// </summary>
    private IEnumerable<bool> BuildLideres(VBoxContainer page)
    {
        HBoxContainer body = UiKit.Expand(UiKit.HBox(18), true, true);
        page.AddChild(body);
        VBoxContainer left = Loose(UiKit.VBox(8));
        left.CustomMinimumSize = new Vector2(280, 0);
        _poSeg = new LedgerSeg("Serie regular", "Postemporada");
        left.AddChild(_poSeg);
        _leadIndex = Loose(UiKit.Expand(new LedgerIndex(), true, true));
        _leadIndex.AddGroup($"Bateo · {BatStats.Length}");
        foreach (StatDef s in BatStats)
        {
            // `_leadKeys` is filled in the same order as the index items, batting then pitching,
            // so index position `i` maps to `_leadKeys[i]`.
            _leadKeys.Add(s);
            _leadIndex.AddItem(s.Name, "");
            yield return true;
        }
        _leadIndex.AddGroup($"Pitcheo · {PitStats.Length}");
        foreach (StatDef s in PitStats)
        {
            _leadKeys.Add(s);
            _leadIndex.AddItem(s.Name, "");
            yield return true;
        }
        yield return true;
        left.AddChild(_leadIndex);
        body.AddChild(left);

        VBoxContainer right = Loose(UiKit.Expand(UiKit.VBox(8), true, true));
        _leadTitle = Ledger.H2("", 22);
        _leadSub = UiKit.Mono("", 12);
        _leadLink = new CardLink(_leadTitle);
        right.AddChild(UiKit.HBox(12, _leadLink, _leadSub));
        _leadTable = Loose(UiKit.Expand(new LedgerTable(new[]
        {
            new LCol("#", 40), new LCol("Jugador", 220, HorizontalAlignment.Left, true), new LCol("Equipos", 150),
            new LCol("Temporadas", 110), new LCol("", 86, HorizontalAlignment.Right), new LCol("", 74, HorizontalAlignment.Center),
        }, true, 14), true, true));
        // Exactly ten pooled rows, matching the "TOP 10" subtitle.
        for (int r = 0; r < 10; r++)
        {
            var who = new PCell(44, 15);
            _leadTable.Track(who.Face);
            var teams = new Chips(5, 26f);
            Label rank = RowTable.Big("", 20);
            Label span = RowTable.Mono("", 13, null, false);
            Label value = RowTable.Big("", 26);
            PanelContainer pill = Ledger.Pill(out Label pillT, 12);
            Ledger.SetPill(pill, pillT, "ACTIVO", 3);
            LedgerRow row = _leadTable.AddRow(58, rank, who.Root, teams.Root, span, value, pill);
            _lRows.Add((row, rank, who, teams, span, value, pill));
            yield return Warm(row);
        }
        right.AddChild(_leadTable);
        body.AddChild(right);

        // Switching between regular season and postseason changes every lookup key, so the index
        // values are recomputed before the table.
        _poSeg.Picked += _ =>
        {
            FillLeadIndex();
            ShowLeaders();
        };
        _leadIndex.Picked += _ => ShowLeaders();
        // Initial state: regular season, index values filled, first stat picked.
        _poSeg.Pick(0, false);
        FillLeadIndex();
        _leadIndex.Pick(0);
    }

    /// <summary>
    /// Keys look like "b:HR" for regular-season batting or "p:ERA|po" for postseason pitching; a
    /// missing key yields an empty list.
    /// </summary>
    private List<LeaderRow> LeadList(StatDef s) =>
        _d!.Career.TryGetValue((s.Pitching ? "p:" : "b:") + s.Key + (_poSeg.Selected == 1 ? "|po" : ""),
            out List<LeaderRow>? rows)
            ? rows
            : new List<LeaderRow>();

    private void FillLeadIndex()
    {
        for (int i = 0; i < _leadKeys.Count; i++)
        {
            List<LeaderRow> rows = LeadList(_leadKeys[i]);
            // Each index entry shows its stat's number-one value, or a dash when there is none.
            _leadIndex.SetValue(i, rows.Count > 0 ? rows[0].Display : "—");
        }
    }

    private void ShowLeaders()
    {
        StatDef s = _leadKeys[Math.Max(0, _leadIndex.Selected)];
        bool po = _poSeg.Selected == 1;
        // Only these rate stats get a qualifying-minimum note, with lower minimums in the
        // postseason; regular-season OPS adds " · MÍN. 1500 VB".
        bool rate = s.Key is "AVG" or "OBP" or "SLG" or "OPS" or "ERA" or "WHIP";
        string min = !rate ? "" : s.Pitching
            ? (po ? " · MÍN. 20 EL" : " · MÍN. 500 EL")
            : (po ? " · MÍN. 60 VB" : " · MÍN. 1500 VB");
        Data d = _d!;
        // Uses the last entry of `d.Seasons`, or the current season number when that list is
        // empty.
        int since = d.Seasons.Count > 0 ? d.Seasons[d.Seasons.Count - 1].Season : _c.State.SeasonNumber;
        _leadLink.Text = (s.Name + " · " + (po ? "postemporada" : "carrera")).ToUpperInvariant();
        // Only the career board links to a record card; the postseason board has no link.
        _leadLink.Target = po ? null : CardRef.Record(s.Key, s.Pitching, RecordBoard.Career, 0);
        _leadSub.Text = $"TOP 10 DE TODOS LOS TIEMPOS · DESDE {since} SN{min}";
        _leadTable.SetHeader(4, s.Short);
        List<LeaderRow> list = LeadList(s);
        for (int i = 0; i < _lRows.Count; i++)
        {
            var row = _lRows[i];
            row.Item1.Visible = i < list.Count;
            if (i >= list.Count) continue;
            LeaderRow l = list[i];
            d.Spans.TryGetValue(l.PlayerId, out Span? span);
            // Both Active and Cantera count as active; this drives the status pill and the
            // user-team highlight.
            bool active = _c.League.Players.TryGetValue(l.PlayerId, out Player? p)
                && p.Status is PlayerStatus.Active or PlayerStatus.Cantera;
            row.Item2.Text = (i + 1).ToString();
            row.Item3.Set(Uniform(l.PlayerId, null), l.PlayerId, PName(l.PlayerId), PPos(l.PlayerId));
            row.Item4.Set(_c, span?.Teams);
            // A one-season span shows a single season; a longer one shows "first–last SN".
            row.Item5.Text = span == null ? "" : span.First == span.Last ? Ledger.Sn(span.First) : $"{span.First}–{span.Last} SN";
            row.Item6.Text = l.Display;
            row.Item7.Visible = active;
            // `p` is non-null here because `active` is true only after `TryGetValue` found the
            // player.
            row.Item1.Mine = active && p!.TeamId == _c.State.UserTeamId;
        }
        _leadTable.ScrollTop();
        _leadTable.RevealFaces();
    }
}
