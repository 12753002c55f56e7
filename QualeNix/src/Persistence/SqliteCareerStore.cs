/*
 * Persists a whole career to one SQLite file and reads it back, and answers history queries
 * against the same connection. Opening the store migrates the schema, and Load then rejects any
 * file whose stored schema version differs from SchemaVersion. Save writes everything in a single
 * transaction, in this order: meta values, teams and players as JSON rows, the current season's
 * stat lines, the pending game boxes, history and staff. Load rebuilds the League and Career from
 * those rows and then reloads the season's stats. Stat rows and box scores stay relational or
 * compressed, so the leaderboard methods can aggregate them with SQL GROUP BY queries.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using QualeNix.Awards;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Staff;

namespace QualeNix.Persistence;

/// <summary>
/// The save file: each career is a SQLite database. The world (teams + players as
/// JSON) lives in `meta`/`teams`/`players`; statistics and games are relational so, at the
/// end of a season, the league can be queried.
///
/// Free-agent rows are dropped before the players are written again, so one who has left
/// the league does not come back on load.
/// </summary>
public sealed class SqliteCareerStore : ICareerStore, IDisposable
{
    /// <summary>
    /// Stamped into meta only when a database is first created, so an existing file keeps the
    /// version it was made with; Load compares the two.
    /// </summary>
    public const int SchemaVersion = 4;

    /// <summary>
    /// Shared serializer settings for every JSON column and box score; read-only properties are
    /// skipped, so computed getters are never written and need no setter on load.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        IgnoreReadOnlyProperties = true,
        WriteIndented = false,
    };

    /// <summary>
    /// One connection for the store's lifetime; every command, transaction and the lazily built
    /// HistoryQueries share it.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Built on first access to History and reset through Invalidate after each Save, so its cached
    /// answers reflect the rows just written.
    /// </summary>
    private QualeNix.History.HistoryQueries? _history;

    /// <summary>Historical personal achievements and all-time leaderboards. The database holds
    /// them, so they survive the teams that no longer exist. Read-only over this connection.</summary>
    public QualeNix.History.HistoryQueries History =>
        _history ??= new QualeNix.History.HistoryQueries(_db);

    public string Path { get; }

    private SqliteCareerStore(string path)
    {
        Path = path;
        // Pooling is off, so disposing the connection releases the file instead of leaving it held
        // by a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        // WAL journaling with synchronous=NORMAL trades a little durability on power loss for
        // faster commits of the large Save transaction.
        Exec("PRAGMA journal_mode=WAL;");
        Exec("PRAGMA synchronous=NORMAL;");
        // Migration runs on every open, before any caller reads, so all tables exist even in a
        // file that Load goes on to reject by version.
        Migrate();
    }

    public static SqliteCareerStore Open(string path) => new(path);

    /// <summary>
    /// Fire-and-forget statement helper; pass the open transaction when the statement must commit
    /// or roll back with Save.
    /// </summary>
    private void Exec(string sql, SqliteTransaction? tx = null)
    {
        using var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Idempotent: every statement is CREATE ... IF NOT EXISTS or guarded by a check, so running it
    /// on each open is harmless.
    /// </summary>
    private void Migrate()
    {
        Exec("""
        CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS teams (id INTEGER PRIMARY KEY, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS players (id INTEGER PRIMARY KEY, team_id INTEGER, status INTEGER, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS batting (
            season INTEGER, player_id INTEGER, team_id INTEGER, phase INTEGER,
            g INTEGER, pa INTEGER, ab INTEGER, r INTEGER, h INTEGER, d2 INTEGER, d3 INTEGER, hr INTEGER, rbi INTEGER,
            bb INTEGER, so INTEGER, sb INTEGER, cs INTEGER, hbp INTEGER, sf INTEGER, gidp INTEGER,
            PRIMARY KEY (season, player_id, team_id, phase));
        CREATE INDEX IF NOT EXISTS ix_batting_player ON batting(player_id);
        CREATE TABLE IF NOT EXISTS pitching (
            season INTEGER, player_id INTEGER, team_id INTEGER, phase INTEGER,
            g INTEGER, gs INTEGER, outs INTEGER, bf INTEGER, h INTEGER, r INTEGER, er INTEGER, bb INTEGER, so INTEGER,
            hr INTEGER, w INTEGER, l INTEGER, sv INTEGER, pitches INTEGER, cg INTEGER,
            PRIMARY KEY (season, player_id, team_id, phase));
        CREATE INDEX IF NOT EXISTS ix_pitching_player ON pitching(player_id);
        CREATE TABLE IF NOT EXISTS games (
            id INTEGER PRIMARY KEY, season INTEGER, phase INTEGER, jornada INTEGER,
            home_id INTEGER, away_id INTEGER, home_runs INTEGER, away_runs INTEGER, innings INTEGER, box BLOB);
        CREATE INDEX IF NOT EXISTS ix_games_season ON games(season);
        CREATE TABLE IF NOT EXISTS seasons (season INTEGER PRIMARY KEY, year INTEGER, champion_id INTEGER, runner_up_id INTEGER, json TEXT);
        CREATE TABLE IF NOT EXISTS positions (
            season INTEGER, player_id INTEGER, position INTEGER, games INTEGER,
            PRIMARY KEY (season, player_id, position));
        """);

        // A career created before `e` existed has no such column: CREATE TABLE IF NOT EXISTS
        // above does nothing when the table is already there. Check first —`ADD COLUMN`
        // has no IF NOT EXISTS in SQLite.
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('batting') WHERE name = 'e'";
            // Added as NOT NULL DEFAULT 0, so rows written before the column existed read back E =
            // 0 and GetInt32 never meets a NULL.
            if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                Exec("ALTER TABLE batting ADD COLUMN e INTEGER NOT NULL DEFAULT 0;");
        }

        // History tables are created by their own store on the same connection, after the core
        // tables.
        QualeNix.History.HistoryStore.Create(_db);

        // The coaching staffs. `CREATE TABLE IF NOT EXISTS` makes this idempotent, and it
        // adds nothing to SchemaVersion: a career without them is not an older version, it
        // is backfilled by StaffSystem.Ensure the first time it is loaded.
        Exec("""
        CREATE TABLE IF NOT EXISTS staff (id INTEGER PRIMARY KEY, team_id INTEGER, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS staff_gm (team_id INTEGER PRIMARY KEY, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS season_goals (season INTEGER, team_id INTEGER, json TEXT NOT NULL, PRIMARY KEY (season, team_id));
        """);

        using var pin = _db.CreateCommand();
        // OR IGNORE writes the version only into a brand-new database; an older file keeps its
        // lower value, and Load sees that.
        pin.CommandText = "INSERT OR IGNORE INTO meta(key, value) VALUES ('schema', $v)";
        pin.Parameters.AddWithValue("$v", SchemaVersion.ToString());
        pin.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- persist

    private void Meta(SqliteTransaction tx, string key, string value)
    {
        // Upsert into meta: a new key is inserted and an existing key has its value replaced, so
        // Save can rewrite the same keys every time.
        using var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO meta(key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Everything below runs in one transaction, so a failure anywhere leaves the previous save
    /// intact; the in-memory cleanup at the end runs only after Commit succeeds.
    /// </summary>
    public void Save(Career career)
    {
        using var tx = _db.BeginTransaction();

        // RNG state: so a restored career does not replay the same season.
        career.State.RngState = career.Rng.State;

        // RngState must be copied into State before this serialization, otherwise the stored state
        // would hold the generator's old position.
        Meta(tx, "state", JsonSerializer.Serialize(career.State, Json));
        Meta(tx, "summary", JsonSerializer.Serialize(SaveSummaryData.From(career), Json));
        // Saved so that ids handed out after a reload do not collide with players already stored;
        // Load falls back to 1 if the key is missing.
        Meta(tx, "next_player_id", career.League.NextPlayerId.ToString());

        using (var cmd = _db.CreateCommand())
        {
            cmd.Transaction = tx;
            // One prepared command reused for every team; only the two parameter values change per
            // row.
            cmd.CommandText = "INSERT OR REPLACE INTO teams(id, json) VALUES ($id, $json)";
            var id = cmd.Parameters.Add("$id", SqliteType.Integer);
            var json = cmd.Parameters.Add("$json", SqliteType.Text);
            foreach (var t in career.League.Teams)
            {
                id.Value = t.Id;
                json.Value = JsonSerializer.Serialize(t, Json);
                cmd.ExecuteNonQuery();
            }
        }

        // Free-agent and draft-pool rows go first, so one who is no longer in the league (an
        // undrafted prospect leaves it after the draft) is not kept; every current player is then
        // written again.
        Exec($"DELETE FROM players WHERE status = {(int)PlayerStatus.FreeAgent}", tx);
        // Draft-pool rows are cleared the same way as free agents, so after the draft an unsigned
        // prospect is not written back unless it is still in League.Players.
        using (var cmd = _db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM players WHERE status = $s";
            cmd.Parameters.AddWithValue("$s", (int)PlayerStatus.DraftPool);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = _db.CreateCommand())
        {
            cmd.Transaction = tx;
            // INSERT OR REPLACE on the id primary key overwrites a player whose team or status
            // changed since the last save.
            cmd.CommandText = "INSERT OR REPLACE INTO players(id, team_id, status, json) VALUES ($id, $t, $s, $json)";
            var id = cmd.Parameters.Add("$id", SqliteType.Integer);
            var tid = cmd.Parameters.Add("$t", SqliteType.Integer);
            var st = cmd.Parameters.Add("$s", SqliteType.Integer);
            var json = cmd.Parameters.Add("$json", SqliteType.Text);
            foreach (var p in career.League.Players.Values)
            {
                id.Value = p.Id;
                tid.Value = p.TeamId;
                st.Value = (int)p.Status;
                json.Value = JsonSerializer.Serialize(p, Json);
                cmd.ExecuteNonQuery();
            }
        }

        // Stat rows are keyed by this season number; rows from earlier seasons are never touched
        // here.
        int season = career.State.SeasonNumber;

        // An idempotent rewrite of the season's stats: when the regular season is resumed
        // (for playoffs after leaving the career and coming back), the regular-season stats
        // must be overwritten, not duplicated.
        if (career.Stats.Batting.Count > 0 || career.Stats.Pitching.Count > 0)
        {
            // The guard above means an empty in-memory stat set never wipes stored rows; when
            // there is data, all three tables are cleared for the season and fully rewritten.
            Exec($"DELETE FROM batting WHERE season = {season}", tx);
            Exec($"DELETE FROM pitching WHERE season = {season}", tx);
            Exec($"DELETE FROM positions WHERE season = {season}", tx);
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO positions (season, player_id, position, games) VALUES ($s,$p,$pos,$g)";
                // Parameters are filled by index, so the order of this name array must match the
                // order of the values assigned below.
                foreach (var p in new[] { "$s", "$p", "$pos", "$g" }) cmd.Parameters.Add(p, SqliteType.Integer);
                // PositionGames is keyed by (player id, position) with a games count; Load
                // rebuilds the same dictionary from this table.
                foreach (var ((pid, pos), games) in career.Stats.PositionGames)
                {
                    cmd.Parameters[0].Value = season;
                    cmd.Parameters[1].Value = pid;
                    cmd.Parameters[2].Value = (int)pos;
                    cmd.Parameters[3].Value = games;
                    cmd.ExecuteNonQuery();
                }
            }

            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO batting (season, player_id, team_id, phase, g, pa, ab, r, h, d2, d3, hr, rbi, bb, so, sb, cs, hbp, sf, gidp, e)
                    VALUES ($s,$p,$t,$ph,$g,$pa,$ab,$r,$h,$d2,$d3,$hr,$rbi,$bb,$so,$sb,$cs,$hbp,$sf,$gidp,$e)
                    """;
                // Twenty-one parameters, matching the explicit column list above, which includes
                // the later-added e column.
                foreach (var p in new[] { "$s", "$p", "$t", "$ph", "$g", "$pa", "$ab", "$r", "$h", "$d2", "$d3", "$hr", "$rbi", "$bb", "$so", "$sb", "$cs", "$hbp", "$sf", "$gidp", "$e" })
                    cmd.Parameters.Add(p, SqliteType.Integer);
                foreach (var (k, l) in career.Stats.Batting)
                {
                    // The value array must follow the name array exactly: index 0 is season, 3 is
                    // phase cast to int, 20 is E.
                    object[] v = [season, k.PlayerId, k.TeamId, (int)k.Phase, l.G, l.PA, l.AB, l.R, l.H, l.D2, l.D3,
                        l.HR, l.RBI, l.BB, l.SO, l.SB, l.CS, l.HBP, l.SF, l.GIDP, l.E];
                    for (int i = 0; i < v.Length; i++) cmd.Parameters[i].Value = v[i];
                    cmd.ExecuteNonQuery();
                }
            }
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                // No column list here: the values rely on the table's declared column order, which
                // for pitching has had nothing appended.
                cmd.CommandText = "INSERT INTO pitching VALUES ($s,$p,$t,$ph,$g,$gs,$outs,$bf,$h,$r,$er,$bb,$so,$hr,$w,$l,$sv,$pitches,$cg)";
                foreach (var p in new[] { "$s", "$p", "$t", "$ph", "$g", "$gs", "$outs", "$bf", "$h", "$r", "$er", "$bb", "$so", "$hr", "$w", "$l", "$sv", "$pitches", "$cg" })
                    cmd.Parameters.Add(p, SqliteType.Integer);
                foreach (var (k, l) in career.Stats.Pitching)
                {
                    // Nineteen values in table order, from season through CG.
                    object[] v = [season, k.PlayerId, k.TeamId, (int)k.Phase, l.G, l.GS, l.Outs, l.BF, l.H, l.R,
                        l.ER, l.BB, l.SO, l.HR, l.W, l.L, l.SV, l.Pitches, l.CG];
                    for (int i = 0; i < v.Length; i++) cmd.Parameters[i].Value = v[i];
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Only games played since the last save are pending; their ids are primary keys, so
        // writing the same game again replaces it.
        if (career.PendingResults.Count > 0)
        {
            using var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT OR REPLACE INTO games(id, season, phase, jornada, home_id, away_id, home_runs, away_runs, innings, box)
                VALUES ($id,$s,$ph,$d,$h,$a,$hr,$ar,$i,$box)
                """;
            foreach (var p in new[] { "$id", "$s", "$ph", "$d", "$h", "$a", "$hr", "$ar", "$i", "$box" })
                cmd.Parameters.Add(new SqliteParameter { ParameterName = p });
            foreach (var g in career.PendingResults)
            {
                // The full GameResult is kept as Brotli-compressed JSON in box, and the score
                // columns are duplicated beside it so queries need not decompress.
                object[] v = [g.GameId, g.Season, (int)g.Phase, g.Jornada, g.Home.TeamId, g.Away.TeamId,
                    g.Home.Runs, g.Away.Runs, g.Innings, Compress(JsonSerializer.Serialize(g, Json))];
                for (int i = 0; i < v.Length; i++) cmd.Parameters[i].Value = v[i];
                cmd.ExecuteNonQuery();
            }
        }

        // Everything historical in one call, in the same transaction.
        QualeNix.History.HistoryStore.Save(_db, tx, career);

        // Who is sitting in which chair; the career is unplayable without them.
        QualeNix.Staff.StaffStore.Save(_db, tx, career.League.Staff, Json);

        // The in-memory cleanup below happens only after Commit: if Commit throws, the pending
        // games are still there for the next Save.
        tx.Commit();
        career.PendingResults.Clear();
        career.History.Saved();
        // Null-conditional: if History was never read there is no cache to reset.
        _history?.Invalidate();     // the career just grew: stale cache otherwise
    }

    /// <summary>
    /// Stores the season's summary: season, year, champion, runner-up and the whole
    /// summary as JSON. Saving the same season again replaces it.
    /// </summary>
    public void SaveSeasonSummary(SeasonSummary s)
    {
        // Runs outside any transaction and commits on its own; the season primary key makes a
        // repeat save replace the earlier row.
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO seasons(season, year, champion_id, runner_up_id, json) VALUES ($s,$y,$c,$r,$j)";
        cmd.Parameters.AddWithValue("$s", s.Season);
        cmd.Parameters.AddWithValue("$y", s.Year);
        // A season without a champion or runner-up stores SQL NULL rather than a placeholder id.
        cmd.Parameters.AddWithValue("$c", (object?)s.ChampionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$r", (object?)s.RunnerUpId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(s, Json));
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- load

    public static Career Load(string path)
    {
        // On any failure below, the catch disposes this store and rethrows, so a rejected file is
        // not left open.
        var store = Open(path);
        try
        {
            // A missing state row means nothing was ever saved into this file, and the load stops
            // here.
            string? state = store.Scalar("SELECT value FROM meta WHERE key='state'")
                ?? throw new InvalidDataException("Partida vacía o dañada.");
            // Any older schema is rejected; anything other than the current one is unknown.
            string? ver = store.Scalar("SELECT value FROM meta WHERE key='schema'");
            // Two checks: a numeric version below SchemaVersion gets the old-save message;
            // anything else not equal to it, including a missing or non-numeric value, gets the
            // unknown-version message. For example a stored 3 hits the first check, while 5 or
            // null fails the second.
            if (int.TryParse(ver, out int v) && v < SchemaVersion)
                throw new InvalidDataException("Esta partida es de una versión anterior y ya no se puede abrir.");
            if (ver != SchemaVersion.ToString())
                throw new InvalidDataException($"Versión de partida desconocida ({ver}).");

            // State is restored after the version checks, so the JSON shape is assumed to match
            // the current CareerState.
            var st = JsonSerializer.Deserialize<CareerState>(state, Json)!;
            // Teams and players are added to this League below; NextPlayerId defaults to 1 when
            // the meta key is absent.
            var league = new League { NextPlayerId = int.Parse(store.Scalar("SELECT value FROM meta WHERE key='next_player_id'") ?? "1") };

            using (var cmd = store._db.CreateCommand())
            {
                // Ordered by id so that League.Teams comes back in a stable order.
                cmd.CommandText = "SELECT json FROM teams ORDER BY id";
                using var r = cmd.ExecuteReader();
                while (r.Read()) league.Teams.Add(JsonSerializer.Deserialize<Team>(r.GetString(0), Json)!);
                // Arte y escudos son datos del juego, no de la partida: el vestido vive en el
                // código, así que una partida cargada se reviste con el código actual en vez
                // de conservar el color con que se guardó.
                foreach (var t in league.Teams)
                {
                    // Teams whose Abbr matches no province keep the colors stored in their JSON.
                    var pr = LeagueData.Provinces.FirstOrDefault(p => p.Abbr == t.Abbr);
                    if (pr != null) { t.PrimaryColor = pr.Primary; t.SecondaryColor = pr.Secondary; }
                }
            }
            using (var cmd = store._db.CreateCommand())
            {
                cmd.CommandText = "SELECT json FROM players ORDER BY id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The stored player JSON is passed through PlayerTraits.UpgradeJson before
                    // deserializing, so older trait shapes are adapted first.
                    var p = JsonSerializer.Deserialize<Player>(QualeNix.Generation.PlayerTraits.UpgradeJson(r.GetString(0)), Json)!;
                    // Clamps potential up to current overall, so a player loaded with potential
                    // below overall ends with the two equal, for example 70 and 75 become 75 and
                    // 75.
                    p.Potential = Math.Max(p.Potential, p.Overall);
                    // The indexer assigns by id, so a repeated id would keep the last row read.
                    league.Players[p.Id] = p;
                }
            }
            // A save predating the traits comes back without them: they are filled in here.
            QualeNix.Generation.PlayerTraits.Backfill(league, st.Year);
            // The staff, attached to the league they work for. A save from before the staff
            // existed comes back empty and StaffSystem.Ensure fills it below.
            league.Staff = QualeNix.Staff.StaffStore.Load(store._db, Json);
            // The store is handed to the Career, which now owns the connection; the catch only
            // disposes it if something fails before this method returns.
            var career = new Career(st, league) { Store = store };
            // Staff must exist before the stats and history loads that follow.
            QualeNix.Staff.StaffSystem.Ensure(career);
            store.LoadSeasonStats(career);
            QualeNix.History.HistoryStore.Load(store._db, career);
            return career;
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reloads the season's accumulated stats into <see cref="Career.Stats"/>. If the season
    /// has saved batting but no saved positions, the position games are recomputed from the
    /// stored regular-season games.
    /// </summary>
    private void LoadSeasonStats(Career career)
    {
        // Only the current season is reloaded; earlier seasons stay in the database for the
        // historical queries.
        int season = career.State.SeasonNumber;

        // Each stored row becomes one StatKey entry of (player, team, phase), the same key shape
        // Save iterates over.
        foreach (var (playerId, row) in BattingRows($"season = {season}"))
            career.Stats.Batting[new StatKey(playerId, row.TeamId, row.Phase)] = row.Line;
        foreach (var (playerId, row) in PitchingRows($"season = {season}"))
            career.Stats.Pitching[new StatKey(playerId, row.TeamId, row.Phase)] = row.Line;

        using (var cmd = _db.CreateCommand())
        {
            // Restores the games-at-position counts written by Save for this season.
            cmd.CommandText = $"SELECT player_id, position, games FROM positions WHERE season = {season}";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                career.Stats.PositionGames[(r.GetInt32(0), (Position)r.GetInt32(1))] = r.GetInt32(2);
        }

        // Backfill for saves predating the position table: when the season has saved
        // batting but no positions, they are recomputed from the lineups in the games.
        if (career.Stats.PositionGames.Count == 0 && career.Stats.Batting.Count > 0)
        {
            // Only regular-phase games are replayed, in id order.
            using var cmd = _db.CreateCommand();
            cmd.CommandText = $"SELECT box FROM games WHERE season = {season} AND phase = {(int)GamePhase.Regular} ORDER BY id";
            using var r = cmd.ExecuteReader();
            // A throwaway SeasonStats is used so that replaying the games does not double the
            // batting and pitching lines already loaded; only its position counts are copied over.
            var stats = new SeasonStats();
            while (r.Read())
            {
                // Rows whose box is not a blob are skipped instead of failing the load.
                if (r.GetValue(0) is not byte[] blob) continue;
                if (JsonSerializer.Deserialize<GameResult>(Decompress(blob), Json) is { } g) stats.Apply(g);
            }
            foreach (var (key, games) in stats.PositionGames) career.Stats.PositionGames[key] = games;
        }
    }

    /// <summary>
    /// Returns null both when there is no row and when the value is not text; every meta value is
    /// written as text.
    /// </summary>
    private string? Scalar(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Returns null when no game has this id; otherwise decompresses and deserializes the stored
    /// box.
    /// </summary>
    public GameResult? LoadGame(int gameId)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT box FROM games WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", gameId);
        return cmd.ExecuteScalar() is byte[] blob ? JsonSerializer.Deserialize<GameResult>(Decompress(blob), Json) : null;
    }

    public List<SeasonSummary> SeasonSummaries()
    {
        var list = new List<SeasonSummary>();
        using var cmd = _db.CreateCommand();
        // Newest season first.
        cmd.CommandText = "SELECT json FROM seasons ORDER BY season DESC";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(JsonSerializer.Deserialize<SeasonSummary>(r.GetString(0), Json)!);
        return list;
    }

    // ------------------------------------------------------------ historical

    /// <summary>Batting lines matching the filter, each paired with its player id, by season.</summary>
    private IEnumerable<(int playerId, SeasonBattingRow row)> BattingRows(string where)
    {
        // Builds a full list instead of yielding, so the reader and command are disposed before
        // the caller enumerates.
        using var cmd = _db.CreateCommand();
        // The where text is inserted as-is into the SQL; callers here pass only integer
        // comparisons built in code.
        cmd.CommandText =
            "SELECT season, player_id, team_id, phase, g, pa, ab, r, h, d2, d3, hr, rbi, bb, so, sb, cs, hbp, sf, gidp, e " +
            "FROM batting WHERE " + where + " ORDER BY season";
        using var r = cmd.ExecuteReader();
        var list = new List<(int, SeasonBattingRow)>();
        while (r.Read())
        {
            var l = new BattingLine
            {
                G = r.GetInt32(4), PA = r.GetInt32(5), AB = r.GetInt32(6), R = r.GetInt32(7), H = r.GetInt32(8),
                D2 = r.GetInt32(9), D3 = r.GetInt32(10), HR = r.GetInt32(11), RBI = r.GetInt32(12), BB = r.GetInt32(13),
                SO = r.GetInt32(14), SB = r.GetInt32(15), CS = r.GetInt32(16), HBP = r.GetInt32(17), SF = r.GetInt32(18),
                GIDP = r.GetInt32(19), E = r.GetInt32(20),
            };
            // Column 1 is the player id, paired with the row so LoadSeasonStats can rebuild a
            // StatKey; season, team and phase go into the row.
            list.Add((r.GetInt32(1), new SeasonBattingRow(r.GetInt32(0), r.GetInt32(2), (GamePhase)r.GetInt32(3), l)));
        }
        return list;
    }

    /// <summary>
    /// Same pattern as BattingRows for the pitching table, with nineteen columns mapped by
    /// position.
    /// </summary>
    private IEnumerable<(int playerId, SeasonPitchingRow row)> PitchingRows(string where)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText =
            "SELECT season, player_id, team_id, phase, g, gs, outs, bf, h, r, er, bb, so, hr, w, l, sv, pitches, cg " +
            "FROM pitching WHERE " + where + " ORDER BY season";
        using var r = cmd.ExecuteReader();
        var list = new List<(int, SeasonPitchingRow)>();
        while (r.Read())
        {
            var l = new PitchingLine
            {
                G = r.GetInt32(4), GS = r.GetInt32(5), Outs = r.GetInt32(6), BF = r.GetInt32(7), H = r.GetInt32(8),
                R = r.GetInt32(9), ER = r.GetInt32(10), BB = r.GetInt32(11), SO = r.GetInt32(12), HR = r.GetInt32(13),
                W = r.GetInt32(14), L = r.GetInt32(15), SV = r.GetInt32(16), Pitches = r.GetInt32(17), CG = r.GetInt32(18),
            };
            list.Add((r.GetInt32(1), new SeasonPitchingRow(r.GetInt32(0), r.GetInt32(2), (GamePhase)r.GetInt32(3), l)));
        }
        return list;
    }

    /// <summary>
    /// All seasons and phases for one player, oldest season first.
    /// </summary>
    public List<SeasonBattingRow> PlayerBatting(int playerId) =>
        BattingRows($"player_id = {playerId}").Select(x => x.row).ToList();

    public List<SeasonPitchingRow> PlayerPitching(int playerId) =>
        PitchingRows($"player_id = {playerId}").Select(x => x.row).ToList();

    /// <summary>
    /// Each entry holds a SQL aggregate, an optional HAVING template whose {0} receives the
    /// qualifying minimum, and the numeric format for display. For example 150 hits over 500
    /// at-bats gives 0.3, shown as .300.
    /// </summary>
    private static readonly Dictionary<string, (string expr, string having, string fmt)> BatStats = new()
    {
        ["H"] = ("SUM(h)", "", "0"),
        ["HR"] = ("SUM(hr)", "", "0"),
        ["RBI"] = ("SUM(rbi)", "", "0"),
        ["SB"] = ("SUM(sb)", "", "0"),
        ["R"] = ("SUM(r)", "", "0"),
        ["AVG"] = ("CAST(SUM(h) AS REAL) / SUM(ab)", "HAVING SUM(ab) >= {0}", ".000"),
    };
    /// <summary>
    /// IP divides outs by 3.0, so 271 outs is 90.33 and the "0" format shows 90; ERA scales earned
    /// runs to 27 outs, so 30 ER over 270 outs is 3.00.
    /// </summary>
    private static readonly Dictionary<string, (string expr, string having, string fmt)> PitStats = new()
    {
        ["W"] = ("SUM(w)", "", "0"),
        ["SO"] = ("SUM(so)", "", "0"),
        ["SV"] = ("SUM(sv)", "", "0"),
        ["IP"] = ("SUM(outs) / 3.0", "", "0"),
        ["ERA"] = ("SUM(er) * 27.0 / SUM(outs)", "HAVING SUM(outs) >= {0}", "0.00"),
    };

    /// <summary>
    /// Groups by player across every season and team, for phase 0 rows only, then sorts by the
    /// aggregate and keeps the top limit.
    /// </summary>
    private List<LeaderRow> Leaders(string table, (string expr, string having, string fmt) s, int limit, int minQual, bool asc)
    {
        var list = new List<LeaderRow>();
        using var cmd = _db.CreateCommand();
        // Only rate stats have a HAVING template; counting stats list every player regardless of
        // playing time.
        string having = s.having.Length > 0 ? string.Format(s.having, minQual) : "";
        cmd.CommandText =
            $"SELECT player_id, {s.expr} AS v FROM {table} WHERE phase = 0 GROUP BY player_id {having} " +
            $"ORDER BY v {(asc ? "ASC" : "DESC")} LIMIT {limit}";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A ratio whose denominator sums to zero comes back from SQLite as NULL, and such rows
            // are skipped here.
            if (r.IsDBNull(1)) continue;
            double v = r.GetDouble(1);
            list.Add(new LeaderRow(r.GetInt32(0), v, v.ToString(s.fmt)));
        }
        return list;
    }

    /// <summary>
    /// The stat must be a key of BatStats; any other string makes the dictionary lookup throw.
    /// </summary>
    public List<LeaderRow> CareerBattingLeaders(string stat, int limit) =>
        Leaders("batting", BatStats[stat], limit, minQual: QualeNix.History.HistoryQueries.CareerQual, asc: false);
    /// <summary>
    /// Ascending order only for ERA, where a lower value ranks higher.
    /// </summary>
    public List<LeaderRow> CareerPitchingLeaders(string stat, int limit) =>
        Leaders("pitching", PitStats[stat], limit, minQual: QualeNix.History.HistoryQueries.CareerQual, asc: stat == "ERA");

    /// <summary>Most productive single seasons (regular season only).</summary>
    public List<(int season, LeaderRow row)> SingleSeasonRecords(string stat, int limit)
    {
        // minimum eligibility for a single season, summed over every team the player
        // appeared for that season
        bool bat = BatStats.ContainsKey(stat);
        // Any stat not found in BatStats is looked up in PitStats, so an unknown name throws
        // there.
        var s = bat ? BatStats[stat] : PitStats[stat];
        string table = bat ? "batting" : "pitching";
        // Batting qualifies by at-bats and pitching by outs, each with its own single-season
        // threshold.
        int minQual = bat ? QualeNix.History.HistoryQueries.SeasonQualAB : QualeNix.History.HistoryQueries.SeasonQualOuts;
        string having = s.having.Length > 0 ? string.Format(s.having, minQual) : "";
        bool asc = stat == "ERA";
        var list = new List<(int, LeaderRow)>();
        using var cmd = _db.CreateCommand();
        // season + player grouping: otherwise one row would blend a player's different years.
        cmd.CommandText =
            $"SELECT season, player_id, {s.expr} AS v FROM {table} WHERE phase = 0 GROUP BY season, player_id {having} " +
            $"ORDER BY v {(asc ? "ASC" : "DESC")} LIMIT {limit}";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Column 2 holds the value here, because season is selected first.
            if (r.IsDBNull(2)) continue;
            double v = r.GetDouble(2);
            list.Add((r.GetInt32(0), new LeaderRow(r.GetInt32(1), v, v.ToString(s.fmt))));
        }
        return list;
    }

    // ---------------------------------------------------------------- codec

    private static byte[] Compress(string text)
    {
        using var ms = new MemoryStream();
        // The Brotli stream is closed at the end of this block so it flushes its final block into
        // ms before ToArray runs.
        using (var brotli = new System.IO.Compression.BrotliStream(ms, System.IO.Compression.CompressionLevel.Fastest))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            brotli.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reverses Compress: Brotli-decodes the bytes and reads the result as UTF-8 text.
    /// </summary>
    private static string Decompress(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var brotli = new System.IO.Compression.BrotliStream(ms, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(brotli, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Closes the file; the Career that received this store through Store holds the same instance.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
