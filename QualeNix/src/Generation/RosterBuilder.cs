using System.Text.Json;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Util;

namespace QualeNix.Generation;

/// <summary>
/// Construye el plantel fijo de la liga y las ratings posiciones.
///
/// El plantel no es reroll por temporada y no sale crudo del generador experimental:
///   · se genera un conjunto de candidatos y se elige el MÁS TÍPICO (mediana de su
///     fuerza), así no hay equipo gigante ni dinastía por accidente;
///   · luego una calibración con simulaciones reales acerca la victoria esperada de
///     cada club a su fortaleza, ajustando potencial y ratings dentro de un techo fijo.
///
/// Determinista: misma semilla ⇒ mismo plantel, salarios y ratings.
/// </summary>
public static class RosterBuilder
{
    public const int Candidates = 80;
    public const double PayrollLow = 71_000_000;
    public const double PayrollHigh = 89_000_000;

    /// <summary>Fuerza de un club: bateo, pitcheo y bullpen ponderados.</summary>
    public static double TeamScore(IReadOnlyCollection<Player> roster)
    {
        var bat   = roster.Where(p => !p.IsPitcher).OrderByDescending(p => p.Overall).Take(9).ToList();
        var sp    = roster.Where(p => p.IsPitcher && p.Pitch.Stamina >= 50).OrderByDescending(p => p.Overall).Take(5).ToList();
        // The relievers are the pitchers not picked as starters, including low-stamina arms.
        var rl    = roster.Where(p => p.IsPitcher && !sp.Contains(p)).OrderByDescending(p => p.Overall).Take(4).ToList();
        static double Avg(List<Player> l) => l.Count == 0 ? 0 : l.Average(p => p.Overall);
        // Weights sum to 1, so the score stays on the Overall scale. An empty group counts as 0
        // and lowers the total.
        return 0.55 * Avg(bat) + 0.30 * Avg(sp) + 0.15 * Avg(rl);
    }

    /// <summary>Fuerza del reserva (promesas): mezcla de potencial y nivel actual.</summary>
    public static double Sub23Score(IReadOnlyCollection<Player> squad)
        => squad.Average(p => 0.7 * p.Potential + 0.3 * p.Overall);

    /// <summary>Victoria esperada de la temporada para una provincia con esa fortaleza.</summary>
    public static double TargetWins(int strength)
        => 45.0 + (strength - LeagueData.Provinces.Average(p => p.Strength)) * 0.25;

    /// <summary>
    /// Construye el plantel fijo. Devuelve todos los jugadores (planteles y sub-23/reservas)
    /// en un solo lote ordenado por id y un resumen por club para el informe.
    /// <paramref name="calibrationRounds"/> rondas de calibración (0 = sin calibrar);
    /// cada ronda simula <paramref name="seasonsPerRound"/> temporadas.
    /// </summary>
    public static (List<Player> Players, List<TeamSummary> Report) Build(
        ulong seed, int year, int calibrationRounds = 7, int seasonsPerRound = 10,
        Action<string>? log = null)
    {
        var rng = new Rng(seed);
        var teams = LeagueGenerator.NewTeams();
        var nextId = 1;
        var gen = new PlayerGenerator(rng, () => nextId++, tid => LeagueData.Provinces[tid - 1].Abbr);

        // Candidatos por club; nos quedamos con el más típico.
        var rosters = new Dictionary<int, List<Player>>();
        var squads  = new Dictionary<int, List<Player>>();
        foreach (var team in teams.Teams)
        {
            rosters[team.Id] = MostTypical(
                Enumerable.Range(0, Candidates).Select(_ => gen.Roster(team, year)).ToList(), TeamScore);
            squads[team.Id] = MostTypical(
                Enumerable.Range(0, Candidates).Select(_ => gen.Sub23Squad(team, year)).ToList(), Sub23Score);
        }

        var all = rosters.Values.Concat(squads.Values).SelectMany(x => x).ToList();
        // This runs before calibration and contracts, across both rosters and reserves.
        UniqueNames(all, rng);     // ningún nombre repetido en toda la liga

        // Only the main rosters are calibrated. The reserves keep their generated ratings.
        Calibrate(rosters.Values.SelectMany(x => x).ToList(), year, calibrationRounds, seasonsPerRound, log);

        // Fuerza y victorias objetivo por club, calculadas tras la calibración.
        var score = teams.Teams.ToDictionary(t => t.Id, t => TeamScore(rosters[t.Id]));
        var targetWins = teams.Teams.ToDictionary(t => t.Id, t => TargetWins(t.Strength));
        double wMin = targetWins.Values.Min(), wMax = targetWins.Values.Max();

        var report = new List<TeamSummary>();
        foreach (var team in teams.Teams)
        {
            var roster = rosters[team.Id];
            PlayerTraits.RosterContracts(team, roster, year, rng);

            // Masa salarial: correlaciona con la fuerza relativa del club, con banda común.
            double rel = wMax > wMin ? (targetWins[team.Id] - wMin) / (wMax - wMin) : 0.5;
            // The base band is 73M to 87M plus Gaussian noise. For example, rel 0.5 gives 80M
            // before noise. The clamp holds the result inside 71M to 89M.
            double payroll = Math.Clamp(
                73_000_000 + rel * 14_000_000 + rng.Gaussian(0, 1_200_000),
                PayrollLow, PayrollHigh);
            double factor = ScalePayroll(roster, payroll);

            // El reserva se asigna junto con el plantel para derivar los números sin repetir.
            foreach (var p in squads[team.Id])
                p.Contract = new Contract { Salary = 0, Years = 0 };
            // Rosters and reserves get numbers together, so no jersey number repeats within a
            // club.
            gen.AssignNumbers(roster.Concat(squads[team.Id]));
            foreach (var p in roster.Concat(squads[team.Id]))
            {
                p.Knowledge = 0.20;
                p.DebutSeason = null;
            }

            report.Add(new TeamSummary(team.Abbr, score[team.Id], Sub23Score(squads[team.Id]),
                roster.Sum(p => p.Contract.Salary), factor));
        }

        // Sorting by id makes the output order independent of how the dictionaries were
        // enumerated.
        return (all.OrderBy(p => p.Id).ToList(), report);
    }

    /// <summary>
    /// Victorias simuladas por equipo con un plantel FIJO, promediadas sobre varias
    /// temporadas regulares completas.
    /// </summary>
    public static Dictionary<int, double> SimulatedWins(List<Player> roster, int year, int seasons, ulong seedBase)
    {
        var wins = new Dictionary<int, double>();
        // Serializing once and deserializing each season gives every season a fresh copy, so one
        // simulation cannot change the players used by the next.
        string shape = JsonSerializer.Serialize(roster, FixedRosters.Json);
        for (int s = 0; s < seasons; s++)
        {
            var league = LeagueGenerator.NewTeams();
            foreach (var p in JsonSerializer.Deserialize<List<Player>>(shape, FixedRosters.Json)!)
            {
                league.Players[p.Id] = p;
                league.NextPlayerId = Math.Max(league.NextPlayerId, p.Id + 1);
            }
            var state = new CareerState
            {
                Name = "calibración", Year = year, SeasonNumber = Career.SeasonNumberFor(year),
                UserTeamId = s % league.Teams.Count + 1, Phase = SeasonPhase.Preseason,
                RngState = seedBase + (ulong)s * 7919,
            };
            var career = new Career(state, league);
            career.StartSeason();
            career.SimToPhaseEnd(false);
            foreach (var r in Standings.Compute(league, state.Schedule.Where(g => g.Phase == GamePhase.Regular)))
                wins[r.Team.Id] = wins.GetValueOrDefault(r.Team.Id) + (double)r.W / seasons;
        }
        return wins;
    }

    private static void Calibrate(List<Player> roster, int year, int rounds, int seasons, Action<string>? log)
    {
        if (rounds <= 0) return;
        // Bases intocadas: cada ronda parte siempre del mismo plantel sin calibrar.
        var baseHit  = roster.ToDictionary(p => p.Id,
            p => new[] { p.Bat.ContactL, p.Bat.ContactR, p.Bat.PowerL, p.Bat.PowerR, p.Bat.Speed, p.Bat.Defense, p.Bat.Arm });
        var basePitch = roster.Where(p => p.Pitch != null).ToDictionary(p => p.Id,
            p => new[] { p.Pitch.Velocity, p.Pitch.Control, p.Pitch.Movement });
        var basePot = roster.ToDictionary(p => p.Id, p => p.Potential);
        var teamStrength = LeagueGenerator.NewTeams().Teams.ToDictionary(t => t.Id, t => t.Strength);

        // Acumulado de ajuste por club (en puntos de rating).
        var adjust = new Dictionary<int, double>();

        for (int rnd = 0; rnd < rounds; rnd++)
        {
            // Each round uses a different seed base, so its seasons are not replays of the earlier
            // rounds.
            var wins = SimulatedWins(roster, year, seasons, seedBase: 5000UL + (ulong)rnd * 104729);
            double worst = 0;
            foreach (var (teamId, w) in wins)
            {
                var gap = w - TargetWins(teamStrength[teamId]);
                worst = Math.Max(worst, Math.Abs(gap));
                // Each round closes about 0.7 of the gap, at 8 wins per rating point. The running
                // total stays within ±4 points. For example, 4 wins over target lowers the
                // adjustment by 0.35.
                adjust[teamId] = Math.Clamp(adjust.GetValueOrDefault(teamId) - gap / 8.0 * 0.7, -4, 4);
            }
            log?.Invoke($"  calibración {rnd + 1}/{rounds}: mayor desvío {worst:0.0} victorias");

            foreach (var p in roster)
            {
                double d = adjust.GetValueOrDefault(p.TeamId);
                var hit = baseHit[p.Id];
                if (p.Pitch != null)
                {
                    var pt = basePitch[p.Id];
                    p.Pitch.Velocity = Nudge(pt[0], 0);
                    p.Pitch.Control  = Nudge(pt[1], 1);
                    p.Pitch.Movement = Nudge(pt[2], 2);
                }
                else
                {
                    p.Bat.ContactL = Nudge(hit[0], 0);
                    p.Bat.ContactR = Nudge(hit[1], 1);
                    p.Bat.PowerL   = Nudge(hit[2], 2);
                    p.Bat.PowerR   = Nudge(hit[3], 3);
                    // Speed skips offset index 4, so the batting offsets run 0,1,2,3,5,6,7 while
                    // the stored base values run 0 through 6.
                    p.Bat.Speed    = Nudge(hit[4], 5);
                    p.Bat.Defense  = Nudge(hit[5], 6);
                    p.Bat.Arm      = Nudge(hit[6], 7);
                }
                // Potential moves with the club adjustment but is never left below the current
                // Overall.
                p.Potential = Math.Max(RatingMath.Clamp(Math.Round(basePot[p.Id] + d)), p.Overall);
                p.PotentialGrade = PlayerText.GradeFor(p.Potential);

                // The fixed offset spreads rounding without using the generator. For example, id 3
                // and j 1 gives (21 + 3) % 10 = 4, so v + d + 0.4 - 0.45, which is v + d - 0.05
                // before rounding. The offsets range from -0.45 to +0.45.
                int Nudge(int v, int j) => RatingMath.Clamp(Math.Round(v + d + ((p.Id * 7 + j * 3) % 10) / 10.0 - 0.45));
            }
        }
    }

    /// <summary>Elige el candidato de fuerza más típica (mediana), no el más fuerte.</summary>
    private static List<Player> MostTypical(List<List<Player>> candidates, Func<IReadOnlyCollection<Player>, double> score)
    {
        var ranked = candidates.Select(c => (List: c, Score: score(c))).OrderBy(x => x.Score).ToList();
        // With an even count this takes the upper middle. For 80 candidates that is index 40.
        double median = ranked[ranked.Count / 2].Score;
        // OrderBy is stable, so on a tie the lower-scored candidate wins.
        return ranked.OrderBy(x => Math.Abs(x.Score - median)).First().List;
    }

    /// <summary>
    /// Reescala los salarios del plantel para que sumen exactamente el objetivo.
    /// El desvío (±) por redondeo se aplica al salario más alto, sin bajar del mínimo salarial.
    /// </summary>
    private static double ScalePayroll(List<Player> roster, double target)
    {
        var sum = roster.Sum(p => (double)p.Contract.Salary);
        // This assumes the roster already has a nonzero salary total from RosterContracts.
        double factor = target / sum;
        foreach (var p in roster) p.Contract.Salary = PlayerTraits.RoundSalary(p.Contract.Salary * factor);
        // Rounding each salary leaves a leftover against the rounded target. That leftover goes
        // entirely to the highest salary.
        int gap = PlayerTraits.RoundSalary(target) - roster.Sum(p => p.Contract.Salary);
        var star = roster.OrderByDescending(p => p.Contract.Salary).First();
        // The 500,000 floor can leave the total off the target when the gap is large and negative.
        star.Contract.Salary = Math.Max(PlayerTraits.MinSalary, star.Contract.Salary + gap);
        return factor;
    }

    private static void UniqueNames(List<Player> players, Rng rng)
    {
        var seen = new HashSet<string>();
        foreach (var p in players)
        {
            int guard = 0;
            // The guard ends the loop after 200 retries, so a name can stay duplicated if the name
            // lists run out. Even retries change the first name and odd ones the last name.
            while (!seen.Add(p.FullName) && guard++ < 200)
            {
                if (guard % 2 == 0) p.FirstName = rng.Pick(LeagueData.FirstNames);
                else p.LastName = rng.Pick(LeagueData.LastNames);
            }
        }
    }

    public sealed record TeamSummary(string Abbr, double Score, double Sub23Score, int Payroll, double SalaryFactor);
}
