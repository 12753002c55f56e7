/*
 * Collects what a pre-game matchup screen shows into one IntroData object through the static Build
 * method. Build always fills both lineups, both starting pitchers and seven away-versus-home
 * rating rows from the league. For practice games, or when there is no career or scheduled game,
 * it stops there. Otherwise it reads the career's schedule, standings and regular-season stats to
 * add the series game number, records, head-to-head results, streaks, the home team's zone table
 * and league leaders. The local functions use Build's parameters and locals such as year, a, h and
 * played, so they only work inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Sim;
using QualeNix.Util;

namespace Alnora.Game.Screens;

public sealed class IntroData
{
    public string Tab = "";
    public required Team Away, Home;
    public List<Bat> LineAway = new(), LineHome = new();
    public required Starter StartAway, StartHome;
    public List<Row> Rows = new();
    /// <summary>
    /// Stay null when the early return is taken or when the team has no standings row.
    /// </summary>
    public string RecAway, RecHome;
    /// <summary>
    /// Away wins and home wins over every played regular-season meeting, in either home/away
    /// orientation.
    /// </summary>
    public (int, int)? Series;
    public Result LastMeeting;
    public List<Result> Yesterday = new();
    public List<(string Away, string Home)> Today = new();
    public string ZoneName = "";
    public List<Stand> Table = new();
    public List<Leader> Leaders = new();
    public int Jornada;
    public string StreakAway = "", StreakHome = "";
    public string L10Away = "", L10Home = "";
    public RivalryLevel Rivalry;
    public bool HasCareer;

    public static IntroData Build(PaRequest req, League league, Career? career,
                                  ScheduledGame? game, bool practice, string? eventName = null)
    {
        // Used only by Age; without a career the current calendar year is used.
        int year = career?.State.Year ?? DateTime.Now.Year;
        var d = new IntroData
        {
            Away = req.Away,
            Home = req.Home,
            LineAway = Line(req.AwayBox, req.Away),
            LineHome = Line(req.HomeBox, req.Home),
            StartAway = StarterFor(req.AwayBox, req.Away, req.Bottom ? req.Pitcher : null),
            StartHome = StarterFor(req.HomeBox, req.Home, req.Bottom ? null : req.Pitcher),
            Jornada = game?.Jornada ?? 0
        };
        // Each row holds the away value, then the home value, with one decimal; Neutral is set
        // only on the age and payroll rows.
        d.Rows = new List<Row>
        {
            new("CONTACTO", "promedio del lineup · 1–20",
                AvgRating(d.LineAway, p => Rating(p.Bat.Contact)), AvgRating(d.LineHome, p => Rating(p.Bat.Contact)), 1, false),
            new("PODER", "promedio del lineup · 1–20",
                AvgRating(d.LineAway, p => Rating(p.Bat.Power)), AvgRating(d.LineHome, p => Rating(p.Bat.Power)), 1, false),
            new("VELOCIDAD", "promedio del lineup · 1–20",
                AvgRating(d.LineAway, p => Rating(p.Bat.Speed)), AvgRating(d.LineHome, p => Rating(p.Bat.Speed)), 1, false),
            new("FILDEO", "en su posición · 1–20", FieldingAvg(d.LineAway), FieldingAvg(d.LineHome), 1, false),
            new("ROTACIÓN", "control y velocidad · 1–20", Pitch(req.Away), Pitch(req.Home), 1, false),
            new("EDAD PROMEDIO", "años", Age(req.Away), Age(req.Home), 1, true),
            new("NÓMINA", "millones", SalM(req.Away), SalM(req.Home), 1, true)
        };
        // Without a career game, only the tab label is set and HasCareer stays false.
        if (practice || career is null || game is null)
        {
            d.Tab = practice ? (eventName?.ToUpperInvariant() ?? "PARTIDO RÁPIDO")
                             : game is null ? "EN VIVO" : $"JORNADA {game.Jornada}";
            return d;
        }
        d.HasCareer = true;
        var sched = career.State.Schedule;
        int a = req.Away.Id, h = req.Home.Id, j = game.Jornada;
        // Counts back over consecutive earlier jornadas with the same away/home pair and phase,
        // then forward from j+1. For meetings at jornadas 10, 11 and 12 with j = 11, no becomes 2
        // and len becomes 3, giving "JUEGO 2 DE 3".
        int no = 1;
        while (sched.Any(x => x.Jornada == j - no && Meet(x)))
            no++;
        int len = no;
        while (sched.Any(x => x.Jornada == j + (len - no) + 1 && Meet(x)))
            len++;
        d.Tab = game.Phase == GamePhase.Regular
            ? $"JORNADA {j} · JUEGO {no} DE {len}"
            : $"PLAYOFFS · JUEGO {no}";

        var allSt = career.AllStandings();
        var RA = allSt.FirstOrDefault(r => r.Team.Id == a);
        var RH = allSt.FirstOrDefault(r => r.Team.Id == h);
        if (RA != null) d.RecAway = $"{RA.W}–{RA.L}";
        if (RH != null) d.RecHome = $"{RH.W}–{RH.L}";

        // Regular-season games only, so Streak and Last10 ignore playoff results.
        var played = sched.Where(x => x.Played && x.Phase == GamePhase.Regular).ToList();
        var past = played.Where(x => x.Involves(a) && x.Involves(h)).OrderBy(x => x.Jornada).ToList();
        d.Series = (past.Count(x => x.WinnerId == a), past.Count(x => x.WinnerId == h));
        if (past.Count > 0)
        {
            // past is sorted by jornada, so the last entry is the latest meeting.
            var lm = past[^1];
            d.LastMeeting = new(TeamAbbr(lm.AwayId), lm.AwayRuns, TeamAbbr(lm.HomeId), lm.HomeRuns, lm.Innings);
        }
        d.StreakAway = Streak(a); d.StreakHome = Streak(h);
        d.L10Away = Last10(a); d.L10Home = Last10(h);
        d.Rivalry = Rivalries.Level(career.State, a, h);

        // Unlike Today, this does not filter by phase.
        d.Yesterday = sched.Where(x => x.Jornada == j - 1 && x.Played).Select(x =>
            new Result(TeamAbbr(x.AwayId), x.AwayRuns, TeamAbbr(x.HomeId), x.HomeRuns, x.Innings)).ToList();
        d.Today = sched.Where(x => x.Jornada == j && x.Id != game.Id && x.Phase == game.Phase)
                       .Select(x => (TeamAbbr(x.AwayId), TeamAbbr(x.HomeId))).ToList();

        var z = req.Home.Zone;
        // Any zone other than Occidental is labelled Oriental.
        d.ZoneName = z == Zone.Occidental ? "ZONA OCCIDENTAL" : "ZONA ORIENTAL";
        var dv = career.ZoneStandings(z);
        if (dv.Count > 0)
        {
            var lead = dv[0];
            // Games behind are measured against the first row, dv[0]. For a leader at 20–10 and a
            // team at 17–12: (3 + 2) / 2 = 2.5.
            d.Table = dv.Select((r, i) => new Stand(i + 1, r.Team.Abbr, r.W, r.L,
                (lead.W - r.W + (r.L - lead.L)) / 2.0)).ToList();
        }
        var bat = new Dictionary<int, (int Team, BattingLine L)>();
        foreach (var kv in career.Stats.Batting)
        {
            if (kv.Key.Phase != GamePhase.Regular) continue;
            // A new BattingLine is stored on a player's first entry and then filled by Add. The
            // stored team is the one on the last entry visited for that player.
            if (!bat.TryGetValue(kv.Key.PlayerId, out var e)) bat[kv.Key.PlayerId] = (kv.Key.TeamId, e.L = new());
            e.L.Add(kv.Value);
            bat[kv.Key.PlayerId] = (kv.Key.TeamId, e.L);
        }
        var pit = new Dictionary<int, (int Team, int Outs, int ER)>();
        foreach (var kv in career.Stats.Pitching)
        {
            if (kv.Key.Phase != GamePhase.Regular) continue;
            // On a missing key, e is the zero tuple, so the sums start at zero.
            pit.TryGetValue(kv.Key.PlayerId, out var e);
            pit[kv.Key.PlayerId] = (kv.Key.TeamId, e.Outs + kv.Value.Outs, e.ER + kv.Value.ER);
        }
        // Average games played per zone team, truncated. It is 0 when the table is empty, which
        // skips all leaders.
        int tg = dv.Count == 0 ? 0 : (int)dv.Average(r => r.W + r.L);
        if (tg > 0 && bat.Count > 0)
        {
            // A batter qualifies with at least 3.1 plate appearances per team game. At tg = 20
            // that is 62 PA. Pitchers need three outs per team game, which is 60 outs.
            var qB = bat.Where(x => x.Value.L.PA >= 3.1 * tg).ToList();
            if (qB.Count > 0)
            {
                var b = qB.MaxBy(x => x.Value.L.Avg);
                d.Leaders.Add(new Leader("AVE", S(b.Key), TeamAbbr(b.Value.Team), b.Value.L.Avg.ToString(".000")));
            }
            // HR and RBI leaders need no qualifying minimum and are dropped when the best total is
            // zero. MaxBy keeps the first of any tied players.
            var hr = bat.MaxBy(x => x.Value.L.HR);
            if (hr.Value.L.HR > 0)
                d.Leaders.Add(new Leader("HR", S(hr.Key), TeamAbbr(hr.Value.Team), hr.Value.L.HR.ToString()));
            var rbi = bat.MaxBy(x => x.Value.L.RBI);
            if (rbi.Value.L.RBI > 0)
                d.Leaders.Add(new Leader("CI", S(rbi.Key), TeamAbbr(rbi.Value.Team), rbi.Value.L.RBI.ToString()));
            var qP = pit.Where(x => x.Value.Outs >= tg * 3).ToList();
            if (qP.Count > 0)
            {
                // ERA is earned runs per 27 outs: 10 ER over 90 outs gives 3.00.
                var pl = qP.MinBy(x => x.Value.ER * 27.0 / x.Value.Outs);
                d.Leaders.Add(new Leader("PCL", S(pl.Key), TeamAbbr(pl.Value.Team), (pl.Value.ER * 27.0 / pl.Value.Outs).ToString("0.00")));
            }
        }
        return d;

        List<Bat> Line(BoxTeam box, Team t)
        {
            // Keeps the first batter listed in each order slot from 1 to 9, which drops later
            // substitutes. Positions map to Pos labels or fall back to the enum name.
            var l = box.Batters.Where(b => b.Order >= 1 && b.Order <= 9)
                .GroupBy(b => b.Order).Select(g => g.First()).OrderBy(b => b.Order)
                .Select(b => new Bat(league.Player(b.PlayerId), Pos.TryGetValue(b.Position, out var s) ? s : b.Position.ToString()))
                .ToList();
            // An incomplete box lineup is replaced entirely by the first nine slots of the
            // generated lineup.
            if (l.Count < 9)
                l = LineupAI.LineupFor(t, league).Slots.Take(9)
                    .Select(s => new Bat(league.Player(s.PlayerId), Pos.TryGetValue(s.Position, out var ps) ? ps : s.Position.ToString()))
                    .ToList();
            return l;
        }
        Starter StarterFor(BoxTeam box, Team t, Player? fallback)
        {
            var staff = LineupAI.StaffFor(t, league);
            // Takes the first pitcher in the box, then the fallback, then a starter chosen from
            // the team's staff.
            var p = box.Pitchers.Count > 0
                ? league.Player(box.Pitchers[0].PlayerId)
                : fallback ?? LineupAI.PickStarter(t, staff, league);
            // Slot is 0 when the pitcher is not in the rotation.
            int slot = staff.Rotation.IndexOf(p.Id) + 1;
            string line = !practice && career is not null
                ? PitLine(career.Stats.PitchingFor(p.Id, GamePhase.Regular))
                : eventName?.ToUpperInvariant() ?? "PARTIDO RÁPIDO";
            return new Starter(p, slot, line);
        }
        double Pitch(Team t)
        {
            var r = LineupAI.StaffFor(t, league).Rotation.Select(id => league.Player(id)).Where(p => p.Pitch != null).ToList();
            // Averages control and velocity per rotation pitcher that has pitching ratings. It is
            // 0 when there are none.
            return r.Count == 0 ? 0 : r.Average(p => (Rating(p.Pitch.Control) + Rating(p.Pitch.Velocity)) / 2.0);
        }
        double Age(Team t)
        {
            var r = league.ActiveRoster(t.Id).ToList();
            return r.Count == 0 ? 0 : r.Average(p => year - p.BirthYear);
        }
        // Payroll in millions; a player without a contract adds 0.
        double SalM(Team t) => league.ActiveRoster(t.Id).Sum(p => (double)(p.Contract?.Salary ?? 0)) / 1e6;
        string TeamAbbr(int id) => league.Teams.First(t => t.Id == id).Abbr;
        string Streak(int id)
        {
            var g = played.Where(x => x.Involves(id)).OrderBy(x => x.Jornada).ToList();
            if (g.Count == 0) return "—";
            bool won = g[^1].WinnerId == id;
            int n = 0;
            // Walks back from the latest game while the result matches it. For W, L, W, W the
            // result is "G2"; with no games it is "—".
            for (int i = g.Count - 1; i >= 0 && (g[i].WinnerId == id) == won; i--)
                n++;
            return (won ? "G" : "P") + n;
        }
        string Last10(int id)
        {
            var g = played.Where(x => x.Involves(id)).OrderBy(x => x.Jornada).TakeLast(10).ToList();
            // Any game the team did not win counts as a loss.
            return $"{g.Count(x => x.WinnerId == id)}-{g.Count(x => x.WinnerId != id)}";
        }
        // Matches only the same away and home teams in the current game's phase.
        bool Meet(ScheduledGame x) => x.HomeId == h && x.AwayId == a && x.Phase == game.Phase;
        // Gives first initial, period, space and last name, or an empty string for an unknown id.
        string S(int id) => league.Players.TryGetValue(id, out var p) ? p.FirstName[..1] + ". " + p.LastName : "";
    }

    internal static int Rating(double v) { return RatingMath.Display(v); }
    internal static double AvgRating(List<Bat> l, Func<Player, int> f) { return l.Count == 0 ? 0 : l.Average(b => f(b.P)); }
    internal static double FieldingAvg(List<Bat> l)
    {
        // Recovers each batter's Position by reverse lookup of its label in Pos, then excludes DH
        // and pitchers.
        var d = l.Select(b => (b.P, Pos.FirstOrDefault(kv => kv.Value == b.Pos).Key)).Where(x => x.Item2 != Position.DH && x.Item2 != Position.P).ToList();
        return d.Count == 0 ? 0 : d.Average(x => Rating(RatingMath.Clamp(x.Item1.Bat.Defense - PositionInfo.OutOfPositionPenalty(x.Item1.Position, x.Item2))));
    }
    /// <summary>
    /// Shows "W–L · ERA PCL · SO K", with the ERA shown as 0.00 when no outs are recorded.
    /// </summary>
    private static string PitLine(PitchingLine p) => $"{p.W}–{p.L} · {(p.Outs == 0 ? "0.00" : (p.ER * 27.0 / p.Outs).ToString("0.00"))} PCL · {p.SO} K";

    /// <summary>
    /// Display labels used for lineups; FieldingAvg also reverses this map, so each label must stay
    /// unique.
    /// </summary>
    static readonly Dictionary<Position, string> Pos = new()
    {
        [Position.P] = "P", [Position.C] = "C", [Position.B1] = "1B", [Position.B2] = "2B",
        [Position.B3] = "3B", [Position.SS] = "SS", [Position.LF] = "LI", [Position.CF] = "CF",
        [Position.RF] = "RF", [Position.DH] = "BD"
    };

    public sealed record Bat(Player P, string Pos);
    public sealed record Starter(Player P, int Slot, string Line);
    public sealed record Row(string Label, string Unit, double A, double B, int Dec, bool Neutral);
    public sealed record Result(string Away, int AwayRuns, string Home, int HomeRuns, int Innings);
    public sealed record Stand(int Pos, string Abbr, int W, int L, double Gb);
    public sealed record Leader(string Cat, string Name, string Abbr, string Val);
}
