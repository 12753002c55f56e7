/*
 * Builds and caches short summaries of save files and formats their fields as Spanish display
 * text. Scan walks the saves that GameState.ListSaves returns. It reuses a cached summary while a
 * file's Modified value is unchanged and rereads the file otherwise. It then swaps in the new list
 * and drops cache entries whose paths are gone. Read prefers SaveSummaryData and falls back to
 * querying the SQLite file read-only, with Table deriving record, zone and place from stored
 * games. A read failure yields an unreadable entry instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Godot;
using Microsoft.Data.Sqlite;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Persistence;
using FileAccess = Godot.FileAccess;

namespace Alnora.Game;

public sealed record SaveSummary(SaveInfo Info, string? Abbr, int Season, SeasonPhase Phase,
    int Jornada, int Wins, int Losses, int Place, string? Zone, bool Champion, bool Online,
    string? CareerName = null)
{
    /// <summary>
    /// An empty or null CareerName falls back to the save info's name.
    /// </summary>
    public string Name => !string.IsNullOrEmpty(CareerName) ? CareerName : Info.Name;
    public string Path => Info.Path;
    /// <summary>
    /// False when no team abbreviation was found, as with every entry built by Unreadable.
    /// </summary>
    public bool Readable => Abbr is not null;
}

public static class SaveIndex
{
    /// <summary>
    /// Keyed by file path; Scan reuses an entry until the file's Modified value changes.
    /// </summary>
    private static readonly Dictionary<string, SaveSummary> Cache = new();
    private static List<SaveSummary> _all = new List<SaveSummary>();
    public static IReadOnlyList<SaveSummary> All => _all;
    /// <summary>
    /// The first entry in the order ListSaves returned, or null when no saves were listed.
    /// </summary>
    public static SaveSummary? Latest => _all.Count > 0 ? _all[0] : null;

    public static double Scan()
    {
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var list = new List<SaveSummary>();
        var seen = new HashSet<string>();
        foreach (var info in GameState.ListSaves())
        {
            // Names starting with an underscore are left out of the index entirely.
            if (info.Name.StartsWith('_')) continue;
            seen.Add(info.Path);
            if (!Cache.TryGetValue(info.Path, out var s) || s.Info.Modified != info.Modified)
                Cache[info.Path] = s = Read(info);
            list.Add(s);
        }
        // The keys are copied to a list first, because removing from a dictionary while
        // enumerating its keys throws.
        foreach (var k in Cache.Keys.Where(k => !seen.Contains(k)).ToList()) Cache.Remove(k);
        _all = list;
        // Elapsed milliseconds for the whole scan, cache hits included.
        return System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
    }

    public static void Delete(SaveSummary s)
    {
        // Also removes the SQLite write-ahead log and shared-memory side files. A failure on one
        // file is logged and the others are still tried.
        foreach (var f in new[] { s.Path, s.Path + "-wal", s.Path + "-shm" })
            try { if (global::System.IO.File.Exists(f)) global::System.IO.File.Delete(f); }
            catch (Exception e) { GD.PushError("No se pudo borrar " + f + ": " + e.Message); }
        // The entry leaves the cache and the list even if a file could not be deleted.
        Cache.Remove(s.Path);
        _all = _all.Where(x => x.Path != s.Path).ToList();
    }

    // Una partida ilegible no tumba la pantalla: el registro aparece igual.
    private static SaveSummary Read(SaveInfo info)
    {
        var sav = SaveSummaryData.Read(info.Path);
        if (sav is not null)
        {
            var s = new SaveSummary(info, sav.Abbr, sav.Season, sav.Phase, sav.Jornada,
                sav.Wins, sav.Losses, sav.Place, sav.Zone.ToString(), sav.Champion, sav.Online, sav.CareerName);
            // During the draft the current season has no games yet, so a 0-0 record is replaced
            // with the previous season's.
            return sav.Phase == SeasonPhase.Draft && sav.Wins + sav.Losses == 0 ? WithLastSeason(s) : s;
        }
        try
        {
            using var db = OpenReadOnly(info.Path);
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                SELECT json_extract(value, '$.UserTeamId'), json_extract(value, '$.SeasonNumber'), json_extract(value, '$.Phase'),
                       json_extract(value, '$.Jornada'), json_extract(value, '$.ChampionId'), json_extract(value, '$.Online'), json_extract(value, '$.Name')
                FROM meta WHERE key = 'state'
                """;
            int team, season, phase, jornada;
            bool champion, online;
            string? name;
            using (var rd = cmd.ExecuteReader())
            {
                // A missing state row, or one with no user team, marks the save unreadable; other
                // missing fields default to 0 or null.
                if (!rd.Read() || rd.IsDBNull(0)) return Unreadable(info);
                team = rd.GetInt32(0); season = rd.IsDBNull(1) ? 0 : rd.GetInt32(1);
                phase = rd.IsDBNull(2) ? 0 : rd.GetInt32(2); jornada = rd.IsDBNull(3) ? 0 : rd.GetInt32(3);
                // Champion only when the stored champion id equals the user's team id.
                champion = !rd.IsDBNull(4) && rd.GetInt32(4) == team;
                online = !rd.IsDBNull(5) && rd.GetBoolean(5);
                name = rd.IsDBNull(6) ? null : rd.GetString(6);
            }
            cmd.CommandText = "SELECT json_extract(json, '$.Abbr') FROM teams WHERE id = $t";
            cmd.Parameters.AddWithValue("$t", team);
            if (cmd.ExecuteScalar() is not string abbr) return Unreadable(info);
            // During the draft the table comes from the season before, as in WithLastSeason.
            var (wins, losses, place, zone) = Table(cmd, phase == (int)SeasonPhase.Draft ? season - 1 : season, team, abbr);
            return new SaveSummary(info, abbr, season, (SeasonPhase)phase, jornada, wins, losses, place, zone, champion, online, name);
        }
        catch (Exception e)
        {
            GD.PushWarning($"Resumen de partida ilegible ({info.Name}): {e.Message}");
            return Unreadable(info);
        }
    }

    private static SqliteConnection OpenReadOnly(string path)
    {
        // Pooling is off, so disposing the connection closes the file instead of keeping it open
        // in a pool.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    // El récord de la temporada anterior sale de los partidos guardados en la BD.
    private static SaveSummary WithLastSeason(SaveSummary s)
    {
        try
        {
            using var db = OpenReadOnly(s.Path);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM teams WHERE json_extract(json, '$.Abbr') = $a";
            cmd.Parameters.AddWithValue("$a", s.Abbr);
            // SQLite integers come back as long; when no team matches, the summary is returned
            // unchanged.
            if (cmd.ExecuteScalar() is not long team) return s;
            // Drops $a so the command carries only the $s parameter that Table adds.
            cmd.Parameters.Clear();
            var (wins, losses, place, _) = Table(cmd, s.Season - 1, (int)team, s.Abbr!);
            // A previous season with no games keeps the original 0-0 summary.
            return wins + losses == 0 ? s : s with { Wins = wins, Losses = losses, Place = place };
        }
        catch (Exception e)
        {
            GD.PushWarning($"Tabla de la temporada anterior ilegible ({s.Info.Name}): {e.Message}");
            return s;
        }
    }

    // Récord, lugar (1 + equipos de la zona con mejor porcentaje) y la zona de ese equipo.
    private static (int Wins, int Losses, int Place, string? Zone) Table(SqliteCommand c, int season, int team, string abbr)
    {
        // Each phase-0 game yields one row for the home team and one for the away team, with 1 or
        // 0 in the win and loss columns. A tie counts as neither.
        c.CommandText = """
            SELECT t, SUM(w), SUM(l) FROM (
              SELECT home_id AS t, home_runs > away_runs AS w, home_runs < away_runs AS l FROM games WHERE season = $s AND phase = 0
              UNION ALL
              SELECT away_id, away_runs > home_runs, away_runs < home_runs FROM games WHERE season = $s AND phase = 0)
            GROUP BY t
            """;
        c.Parameters.AddWithValue("$s", season);
        var rec = new Dictionary<int, (int W, int L)>();
        using (var rd = c.ExecuteReader())
            while (rd.Read()) rec[rd.GetInt32(0)] = (rd.GetInt32(1), rd.GetInt32(2));
        // A team with no games gets (0, 0).
        var (w, l) = rec.GetValueOrDefault(team);
        var zone = LeagueData.Provinces.FirstOrDefault(p => p.Abbr == abbr)?.Zone.ToString();
        // Win fraction, or 0 for a team without decided games.
        double pct(int id) { var (a, b) = rec.GetValueOrDefault(id); return a + b == 0 ? 0 : (double)a / (a + b); }
        var place = 0;
        // Place stays 0 when the zone is unknown or the team played nothing, which PlaceLine shows
        // as unplayed.
        if (zone is not null && w + l > 0)
        {
            c.CommandText = "SELECT id, json_extract(json, '$.Abbr') FROM teams";
            var mine = pct(team);
            var ids = new List<int>();
            using (var rd = c.ExecuteReader())
                while (rd.Read()) if (LeagueData.Provinces.FirstOrDefault(p => p.Abbr == rd.GetString(1))?.Zone.ToString() == zone) ids.Add(rd.GetInt32(0));
            // Only strictly better fractions count, so ties share a place. At 10-5 (0.667) against
            // zone rivals at 12-3 and 10-5, place is 2.
            place = 1 + ids.Count(id => id != team && pct(id) > mine);
        }
        return (w, l, place, zone);
    }

    private static SaveSummary Unreadable(SaveInfo info) => new(info, null, 0, SeasonPhase.Preseason, 0, 0, 0, 0, null, false, false);
    /// <summary>
    /// Only Occidental or West map to the western name; any other non-null zone reads as eastern,
    /// and null as empty.
    /// </summary>
    public static string ZoneName(string? zone) => zone is "Occidental" or "West" ? "Occidental" : zone is not null ? "Oriental" : "";

    // Una línea por fase.
    public static string PhaseLine(SaveSummary s) => s.Phase switch
    {
        SeasonPhase.Regular => $"Jornada {s.Jornada} / 90",
        SeasonPhase.Playoffs => $"Postemporada",
        SeasonPhase.Draft => $"Receso · Draft de novatos",
        SeasonPhase.Preseason => $"Pretemporada",
        _ => s.Champion ? "Campeón" : "Receso"
    };

    /// <summary>
    /// A shorter label than PhaseLine. Phases not listed fall back to champion or recess.
    /// </summary>
    public static string PhaseTab(SaveSummary s) => s.Phase switch
    {
        SeasonPhase.Regular => $"Serie regular · J{s.Jornada}",
        SeasonPhase.Playoffs => "Postemporada",
        SeasonPhase.Draft => "Draft de novatos",
        SeasonPhase.Preseason => "Pretemporada",
        _ => s.Champion ? "Campeón" : "Receso"
    };
    public static string Record(SaveSummary s) => $"{s.Wins}-{s.Losses}";
    private static readonly string[] Ordinal = ["1ro", "2do", "3ro", "4to", "5to", "6to", "7mo", "8vo"];
    /// <summary>
    /// The champion check comes first. The place is capped at 8 for the ordinal, so place 11 shows
    /// as 8vo.
    /// </summary>
    public static string PlaceLine(SaveSummary s) => s.Champion ? "Campeón" : s.Wins + s.Losses == 0 || s.Place <= 0 ? "Sin jugar" : $"{Ordinal[Math.Min(s.Place, 8) - 1]} {ZoneName(s.Zone)}";

    public static string When(DateTime t)
    {
        // Counts calendar days, so yesterday at 23:59 is one day ago. A future date gives d <= 0
        // and shows as today.
        var d = (DateTime.Now.Date - t.Date).Days;
        if (d <= 0) return $"hoy, {t:HH:mm}";
        if (d == 1) return $"ayer, {t:HH:mm}";
        if (d < 14) return $"hace {d} días";
        // Integer division: 45 days gives 6 weeks, 700 days gives 23 months and 800 days gives 2
        // years.
        if (d < 60) return $"hace {d / 7} semanas";
        return d / 30 < 24 ? $"hace {d / 30} meses" : $"hace {d / 365} años";
    }
}
