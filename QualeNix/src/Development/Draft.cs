using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Util;

namespace QualeNix.Development;

/// <summary>
/// Draft de novatos. El orden va de la peor clasificación a la mejor y se repite en cada una
/// de las tres rondas. Cada equipo aporta cuatro aspirantes al listado. Cada humano conoce
/// mejor a los nacidos en su provincia que a los de fuera, según su cuerpo técnico. Los
/// equipos de la CPU eligen por potencial, nivel, necesidades y región.
/// </summary>
public static class Draft
{
    public const int Rounds = 3;

    /// <summary>Aspirantes que aporta cada equipo al listado.</summary>
    public const int PerProvince = 4;

    /// <summary>Conocimiento de los aspirantes de tu provincia.</summary>
    public const double KnowledgeHome = 0.6;

    /// <summary>Conocimiento de los aspirantes de fuera.</summary>
    public const double KnowledgeAway = 0.2;

    // ---------------------------------------------------------------- orden

    /// <summary>
    /// El orden, de la peor clasificación a la mejor. Los empatados a porcentaje se ordenan por
    /// su balance en los partidos de temporada regular entre ellos (el peor primero), después
    /// por diferencia y después por id descendente. La lista se repite una vez por ronda.
    /// </summary>
    public static List<int> BuildOrder(League league, IReadOnlyCollection<ScheduledGame> schedule)
    {
        List<StandingRow> rows = Standings.Compute(league, schedule);
        // Only played regular-season games count toward head-to-head; playoff games are left out.
        List<ScheduledGame> played = schedule.Where(g => g.Played && g.Phase == GamePhase.Regular).ToList();
        double Strength(StandingRow row, HashSet<int> opponents)
        {
            int wins = 0, losses = 0;
            foreach (ScheduledGame g in played)
            {
                if (!g.Involves(row.Team.Id)) continue;
                int other = g.HomeId == row.Team.Id ? g.AwayId : g.HomeId;
                if (!opponents.Contains(other)) continue;
                if (g.WinnerId == row.Team.Id) wins++; else losses++;
            }
            // A win counts only when WinnerId is this team; any other result of a played game, a
            // tie included, counts as a loss.
            return wins + losses == 0 ? .5 : (double)wins / (wins + losses);
        }

        List<int> order = new();
        // Rounding the percentage to six places keeps tiny floating-point differences from
        // splitting teams that are really tied.
        foreach (var group in rows.GroupBy(r => Math.Round(r.Pct, 6)).OrderBy(g => g.Key))
        {
            List<StandingRow> tied = group.ToList();
            HashSet<int> ids = tied.Select(m => m.Team.Id).ToHashSet();
            // Strength gets the other tied teams only, so the head-to-head record counts games
            // inside the tie. A team with no such games gets .5 and sits between winning and
            // losing records.
            order.AddRange(tied
                .OrderBy(row => Strength(row, ids.Where(i => i != row.Team.Id).ToHashSet()))
                .ThenBy(m => m.Diff).ThenByDescending(m => m.Team.Id)
                .Select(m => m.Team.Id));
        }

        // The same order is copied once per round, so the worst team picks first in every round
        // with no snake reversal.
        List<int> all = new(order.Count * Rounds);
        for (int r = 0; r < Rounds; r++) all.AddRange(order);
        return all;
    }

    /// <summary>El listado para un solo humano: el conocimiento se guarda en el propio jugador.</summary>
    public static List<Player> BuildPool(League league, int year, PlayerGenerator gen, int userTeamId)
        => BuildPool(league, year, gen, [userTeamId], (p, _, k) => p.Knowledge = k);

    /// <summary>
    /// Genera los aspirantes de cada equipo sin equipo y en el listado del draft. Para cada
    /// humano se anota lo que conoce de cada uno: más si nació en su provincia, menos si no.
    /// </summary>
    public static List<Player> BuildPool(League league, int year, PlayerGenerator gen,
        IReadOnlyList<int> humans, Action<Player, int, double> know)
    {
        // Home is the team abbreviation, compared against each prospect's BirthProvince, so both
        // must use the same codes.
        List<(int team, string home)> homes = humans.Select(h => (team: h, home: league.Team(h).Abbr)).ToList();
        List<Player> result = new();
        foreach (Team team in league.Teams)
            for (int i = 0; i < PerProvince; i++)
            {
                Player p = gen.Prospect(team, year);
                // TeamId 0 and DraftPool status are what Available filters on; a prospect leaves
                // the pool only through this status.
                p.TeamId = 0;
                p.Status = PlayerStatus.DraftPool;
                foreach (var (h, home) in homes)
                    know(p, h, p.BirthProvince == home ? Staff.StaffEffects.PoolKnowledgeHome(league, h) : Staff.StaffEffects.PoolKnowledgeAway(league, h));
                p.Face = FacePool.YoungFor(p.Id);
                // Prospects go into league.Players before anyone picks, so the league keeps them
                // even if they are never chosen.
                league.Players[p.Id] = p;
                result.Add(p);
            }
        return result;
    }

    /// <summary>Los aspirantes del listado que siguen sin elegir.</summary>
    public static IEnumerable<Player> Available(League league, DraftState draft)
        => draft.Pool.Select(id => league.Players.GetValueOrDefault(id))
            .OfType<Player>()
            .Where(p => p.Status == PlayerStatus.DraftPool);

    // ---------------------------------------------------------------- elección

    /// <summary>
    /// La elección de un equipo de la CPU: la puntuación base, más si cubre una necesidad y un
    /// poco más si prefiere la región del equipo, con algo de azar.
    /// </summary>
    public static Player? AiChoice(League league, Team team, IEnumerable<Player> available, int year, Rng rng)
    {
        Func<Player, bool> needs = NeedsOf(league, team, year);
        Region home = LeagueData.RegionOf(team.Abbr);
        Player? best = null;
        double bestScore = double.MinValue;
        foreach (Player p in available)
        {
            double score = BaseScore(p);
            // A filled need adds 4, worth a few points of base score, and the Gaussian noise with
            // sigma 2 can still override it.
            if (needs(p)) score += 4;
            if (p.PreferredRegion == home) score += 1;
            score += rng.Gaussian(0, 2.0);
            // Strictly greater keeps the first of equal scores; with nothing available the result
            // is null.
            if (score > bestScore) { bestScore = score; best = p; }
        }
        return best;
    }

    /// <summary>Mezcla de lo que puede llegar a ser y de lo que es ya.</summary>
    public static double BaseScore(Player p) => p.Potential * .7 + p.Overall * .3;

    /// <summary>
    /// Lo que pide. Pitchers, si tiene menos de seis en la plantilla sub-23; bateadores, los de
    /// las posiciones sub-23 que le falten.
    /// </summary>
    public static Func<Player, bool> NeedsOf(League league, Team team, int year)
    {
        List<Player> squad = RosterAI.Sub23Squad(league, team.Id, year).ToList();
        int pitchers = squad.Count(p => p.IsPitcher), wantPitchers = 6;
        // Sub23Hitters may repeat a position, so grouping counts how many of each are wanted; a
        // position is missing while the squad has fewer.
        HashSet<Position> missing = PlayerGenerator.Sub23Hitters.GroupBy(x => x)
            .Where(g => squad.Count(p => p.Position == g.Key) < g.Count())
            .Select(g => g.Key).ToHashSet();
        return p => p.IsPitcher ? pitchers < wantPitchers : missing.Contains(p.Position);
    }

    /// <summary>Aplica un pick: el jugador entra en el equipo y deja de ser libre.</summary>
    public static DraftPick Apply(DraftState draft, Player p, int teamId)
    {
        // draft.Next is zero-based; the stored pick number is one-based.
        int number = draft.Next;
        p.TeamId = teamId;
        p.Status = PlayerStatus.Cantera;
        // A drafted player joins the cantera with an empty contract: no salary and no years.
        p.Contract = new Contract { Salary = 0, Years = 0 };
        p.Benched = 0;
        // Overall pick index to round: with 12 teams the order holds 36 entries, so picks 0-11 are
        // round 1 and 12-23 round 2. An empty order divides by zero.
        int round = number / (draft.Order.Count / Rounds) + 1;
        DraftPick pick = new(round, number + 1, teamId, p.Id);
        draft.Picks.Add(pick);
        return pick;
    }
}
