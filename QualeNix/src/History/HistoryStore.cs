/*
 * Writes a career's accumulated history into SQLite tables and reads the game-record book back.
 * Create sets up the schema. Save runs inside the caller's transaction, flushing each pending
 * collection through one reusable parameterized command per table. Load reads back only the
 * records book. Sql, Prepared and Run share a positional $p0..$pN parameter convention, so each
 * call site must pass the same count to Sql and Prepared and exactly that many values to Run.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using QualeNix.Persistence;
using QualeNix.Season;

namespace QualeNix.History;

public static class HistoryStore
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this can run on every open. The two indexes on games
    /// need that table to exist already, or the whole script fails at that statement.
    /// </summary>
    public static void Create(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = """
                        CREATE TABLE IF NOT EXISTS team_seasons (
                            season INTEGER, team_id INTEGER, w INTEGER, l INTEGER, rs INTEGER, ra INTEGER, zone INTEGER, zone_rank INTEGER,
                            playoff_result INTEGER, seed INTEGER, long_win_streak INTEGER, long_loss_streak INTEGER, team_mvp_id INTEGER, leaders_json TEXT,
                            PRIMARY KEY (season, team_id));
                        CREATE INDEX IF NOT EXISTS ix_team_seasons_team ON team_seasons(team_id);
                        CREATE TABLE IF NOT EXISTS series (
                            id INTEGER PRIMARY KEY, season INTEGER, round INTEGER, zone INTEGER, high_id INTEGER, low_id INTEGER,
                            high_seed INTEGER, low_seed INTEGER, high_wins INTEGER, low_wins INTEGER, winner_id INTEGER, mvp_id INTEGER, mvp_line TEXT);
                        CREATE TABLE IF NOT EXISTS game_records (
                            scope INTEGER, stat INTEGER, pos INTEGER, rank INTEGER, value INTEGER, player_id INTEGER, team_id INTEGER, opp_id INTEGER,
                            season INTEGER, jornada INTEGER, phase INTEGER, game_id INTEGER, times INTEGER, team_runs INTEGER, opp_runs INTEGER,
                            PRIMARY KEY (scope, stat, pos));
                        CREATE TABLE IF NOT EXISTS player_events (
                            id INTEGER PRIMARY KEY, player_id INTEGER, season INTEGER, jornada INTEGER, phase INTEGER, kind INTEGER,
                            team_id INTEGER, other_team_id INTEGER, num INTEGER, detail TEXT);
                        CREATE INDEX IF NOT EXISTS ix_player_events_player ON player_events(player_id);
                        CREATE TABLE IF NOT EXISTS hall_of_fame (player_id INTEGER PRIMARY KEY, class_season INTEGER, score REAL, plaque_json TEXT);
                        CREATE TABLE IF NOT EXISTS hof_classes (class_season INTEGER PRIMARY KEY, line REAL, ballots INTEGER, near_json TEXT);
                        CREATE TABLE IF NOT EXISTS player_ranks (
                            stat TEXT, pitching INTEGER, rank INTEGER, player_id INTEGER, value REAL, display TEXT, PRIMARY KEY (stat, pitching, player_id));
                        CREATE INDEX IF NOT EXISTS ix_player_ranks_player ON player_ranks(player_id);
                        CREATE INDEX IF NOT EXISTS ix_games_home ON games(home_id);
                        CREATE INDEX IF NOT EXISTS ix_games_away ON games(away_id);CREATE TABLE IF NOT EXISTS drafts (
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
        c.ExecuteNonQuery();
    }

    /// <summary>Persist the career's pending history rows.</summary>
    public static void Save(SqliteConnection db, SqliteTransaction tx, Career career)
    {
        var log = career.History;
        // Runs on the same connection and transaction first, so a rollback discards its rows along
        // with everything written below.
        TransactionStore.Save(db, tx, log);

        // Each block is skipped when its list is empty. INSERT OR REPLACE keyed on (season,
        // team_id) makes re-saving a team's season overwrite the earlier row instead of failing on
        // the primary key.
        if (log.PendingTeamSeasons.Count > 0)
        {
            using var cmd = Prepared(db, tx, Sql("INSERT OR REPLACE INTO team_seasons (season, team_id, w, l, rs, ra, zone, zone_rank, playoff_result, seed, long_win_streak, long_loss_streak, team_mvp_id, leaders_json)", 14), 14);
            foreach (var row in log.PendingTeamSeasons)
                Run(cmd, row.Season, row.TeamId, row.W, row.L, row.RS, row.RA, (int)row.Zone, row.ZoneRank, (int)row.Playoff, row.Seed, row.LongWinStreak, row.LongLossStreak, row.TeamMvpId,
                    JsonSerializer.Serialize(row.Leaders, SqliteCareerStore.Json));
        }

        if (log.PendingSeries.Count > 0)
        {
            using var cmd = Prepared(db, tx, Sql("INSERT OR REPLACE INTO series (id, season, round, zone, high_id, low_id, high_seed, low_seed, high_wins, low_wins, winner_id, mvp_id, mvp_line)", 13), 13);
            foreach (var s in log.PendingSeries)
                Run(cmd, s.Id, s.Season, s.Round, s.Zone is { } z ? (int)z : null, s.HighId, s.LowId, s.HighSeed, s.LowSeed, s.HighWins, s.LowWins, s.WinnerId, s.MvpId, s.MvpLine);
        }

        if (log.PendingEvents.Count > 0)
        {
            // The id is omitted, so SQLite assigns a new rowid per insert. Unlike the other
            // tables, each save of an event adds a row rather than replacing one.
            using var cmd = Prepared(db, tx, Sql("INSERT INTO player_events (player_id, season, jornada, phase, kind, team_id, other_team_id, num, detail)", 9), 9);
            foreach (var e in log.PendingEvents)
                Run(cmd, e.PlayerId, e.Season, e.Jornada, (int)e.Phase, (int)e.Kind, e.TeamId, e.OtherTeamId, e.Num, e.Detail);
        }

        if (log.PendingHallOfFame.Count > 0)
        {
            using var cmd = Prepared(db, tx, Sql("INSERT OR REPLACE INTO hall_of_fame (player_id, class_season, score, plaque_json)", 4), 4);
            foreach (var entry in log.PendingHallOfFame)
                Run(cmd, entry.PlayerId, entry.ClassSeason, entry.Score, JsonSerializer.Serialize(entry.Plaque, SqliteCareerStore.Json));
        }
        if (log.PendingHallOfFameClasses.Count > 0)
        {
            using var cmd = Prepared(db, tx, Sql("INSERT OR REPLACE INTO hof_classes (class_season, line, ballots, near_json)", 4), 4);
            foreach (var klass in log.PendingHallOfFameClasses)
                Run(cmd, klass.ClassSeason, klass.Line, klass.Ballots, JsonSerializer.Serialize(klass.NearMisses, SqliteCareerStore.Json));
        }

        // Ranking snapshot: replace the whole table.
        var ranks = log.PendingRanks;
        // A null snapshot means there is nothing to write and the table is left alone. A non-null
        // but empty snapshot still clears the table, leaving it empty.
        if (ranks is not null)
        {
            // The delete joins the transaction, so the old ranks survive if the save is rolled
            // back.
            using (var clear = db.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = "DELETE FROM player_ranks";
                clear.ExecuteNonQuery();
            }
            using var cmd = Prepared(db, tx, Sql("INSERT OR REPLACE INTO player_ranks (stat, pitching, rank, player_id, value, display)", 6), 6);
            // SQLite has no boolean type, so pitching is stored as 1 or 0.
            foreach (var row in ranks)
                Run(cmd, row.Stat, row.Pitching ? 1 : 0, row.Rank, row.PlayerId, row.Value, row.Display);
        }

        // Records: a full replace of the book per save.
        if (log.Records.Dirty)
        {
            // The book is written in full, so the old rows are removed first. Otherwise the INSERT
            // without OR REPLACE would collide with existing (scope, stat, pos) keys.
            using (var clear = db.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = "DELETE FROM game_records";
                clear.ExecuteNonQuery();
            }
            using var cmd = Prepared(db, tx, Sql("INSERT INTO game_records (scope, stat, pos, rank, value, player_id, team_id, opp_id, season, jornada, phase, game_id, times, team_runs, opp_runs)", 15), 15);
            // Stats are walked as the integers 0 to 15 and cast to GameStat. A stat value outside
            // that range is never saved.
            foreach (var scope in log.Records.Scopes)
                for (var s = 0; s < 16; s++)
                {
                    var stat = (GameStat)s;
                    var entries = log.Records.Get(scope, stat);
                    var times = log.Records.Times(scope, stat);
                    for (var i = 0; i < entries.Count; i++)
                    {
                        var e = entries[i];
                        // pos is the entry's index in its list, which Load uses to restore the
                        // order. The times count is stored only on the pos 0 row, and every other
                        // row gets 0. For example, three entries with times 5 are stored as 5, 0,
                        // 0.
                        Run(cmd, scope, s, i, e.Rank, e.Value, e.PlayerId, e.TeamId, e.OppId, e.Season, e.Jornada, (int)e.Phase, e.GameId,
                            i == 0 ? times : 0, e.TeamRuns, e.OppRuns);
                    }
                }
        }
    }

    /// <summary>
    /// Only game_records is read here. The rank column is not selected, and each row's times value,
    /// which is 0 except at pos 0, is handed to Restore.
    /// </summary>
    public static void Load(SqliteConnection db, Career career)
    {
        var book = career.History.Records;
        using var c = db.CreateCommand();
        // Sorting by pos feeds Restore the entries of each scope and stat in the order Save wrote
        // them.
        c.CommandText = "SELECT scope, stat, value, player_id, team_id, opp_id, season, jornada, phase, game_id, times, team_runs, opp_runs FROM game_records ORDER BY scope, stat, pos";
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            var entry = new GameRecordEntry(r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7),
                (Models.GamePhase)r.GetInt32(8), r.GetInt32(9), r.GetInt32(11), r.GetInt32(12));
            book.Restore(r.GetInt32(0), (GameStat)r.GetInt32(1), entry, r.GetInt32(10));
        }
        // The book now matches the table, so it is cleared to keep the next Save from deleting and
        // rewriting an unchanged book.
        book.Dirty = false;
    }

    /// <summary>
    /// Creates n unvalued parameters named $p0 to $p(n-1), matching the placeholders built by Sql.
    /// The caller owns the returned command and disposes it with using.
    /// </summary>
    private static SqliteCommand Prepared(SqliteConnection db, SqliteTransaction tx, string sql, int parameters)
    {
        var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        for (var i = 0; i < parameters; i++) c.Parameters.Add(new SqliteParameter { ParameterName = "$p" + i });
        return c;
    }

    /// <summary>
    /// Values bind to parameters by position, and C# null is mapped to DBNull.Value so the column
    /// is written as SQL NULL. Passing more values than the command has parameters throws. Passing
    /// fewer leaves the rest holding the previous row's values.
    /// </summary>
    private static void Run(SqliteCommand c, params object?[] v)
    {
        for (var i = 0; i < v.Length; i++) c.Parameters[i].Value = v[i] ?? DBNull.Value;
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// For example, Sql("INSERT INTO t (a, b)", 2) yields "INSERT INTO t (a, b) VALUES ($p0,$p1)".
    /// </summary>
    private static string Sql(string head, int n) => head + " VALUES (" + string.Join(",", Enumerable.Range(0, n).Select(i => "$p" + i)) + ")";
}
