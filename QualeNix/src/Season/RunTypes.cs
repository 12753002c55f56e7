/*
 * Plays a run of days and turns each day's results into board pages: a PlateGame row per result
 * and a PlateDay page that sets aside the user's game and ranks the rest. JornadaRun calls the
 * career's day simulation, counts steps and queues a page for every simulated day, stopping for
 * the All-Star break, the user's game, a phase change or the end of the run. PlateDay.FromCopy
 * rebuilds the previous day's page from stored results once play has moved on. PlayoffSeries holds
 * a best-of-seven's seeds and wins, and the page builder reads it to label venues and show series
 * records.
 */
using System.Collections.Concurrent;
using QualeNix.Models;
using QualeNix.Schedule;

namespace QualeNix.Season;

public static class SeriesExt
{
    public static bool Involves(this PlayoffSeries s, int teamId) => s.HighId == teamId || s.LowId == teamId;
}

/// <summary>The day row and the finished strip: the game, the hits and the line score.</summary>
public sealed class PlateGame
{
    public int GameId;
    public int AwayId, HomeId;
    public string AwayAbbr = "", HomeAbbr = "";
    public int AwayRuns, HomeRuns;
    public string AwayRunsText = "", HomeRunsText = "";
    public string[] AwayLine = Array.Empty<string>(), HomeLine = Array.Empty<string>();
    public int Innings;
    public string? ExtraTag;
    /// <summary>
    /// Mine marks the user's game; Live marks a game id found in the live set passed to Build.
    /// </summary>
    public bool Mine, Live;        // your game / in progress
    /// <summary>
    /// Rank of the game on the finished strip, assigned by PlateDay.Build.
    /// </summary>
    public int Finish;             // for ordering the final strip
    /// <summary>
    /// These and the fields below them up to OppAbbr and Score are filled only for the user's game.
    /// </summary>
    public bool UserHome, UserWon; // your side in your game
    public int UserRuns, OppRuns;  // runs of you and the rival
    public string AwayH = "", AwayE = "", HomeH = "", HomeE = "";
    public GameResult? Box;
    public (string Tag, string Name, string Line)[] Notes = Array.Empty<(string, string, string)>();
    /// <summary>
    /// -1 until the game is found to belong to a playoff series.
    /// </summary>
    public int AwayWins = -1, HomeWins = -1;
    public string AwayWinsText = "", HomeWinsText = "";
    public string Venue = "";
    public string OppAbbr = "", Score = "";
}

/// <summary>One board page: the day, your game highlighted and the rest of the day's games.</summary>
public sealed class PlateDay
{
    public int Jornada;
    public bool Playoff;
    public string Title = "", Short = "";
    public string? Round;
    public PlateGame? Mine;
    public PlateGame[] Rest = Array.Empty<PlateGame>();
    public int Count => Rest.Length + (Mine == null ? 0 : 1);

    /// <summary>
    /// Each game is ranked by innings times 1000 plus both teams' runs and hits, with game id
    /// breaking ties; a 9-inning 5-3 game with 8 and 6 hits sorts at 9022, before any 10-inning
    /// game.
    /// </summary>
    public static PlateDay Build(Career c, IReadOnlyList<GameResult> results, ISet<int>? live = null)
    {
        int me = c.State.UserTeamId;
        var games = new List<PlateGame>(results.Count);
        foreach (var r in results) games.Add(Game(c, r, me, live));
        var ordered = new List<(int Sort, int Gid, PlateGame G)>(games.Count);
        foreach (var g in games)
        {
            // Finds the row's position in games to read the result at the same index in results.
            var r = results[games.IndexOf(g)];
            ordered.Add((r.Innings * 1000 + r.Home.Runs + r.Away.Runs + r.Home.Hits + r.Away.Hits, r.GameId, g));
        }
        ordered.Sort((x, y) => x.Sort != y.Sort ? x.Sort.CompareTo(y.Sort) : x.Gid.CompareTo(y.Gid));
        for (int i = 0; i < ordered.Count; i++) ordered[i].G.Finish = i;
        // The jornada comes from the schedule entry of the first result, then from that result
        // itself, then from the state when there are no results.
        int jornada = results.Count > 0 && results[0] is { } first
            ? c.State.Schedule.FirstOrDefault(x => x.Id == first.GameId) is { } sg ? sg.Jornada : first.Jornada
            : c.State.Jornada;
        bool playoff = results.Count > 0 && results[0].Phase == GamePhase.Playoff;
        var day = new PlateDay
        {
            Jornada = jornada,
            Playoff = playoff,
            Title = playoff ? $"POSTEMPORADA · J{jornada - 90}" : $"JORNADA {jornada}",
            Short = playoff ? $"P{jornada - 90}" : $"J{jornada}",
            Mine = games.FirstOrDefault(g => g.Mine),
            Rest = games.Where(g => !g.Mine).ToArray(),
        };
        if (playoff && results.Count > 0)
        {
            // The round name comes from the series of the user's game, or of the first game if the
            // user did not play that day.
            var sid = c.State.Schedule.FirstOrDefault(x => x.Id == (day.Mine?.GameId ?? results[0].GameId))?.SeriesId;
            day.Round = c.State.Series.FirstOrDefault(s => s.Id == sid)?.RoundName.ToUpperInvariant();
        }
        return day;
    }

    /// <summary>The page of the previous jornada of this season, once play has moved past it; null otherwise.</summary>
    public static PlateDay? FromCopy(Career c, int prevSeason, SeasonPhase prevPhase, int prevJornada, ISet<int> live)
    {
        // Null when the season has changed or the previous phase was the offseason.
        if ((c.State.SeasonNumber != prevSeason || prevPhase == SeasonPhase.Offseason)) return null;
        // Null when phase and jornada have not moved, because that day is still the current one.
        if (c.State.Phase == prevPhase && c.State.Jornada == prevJornada) return null;
        GamePhase ph = prevPhase == SeasonPhase.Regular ? GamePhase.Regular : GamePhase.Playoff;
        var results = new List<GameResult>();
        foreach (var g in c.State.Schedule)
            if (g.Played && g.Phase == ph && g.Jornada == prevJornada && c.GetResult(g.Id) is { } r) results.Add(r);
        return results.Count == 0 ? null : Build(c, results, live);
    }

    static PlateGame Game(Career c, GameResult r, int me, ISet<int>? live)
    {
        var home = c.League.Team(r.Home.TeamId);
        var away = c.League.Team(r.Away.TeamId);
        // At least nine columns, widened for extra innings or a longer line score.
        int innings = Math.Max(9, Math.Max(r.Innings, Math.Max(r.Away.LineScore.Count, r.Home.LineScore.Count)));
        var g = new PlateGame
        {
            GameId = r.GameId,
            AwayId = away.Id, HomeId = home.Id,
            AwayAbbr = away.Abbr, HomeAbbr = home.Abbr,
            AwayRuns = r.Away.Runs, HomeRuns = r.Home.Runs,
            Innings = r.Innings,
            AwayRunsText = r.Away.Runs.ToString(), HomeRunsText = r.Home.Runs.ToString(),
            ExtraTag = r.Innings > 9 ? $"{r.Innings} ENT." : null,
            Mine = r.Home.TeamId == me || r.Away.TeamId == me,
            Live = live != null && live.Contains(r.GameId),
            AwayLine = Line(r.Away.LineScore, innings),
            HomeLine = Line(r.Home.LineScore, innings),
            AwayH = r.Away.Hits.ToString(), AwayE = r.Away.Errors.ToString(),
            HomeH = r.Home.Hits.ToString(), HomeE = r.Home.Errors.ToString(),
        };
        var sched = c.State.Schedule.FirstOrDefault(x => x.Id == r.GameId);
        if (sched?.SeriesId is { } sid && c.State.Series.FirstOrDefault(s => s.Id == sid) is { } s)
        {
            // Series wins are mapped to each side by whether it holds the high or low seed.
            g.AwayWins = away.Id == s.HighId ? s.HighWins : s.LowWins;
            g.HomeWins = home.Id == s.HighId ? s.HighWins : s.LowWins;
            g.AwayWinsText = g.AwayWins.ToString();
            g.HomeWinsText = g.HomeWins.ToString();
            g.Venue = $"ESTADIO {home.Ballpark.ToUpperInvariant()} · {s.RoundName.ToUpperInvariant()} · JUEGO {s.GameIds.IndexOf(r.GameId) + 1}";
        }
        else
        {
            // The game number inside a regular-season series comes from the jornada; with
            // three-game series, jornada 5 gives (4 % 3) + 1 = 2.
            int n = sched != null ? ((sched.Jornada - 1) % ScheduleBuilder.GamesPerSeries) + 1 : 1;
            g.Venue = $"ESTADIO {home.Ballpark.ToUpperInvariant()} · SERIE DE {ScheduleBuilder.GamesPerSeries} · JUEGO {n}";
        }
        // Every other game stops here, so its user fields keep their defaults.
        if (!g.Mine) return g;
        g.UserHome = home.Id == me;
        g.UserRuns = g.UserHome ? r.Home.Runs : r.Away.Runs;
        g.OppRuns = g.UserHome ? r.Away.Runs : r.Home.Runs;
        g.UserWon = g.UserRuns > g.OppRuns;
        g.OppAbbr = g.UserHome ? away.Abbr : home.Abbr;
        g.Score = $"{g.UserRuns}-{g.OppRuns}";
        g.Box = r;
        g.Notes = Notes(c, r, me);
        return g;
    }

    static string[] Line(List<int> runs, int innings)
    {
        var cells = new string[innings];
        // Innings missing from the line score show as "X".
        for (int i = 0; i < innings; i++) cells[i] = i < runs.Count ? runs[i].ToString() : "X";
        return cells;
    }

    static (string Tag, string Name, string Line)[] Notes(Career c, GameResult r, int me)
    {
        var xs = new List<(string Tag, string Name, string Line)>(3);
        if (r.WinPitcherId is { } w && c.League.Players.TryGetValue(w, out var pw))
        {
            // Records are the pitcher's totals for the game's phase, not for this game.
            var x = c.Stats.PitchingFor(w, r.Phase);
            xs.Add(("G", pw.FullName, $"({x.W}-{x.L})"));
        }
        if (r.LossPitcherId is { } l && c.League.Players.TryGetValue(l, out var pl))
        {
            var x = c.Stats.PitchingFor(l, r.Phase);
            xs.Add(("P", pl.FullName, $"({x.W}-{x.L})"));
        }
        // the game HR: the biggest count, the visitor's side first unless you play at home
        BoxBatter? hr = null;
        foreach (var team in r.Home.TeamId == me ? new[] { r.Home, r.Away } : new[] { r.Away, r.Home })
        {
            foreach (var bb in team.Batters) if (bb.Line.HR > 0 && (hr == null || bb.Line.HR > hr.Line.HR)) hr = bb;
            // Once the first team checked has a homer, the other team is never looked at; a strict
            // greater-than keeps the earlier batter on ties.
            if (hr != null) break;
        }
        // A save is shown only when there is no homer note.
        if (hr != null && c.League.Players.TryGetValue(hr.PlayerId, out var ph))
            xs.Add(("HR", ph.FullName, $"({c.Stats.BattingFor(hr.PlayerId, r.Phase).HR})"));
        else if (r.SavePitcherId is { } sv && c.League.Players.TryGetValue(sv, out var psv))
        {
            var x = c.Stats.PitchingFor(sv, r.Phase);
            xs.Add(("SV", psv.FullName, $"({x.SV})"));
        }
        return xs.ToArray();
    }
}

/// <summary>The JORNADAS: plays day by day until your game, the All-Star break or the end of the run.</summary>
public sealed class JornadaRun
{
    readonly Career _c;
    readonly Func<bool>? _done;

    /// <summary>
    /// Total is how many days the run expects: in the regular season the request capped by the days
    /// left, elsewhere 1 for a single-day request and null otherwise.
    /// </summary>
    public JornadaRun(Career c, int jornadas, Func<bool>? done = null)
    {
        _c = c; _done = done; Jornadas = jornadas;
        Phase = c.State.Phase;
        // stops at the Juego de Estrellas
        if (Phase == SeasonPhase.Regular)
        {
            int j = Math.Min(jornadas, c.RegularJornadasLeft);
            int at = c.State.Jornada;
            // Trims only when the All-Star game is enabled, the career is offline, no All-Star
            // game is pending, and the run would pass AfterJornada from on or before it; at 40
            // with AfterJornada 45 and 10 asked for, the run becomes 6 days, 40 to 45.
            if (c.AllStarEnabled && !c.State.Online && c.CurrentAllStar == null && at <= AllStar.AfterJornada && at + j - 1 > AllStar.AfterJornada)
            {
                Requested = j;
                j = AllStar.AfterJornada - at + 1;
                StopsAtAllStar = true;
            }
            Total = j;
        }
        else if (jornadas == 1) Total = 1;
    }

    public int Jornadas { get; }
    public SeasonPhase Phase { get; }
    public int? Total { get; }
    /// <summary>True if the quantity had to be trimmed to stop at the All-Star game.</summary>
    public bool StopsAtAllStar { get; }
    /// <summary>How many jornadas were asked for, if the All-Star break cut the run short.</summary>
    public int Requested { get; }
    /// <summary>
    /// Days simulated so far; Work stops once it reaches Jornadas, while Total is used only for
    /// reporting.
    /// </summary>
    public int Steps { get; private set; }
    public bool SimAll { get; set; }
    public ScheduledGame? StopGame { get; private set; }

    /// <summary>Sims days until the run ends, the All-Star break comes or your game is up.</summary>
    public RunStop Work(bool simFirst)
    {
        StopGame = null;
        if (simFirst) SimOne();
        while (true)
        {
            // The All-Star break is checked before the step count, so it is reported even on the
            // last requested day.
            if (_c.AllStarBreak) return RunStop.AllStar;
            if (Steps >= Jornadas || _c.State.Phase != Phase || (_done?.Invoke() ?? false))
                return RunStop.Done;
            var g = _c.UserGameToday();
            // The user's game stops the run before that day is played unless SimAll is set;
            // StopGame holds it for the caller.
            if (g != null && !SimAll) { StopGame = g; return RunStop.UserGame; }
            SimOne();
        }
    }

    void SimOne()
    {
        // skipped days also go to the sheet
        var r = _c.SimJornada();
        Steps++;
        // Days with no results add no page.
        if (r.Count > 0) Days.Enqueue(PlateDay.Build(_c, r));
    }

    /// <summary>
    /// ConcurrentQueue lets another thread dequeue pages while Work is adding them.
    /// </summary>
    public ConcurrentQueue<PlateDay> Days { get; } = new();
}

public sealed class PlayoffSeries
{
    public int Id { get; set; }
    public int Round { get; set; }
    public Zone? Zone { get; set; }
    public int HighId { get; set; }
    public int LowId { get; set; }
    public int HighSeed { get; set; }
    public int LowSeed { get; set; }
    public int HighWins { get; set; }
    public int LowWins { get; set; }
    public int? WinnerId { get; set; }

    public const int WinsNeeded = 4;         // best of seven
    public int GamesPlayed => HighWins + LowWins;
    public bool Done => WinnerId != null;
    /// <summary>
    /// Null until a winner is set.
    /// </summary>
    public int? LoserId => WinnerId == null ? null : (WinnerId == HighId ? LowId : HighId);

    /// <summary>Home and road order of the next play: 2-3-2.</summary>
    public (int HomeId, int AwayId) NextGameTeams()
        => (GamesPlayed + 1) switch { 1 or 2 or 6 or 7 => (HighId, LowId), _ => (LowId, HighId) };

    public string RoundName => Round switch
    {
        1 => $"Semifinal {(Zone == Models.Zone.Occidental ? "Occidental" : "Oriental")}",
        2 => $"Final {(Zone == Models.Zone.Occidental ? "Occidental" : "Oriental")}",
        _ => "Final Nacional",
    };

    /// <summary>
    /// PlateDay numbers a playoff game by its position in this list plus one.
    /// </summary>
    public List<int> GameIds { get; set; } = new();      // schedule ids of the played games
}
