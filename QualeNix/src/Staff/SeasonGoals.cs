using QualeNix.Awards;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Schedule;
using QualeNix.Season;

namespace QualeNix.Staff;

/// <summary>
/// Las metas de la directiva: tres por equipo y temporada. La primera mira hasta dónde llega el
/// equipo según lo fuerte que es su plantilla; la segunda, el vestuario (química o debuts, según
/// lo joven que sea); la tercera, su rival si lo tiene, o la tabla general. Al cierre de la
/// temporada, cumplida da 1 punto y superada 2, para el árbol del staff.
/// </summary>
public static class SeasonGoals
{
    public const int MetPoints = 1, BeatPoints = 2;
    /// <summary>Equipos (por fuerza de plantilla) a los que se pide la final; luego, los playoffs.</summary>
    public const int FinalTeams = 4, PlayoffTeams = 10;
    public const int ChemTarget = 60, ChemBeat = 75;
    public const int GrowthTarget = 2, GrowthBeat = 4;
    public const int WinsMargin = 6;

    /// <summary>Las metas de cada equipo para esa temporada. Sin azar: no toca el rng de la carrera.</summary>
    public static void Set(Career c, int season)
    {
        var staff = c.League.Staff!;
        var league = c.League;
        // From the strongest roster to the weakest; ties by id.
        var order = league.Teams.OrderByDescending(t => StaffSystem.MeanOverall(league.ActiveRoster(t.Id)))
            .ThenBy(t => t.Id).Select(t => t.Id).ToList();
        foreach (var t in league.Teams.OrderBy(t => t.Id))
        {
            int rank = order.IndexOf(t.Id);
            var roster = league.ActiveRoster(t.Id).ToList();
            bool young = roster.Select(p => (double)p.Age(c.State.Year)).DefaultIfEmpty(StaffSystem.AiLeftAge).Average() <= StaffSystem.AiLeftAge;
            var goals = new List<SeasonGoal>
            {
                rank < FinalTeams ? Stage(season, t.Id, GoalKind.Final)
                    : rank < PlayoffTeams ? Stage(season, t.Id, GoalKind.Playoffs)
                    : Wins(season, t.Id, rank, order.Count),
                young ? Growth(season, t.Id) : Chemistry(season, t.Id),
            };
            if (RivalOf(c, t.Id) is int rival) goals.Add(Rivalry(season, t.Id, league.Team(rival)));
            else if (rank < PlayoffTeams) goals.Add(TopFive(season, t.Id));
            else goals.Add(young ? Chemistry(season, t.Id) : Growth(season, t.Id));
            // A new list, so LastGoals keeps the one it was given.
            staff.Gm(t.Id).Goals = goals;
        }
    }

    /// <summary>Cierre de la temporada: cada meta pendiente queda cumplida, superada o fallada,
    /// y sus puntos van a la directiva. Devuelve los puntos ganados por equipo.</summary>
    public static Dictionary<int, int> Evaluate(Career c, SeasonSummary summary)
    {
        var staff = c.League.Staff!;
        var gained = new Dictionary<int, int>();
        foreach (var gm in staff.Gms.Values.OrderBy(g => g.TeamId))
        {
            int pts = 0;
            foreach (var g in gm.Goals.Where(g => g.Season == summary.Season && g.Result == GoalResult.Pending))
            {
                g.Reached = Reached(c, g);
                g.Result = Judge(g, g.Reached) ?? GoalResult.Fallada;
                g.Points = g.Result switch { GoalResult.Superada => BeatPoints, GoalResult.Cumplida => MetPoints, _ => 0 };
                pts += g.Points;
            }
            gm.Points += pts;
            gained[gm.TeamId] = pts;
        }
        return gained;
    }

    /// <summary>Cómo va la meta: su resultado si ya se evaluó; si no, el que tendría si la
    /// temporada terminara hoy (Pending mientras no se cumple) y lo alcanzado.</summary>
    public static (GoalResult Result, int Reached) Progress(Career c, SeasonGoal g)
    {
        if (g.Result != GoalResult.Pending || g.Season != c.State.SeasonNumber) return (g.Result, g.Reached);
        int reached = Reached(c, g);
        return (Judge(g, reached) ?? GoalResult.Pending, reached);
    }

    /// <summary>Superada, cumplida o null si no llega. En el top 5 manda el puesto: menos es mejor
    /// y 0 es fuera.</summary>
    static GoalResult? Judge(SeasonGoal g, int reached) => g.Kind == GoalKind.TopFive
        ? reached <= 0 ? null : reached <= g.Beat ? GoalResult.Superada : reached <= g.Target ? GoalResult.Cumplida : null
        : reached >= g.Beat ? GoalResult.Superada : reached >= g.Target ? GoalResult.Cumplida : null;

    /// <summary>Lo que lleva el equipo en lo que mide la meta.</summary>
    static int Reached(Career c, SeasonGoal g)
    {
        var regular = c.State.Schedule.Where(x => x.Phase == GamePhase.Regular && x.Played && x.Involves(g.TeamId));
        switch (g.Kind)
        {
            case GoalKind.Wins:
                return regular.Count(x => x.WinnerId == g.TeamId);
            case GoalKind.Rivalry:
                return regular.Count(x => x.Involves(g.RivalId ?? 0) && x.WinnerId == g.TeamId);
            case GoalKind.Playoffs:
            case GoalKind.Final:
                // 1 playoffs, 2 final (ronda 3), 3 campeón.
                if (c.State.ChampionId == g.TeamId) return 3;
                if (c.State.Series.Any(s => s.Round == 3 && s.Involves(g.TeamId))) return 2;
                return c.State.Series.Any(s => s.Involves(g.TeamId)) ? 1 : 0;
            case GoalKind.TopFive:
            {
                if (!regular.Any()) return 0;
                int rank = Standings.Compute(c.League, c.State.Schedule)
                    .OrderByDescending(r => r.Pct).ThenByDescending(r => r.Diff).ThenBy(r => r.Team.Id)
                    .Select(r => r.Team.Id).ToList().IndexOf(g.TeamId) + 1;
                return rank <= 5 ? rank : 0;
            }
            case GoalKind.Chemistry:
                return (int)Math.Round(PlayerSystems.Chemistry(c.League, g.TeamId, c.State.Year));
            case GoalKind.Growth:
                return c.League.Players.Values.Count(p => p.TeamId == g.TeamId && p.DebutSeason == g.Season);
        }
        return 0;
    }

    /// <summary>El rival de más rivalidad del equipo, si llega a Tensa.</summary>
    static int? RivalOf(Career c, int teamId) => c.State.Rivalries.Values
        .Where(r => (r.A == teamId || r.B == teamId) && Rivalries.LevelOf(r.Score) >= RivalryLevel.Tensa)
        .OrderByDescending(r => r.Score).ThenBy(r => r.A + r.B)
        .Select(r => (int?)(r.A == teamId ? r.B : r.A)).FirstOrDefault();

    static SeasonGoal Stage(int season, int teamId, GoalKind kind) => kind == GoalKind.Final
        ? new() { Season = season, TeamId = teamId, Kind = kind, Target = 2, Beat = 3,
                  Title = "Llegar a la final nacional", MetText = "Jugar la final", BeatText = "Ser campeón" }
        : new() { Season = season, TeamId = teamId, Kind = kind, Target = 1, Beat = 2,
                  Title = "Llegar a la postemporada", MetText = "Jugar los playoffs", BeatText = "Llegar a la final" };

    /// <summary>Victorias según la fuerza: el del medio de la tabla, la mitad de 90.</summary>
    static SeasonGoal Wins(int season, int teamId, int rank, int teams)
    {
        int games = 2 * (teams - 1) * ScheduleBuilder.GamesPerSeries;
        int target = (int)Math.Round(games * (0.5 - (rank - (teams - 1) / 2.0) * 0.012));
        int beat = target + WinsMargin;
        return new() { Season = season, TeamId = teamId, Kind = GoalKind.Wins, Target = target, Beat = beat,
                       Title = $"Ganar {target} juegos", MetText = $"{target} victorias", BeatText = $"{beat} victorias" };
    }

    static SeasonGoal Chemistry(int season, int teamId) => new()
    {
        Season = season, TeamId = teamId, Kind = GoalKind.Chemistry, Target = ChemTarget, Beat = ChemBeat,
        Title = "Un vestuario unido",
        MetText = $"Química {PlayerSystems.ChemistryWord(ChemTarget)} ({ChemTarget})",
        BeatText = $"Química {PlayerSystems.ChemistryWord(ChemBeat)} ({ChemBeat})",
    };

    static SeasonGoal Growth(int season, int teamId) => new()
    {
        Season = season, TeamId = teamId, Kind = GoalKind.Growth, Target = GrowthTarget, Beat = GrowthBeat,
        Title = "Foguear a los jóvenes", MetText = $"{GrowthTarget} debuts", BeatText = $"{GrowthBeat} debuts",
    };

    static SeasonGoal TopFive(int season, int teamId) => new()
    {
        Season = season, TeamId = teamId, Kind = GoalKind.TopFive, Target = 5, Beat = 1,
        Title = "Terminar entre los cinco primeros", MetText = "Top 5 de la tabla general", BeatText = "Primero de la tabla general",
    };

    /// <summary>La serie regular contra el rival: la mayoría de los juegos la cumple, todos la superan.</summary>
    static SeasonGoal Rivalry(int season, int teamId, Team rival)
    {
        int games = 2 * ScheduleBuilder.GamesPerSeries;
        int target = games / 2 + 1;
        return new() { Season = season, TeamId = teamId, Kind = GoalKind.Rivalry, RivalId = rival.Id, Target = target, Beat = games,
                       Title = $"Ganarle la serie a {rival.Province}", MetText = $"{target} victorias ante {rival.Abbr}", BeatText = $"Ganar los {games}" };
    }
}
