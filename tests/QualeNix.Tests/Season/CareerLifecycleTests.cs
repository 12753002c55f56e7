/*
 * Tests creating, saving and reloading a career in a per-instance temporary SQLite file, the phase
 * guards on season steps, and the schema check on load. NewSaved creates the career, attaches an
 * open store and saves it. Each test disposes the store it ends with, and Dispose clears the
 * connection pools before deleting the database and its side files.
 */
using Microsoft.Data.Sqlite;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using Xunit;

namespace QualeNix.Tests.Season;

/// <summary>La carrera nueva, su guardado y los errores de fase y de versión.</summary>
public sealed class CareerLifecycleTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own file, so tests do not share a save.
    /// </summary>
    readonly string _path = Path.Combine(Path.GetTempPath(), $"alnora-career-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Pooled connections can keep the file open, which would block the deletes below.
        SqliteConnection.ClearAllPools();
        foreach (var f in new[] { _path, _path + "-wal", _path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
    }

    Career NewSaved()
    {
        var c = Career.New("prueba", "SCU", 2024, 99UL);
        c.Store = SqliteCareerStore.Open(_path);
        c.Store.Save(c);
        return c;
    }

    [Fact]
    public void New_career_is_saved_and_loaded_back()
    {
        var c = NewSaved();
        // The store is closed before Load opens the same file.
        c.Store.Dispose();
        var back = SqliteCareerStore.Load(_path);
        try
        {
            Assert.Equal(SeasonPhase.Preseason, back.State.Phase);
            Assert.Equal("SCU", back.UserTeam.Abbr);
            Assert.Equal(Career.SeasonNumberFor(2024), back.State.SeasonNumber);
            Assert.Equal(16, back.League.Teams.Count);
            Assert.Equal(c.League.Players.Keys.Order(), back.League.Players.Keys.Order());
            Assert.All(back.League.Teams, t => Assert.Equal(25, back.League.ActiveRoster(t.Id).Count()));
            // Matching RNG state means the reloaded career continues the same random sequence.
            Assert.Equal(c.Rng.State, back.Rng.State);
            Assert.Contains(back.NewsFor(back.State.UserTeamId), n => n.Title == "Bienvenido, GM");
        }
        finally { back.Store.Dispose(); }
    }

    [Fact]
    public void Phase_steps_refuse_to_run_out_of_their_phase()
    {
        var c = NewSaved();
        try
        {
            // ProcessOffseason throws in preseason, and after StartSeason both it and a second
            // StartSeason throw.
            Assert.Throws<InvalidOperationException>(() => c.ProcessOffseason());
            c.StartSeason();
            Assert.Equal(SeasonPhase.Regular, c.State.Phase);
            Assert.Throws<InvalidOperationException>(() => c.StartSeason());
            Assert.Throws<InvalidOperationException>(() => c.ProcessOffseason());
        }
        finally { c.Store.Dispose(); }
    }

    [Fact]
    public void Save_of_an_older_schema_is_refused_on_load()
    {
        NewSaved().Store.Dispose();
        // With pooling off, this connection releases the file when disposed, before Load reopens
        // it.
        using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString()))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "UPDATE meta SET value = $v WHERE key = 'schema'";
            // Writes a schema version one below the current one, which Load must refuse.
            cmd.Parameters.AddWithValue("$v", (SqliteCareerStore.SchemaVersion - 1).ToString());
            cmd.ExecuteNonQuery();
        }
        var e = Assert.Throws<InvalidDataException>(() => SqliteCareerStore.Load(_path));
        Assert.Contains("versión anterior", e.Message);
    }
}
