using QualeNix.Models;

namespace QualeNix.History;

public sealed class GameRecordBook
{
    public const int Size = 10;
    public const int LeagueScope = 0;

    /// <summary>
    /// Per scope (0 = league, else a team id), one list per GameStat, indexed by the stat's int
    /// value; each list is kept sorted best-first and holds at most Size entries.
    /// </summary>
    private readonly Dictionary<int, List<GameRecordEntry>[]> _scopes = new();
    /// <summary>
    /// Per scope and stat, how many games have reached the current best value; reset to 1 when a
    /// new best is set.
    /// </summary>
    private readonly Dictionary<int, int[]> _times = new();
    public bool Dirty { get; set; }

    private List<GameRecordEntry> ListOf(int scope, GameStat stat)
    {
        if (!_scopes.TryGetValue(scope, out var arr))
        {
            // Sixteen slots, one per GameStat; a stat whose int value is 16 or more would throw.
            int n = GameStats.Count;
            arr = new List<GameRecordEntry>[n];
            for (int i = 0; i < n; i++) arr[i] = new List<GameRecordEntry>(Size + 1);
            _scopes[scope] = arr;
            _times[scope] = new int[n];
        }
        return arr[(int)stat];
    }

    public IReadOnlyList<GameRecordEntry> Get(int scope, GameStat stat)
    {
        if (!_scopes.TryGetValue(scope, out var arr)) return Array.Empty<GameRecordEntry>();
        var src = arr[(int)stat];
        // Rank is positional (1,1,3…) and recomputed — storing it would mean
        // rewriting all ten rows on every game that changes the record.
        var ranked = new List<GameRecordEntry>(src.Count);
        for (int i = 0; i < src.Count; i++)
        {
            // A tie takes the rank of the row above, so the values 9, 9, 8 are ranked 1, 1, 3.
            int rank = i > 0 && src[i].Value == src[i - 1].Value ? ranked[i - 1].Rank : i + 1;
            ranked.Add(src[i] with { Rank = rank });
        }
        return ranked;
    }

    public int Times(int scope, GameStat stat)
        => _times.TryGetValue(scope, out var a) ? a[(int)stat] : 0;

    public IEnumerable<int> Scopes => _scopes.Keys;

    public void Restore(int scope, GameStat stat, GameRecordEntry e, int times)
    {
        var list = ListOf(scope, stat);
        // The count is taken only from the first restored row of a list, so later calls for the
        // same list don't overwrite it.
        if (list.Count == 0) _times[scope][(int)stat] = times;
        // Rows past Size are dropped, and rows are expected in best-first order because none are
        // sorted here.
        if (list.Count < Size) list.Add(e with { Rank = 0 });   // recomputed by Get
    }

    public void Clear() { _scopes.Clear(); _times.Clear(); Dirty = true; }

    public void Apply(GameResult r)
    {
        ApplySide(r, r.Home, r.Away.TeamId);
        ApplySide(r, r.Away, r.Home.TeamId);

        // --- Single game: team-game stats ---
        bool homeWon = r.Home.Runs > r.Away.Runs;
        // A tie counts as an away win here, but margin is then 0 and no Margin row is offered.
        int winTeam = homeWon ? r.Home.TeamId : r.Away.TeamId;
        int loseTeam = homeWon ? r.Away.TeamId : r.Home.TeamId;
        int margin = Math.Abs(r.Home.Runs - r.Away.Runs);
        TeamOffer(GameStat.TeamRuns, r.Home.Runs, r.Home.TeamId, r.Away.TeamId, r);
        TeamOffer(GameStat.TeamRuns, r.Away.Runs, r.Away.TeamId, r.Home.TeamId, r);
        TeamOffer(GameStat.TeamHits, r.Home.Hits, r.Home.TeamId, r.Away.TeamId, r);
        TeamOffer(GameStat.TeamHits, r.Away.Hits, r.Away.TeamId, r.Home.TeamId, r);
        if (margin > 0) TeamOffer(GameStat.Margin, margin, winTeam, loseTeam, r);
        int tr = r.Home.Runs + r.Away.Runs;
        Offer(LeagueScope, GameStat.Innings, r.Innings, 0, r.Home.TeamId, r.Away.TeamId, r);
        // Innings / CombinedRuns are team-independent — but each scope still needs
        // OWN achievement bookkeeping even when the entry comes out identical, or
        // the first time any club plays 10 innings a whole team record lights up.
        Offer(r.Home.TeamId, GameStat.Innings, r.Innings, 0, r.Home.TeamId, r.Away.TeamId, r);
        Offer(r.Away.TeamId, GameStat.Innings, r.Innings, 0, r.Away.TeamId, r.Home.TeamId, r);
        Offer(LeagueScope, GameStat.CombinedRuns, tr, 0, r.Home.TeamId, r.Away.TeamId, r);
        Offer(r.Home.TeamId, GameStat.CombinedRuns, tr, 0, r.Home.TeamId, r.Away.TeamId, r);
        Offer(r.Away.TeamId, GameStat.CombinedRuns, tr, 0, r.Away.TeamId, r.Home.TeamId, r);
    }

    /// <summary>Offers a team-game stat into both the league board and the club's
    /// own board — league owners want both leaderboards, since a club's record
    /// book without its team records reads as half a record book.</summary>
    private void TeamOffer(GameStat stat, int value, int team, int opp, GameResult r)
    {
        Offer(LeagueScope, stat, value, 0, team, opp, r);
        Offer(team, stat, value, 0, team, opp, r);
    }

    private void ApplySide(GameResult r, BoxTeam side, int opp)
    {
        // Same player can be on the box twice (replaced starter returns for
        // extras, penciled in at TWO spots) — combine all of his stints, or
        // the second line never reaches the records.
        var order = side.Batters;
        for (int i = 0; i < order.Count; i++)
        {
            int pid = order[i].PlayerId;
            bool first = false;
            // Only the first appearance of a player id sums his stints; later appearances are
            // skipped.
            for (int j = 0; j < i && !first; j++) first = order[j].PlayerId == pid;
            if (first) continue;
            var ln = order[i].Line;
            int h = ln.H, hr = ln.HR, rbi = ln.RBI, runs = ln.R, sb = ln.SB, d2 = ln.D2, d3 = ln.D3, tb = ln.TB;
            for (int j = i + 1; j < order.Count; j++)
            {
                if (order[j].PlayerId != pid) continue;
                var x = order[j].Line;
                h += x.H; hr += x.HR; rbi += x.RBI; runs += x.R; sb += x.SB;
                d2 += x.D2; d3 += x.D3; tb += x.TB;
            }
            PlayerOffer(GameStat.H, h, pid, side.TeamId, opp, r);
            PlayerOffer(GameStat.HR, hr, pid, side.TeamId, opp, r);
            PlayerOffer(GameStat.RBI, rbi, pid, side.TeamId, opp, r);
            PlayerOffer(GameStat.R, runs, pid, side.TeamId, opp, r);
            PlayerOffer(GameStat.SB, sb, pid, side.TeamId, opp, r);
            PlayerOffer(GameStat.D2, d2, pid, side.TeamId, opp, r);
            PlayerOffer(GameStat.D3, d3, pid, side.TeamId, opp, r);
            PlayerOffer(GameStat.TB, tb, pid, side.TeamId, opp, r);
        }
        foreach (var p in side.Pitchers)
        {
            PlayerOffer(GameStat.K, p.Line.SO, p.PlayerId, side.TeamId, opp, r);
            PlayerOffer(GameStat.Outs, p.Line.Outs, p.PlayerId, side.TeamId, opp, r);
            // A no-hit bid must reach nine — a seven-inning perfect game is not one.
            if (p.Line.CG > 0 && p.Line.Outs >= 27)
            {
                Offer(LeagueScope, GameStat.FewestHitsCG, p.Line.H, p.PlayerId, side.TeamId, opp, r);
                Offer(side.TeamId, GameStat.FewestHitsCG, p.Line.H, p.PlayerId, side.TeamId, opp, r);
            }
        }
    }

    private void PlayerOffer(GameStat stat, int value, int pid, int team, int opp, GameResult r)
    {
        // A zero line is never a record, so it is skipped, which also keeps zero-hit games off the
        // H board.
        if (value <= 0) return;
        Offer(LeagueScope, stat, value, pid, team, opp, r);
        Offer(team, stat, value, pid, team, opp, r);
    }

    private void Offer(int scope, GameStat stat, int value, int pid, int team, int opp, GameResult r)
    {
        var list = ListOf(scope, stat);
        // Strict comparison: a tie for tenth never dislodges the incumbent, so
        // the answer to "when did X set the Size record" can't shift belatedly.
        bool asc = GameStats.Ascending(stat);
        // Ties with the current best are counted whether or not the entry makes the top Size; a
        // new best restarts the count at 1.
        if (list.Count == 0 || (asc ? value < list[0].Value : value > list[0].Value))
            _times[scope][(int)stat] = 1;
        else if (value == list[0].Value)
            _times[scope][(int)stat]++;
        int pos = list.Count;
        // Strict comparison puts a tied value after the existing equal ones, so a tie for tenth
        // never dislodges the incumbent and earlier holders always rank first.
        for (int i = 0; i < list.Count; i++) if (asc ? value < list[i].Value : value > list[i].Value) { pos = i; break; }
        if (pos >= Size) return;

        // Scores are stored from the entry team's side, so a club's entry reads as its own runs
        // first.
        bool imHome = team == r.Home.TeamId;
        var e = new GameRecordEntry(value, pid, team, opp, r.Season, r.Jornada, r.Phase, r.GameId,
            imHome ? r.Home.Runs : r.Away.Runs, imHome ? r.Away.Runs : r.Home.Runs);
        list.Insert(pos, e);
        if (list.Count > Size) list.RemoveAt(list.Count - 1);
        Dirty = true;
    }
}
