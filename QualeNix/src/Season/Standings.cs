/*
 * Builds league standings from the schedule. Compute replays the played regular-season games in
 * matchday order to fill wins, losses, runs, home and away splits, streak and last-ten record for
 * every team. Zone takes those rows and keeps one zone. It orders them by winning percentage,
 * breaks ties by head-to-head record, then run differential, then team id, and writes Rank and GB
 * into the same row objects. Because Zone sets Rank and GB on rows that Compute produced, those
 * two fields stay at zero until Zone runs.
 */
using QualeNix.Models;

namespace QualeNix.Season;

public sealed class StandingRow
{
    public required Team Team { get; init; }
    public int W { get; set; }
    public int L { get; set; }
    /// <summary>
    /// A team with no decided games gets 0 instead of a division by zero.
    /// </summary>
    public double Pct => W + L == 0 ? 0.0 : (double)W / (W + L);
    public int RS { get; set; }
    public int RA { get; set; }
    public int Diff => RS - RA;
    public int HomeW { get; set; }
    public int HomeL { get; set; }
    public int AwayW { get; set; }
    public int AwayL { get; set; }
    /// <summary>
    /// Teams with no played games keep these defaults because Compute skips them.
    /// </summary>
    public string Streak { get; set; } = "-";
    public string Last10 { get; set; } = "0-0";
    public double GB { get; set; }
    public int Rank { get; set; }
}

public static class Standings
{
    public static List<StandingRow> Compute(League league, IEnumerable<ScheduledGame> schedule)
    {
        var rows = league.Teams.ToDictionary(t => t.Id, t => new StandingRow { Team = t });

        // Sorting by matchday and then id makes the result lists chronological, which is what
        // streak and last ten depend on.
        var played = schedule
            .Where(g => g.Played && g.Phase == GamePhase.Regular)
            .OrderBy(g => g.Jornada).ThenBy(g => g.Id)
            .ToList();

        var results = league.Teams.ToDictionary(t => t.Id, _ => new List<bool>());

        foreach (var g in played)
        {
            var home = rows[g.HomeId];
            var away = rows[g.AwayId];
            home.RS += g.HomeRuns; home.RA += g.AwayRuns;
            away.RS += g.AwayRuns; away.RA += g.HomeRuns;

            // Only a strictly higher home score is a home win; every other result is credited to
            // the away team.
            if (g.HomeRuns > g.AwayRuns)
            { home.W++; home.HomeW++; away.L++; away.AwayL++; }
            else
            { away.W++; away.AwayW++; home.L++; home.HomeL++; }

            results[g.HomeId].Add(g.HomeRuns > g.AwayRuns);
            results[g.AwayId].Add(!(g.HomeRuns > g.AwayRuns));
        }

        foreach (var (id, res) in results)
        {
            var row = rows[id];
            if (res.Count == 0) continue;
            var last = res[^1];
            int streak = 0;
            // Counts back from the newest result while it matches: W, L, W, W gives 2, so Streak
            // becomes "G2".
            for (int i = res.Count - 1; i >= 0 && res[i] == last; i--) streak++;
            row.Streak = (last ? "G" : "P") + streak;
            // Keeps at most the ten newest results: with 13 games it skips 3, and with 4 games it
            // keeps all of them.
            var decided = res.Skip(Math.Max(0, res.Count - 10)).ToList();
            row.Last10 = $"{decided.Count(x => x)}-{decided.Count(x => !x)}";
        }

        return rows.Values.ToList();
    }

    /// <summary>
    /// Tabla de una zona con desempate: primero victorias directas entre los
    /// empatados; después diferencia de carreras, e id al final para que sea
    /// determinista.
    /// </summary>
    public static List<StandingRow> Zone(List<StandingRow> all, Zone zone, IEnumerable<ScheduledGame> schedule)
    {
        // This list is reused by Direct for every tied group.
        var played = schedule.Where(g => g.Played && g.Phase == GamePhase.Regular).ToList();
        var rows = all.Where(r => r.Team.Zone == zone).ToList();
        var ordered = new List<StandingRow>();

        // Rounding to 6 decimals puts equal records such as 3-1 and 6-2 in one group despite
        // floating-point noise; groups are taken from best to worst percentage.
        foreach (var tied in rows.GroupBy(r => Math.Round(r.Pct, 6)).OrderByDescending(g => g.Key))
        {
            var group = tied.ToList();
            if (group.Count == 1) { ordered.Add(group[0]); continue; }

            var ids = group.Select(m => m.Team.Id).ToList();

            // Victorias directas de cada empatado frente al resto del grupo.
            double Direct(StandingRow row)
            {
                // Only games against the other tied teams count, and any game this team did not
                // win counts as a loss.
                var others = new HashSet<int>(ids.Where(i => i != row.Team.Id));
                int won = 0, lost = 0;
                foreach (var g in played)
                {
                    if (!g.Involves(row.Team.Id)) continue;
                    var opp = g.HomeId == row.Team.Id ? g.AwayId : g.HomeId;
                    if (!others.Contains(opp)) continue;
                    if (g.WinnerId == row.Team.Id) won++; else lost++;
                }
                int n = won + lost;
                // Tied teams that never met get 0.5, which places them between a winning and a
                // losing head-to-head record.
                return n == 0 ? 0.5 : (double)won / n;
            }

            ordered.AddRange(group
                .OrderByDescending(Direct)
                .ThenByDescending(m => m.Diff)
                .ThenBy(m => m.Team.Id));
        }

        if (ordered.Count > 0)
        {
            var first = ordered[0];
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].Rank = i + 1;
                // Leader 10-4 and team 7-6 give ((10 - 7) + (6 - 4)) / 2 = 2.5; the leader always
                // gets 0.
                ordered[i].GB = ((first.W - ordered[i].W) + (ordered[i].L - first.L)) / 2.0;
            }
        }

        return ordered;
    }
}
