using QualeNix.Models;
using QualeNix.Trade;
using QualeNix.Util;

namespace QualeNix.Development;

/// <summary>
/// Economía del roster: nómina, meta de nómina, renovaciones y agentes libres.
///
/// Cada club tiene su meta de nómina (entre S74 y S90), que nace de su fuerza. En los clubes IA
/// esa meta limita lo que gastan además del presupuesto.
/// </summary>
public static class Market
{
    /// <summary>Dónde quedan los jugadores al vencer su contrato y nadie los renueva.</summary>
    public const int FreeAgentTeam = 0;

    /// <summary>Nómina de un equipo: suma de los salarios de sus jugadores vigentes.</summary>
    public static int Payroll(League league, int teamId) =>
        league.Players.Values
            .Where(p => p.TeamId == teamId && p.Status is PlayerStatus.Active or PlayerStatus.Cantera)
            .Sum(p => p.Contract.Salary);

    /// <summary>La meta interna de los dueños: sube con la fuerza del club.</summary>
    public static int PayrollTarget(Team team)
    {
        // Strength 38 maps to 74 and each 32 points above adds 16, so strength 70 gives 90; below
        // 38 the value falls under 74 until the clamp lifts it.
        var target = 74.0 + (team.Strength - 38) / 32.0 * 16.0;
        // The clamp keeps the target between 74 and 90, and rounding to tenths then times 100,000
        // gives whole steps of 100,000; a target of 81.26 becomes 8,100,000.
        return (int)Math.Round(Math.Clamp(target, 74, 72 + 18) * 10) * 100_000;
    }

    /// <summary>Hasta dónde deja gastar al club: el presupuesto al usuario y, a los IA, además
    /// su meta interna.</summary>
    public static int Ceiling(Team team, int userTeamId) =>
        Ceiling(team, team.Id == userTeamId);

    /// <summary>
    /// Human clubs answer only to their budget; AI clubs take the lower of budget and owners'
    /// target, so a rich but weak AI club still spends little.
    /// </summary>
    public static int Ceiling(Team team, bool human) =>
        human ? team.Budget : Math.Min(team.Budget, PayrollTarget(team));

    /// <summary>
    /// Room is never negative: a payroll over budget reports zero rather than a deficit.
    /// </summary>
    public static int CapRoom(League league, Team team) =>
        Math.Max(0, team.Budget - Payroll(league, team.Id));

    /// <summary>
    /// Both salary and years must be positive; the zeroed contract given to free agents and idle
    /// academy kids counts as none.
    /// </summary>
    public static bool HasContract(Player p) => p.Contract.Salary > 0 && p.Contract.Years > 0;

    public static IEnumerable<Player> FreeAgents(League league) =>
        league.Players.Values.Where(p => p.Status == PlayerStatus.FreeAgent);

    /// <summary>
    /// ¿Quiere renovar? Con la moral baja, no; si no, pesan su personalidad y el arraigo en la
    /// región del club.
    /// </summary>
    public static bool WillingToRenew(Player p, Team team, Rng rng)
    {
        // Morale under 40 refuses regardless of personality or regional roots.
        if (p.Morale < 40) return false;                       // desgastado: se busca la vida
        var roots = QualeNix.Generation.LeagueData.RegionOf(team.Abbr) == p.PreferredRegion;
        // Only a Profesional ignores regional roots; an Estrella also needs morale of at least 55
        // even when local.
        return p.Personality switch
        {
            Personality.Profesional => rng.Chance(0.5),
            Personality.Bonchero    => roots || rng.Chance(0.7),
            Personality.Estrella    => p.Morale >= 55 && (roots || rng.Chance(0.5)),
            _                       => roots || rng.Chance(0.6)
        };
    }

    public static MarketReport RunContracts(League league, int year, Rng rng, int userTeamId) =>
        RunContracts(league, year, rng, t => t == userTeamId);

    /// <summary>
    /// Fuera de temporada: bajan los contratos un año y se resuelven los vencimientos. Los
    /// clubes de <paramref name="isHuman"/> quedan en el informe (renovados o salidos); los IA
    /// renuevan a sus mejores según su tope o los sueltan. Los jóvenes de cantera de 24 o más
    /// sin contrato pasan a agentes libres.
    /// </summary>
    public static MarketReport RunContracts(League league, int year, Rng rng, Func<int, bool> isHuman)
    {
        var report = new MarketReport();

        foreach (var team in league.Teams)
        {
            var roster = league.ActiveRoster(team.Id).ToList();
            // Keepers are fixed once per club from the roster before any renewal, so departures
            // during the loop do not promote lower-rated players.
            var keepers = roster.OrderByDescending(p => p.Overall).Take(25).Select(p => p.Id).ToHashSet();

            // Jóvenes de cantera vencidos que el equipo no renovó: directos a agentes libres.
            foreach (var kid in league.Cantera(team.Id).Where(HasContract).ToList())
            {
                // Academy contracts run down here apart from the active roster, with the same
                // one-year step.
                kid.Contract.Years--;
                if (kid.Contract.Years > 0) continue;
                // An expired kid under 24 stays with the club with a zeroed contract; HasContract
                // then skips him in later off-seasons until he signs again.
                if (kid.Age(year) < Generation.LeagueGenerator.Sub23AgeOut)                       // todavía en edad de formación
                {
                    kid.Contract = new Contract { Salary = 0, Years = 0 };
                    continue;
                }
                if (isHuman(team.Id)) { report.Departed.Add(kid); report.TeamOf[kid.Id] = team.Id; }
                ToFreeAgency(league, team, kid, QualeNix.History.PlayerEventKind.FreeAgent);
            }

            foreach (var p in roster)
            {
                // Every active player loses a year; only those reaching zero or less are resolved
                // this off-season.
                p.Contract.Years--;
                if (p.Contract.Years > 0) continue;

                var human = isHuman(team.Id);
                // Human clubs treat every expiring player as a keeper; AI clubs keep only their
                // top 25 by Overall aged 35 or less.
                var keeper = human || (keepers.Contains(p.Id) && p.Age(year) <= 35);
                var asking = Generation.PlayerTraits.Asking(p, year, Generation.LeagueData.RegionOf(team.Abbr));
                // Cabe en el tope, o no pide más de lo que ya cobra.
                var affordable = Payroll(league, team.Id) - p.Contract.Salary + asking <= Ceiling(team, human)
                                 || asking <= p.Contract.Salary;
                // WillingToRenew comes last and draws from the RNG only when the club would keep
                // and can pay, so the random sequence depends on the checks before it.
                if (keeper && affordable && WillingToRenew(p, team, rng))
                {
                    // The current promise is read before NewContract replaces the contract, so it
                    // carries into the renewal.
                    var promised = p.Contract.Promise;
                    Generation.PlayerTraits.NewContract(p, team, year, rng, promised);
                    league.History?.Log(QualeNix.History.PlayerEventKind.Renewed, p, team.Id, 0, p.Contract.Years,
                        $"Renueva con {team.Abbr}: {Util.PlayerText.Cup(p.Contract.Salary)} por {p.Contract.Years} temporada{(p.Contract.Years == 1 ? "" : "s")}");

                    if (human) { report.Renewed.Add(p); report.TeamOf[p.Id] = team.Id; }
                }
                else
                {
                    if (human) { report.Departed.Add(p); report.TeamOf[p.Id] = team.Id; }
                    ToFreeAgency(league, team, p, QualeNix.History.PlayerEventKind.FreeAgent);
                }
            }
        }
        return report;
    }

    /// <summary>El jugador deja el equipo y va a la piscina de agentes libres.
    /// <paramref name="kind"/> distingue al que se suelta del que sale como agente libre.</summary>
    public static void ToFreeAgency(League league, Team team, Player p,
        QualeNix.History.PlayerEventKind kind = QualeNix.History.PlayerEventKind.FreeAgent)
    {
        // The log is written before the team id is cleared, so it still records the team the
        // player left.
        league.History?.Log(kind, p, team.Id, 0, 0,
            kind == QualeNix.History.PlayerEventKind.Released ? "Liberado por " + team.Abbr : "Sale de " + team.Abbr + " como agente libre");
        p.Status = PlayerStatus.FreeAgent;
        p.TeamId = FreeAgentTeam;
        p.Contract = new Contract { Salary = 0, Years = 0 };
        // Fuera de la alineación, la rotación y el cierre fijados a mano.
        team.LineupOverride?.RemoveAll(s => s.PlayerId == p.Id);
        team.RotationOverride?.Remove(p.Id);
        if (team.CloserOverride == p.Id) team.CloserOverride = null;
    }

    /// <summary>Suelta al jugador: va a agentes libres.</summary>
    public static void Release(League league, Team team, Player p) =>
        ToFreeAgency(league, team, p, QualeNix.History.PlayerEventKind.Released);

    private static double Utility(Player p, Team team, int salary)
    {
        // A Profesional gets no home-region bonus; everyone else values a home-region offer 25%
        // higher, so 1,000,000 weighs like 1,250,000.
        var local = p.Personality != Personality.Profesional
                    && QualeNix.Generation.LeagueData.RegionOf(team.Abbr) == p.PreferredRegion;
        return salary * (local ? 1.25 : 1.0);
    }

    private static bool Needs(League league, Team team, Player p)
    {
        var roster = league.ActiveRoster(team.Id).ToList();
        // A full roster of 25 rules out any signing, whatever the position.
        if (roster.Count >= RosterAI.RosterMax) return false;
        var pitchers = roster.Count(x => x.IsPitcher);
        var catchers = roster.Count(x => x.Position == Position.C);
        if (p.IsPitcher) return pitchers < 12;
        if (p.Position == Position.C) return catchers < 3;
        // Non-pitchers, catchers included, are capped at 13 in total.
        return roster.Count - pitchers < 13;
    }

    public static List<(Player Player, Team Team)> AiSignings(League league, int year, Rng rng,
        int userTeamId, MarketReport? report = null) =>
        AiSignings(league, year, rng, t => t == userTeamId, report);

    /// <summary>
    /// Los agentes libres, del mejor al peor, firman con el club IA que más les conviene entre
    /// los que los necesitan y les caben en su meta de nómina.
    /// </summary>
    public static List<(Player Player, Team Team)> AiSignings(League league, int year, Rng rng,
        Func<int, bool> isHuman, MarketReport? report = null)
    {
        var signed = new List<(Player, Team)>();
        // Only AI clubs under 25 players are considered; a club leaves the list once it fills up.
        var open = league.Teams.Where(t => !isHuman(t.Id) && league.ActiveRoster(t.Id).Count() < RosterAI.RosterMax).ToList();

        // The pool is copied to a list first because signing changes each player's status while
        // the loop runs.
        foreach (var p in FreeAgents(league).OrderByDescending(p => p.Overall).ToList())
        {
            if (open.Count == 0) break;
            // Best utility starts at zero, so a club offering a salary of zero is never chosen.
            Team? best = null; double bestUtility = 0;
            foreach (var team in open)
            {
                if (isHuman(team.Id) || !Needs(league, team, p)) continue;
                var salary = Generation.PlayerTraits.Asking(p, year, Generation.LeagueData.RegionOf(team.Abbr));
                // AI signings are checked against the owners' target, not the budget, so an AI
                // club may sit below its budget and still be unable to sign.
                if (Payroll(league, team.Id) + salary > PayrollTarget(team)) continue;
                // A random factor of 0.95 to 1.05 breaks near ties between clubs making similar
                // offers.
                var utility = Utility(p, team, salary) * (0.95 + rng.NextDouble() * 0.1);
                if (utility > bestUtility) { best = team; bestUtility = utility; }
            }
            // A player no club needs or can afford stays a free agent.
            if (best is null) continue;
            Join(league, p, best, year, rng);
            if (league.ActiveRoster(best.Id).Count() >= RosterAI.RosterMax) open.Remove(best);
            signed.Add((p, best));
            report?.Signed.Add((p, best));
        }
        return signed;
    }

    /// <summary>Incorpora al agente libre al club con un contrato nuevo.</summary>
    private static void Join(League league, Player p, Team team, int year, Rng rng)
    {
        p.Status = PlayerStatus.Active;
        p.TeamId = team.Id;
        // The bench counter restarts, so bench-time morale penalties from a previous club do not
        // carry over.
        p.Benched = 0;
        // Firma libre: sin Promesa.
        Generation.PlayerTraits.NewContract(p, team, year, rng, Promise.Ninguna);
        league.History?.Log(QualeNix.History.PlayerEventKind.Signed, p, team.Id, 0, p.Contract.Years,
            $"Firma con {team.Abbr}: {Util.PlayerText.Cup(p.Contract.Salary)} por {p.Contract.Years} temporada{(p.Contract.Years == 1 ? "" : "s")}");
    }

    /// <summary>Firma a un agente libre. Devuelve null si se firma, o el motivo si no (usado
    /// por la interfaz para avisar).</summary>
    public static string? Sign(League league, Player p, Team team, int year, Rng rng)
    {
        if (p.Status != PlayerStatus.FreeAgent) return "El jugador no es agente libre.";
        if (league.ActiveRoster(team.Id).Count() >= RosterAI.RosterMax) return $"La nómina ya tiene {RosterAI.RosterMax} jugadores. Libera a alguien primero.";
        var salary = Generation.PlayerTraits.Asking(p, year, Generation.LeagueData.RegionOf(team.Abbr));
        // A signing by hand checks the budget only, unlike AI signings, which also check the
        // owners' target.
        if (Payroll(league, team.Id) + salary > team.Budget)
            return $"No cabe en el tope salarial: pide {Util.PlayerText.Cup(salary)} y quedan {Util.PlayerText.Cup(CapRoom(league, team))}.";
        Join(league, p, team, year, rng);
        // A player signed by hand starts with full Knowledge.
        p.Knowledge = 1.0;
        return null;
    }
}
