using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Lo que va a <c>events.db</c> para una ficha cuyo dato está guardado, no en la partida: las
/// temporadas cerradas, los diez mejores de un tablón. Se abre su propia conexión (no la
/// del almacén), en solo lectura, en el pool de hilos, y nunca en el render.
/// </summary>
internal static class CardData
{
    /// <summary>
    /// A path exists only when a history database is present and the store is the SQLite one;
    /// otherwise callers get a null task.
    /// </summary>
    private static string PathOf(Career c) => CareerHistory.HistoryDb(c) != null &&
        c.Store is SqliteCareerStore s ? s.Path : null;

    private static SqliteConnection Open(string path)
    {
        // Read-only with pooling off: each call owns a short-lived connection that is fully closed
        // when disposed on the worker thread.
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        cn.Open();
        return cn;
    }

    /// <summary>Todas las temporadas guardadas en <c>events.db</c>, de la más reciente a la
    /// más vieja, y, encima, la que aún no se cierra.</summary>
    public static Task<List<SeasonSummary>> Summaries(Career c)
    {
        var path = PathOf(c);
        // Returns a null task rather than a faulted one; callers must check before awaiting.
        if(path == null) return null;
        // Read on the calling thread, before the worker starts, so the task never touches the live
        // career.
        var live = c.LastSummary;
        return Task.Run(() =>
        {
            var list = new List<SeasonSummary>();
            using var cn = Open(path);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT json FROM seasons ORDER BY season DESC";
            using var rd = cmd.ExecuteReader();
            while(rd.Read())
                list.Add(System.Text.Json.JsonSerializer.Deserialize<SeasonSummary>(
                    rd.GetString(0), SqliteCareerStore.Json));
            // The open season is added only if no saved row has its number, so it never appears
            // twice.
            if(live != null && list.TrueForAll(s => s.Season != live.Season)) list.Insert(0, live);
            return list;
        });
    }

    /// <summary>Los diez mejores de un tablón — toda la liga o un equipo, de por vida o en una
    /// temporada: <c>Live</c> marca la temporada que aún no se cierra.</summary>
    public static Task<List<(int Id, LeaderRow Row, bool Live)>> Leaders(Career c, CardRef r)
    {
        var path = PathOf(c);
        if(path == null) return null;
        // Board id 0 means the whole league and becomes a null team filter.
        int? team = r.Id == 0 ? null : r.Id;
        return Task.Run(() =>
        {
            using var cn = Open(path);
            var q = new HistoryQueries(cn);
            if(r.Board == RecordBoard.Season)
            {
                var rows = r.Pitching
                    ? q.SingleSeasonPitching(r.Key, 10, GamePhase.Regular, team)
                    : q.SingleSeasonBatting(r.Key, 10, GamePhase.Regular, team);
                // La temporada en curso va al lado de las guardadas, marcada como abierta.
                var open = q.OpenSeasons();
                return rows.Select(x => (x.Item1, x.Item2, open.ContainsKey(x.Item1)))
                    .ToList();
            }
            var all = r.Pitching
                ? q.CareerPitchingLeaders(r.Key, 10, GamePhase.Regular, team)
                : q.CareerBattingLeaders(r.Key, 10, GamePhase.Regular, team);
            // Career totals belong to no season, so each row gets season 0 and is never live.
            return all.Select(x => (0, x, false)).ToList();
        });
    }
}
