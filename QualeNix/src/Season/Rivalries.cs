/*
 * Tracks a 0-100 heat score for each pair of teams in the career state and turns it into a level
 * that scales trade asks, morale swings and game pressure. Regular-season games, playoff series
 * and draft picks each call Add, which clamps the score, bumps a history counter and announces a
 * rise in level to human teams. SeasonEnd must run once per season: any pair not fed that season
 * loses heat, and a cold pair unfed for several seasons is deleted. A pair is stored under one
 * order-independent key, so (a, b) and (b, a) share one record.
 */
using QualeNix.Development;
using QualeNix.Models;

namespace QualeNix.Season;

/// <summary>Heat from 0-100 per team pair: grows with shared history, decays when it is not fed.</summary>
public sealed class RivalryPair
{
    public int A { get; set; }
    public int B { get; set; }
    public double Score { get; set; }
    public int CloseGames { get; set; }
    public int PlayoffMeetings { get; set; }
    public int DraftSteals { get; set; }
    public int Blowouts { get; set; }
    public int Sweeps { get; set; }
    public int FedSeason { get; set; }   // last season with a gain (decay)
}

public static class Rivalries
{
    /// <summary>
    /// Score deltas per event; the negative ones cool a pair. Decay also sets the Tensa threshold,
    /// so one unfed season drops a pair by a whole band.
    /// </summary>
    public const double Close     = 2;
    public const double Meeting   = 12;
    public const double LongSeries = 8;
    public const double Steal     = 5;
    public const double Blowout   = -2;
    public const double Sweep     = -10;
    public const double Decay     = 25;
    public const int BlowoutMargin = 7;

    /// <summary>
    /// Puts the smaller id first, so (7, 3) and (3, 7) both give "3-7".
    /// </summary>
    public static string Key(int a, int b) => a < b ? $"{a}-{b}" : $"{b}-{a}";

    public static RivalryPair? Find(CareerState s, int a, int b)
        => s.Rivalries.GetValueOrDefault(Key(a, b));

    /// <summary>
    /// Creates the record on first use, storing A as the smaller id to match the key.
    /// </summary>
    static RivalryPair Get(CareerState s, int a, int b)
    {
        var key = Key(a, b);
        if (!s.Rivalries.TryGetValue(key, out var r))
            s.Rivalries[key] = r = new RivalryPair { A = Math.Min(a, b), B = Math.Max(a, b) };
        return r;
    }

    /// <summary>
    /// Bands: 0-24.99 Cordial, 25-49.99 Tensa, 50-74.99 Encendida, 75-100 Clásico.
    /// </summary>
    public static RivalryLevel LevelOf(double score) => score switch
    {
        >= 75 => RivalryLevel.Clasico,
        >= 50 => RivalryLevel.Encendida,
        >= Decay => RivalryLevel.Tensa,
        _ => RivalryLevel.Cordial,
    };

    /// <summary>
    /// A pair with no record counts as Cordial.
    /// </summary>
    public static RivalryLevel Level(CareerState s, int a, int b)
        => Find(s, a, b) is { } r ? LevelOf(r.Score) : RivalryLevel.Cordial;

    public static string Word(RivalryLevel l) => l switch
    {
        RivalryLevel.Clasico => "Clásico",
        RivalryLevel.Encendida => "Encendida",
        RivalryLevel.Tensa => "Tensa",
        _ => "Cordial",
    };

    /// <summary>Deal factor: the rival's GM insists on more.</summary>
    public static double TradeFactor(RivalryLevel l) => l switch
    {
        RivalryLevel.Tensa => 0.9,
        RivalryLevel.Encendida => 0.75,
        _ => 1.0,
    };

    /// <summary>Factor over the losses/wins morale moves.</summary>
    public static double MoraleFactor(RivalryLevel l) => l switch
    {
        RivalryLevel.Tensa => 1.25,
        RivalryLevel.Encendida => 1.5,
        RivalryLevel.Clasico => 2.0,
        _ => 1.0,
    };

    /// <summary>Games that become "big" for both (pressure).</summary>
    public static bool Pressure(RivalryLevel l) => l >= RivalryLevel.Encendida;

    /// <summary>
    /// A team paired with itself is ignored. The counter runs even when the clamp absorbs the
    /// delta, so the history keeps growing at 100 or at 0.
    /// </summary>
    static void Add(Career c, int a, int b, double delta, Action<RivalryPair> count)
    {
        if (a == b) return;
        var r = Get(c.State, a, b);
        var before = LevelOf(r.Score);
        r.Score = Math.Clamp(r.Score + delta, 0, 100);
        count(r);
        // Only gains mark the pair as fed; a blowout or sweep does not stop decay.
        if (delta > 0) r.FedSeason = c.State.SeasonNumber;
        var after = LevelOf(r.Score);
        // News goes out only when the level rises; drops stay silent.
        if (after <= before) return;
        // Each human side of the pair gets its own item, naming the other team as the rival.
        foreach (var id in new[] { a, b }.Where(c.IsHuman))
        {
            var opp = c.League.Team(a == id ? b : a);
            var abbr = c.League.Team(id).Abbr;
            var msg = after == RivalryLevel.Tensa
                ? $"Nace una rivalidad: {abbr}–{opp.Abbr}"
                : $"{abbr}–{opp.Abbr}: ahora es {(after == RivalryLevel.Clasico ? "un Clásico" : "Encendida")}";
            c.AddNews(msg, $"La rivalidad con {opp.Province} sube a {Word(after)}. {Effect(after)}",
                "LIGA", teamId: id);
        }
    }

    static string Effect(RivalryLevel l) => l switch
    {
        RivalryLevel.Tensa => "Los resultados contra ellos pesan más en la moral, y su GM negocia más duro.",
        RivalryLevel.Encendida => "Cada juego contra ellos es de presión (entra la Sangre fría), y su GM negocia mucho más duro.",
        RivalryLevel.Clasico => "Es un clásico: presión en cada juego, la moral se juega doble y no hay cambios entre los dos equipos.",
        _ => "",
    };

    public static void OnGame(Career c, ScheduledGame g)
    {
        // Only played regular-season games count; playoff games are counted once per series in
        // OnSeries.
        if (g.Phase != GamePhase.Regular || !g.Played) return;
        var margin = Math.Abs(g.HomeRuns - g.AwayRuns);
        // A one-run game or any game past nine innings adds heat; a margin of seven or more cools
        // it; anything between has no effect.
        if (margin <= 1 || g.Innings > 9) Add(c, g.HomeId, g.AwayId, Close, r => r.CloseGames++);
        else if (margin >= BlowoutMargin) Add(c, g.HomeId, g.AwayId, Blowout, r => r.Blowouts++);
    }

    public static void OnSeries(Career c, PlayoffSeries s)
    {
        var games = s.HighWins + s.LowWins;
        // A series of six or more games adds 12 + 8 = 20.
        Add(c, s.HighId, s.LowId, Meeting + (games >= 6 ? LongSeries : 0), r => r.PlayoffMeetings++);
        // A sweep also subtracts 10, so a 4-0 series nets +2 and still counts as a playoff
        // meeting.
        if (Math.Min(s.HighWins, s.LowWins) == 0) Add(c, s.HighId, s.LowId, Sweep, r => r.Sweeps++);
    }

    /// <summary>Player `p` is picked for `teamId`: steal if one of the next 3 picks, a team that needed him, had him in its top 3.</summary>
    public static void OnDraftPick(Career c, DraftState d, Player p, int teamId)
    {
        var L = c.League;
        var avail = Draft.Available(L, d).ToList();
        // Checks at most the three picks after the current one, stopping early at the end of the
        // order.
        for (int step = d.Next + 1; step < Math.Min(d.Order.Count, d.Next + 4); step++)
        {
            int rival = d.Order[step];
            if (rival == teamId) continue;
            var need = Draft.NeedsOf(L, L.Team(rival), d.Year);
            if (!need(p)) continue;
            // The player must be among the rival's three best available by base score, with 4
            // added for each player the rival needs.
            if (!avail.OrderByDescending(x => Draft.BaseScore(x) + (need(x) ? 4 : 0)).Take(3).Contains(p))
                continue;
            Add(c, teamId, rival, Steal, r => r.DraftSteals++);
            // Only the first matching rival is credited, so one pick gives at most one steal.
            return;
        }
    }

    /// <summary>End of season: what happened fed it; what didn't decays. Zeroed and unfed for long → gone.</summary>
    public static void SeasonEnd(Career c)
    {
        // A pair fed this season keeps its score; any other pair loses 25, floored at 0.
        foreach (var r in c.State.Rivalries.Values)
            if (r.FedSeason < c.State.SeasonNumber) r.Score = Math.Max(0, r.Score - Decay);
        // The list is copied with ToList before removal so the dictionary is not changed while
        // being read.
        foreach (var key in c.State.Rivalries.Where(kv => kv.Value.Score <= 0
                                                          && kv.Value.FedSeason < c.State.SeasonNumber - 3)
                                             .Select(kv => kv.Key).ToList())
            c.State.Rivalries.Remove(key);
    }

    /// <summary>The record behind the heat. Empty when there is no history.</summary>
    public static string Reasons(RivalryPair r)
    {
        var xs = new List<string>();
        if (r.PlayoffMeetings > 0) xs.Add($"{r.PlayoffMeetings} cruce{(r.PlayoffMeetings == 1 ? "" : "s")} de playoff");
        if (r.CloseGames > 0) xs.Add($"{r.CloseGames} juego{(r.CloseGames == 1 ? "" : "s")} por 1 carrera o en extras");
        if (r.DraftSteals > 0) xs.Add($"{r.DraftSteals} robo{(r.DraftSteals == 1 ? "" : "s")} en el draft");
        if (r.Sweeps > 0) xs.Add($"{r.Sweeps} barrida{(r.Sweeps == 1 ? "" : "s")}");
        if (r.Blowouts > 0) xs.Add($"{r.Blowouts} paliza{(r.Blowouts == 1 ? "" : "s")}");
        return string.Join(" · ", xs);
    }

    public static void DebugSeed(Career c)
    {
        int me = c.State.UserTeamId;
        var others = c.League.Teams.Where(t => t.Id != me).ToList();
        var seeds = new (double score, int close, int play, int steal)[] { (82, 14, 3, 1), (60, 11, 1, 0), (35, 9, 0, 1) };
        for (int i = 0; i < seeds.Length && i < others.Count; i++)
        {
            // Uses the team at index 3, 7, 11 of the others when there are enough teams, otherwise
            // index i.
            var r = Get(c.State, me, others[i * 4 + 3 < others.Count ? i * 4 + 3 : i].Id);
            (r.Score, r.CloseGames, r.PlayoffMeetings, r.DraftSteals, r.FedSeason) =
                (seeds[i].score, seeds[i].close, seeds[i].play, seeds[i].steal, c.State.SeasonNumber);
        }
        var a = others[0].Id; var b = others[1].Id;
        var r2 = Get(c.State, a, b);
        (r2.Score, r2.CloseGames, r2.PlayoffMeetings, r2.FedSeason) = (55, 12, 2, c.State.SeasonNumber);
    }
}
