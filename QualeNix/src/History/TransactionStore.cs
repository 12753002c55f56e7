/*
 * Creates the SQLite tables for draft and trade history, and writes the history log's pending
 * drafts, trades and trade vetoes into them inside a transaction the caller supplies. Save builds
 * one command per statement through Cmd with positional parameters $p0..$pN, then Run fills and
 * executes it once per row. The inserts use INSERT OR REPLACE on each table's key, so saving the
 * same pending item again overwrites its row instead of adding a duplicate.
 */
using Microsoft.Data.Sqlite;

namespace QualeNix.History;

/// <summary>Tablas de drafts y traspasos del historial, y el guardado de lo pendiente en el log.</summary>
public static class TransactionStore
{
    /// <summary>
    /// Drafts are keyed by season and pick number, trades by their id, and pieces by trade id plus
    /// their position within the trade.
    /// </summary>
    public const string CreateSql = """
        CREATE TABLE IF NOT EXISTS drafts (
            season INTEGER, number INTEGER, round INTEGER, year INTEGER, team_id INTEGER, player_id INTEGER, via_team_id INTEGER,
            position INTEGER, age INTEGER, name TEXT, potential TEXT, PRIMARY KEY (season, number));
        CREATE INDEX IF NOT EXISTS ix_drafts_team ON drafts(team_id);
        CREATE TABLE IF NOT EXISTS trades (
            id INTEGER PRIMARY KEY, season INTEGER, jornada INTEGER, phase INTEGER, team_a INTEGER, team_b INTEGER, kind INTEGER,
            vetoed INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS ix_trades_a ON trades(team_a);
        CREATE INDEX IF NOT EXISTS ix_trades_b ON trades(team_b);
        CREATE TABLE IF NOT EXISTS trade_pieces (
            trade_id INTEGER, seq INTEGER, from_team INTEGER, to_team INTEGER, player_id INTEGER, pick_year INTEGER, pick_round INTEGER,
            pick_team INTEGER, label TEXT, PRIMARY KEY (trade_id, seq));
        """;

    private static SqliteCommand Cmd(SqliteConnection db, SqliteTransaction tx, string sql, int n)
    {
        var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        // Parameters are created empty and are later filled by index, so the values passed to Run
        // must follow the $p0, $p1… order of the SQL.
        for (var i = 0; i < n; i++) c.Parameters.Add(new SqliteParameter { ParameterName = $"$p{i}" });
        return c;
    }

    private static void Run(SqliteCommand c, params object?[] v)
    {
        // A null value becomes DBNull, so a pick piece stores NULL in player_id, and a player
        // piece stores NULL in its pick columns.
        for (var i = 0; i < v.Length; i++) c.Parameters[i].Value = v[i] ?? DBNull.Value;
        c.ExecuteNonQuery();
    }

    public static void Save(SqliteConnection db, SqliteTransaction tx, HistoryLog h)
    {
        if (h.PendingDrafts.Count > 0)
            using (var c = Cmd(db, tx, """
                INSERT OR REPLACE INTO drafts (season, number, round, year, team_id, player_id, via_team_id, position, age, name, potential)
                VALUES ($p0,$p1,$p2,$p3,$p4,$p5,$p6,$p7,$p8,$p9,$p10)
                """, 11))
                foreach (var d in h.PendingDrafts)
                    Run(c, d.Season, d.Number, d.Round, d.Year, d.TeamId, d.PlayerId, d.ViaTeamId, (int)d.Position, d.Age, d.Name,
                        d.PotentialGrade);

        if (h.PendingTrades.Count > 0)
        {
            using var tc = Cmd(db, tx, """
                INSERT OR REPLACE INTO trades (id, season, jornada, phase, team_a, team_b, kind, vetoed) VALUES ($p0,$p1,$p2,$p3,$p4,$p5,$p6,$p7)
                """, 8);
            using var pc = Cmd(db, tx, """
                INSERT OR REPLACE INTO trade_pieces (trade_id, seq, from_team, to_team, player_id, pick_year, pick_round, pick_team, label)
                VALUES ($p0,$p1,$p2,$p3,$p4,$p5,$p6,$p7,$p8)
                """, 9);
            foreach (var t in h.PendingTrades)
            {
                Run(tc, t.Id, t.Season, t.Jornada, (int)t.Phase, t.TeamA, t.TeamB, (int)t.Kind, t.Vetoed ? 1 : 0);
                for (var i = 0; i < t.Pieces.Count; i++)
                {
                    var p = t.Pieces[i];
                    // seq is the piece's index in Pieces, so reading the rows back ordered by seq
                    // keeps the order the pieces had in the trade.
                    Run(pc, t.Id, i, p.FromTeamId, p.ToTeamId, p.PlayerId, p.PickYear, p.PickRound, p.PickTeamId, p.Label);
                }
            }
        }

        // Vetoes are applied after the trade inserts, so a trade saved and vetoed in the same call
        // already has its row when the UPDATE runs.
        if (h.PendingTradeVetoes.Count > 0)
            using (var c = Cmd(db, tx, "UPDATE trades SET vetoed = 1 WHERE id = $p0", 1))
                foreach (var id in h.PendingTradeVetoes) Run(c, id);
    }
}
