using System;
using System.Collections.Generic;
using System.Linq;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Awards;

/// <summary>
/// Premios y líderes estadísticos de la temporada.
/// </summary>
public static class AwardCalculator
{
    /// <summary>
    /// These minimums scale with the schedule. A 90-game season needs 243 plate appearances for the
    /// batting title and 72 innings for the ERA title.
    /// </summary>
    public const double QualPAPerGame = 2.7;
    public const double QualIPPerGame = 0.8;

    /// <summary>Partidos por equipo de una temporada completa.</summary>
    public const int TeamGames = 90;

    /// <summary>Carreras creadas por aparición al plato en la regular; 0.12 sin datos.</summary>
    public static double LeagueRunsPerPA(SeasonStats stats)
    {
        var league = stats.LeagueTotals(GamePhase.Regular).Batting;
        // With no plate appearances, this falls back to 0.12 instead of dividing by zero.
        return league.PA == 0 ? 0.12 : league.RC / league.PA;
    }

    /// <summary>PCL de la liga en la regular; 4.5 sin outs registrados.</summary>
    public static double LeagueEra(SeasonStats stats)
    {
        var league = stats.LeagueTotals(GamePhase.Regular).Pitching;
        // With no outs, ERA is undefined, so a fixed 4.5 stands in for the league rate.
        return league.Outs == 0 ? 4.5 : league.Era;
    }

    /// <summary>Valor de cada jugador de la liga en la temporada: jugador → (valor, equipo).</summary>
    public static Dictionary<int, (double War, int TeamId)> PlayerValues(SeasonStats stats,
        League? league = null)
    {
        // Without a league, values are still computed against an empty League.
        league ??= new League();
        // Season 0, no standings and no games function are passed because only Values and
        // ValueTeam are read here.
        var ctx = AwardContext.Build(league, stats, 0, [], null);
        return ctx.Values.ToDictionary(kv => kv.Key, kv => (kv.Value, ctx.ValueTeam[kv.Key]));
    }

    /// <summary>
    /// La tabla de campeones del cierre de temporada: los ganadores de cada carrera y los
    /// líderes estadísticos de la regular.
    /// </summary>
    public static SeasonSummary Compute(League league, SeasonStats stats, int season, int year,
        int? championId, int? runnerUpId, List<StandingRow> standings, int teamGames = TeamGames)
    {
        // Mínimos de los promedios: entradas para la PCL, apariciones al plato para el bateo.
        double qualIP = teamGames * QualIPPerGame;
        double qualPA = teamGames * QualPAPerGame;

        // OrderByDescending is stable, so teams with equal Pct keep the order they had in
        // standings.
        var summary = new SeasonSummary
        {
            Season = season,
            Year = year,
            ChampionId = championId,
            RunnerUpId = runnerUpId,
            FinalStandings = standings.OrderByDescending(s => s.Pct)
                .Select(s => $"{s.Team.Abbr} {s.W}-{s.L}")
                .ToList(),
        };

        // Every team is treated as having played teamGames, whatever the standings show.
        var ctx = AwardContext.Build(league, stats, season, standings, _ => teamGames);

        // Premios de cada carrera, con tantos ganadores como admite.
        foreach (RaceKind r in AwardScoring.Races)
            foreach (var c in AwardScoring.Rank(r, ctx).Take(AwardScoring.Winners(r)))
                summary.Awards.Add(Entry(AwardNames.Of(r), c.PlayerId, c.TeamId, c.Line));

        // Líderes estadísticos de la regular.
        var batters = stats.Batting.Where(kv => kv.Key.Phase == GamePhase.Regular)
            .GroupBy(kv => kv.Key.PlayerId)
            .Select(g => (PlayerId: g.Key, TeamId: g.Last().Key.TeamId,
                          Line: SumB(g.Select(x => x.Value))))
            .ToList();

        // A player with regular-season lines for several teams gets summed totals. The credited
        // team is the one from the last entry in enumeration order.
        var pitchers = stats.Pitching.Where(kv => kv.Key.Phase == GamePhase.Regular)
            .GroupBy(kv => kv.Key.PlayerId)
            .Select(g => (PlayerId: g.Key, TeamId: g.Last().Key.TeamId,
                          Line: Sum(g.Select(x => x.Value))))
            .ToList();

        // Only the batting average needs the plate-appearance minimum. Counting titles have none,
        // so any batter can lead them.
        Award("Campeón de bateo", batters.Where(b => b.Line.PA >= qualPA),
              l => l.Avg, l => l.Avg.ToString(".000"));
        Award("Líder en jonrones", batters,
              l => l.HR, l => $"{l.HR} HR");
        Award("Líder en impulsadas", batters,
              l => l.RBI, l => $"{l.RBI} CI");
        Award("Líder en bases robadas", batters,
              l => l.SB, l => $"{l.SB} BR");

        // ERA is ranked ascending, and only pitchers with at least qualIP innings count.
        Award("Líder en PCL", pitchers.Where(p => p.Line.IP >= qualIP),
              l => l.Era, l => l.Era.ToString("0.00"), asc: true);
        Award("Líder en victorias", pitchers, l => l.W, l => $"{l.W} G");
        Award("Líder en ponches", pitchers, l => l.SO, l => $"{l.SO} K");
        Award("Líder en salvamentos", pitchers, l => l.SV, l => $"{l.SV} SV");

        return summary;

        // El primero según el criterio; sin candidatos, el premio no se entrega.
        void Award<T>(string name, IEnumerable<(int PlayerId, int TeamId, T Line)> src,
            Func<T, double> key, Func<T, string> fmt, bool asc = false)
        {
            // The sort is stable, so a tie goes to whichever candidate appears first in src.
            var ordered = asc ? src.OrderBy(x => key(x.Line)) : src.OrderByDescending(x => key(x.Line));
            var top = ordered.FirstOrDefault();
            // An empty source yields the default tuple with PlayerId 0. This check assumes 0 is
            // never a real player id.
            if (top.PlayerId != 0) summary.Awards.Add(Entry(name, top.PlayerId, top.TeamId, fmt(top.Line)));
        }
    }

    private static AwardEntry Entry(string name, int pid, int tid, string detail) =>
        new() { Name = name, PlayerId = pid, TeamId = tid, Detail = detail };

    /// <summary>
    /// This folds one player's per-team lines into a single regular-season total.
    /// </summary>
    private static PitchingLine Sum(IEnumerable<PitchingLine> lines)
    {
        var t = new PitchingLine();
        foreach (var l in lines) t.Add(l);
        return t;
    }

    private static BattingLine SumB(IEnumerable<BattingLine> lines)
    {
        var t = new BattingLine();
        foreach (var l in lines) t.Add(l);
        return t;
    }

    /// <summary>
    /// Resumen numérico de la línea de un jugador en la regular: pitcheo para los lanzadores,
    /// bateo para los demás.
    /// </summary>
    public static string Describe(SeasonStats stats, League league, int playerId)
    {
        var p = league.Players[playerId];
        // Pitchers are described only by their pitching line, even if they also batted.
        if (p.IsPitcher)
        {
            var l = stats.PitchingFor(playerId, GamePhase.Regular);
            return $"{l.W}-{l.L}, {l.Era:0.00} PCL, {l.SO} K, {l.SV} SV";
        }
        var b = stats.BattingFor(playerId, GamePhase.Regular);
        // The ".000" format drops the leading zero, so 0.275 prints as ".275".
        return $"{b.Avg:.000}/{b.Obp:.000}/{b.Slg:.000}, {b.HR} HR, {b.RBI} CI";
    }
}
