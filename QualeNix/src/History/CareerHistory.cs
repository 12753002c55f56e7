using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;

namespace QualeNix.History;

/// <summary>
/// LECTURA de la historia dentro de una carrera. Engancha lo guardado con
/// lo pendiente (lo que va de la temporada en curso).
/// </summary>
public static class CareerHistory
{
    /// <summary>
    /// Null when the store is not a SqliteCareerStore; callers then see only what is still pending.
    /// </summary>
    public static HistoryQueries? HistoryDb(this Career c) =>
        (c.Store as SqliteCareerStore)?.History;

    /// <summary>Serie de un jugador: historial + sucesos de la temporada en curso.</summary>
    public static List<PlayerEvent> PlayerTimeline(this Career c, int playerId)
    {
        // Stored events come first and pending ones are appended after, so the current season
        // always ends the list.
        var list = c.HistoryDb()?.Timeline(playerId) ?? new();
        list.AddRange(c.History.PendingEvents.Where(e => e.PlayerId == playerId));
        return list;
    }

    public static IReadOnlyList<GameRecordEntry> GameRecords(this Career c, GameStat stat, int scope = GameRecordBook.LeagueScope) =>
        c.History.Records.Get(scope, stat);

    /// <summary>Fila del equipo por temporada.</summary>
    public static List<TeamSeasonRow> TeamSeasons(this Career c, int teamId)
    {
        // A stored row wins over a pending row for the same season, so a season is never listed
        // twice.
        var list = c.HistoryDb()?.TeamSeasons(teamId) ?? new();
        foreach (var r in c.History.PendingTeamSeasons)
            if (r.TeamId == teamId && list.All(x => x.Season != r.Season)) list.Add(r);
        return list;
    }

    public static List<HallOfFameEntry> HallOfFameClass(this Career c, int classSeason)
    {
        // Deduplicated by player, with the stored entry kept when both exist.
        var list = c.HistoryDb()?.HallOfFameClass(classSeason) ?? new();
        foreach (var e in c.History.PendingHallOfFame)
            if (e.ClassSeason == classSeason && list.All(x => x.PlayerId != e.PlayerId)) list.Add(e);
        return list;
    }
}
