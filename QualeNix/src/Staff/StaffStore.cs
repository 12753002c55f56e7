/*
 * Persists the staff league in SQLite: members and GM states as JSON rows, season goals keyed by
 * season and team, and the next id in meta. Save runs inside the caller's transaction, wiping and
 * rewriting members and GMs but upserting goals. Load rebuilds members, converting legacy flags,
 * then GMs and the id counter.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QualeNix.Staff;

public static class StaffStore
{
    public const string CreateSql = @"CREATE TABLE IF NOT EXISTS staff (id INTEGER PRIMARY KEY, team_id INTEGER, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS staff_gm (team_id INTEGER PRIMARY KEY, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS season_goals (season INTEGER, team_id INTEGER, json TEXT NOT NULL, PRIMARY KEY (season, team_id));";

    public static void Save(SqliteConnection db, SqliteTransaction tx, StaffLeague staff, JsonSerializerOptions json)
    {
        // With no league, nothing is written and existing rows stay.
        if (staff == null)
            return;
        void Exec(string sql)
        {
            using var c = db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }
        // Clearing first keeps removed members from lingering; season_goals is not cleared, so
        // rows from earlier seasons remain.
        Exec("DELETE FROM staff; DELETE FROM staff_gm;");
        // One command is prepared and reused, changing only parameter values per row.
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "INSERT INTO staff(id, team_id, json) VALUES ($id, $t, $j)";
            var id = c.Parameters.Add("$id", SqliteType.Integer);
            var t = c.Parameters.Add("$t", SqliteType.Integer);
            var j = c.Parameters.Add("$j", SqliteType.Text);
            foreach (StaffMember m in staff.Members)
            {
                id.Value = m.Id;
                t.Value = m.TeamId;
                j.Value = JsonSerializer.Serialize(m, json);
                c.ExecuteNonQuery();
            }
        }
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "INSERT INTO staff_gm(team_id, json) VALUES ($t, $j)";
            var t = c.Parameters.Add("$t", SqliteType.Integer);
            var j = c.Parameters.Add("$j", SqliteType.Text);
            foreach (GmState g in staff.Gms.Values.OrderBy(g => g.TeamId))
            {
                t.Value = g.TeamId;
                j.Value = JsonSerializer.Serialize(g, json);
                c.ExecuteNonQuery();
            }
        }
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "INSERT OR REPLACE INTO season_goals(season, team_id, json) VALUES ($s, $t, $j)";
            var s = c.Parameters.Add("$s", SqliteType.Integer);
            var t = c.Parameters.Add("$t", SqliteType.Integer);
            var j = c.Parameters.Add("$j", SqliteType.Text);
            // LastGoals and Goals are each stored under the season of their first goal, and empty
            // lists are skipped; if both share a season, Goals is written second and replaces the
            // other.
            foreach (GmState g in staff.Gms.Values.OrderBy(g => g.TeamId))
                foreach (List<SeasonGoal> gs in new[] { g.LastGoals, g.Goals })
                    if (gs.Count > 0)
                    {
                        s.Value = gs[0].Season;
                        t.Value = g.TeamId;
                        j.Value = JsonSerializer.Serialize(gs, json);
                        c.ExecuteNonQuery();
                    }
        }
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "INSERT INTO meta(key, value) VALUES ('staff_next_id', $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
            c.Parameters.AddWithValue("$v", staff.NextId.ToString());
            c.ExecuteNonQuery();
        }
    }
    public static StaffMember FromLegacy(StaffMember m)
    {
        // Bits 1 and 2 are worth one point each and bit 4 three, so LegacyNodes 7 gives 5 points.
        // Flags are cleared so conversion runs once, and a member who already has a path loses the
        // points.
        if (m.LegacyNodes == 0)
            return m;
        int budget = (m.LegacyNodes & 1) != 0 ? 1 : 0, bullpen = (m.LegacyNodes & 2) != 0 ? 1 : 0;
        int points = budget + bullpen + ((m.LegacyNodes & 4) != 0 ? 3 : 0);
        m.LegacyNodes = 0;
        if (m.Path.Count > 0)
            return m;
        // re-buy the default path with the legacy points
        while (points > 0 && m.Tier < StaffTree.Tiers && StaffTree.Cost(m.Tier + 1) <= points)
        {
            points -= StaffTree.Cost(m.Tier + 1);
            m.Path.Add(StaffTree.DefaultNext(m));
            m.PaidBy.Add(0); // legacy payer unknown
        }
        if (!m.IsMaestro)
            m.MaestroWithTeamId = null;
        return m;
    }

    public static StaffLeague? Load(SqliteConnection db, JsonSerializerOptions json)
    {
        var staff = new StaffLeague();
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT json FROM staff ORDER BY id";
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read())
                staff.Members.Add(FromLegacy(JsonSerializer.Deserialize<StaffMember>(r.GetString(0), json)!));
        }
        // With no members, GMs and the counter are not read.
        if (staff.Members.Count == 0)
            return null;
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT json FROM staff_gm ORDER BY team_id";
            using SqliteDataReader r = c.ExecuteReader();
            while (r.Read())
            {
                var g = JsonSerializer.Deserialize<GmState>(r.GetString(0), json)!;
                // Keyed by the TeamId inside the JSON, so a later row for the same team
                // overwrites.
                staff.Gms[g.TeamId] = g;
            }
        }
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT value FROM meta WHERE key = 'staff_next_id'";
            // A missing or non-numeric counter falls back to the highest id plus one: ids 1 to 12
            // give 13.
            staff.NextId = c.ExecuteScalar() is string s && int.TryParse(s, out int n) ? n : staff.Members.Max(m => m.Id) + 1;
        }
        return staff;
    }
}
