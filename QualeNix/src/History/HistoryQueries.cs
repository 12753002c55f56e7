using System.Text.Json;
using Microsoft.Data.Sqlite;
using QualeNix.Awards;
using QualeNix.Models;
using QualeNix.Persistence;

namespace QualeNix.History;

/// <summary>
/// LECTURA del historial guardado: las tablas que escriben <see cref="HistoryStore"/> y
/// <see cref="TransactionStore"/>, más los marcadores de todos los tiempos sobre las tablas de
/// estadísticas. Solo consultas; sirve igual sobre la conexión del almacén que sobre una de solo
/// lectura.
/// </summary>
public sealed class HistoryQueries
{
    /// <summary>Temporada regular completa: las jornadas que fijan el ritmo de la temporada abierta.</summary>
    public const int RegularJornadas = 90;
    /// <summary>Mínimos de los promedios: en la carrera y en una temporada (243 VB, 72 IP).</summary>
    public const int CareerQual = 1500, SeasonQualAB = 243, SeasonQualOuts = 216;

    private readonly SqliteConnection _db;
    private Dictionary<int, (double RunsPerPA, double Era)>? _contexts;

    public HistoryQueries(SqliteConnection db) { _db = db; }

    /// <summary>Tira lo calculado: la base creció.</summary>
    public void Invalidate() => _contexts = null;

    // ------------------------------------------------------------ marcadores

    /// <summary>Un dato de los marcadores: su expresión SQL, su formato y si es un promedio (pide mínimo).</summary>
    private sealed record Stat(string Expr, string Fmt, bool Rate = false, bool Asc = false);

    private static readonly Dictionary<string, Stat> Bat = new()
    {
        ["HR"] = new("SUM(hr)", "0"), ["H"] = new("SUM(h)", "0"), ["RBI"] = new("SUM(rbi)", "0"),
        ["R"] = new("SUM(r)", "0"), ["2B"] = new("SUM(d2)", "0"), ["3B"] = new("SUM(d3)", "0"),
        ["SB"] = new("SUM(sb)", "0"), ["BB"] = new("SUM(bb)", "0"), ["G"] = new("SUM(g)", "0"),
        ["AVG"] = new("CAST(SUM(h) AS REAL) / SUM(ab)", ".000", true),
        ["OBP"] = new("CAST(SUM(h) + SUM(bb) + SUM(hbp) AS REAL) / (SUM(ab) + SUM(bb) + SUM(hbp) + SUM(sf))", ".000", true),
        ["SLG"] = new("CAST(SUM(h) + SUM(d2) + 2 * SUM(d3) + 3 * SUM(hr) AS REAL) / SUM(ab)", ".000", true),
        ["OPS"] = new("CAST(SUM(h) + SUM(bb) + SUM(hbp) AS REAL) / (SUM(ab) + SUM(bb) + SUM(hbp) + SUM(sf))"
                      + " + CAST(SUM(h) + SUM(d2) + 2 * SUM(d3) + 3 * SUM(hr) AS REAL) / SUM(ab)", ".000", true),
    };

    private static readonly Dictionary<string, Stat> Pit = new()
    {
        ["W"] = new("SUM(w)", "0"), ["SO"] = new("SUM(so)", "0"), ["SV"] = new("SUM(sv)", "0"),
        ["IP"] = new("SUM(outs) / 3.0", "0"), ["CG"] = new("SUM(cg)", "0"), ["GS"] = new("SUM(gs)", "0"),
        ["G"] = new("SUM(g)", "0"), ["L"] = new("SUM(l)", "0"),
        ["ERA"] = new("SUM(er) * 27.0 / SUM(outs)", "0.00", true, true),
        ["WHIP"] = new("(SUM(h) + SUM(bb)) * 3.0 / SUM(outs)", "0.00", true, true),
    };

    /// <summary>Si el dato es un promedio: solo cuenta con un mínimo de turnos o entradas.</summary>
    public static bool IsRate(string key, bool pitching) =>
        (pitching ? Pit : Bat).TryGetValue(key, out var s) && s.Rate;

    public List<LeaderRow> CareerBattingLeaders(string stat, int limit, GamePhase phase = GamePhase.Regular, int? teamId = null) =>
        Career(false, stat, limit, phase, teamId);

    public List<LeaderRow> CareerPitchingLeaders(string stat, int limit, GamePhase phase = GamePhase.Regular, int? teamId = null) =>
        Career(true, stat, limit, phase, teamId);

    public List<(int Season, LeaderRow Row)> SingleSeasonBatting(string stat, int limit, GamePhase phase = GamePhase.Regular, int? teamId = null) =>
        SingleSeason(false, stat, limit, phase, teamId);

    public List<(int Season, LeaderRow Row)> SingleSeasonPitching(string stat, int limit, GamePhase phase = GamePhase.Regular, int? teamId = null) =>
        SingleSeason(true, stat, limit, phase, teamId);

    /// <summary>
    /// Lo acumulado de por vida (o en un equipo). Los promedios piden 1500 VB o outs; en la
    /// postemporada, una décima parte.
    /// </summary>
    private List<LeaderRow> Career(bool pitching, string key, int limit, GamePhase phase, int? teamId)
    {
        var s = (pitching ? Pit : Bat)[key];
        int min = s.Rate ? (phase == GamePhase.Regular ? CareerQual : CareerQual / 10) : 0;
        var list = new List<LeaderRow>();
        foreach (var (_, pid, v) in Ranked(pitching, s, false, phase, teamId))
        {
            if (v.Qual < min) continue;
            list.Add(new LeaderRow(pid, v.Value, v.Value.ToString(s.Fmt)));
            if (list.Count >= limit) break;
        }
        return list;
    }

    /// <summary>
    /// Las mejores temporadas de un jugador, sumando todos sus equipos de ese año (o solo el
    /// equipo pedido). Los promedios piden 243 VB o 72 IP; la temporada abierta, a su ritmo.
    /// </summary>
    private List<(int Season, LeaderRow Row)> SingleSeason(bool pitching, string key, int limit, GamePhase phase, int? teamId)
    {
        var s = (pitching ? Pit : Bat)[key];
        var open = OpenSeasons();
        double min = !s.Rate ? 0 : (pitching ? SeasonQualOuts : SeasonQualAB) * (phase == GamePhase.Regular ? 1 : 0.1);
        var list = new List<(int, LeaderRow)>();
        foreach (var (season, pid, v) in Ranked(pitching, s, true, phase, teamId))
        {
            double pace = open.TryGetValue(season, out var j) ? Math.Min(1, j / (double)RegularJornadas) : 1;
            if (v.Qual < min * pace) continue;
            list.Add((season, new LeaderRow(pid, v.Value, v.Value.ToString(s.Fmt))));
            if (list.Count >= limit) break;
        }
        return list;
    }

    /// <summary>Cada jugador (o jugador y temporada) con su valor y su cantidad calificadora, del mejor al peor.</summary>
    private IEnumerable<(int Season, int PlayerId, (double Value, int Qual) V)> Ranked(bool pitching, Stat s, bool bySeason,
        GamePhase phase, int? teamId)
    {
        using var cmd = _db.CreateCommand();
        string table = pitching ? "pitching" : "batting", qual = pitching ? "SUM(outs)" : "SUM(ab)";
        string group = bySeason ? "season, player_id" : "player_id";
        cmd.CommandText =
            $"SELECT {(bySeason ? "season" : "0")}, player_id, {s.Expr} AS v, {qual} FROM {table} " +
            $"WHERE phase = $ph{(teamId is null ? "" : " AND team_id = $t")} GROUP BY {group} " +
            $"ORDER BY v {(s.Asc ? "ASC" : "DESC")}, player_id";
        cmd.Parameters.AddWithValue("$ph", (int)phase);
        if (teamId is { } t) cmd.Parameters.AddWithValue("$t", t);
        var rows = new List<(int, int, (double, int))>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A ratio with a zero denominator is NULL in SQLite, so such rows rank nowhere.
            if (r.IsDBNull(2)) continue;
            rows.Add((r.GetInt32(0), r.GetInt32(1), (r.GetDouble(2), r.GetInt32(3))));
        }
        return rows;
    }

    /// <summary>
    /// Las temporadas con estadística guardada y aún sin resumen (la que está en curso), con las
    /// jornadas de la regular que llevan jugadas.
    /// </summary>
    public Dictionary<int, int> OpenSeasons()
    {
        var open = new Dictionary<int, int>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT b.season, (SELECT COALESCE(MAX(g.jornada), 0) FROM games g WHERE g.season = b.season AND g.phase = 0)
            FROM (SELECT DISTINCT season FROM batting UNION SELECT DISTINCT season FROM pitching) b
            WHERE b.season NOT IN (SELECT season FROM seasons)
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read()) open[r.GetInt32(0)] = r.GetInt32(1);
        return open;
    }

    /// <summary>Los primeros <paramref name="n"/> de todos los tiempos en cada dato, bateo y pitcheo (serie regular).</summary>
    public List<RankRow> TopRanks(int n)
    {
        var list = new List<RankRow>();
        foreach (var (pitching, stats) in new[] { (false, Bat), (true, Pit) })
            foreach (var key in stats.Keys)
            {
                var rows = Career(pitching, key, n, GamePhase.Regular, null);
                for (int i = 0; i < rows.Count; i++)
                    list.Add(new RankRow(key, pitching, i + 1, rows[i].PlayerId, rows[i].Value, rows[i].Display));
            }
        return list;
    }

    /// <summary>Los puestos de un jugador en los marcadores guardados en el último receso.</summary>
    public List<StatRank> SavedRanks(int playerId)
    {
        var list = new List<StatRank>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT stat, pitching, value, display, rank FROM player_ranks WHERE player_id = $p ORDER BY rank, stat";
        cmd.Parameters.AddWithValue("$p", playerId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new StatRank(r.GetString(0), r.GetInt32(1) != 0, r.GetDouble(2), r.GetString(3), r.GetInt32(4)));
        return list;
    }

    /// <summary>Carreras por aparición y PCL de la liga en cada temporada regular guardada.</summary>
    public Dictionary<int, (double RunsPerPA, double Era)> LeagueContexts()
    {
        if (_contexts != null) return _contexts;
        var bat = new Dictionary<int, BattingLine>();
        var pit = new Dictionary<int, PitchingLine>();
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT season, SUM(pa), SUM(ab), SUM(h), SUM(d2), SUM(d3), SUM(hr), SUM(bb), SUM(hbp) FROM batting WHERE phase = 0 GROUP BY season";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                bat[r.GetInt32(0)] = new BattingLine
                {
                    PA = r.GetInt32(1), AB = r.GetInt32(2), H = r.GetInt32(3), D2 = r.GetInt32(4), D3 = r.GetInt32(5),
                    HR = r.GetInt32(6), BB = r.GetInt32(7), HBP = r.GetInt32(8),
                };
        }
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT season, SUM(outs), SUM(er) FROM pitching WHERE phase = 0 GROUP BY season";
            using var r = cmd.ExecuteReader();
            while (r.Read()) pit[r.GetInt32(0)] = new PitchingLine { Outs = r.GetInt32(1), ER = r.GetInt32(2) };
        }
        // The same fallbacks as the awards: 0.12 runs per appearance and a 4.50 ERA.
        _contexts = new();
        foreach (var s in bat.Keys.Union(pit.Keys))
        {
            var b = bat.GetValueOrDefault(s);
            var p = pit.GetValueOrDefault(s);
            _contexts[s] = (b is { PA: > 0 } ? b.RC / b.PA : 0.12, p is { Outs: > 0 } ? p.Era : 4.5);
        }
        return _contexts;
    }

    /// <summary>
    /// Lo que dio cada jugador en la serie regular: temporadas jugadas, juegos y valor de carrera
    /// (la fórmula del Salón). Los que no jugaron no figuran.
    /// </summary>
    public Dictionary<int, (int Seasons, int Games, double Value)> CareerOutcomes(List<int> playerIds)
    {
        var result = new Dictionary<int, (int, int, double)>();
        if (playerIds.Count == 0) return result;
        var lg = LeagueContexts();
        var bat = new Dictionary<(int Player, int Season), BattingLine>();
        var pit = new Dictionary<(int Player, int Season), PitchingLine>();
        var ids = playerIds.Distinct().ToList();
        // The ids go in as parameters, one per player.
        string inList = string.Join(",", ids.Select((_, i) => "$i" + i));
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = $"SELECT player_id, season, SUM(g), SUM(pa), SUM(ab), SUM(h), SUM(d2), SUM(d3), SUM(hr), SUM(bb), SUM(hbp), SUM(sb), SUM(cs) " +
                              $"FROM batting WHERE phase = 0 AND player_id IN ({inList}) GROUP BY player_id, season";
            for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue("$i" + i, ids[i]);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                bat[(r.GetInt32(0), r.GetInt32(1))] = new BattingLine
                {
                    G = r.GetInt32(2), PA = r.GetInt32(3), AB = r.GetInt32(4), H = r.GetInt32(5), D2 = r.GetInt32(6),
                    D3 = r.GetInt32(7), HR = r.GetInt32(8), BB = r.GetInt32(9), HBP = r.GetInt32(10), SB = r.GetInt32(11), CS = r.GetInt32(12),
                };
        }
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = $"SELECT player_id, season, SUM(g), SUM(outs), SUM(er) FROM pitching WHERE phase = 0 AND player_id IN ({inList}) GROUP BY player_id, season";
            for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue("$i" + i, ids[i]);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                pit[(r.GetInt32(0), r.GetInt32(1))] = new PitchingLine { G = r.GetInt32(2), Outs = r.GetInt32(3), ER = r.GetInt32(4) };
        }
        foreach (var key in bat.Keys.Union(pit.Keys))
        {
            var b = bat.GetValueOrDefault(key);
            var p = pit.GetValueOrDefault(key);
            var (runs, era) = lg.TryGetValue(key.Season, out var c) ? c : (0.12, 4.5);
            var (seasons, games, value) = result.GetValueOrDefault(key.Player);
            // A two-way season counts its games once: the larger of batting and pitching.
            result[key.Player] = (seasons + 1, games + Math.Max(b?.G ?? 0, p?.G ?? 0),
                value + QualeNix.History.HallOfFame.SeasonValue(b, p, runs, era));
        }
        return result;
    }

    // ------------------------------------------------------------ jugadores

    /// <summary>La cronología guardada de un jugador, en el orden en que ocurrió.</summary>
    public List<PlayerEvent> Timeline(int playerId)
    {
        var list = new List<PlayerEvent>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT player_id, season, jornada, kind, team_id, other_team_id, num, detail, phase FROM player_events WHERE player_id = $p ORDER BY id";
        cmd.Parameters.AddWithValue("$p", playerId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PlayerEvent(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), (PlayerEventKind)r.GetInt32(3), r.GetInt32(4),
                r.GetInt32(5), r.GetInt32(6), r.IsDBNull(7) ? "" : r.GetString(7), (SeasonPhase)r.GetInt32(8)));
        return list;
    }

    // ------------------------------------------------------------ Salón de la Fama

    /// <summary>Todos los exaltados, de la clase más reciente a la primera.</summary>
    public List<HallOfFameEntry> HallOfFame() => HallOfFameWhere("", null);

    public List<HallOfFameEntry> HallOfFameClass(int classSeason) => HallOfFameWhere("WHERE class_season = $v", classSeason);

    /// <summary>La placa de un jugador, o null si no está en el Salón.</summary>
    public HallOfFameEntry? HallOfFameOf(int playerId) => HallOfFameWhere("WHERE player_id = $v", playerId).FirstOrDefault();

    private List<HallOfFameEntry> HallOfFameWhere(string where, int? v)
    {
        var list = new List<HallOfFameEntry>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = $"SELECT player_id, class_season, score, plaque_json FROM hall_of_fame {where} ORDER BY class_season DESC, score DESC, player_id";
        if (v is { } x) cmd.Parameters.AddWithValue("$v", x);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new HallOfFameEntry(r.GetInt32(0), r.GetInt32(1), r.GetDouble(2),
                JsonSerializer.Deserialize<HallOfFamePlaque>(r.GetString(3), SqliteCareerStore.Json)!));
        return list;
    }

    /// <summary>Cada votación del Salón (o la de una clase): la línea, las boletas y los que se quedaron cerca.</summary>
    public List<HallOfFameClassInfo> HallOfFameVotes(int? classSeason = null)
    {
        var list = new List<HallOfFameClassInfo>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT class_season, line, ballots, near_json FROM hof_classes WHERE ($s IS NULL OR class_season = $s) ORDER BY class_season DESC";
        cmd.Parameters.AddWithValue("$s", (object?)classSeason ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new HallOfFameClassInfo(r.GetInt32(0), r.GetDouble(1), r.GetInt32(2),
                JsonSerializer.Deserialize<List<HallOfFameNearMiss>>(r.GetString(3), SqliteCareerStore.Json) ?? new()));
        return list;
    }

    // ------------------------------------------------------------ equipos y temporadas

    /// <summary>Las temporadas cerradas de un equipo, de la primera a la última.</summary>
    public List<TeamSeasonRow> TeamSeasons(int teamId)
    {
        var list = new List<TeamSeasonRow>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT season, team_id, w, l, rs, ra, zone, zone_rank, playoff_result, seed, long_win_streak, long_loss_streak, team_mvp_id, leaders_json
            FROM team_seasons WHERE team_id = $t ORDER BY season
            """;
        cmd.Parameters.AddWithValue("$t", teamId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new TeamSeasonRow(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5),
                (Zone)r.GetInt32(6), r.GetInt32(7), (PlayoffResult)r.GetInt32(8), r.GetInt32(9), r.GetInt32(10), r.GetInt32(11),
                r.IsDBNull(12) ? null : r.GetInt32(12))
            {
                Leaders = r.IsDBNull(13) ? new() : JsonSerializer.Deserialize<List<TeamLeader>>(r.GetString(13), SqliteCareerStore.Json) ?? new(),
            });
        return list;
    }

    /// <summary>
    /// El resumen de un equipo: récord, títulos, finales, postemporadas, sequía actual y la más
    /// larga, su mejor y su peor temporada.
    /// </summary>
    public TeamHistorySummary TeamSummary(int teamId)
    {
        var rows = TeamSeasons(teamId);
        int current = 0, longest = 0, run = 0;
        int? from = null, to = null;
        int runFrom = 0;
        foreach (var s in rows)
        {
            if (s.Champion) { run = 0; continue; }
            if (run++ == 0) runFrom = s.Season;
            if (run > longest) (longest, from, to) = (run, runFrom, s.Season);
        }
        current = run;
        // Best and worst by winning percentage; a tie goes to the more recent season.
        var byPct = rows.OrderByDescending(r => r.Pct).ThenByDescending(r => r.Season).ToList();
        return new TeamHistorySummary(
            rows.Count, rows.Sum(r => r.W), rows.Sum(r => r.L),
            rows.Count(r => r.Champion),
            rows.Count(r => r.Playoff is PlayoffResult.NationalFinal or PlayoffResult.Champion),
            rows.Count(r => r.Seed > 0 || r.Playoff != PlayoffResult.None),
            current, longest,
            byPct.FirstOrDefault(),
            rows.OrderBy(r => r.Pct).ThenByDescending(r => r.Season).FirstOrDefault(),
            from, to);
    }

    /// <summary>Las series de postemporada de una temporada, por ronda.</summary>
    public List<SeriesRow> SeasonSeries(int season)
    {
        var list = new List<SeriesRow>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT season, id, round, zone, high_id, low_id, high_seed, low_seed, high_wins, low_wins, winner_id, mvp_id, mvp_line
            FROM series WHERE season = $s ORDER BY round, id
            """;
        cmd.Parameters.AddWithValue("$s", season);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new SeriesRow(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.IsDBNull(3) ? null : (Zone)r.GetInt32(3),
                r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7), r.GetInt32(8), r.GetInt32(9), r.GetInt32(10),
                r.IsDBNull(11) ? null : r.GetInt32(11), r.IsDBNull(12) ? "" : r.GetString(12)));
        return list;
    }

    /// <summary>El resumen de la última temporada cerrada, o null si aún no hay ninguna.</summary>
    public SeasonSummary? LatestSeasonSummary()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT json FROM seasons ORDER BY season DESC LIMIT 1";
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<SeasonSummary>(json, SqliteCareerStore.Json) : null;
    }

    /// <summary>El cara a cara del equipo con cada rival: serie regular y postemporada.</summary>
    public List<HeadToHead> HeadToHead(int teamId)
    {
        var by = new Dictionary<int, (int W, int L, int PW, int PL)>();
        foreach (var g in TeamGames(teamId, null))
        {
            var (w, l, pw, pl) = by.GetValueOrDefault(g.Rival);
            by[g.Rival] = g.Phase == GamePhase.Regular
                ? (w + (g.Won ? 1 : 0), l + (g.Won ? 0 : 1), pw, pl)
                : (w, l, pw + (g.Won ? 1 : 0), pl + (g.Won ? 0 : 1));
        }
        return by.OrderBy(kv => kv.Key).Select(kv => new HeadToHead(kv.Key, kv.Value.W, kv.Value.L, kv.Value.PW, kv.Value.PL)).ToList();
    }

    /// <summary>
    /// La racha ganadora y la perdedora más largas del equipo en serie regular; con
    /// <paramref name="acrossSeasons"/> una racha sigue de una temporada a la siguiente.
    /// </summary>
    public (TeamStreak? Win, TeamStreak? Loss) LongestStreaks(int teamId, bool acrossSeasons)
    {
        TeamStreak? win = null, loss = null, cur = null;
        foreach (var g in TeamGames(teamId, GamePhase.Regular))
        {
            cur = cur != null && cur.Wins == g.Won && (acrossSeasons || cur.EndSeason == g.Season)
                ? cur with { Length = cur.Length + 1, EndSeason = g.Season, EndJornada = g.Jornada }
                : new TeamStreak(g.Won, 1, g.Season, g.Jornada, g.Season, g.Jornada);
            // A later streak of the same length does not replace the first one.
            if (cur.Wins && cur.Length > (win?.Length ?? 0)) win = cur;
            if (!cur.Wins && cur.Length > (loss?.Length ?? 0)) loss = cur;
        }
        return (win, loss);
    }

    /// <summary>Los juegos guardados de un equipo en orden de calendario (una fase o todas).</summary>
    private List<(int Season, int Jornada, GamePhase Phase, int Rival, bool Won)> TeamGames(int teamId, GamePhase? phase)
    {
        var list = new List<(int, int, GamePhase, int, bool)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT season, jornada, phase, home_id, away_id, home_runs, away_runs FROM games " +
                          $"WHERE (home_id = $t OR away_id = $t){(phase is null ? "" : " AND phase = $ph")} ORDER BY season, jornada, id";
        cmd.Parameters.AddWithValue("$t", teamId);
        if (phase is { } ph) cmd.Parameters.AddWithValue("$ph", (int)ph);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            bool home = r.GetInt32(3) == teamId;
            // As in the standings, anything but a home lead goes to the away side.
            bool homeWon = r.GetInt32(5) > r.GetInt32(6);
            list.Add((r.GetInt32(0), r.GetInt32(1), (GamePhase)r.GetInt32(2), home ? r.GetInt32(4) : r.GetInt32(3), home == homeWon));
        }
        return list;
    }

    // ------------------------------------------------------------ drafts y traspasos

    /// <summary>Las elecciones guardadas, por temporada y número (filtro opcional).</summary>
    public List<DraftRow> Drafts(int? season = null, int? teamId = null)
    {
        var list = new List<DraftRow>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT season, year, round, number, team_id, player_id, via_team_id, position, age, name, potential FROM drafts " +
                          "WHERE ($s IS NULL OR season = $s) AND ($t IS NULL OR team_id = $t) ORDER BY season, number";
        cmd.Parameters.AddWithValue("$s", (object?)season ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", (object?)teamId ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DraftRow(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5),
                r.IsDBNull(6) ? null : r.GetInt32(6), (Position)r.GetInt32(7), r.GetInt32(8), r.GetString(9), r.GetString(10)));
        return list;
    }

    /// <summary>Los traspasos guardados con sus piezas, del más reciente al más antiguo (filtro opcional).</summary>
    public List<TradeRow> Trades(int? teamId = null, int? season = null, bool includeVetoed = true)
    {
        var trades = new Dictionary<int, TradeRow>();
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT id, season, jornada, phase, team_a, team_b, kind, vetoed FROM trades " +
                              "WHERE ($t IS NULL OR team_a = $t OR team_b = $t) AND ($s IS NULL OR season = $s) AND ($v = 1 OR vetoed = 0) ORDER BY id DESC";
            cmd.Parameters.AddWithValue("$t", (object?)teamId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$s", (object?)season ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$v", includeVetoed ? 1 : 0);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                trades[r.GetInt32(0)] = new TradeRow
                {
                    Id = r.GetInt32(0), Season = r.GetInt32(1), Jornada = r.GetInt32(2), Phase = (SeasonPhase)r.GetInt32(3),
                    TeamA = r.GetInt32(4), TeamB = r.GetInt32(5), Kind = (TradeKind)r.GetInt32(6), Vetoed = r.GetInt32(7) != 0,
                };
        }
        if (trades.Count == 0) return new();
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT trade_id, from_team, to_team, player_id, pick_year, pick_round, pick_team, label FROM trade_pieces ORDER BY trade_id, seq";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (trades.TryGetValue(r.GetInt32(0), out var t))
                    t.Pieces.Add(new TradePieceRow(r.GetInt32(1), r.GetInt32(2), Int(r, 3), Int(r, 4), Int(r, 5), Int(r, 6),
                        r.IsDBNull(7) ? "" : r.GetString(7)));
        }
        return trades.Values.ToList();
    }

    private static int? Int(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt32(i);
}
