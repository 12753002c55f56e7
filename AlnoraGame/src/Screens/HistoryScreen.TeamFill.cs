/*
 * Fills a team's history page one row at a time as an iterator, yielding after each row so the
 * caller can spread the work over several steps. It hides both wait markers and writes the streak
 * cells. It then writes head-to-head rows, franchise leaders, season records and single-game
 * records, each group in a fixed block of the shared record rows. After every yielded row it stops
 * if _shownTeam no longer equals teamId.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    /// <summary>Rellena la página del equipo fila a fila; se corta en cuanto se muestra otro equipo.</summary>
    IEnumerable<bool> FillTeamSlices(int teamId)
    {
        TeamPage page = _teamPages[teamId];
        Team team = T(teamId);
        _h2hWait.Visible = false;
        _frWait.Visible = false;

        // A null streak shows a dash and an empty span.
        _band[4].Item1.Text = page.Win?.Length.ToString() ?? "—";
        _band[4].Item2.Text = page.Win != null ? StreakSpan(page.Win) : "";
        _band[5].Item1.Text = page.Loss?.Length.ToString() ?? "—";
        _band[5].Item2.Text = page.Loss != null ? StreakSpan(page.Loss) : "";

        // Rivals with the most games come first, e.g. 10-5 (15 games) before 3-1 (4).
        List<HeadToHead> h2h = page.H2H.OrderByDescending(h => h.W + h.L).ToList();
        for (int i = 0; i < _h2hRows.Count; i++)
        {
            var row = _h2hRows[i];
            // Rows past the rival count are hidden, and the loop continues without yielding for
            // them.
            row.Item1.Visible = i < h2h.Count;
            if (i >= h2h.Count) continue;

            HeadToHead h = h2h[i];
            Ledger.SetLogo(row.Item2, T(h.RivalId).Abbr);
            row.Item3.Text = $"{h.W}-{h.L}";
            // With no games the bar sits at a neutral 0.5; 3-1 gives 0.75.
            row.Item4.P = h.W + h.L != 0 ? (float)h.W / (h.W + h.L) : 0.5f;
            row.Item5.Text = h.PlayoffW + h.PlayoffL != 0 ? $"PO {h.PlayoffW}-{h.PlayoffL}" : "";
            yield return Warm(row.Item1);
            if (teamId != _shownTeam) yield break;
        }

        int k = 0;
        foreach (var (label, leader) in page.Leaders)
        {
            FillRecordRow(leader.PlayerId, Uniform(leader.PlayerId, null), label, PName(leader.PlayerId), leader.Display, ref k);
            yield return Warm(_frRows[k - 1].Item1);
            if (teamId != _shownTeam) yield break;
        }

        // Season records start right after the leaders block, however many leader rows were
        // filled.
        k = FranchiseLeaders.Length;
        foreach (var (label, season, record) in page.Records)
        {
            FillRecordRow(record.PlayerId, team, label, string.Concat(PName(record.PlayerId), " · ", Ledger.Sn(season)), record.Display, ref k);
            yield return Warm(_frRows[k - 1].Item1);
            if (teamId != _shownTeam) yield break;
        }

        k = FranchiseLeaders.Length * 2;
        foreach (GameStat stat in FranchiseGame)
        {
            IReadOnlyList<GameRecordEntry> records = CareerHistory.GameRecords(_c, stat, teamId);
            // A stat with no records still uses up its slot, so later stats keep their fixed rows;
            // nothing is yielded for it.
            if (records.Count == 0)
            {
                k++;
                continue;
            }

            GameRecordEntry best = records[0];
            string when = string.Concat(Ledger.Sn(best.Season), " · ",
                best.Phase != GamePhase.Playoff ? $"J{best.Jornada}" : "Postemp.");
            // Team stats pass -1 as the player and show the game score.
            if (GameStats.IsTeamStat(stat))
                FillRecordRow(-1, team, GameStats.Label(stat), $"{best.TeamRuns}-{best.OppRuns} · {when}", best.Value.ToString(), ref k);
            else
                FillRecordRow(best.PlayerId, team, GameStats.Label(stat), string.Concat(PName(best.PlayerId), " · ", when), best.Value.ToString(), ref k);
            yield return Warm(_frRows[k - 1].Item1);
            if (teamId != _shownTeam) yield break;
        }
    }
}
