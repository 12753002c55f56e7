using Microsoft.Data.Sqlite;
using QualeNix.Persistence;
using QualeNix.Season;
using QualeNix.Staff;

namespace QualeNix.Tests.Staff;

/// <summary>
/// Una carrera guardada en disco y jugada una temporada entera, hasta el receso en que el staff
/// cambia, una sola vez para toda la clase. Cada prueba carga su propia copia del guardado.
/// </summary>
public sealed class StaffFixture : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"alnora-staff-{Guid.NewGuid():N}.db");
    public Career C { get; }
    public int Season { get; }
    /// <summary>Las metas de cada equipo antes de jugar, y sus puntos.</summary>
    public Dictionary<int, List<SeasonGoal>> GoalsAtStart { get; }
    public Dictionary<int, int> PointsAtStart { get; }

    public StaffFixture()
    {
        C = Career.New("staff", "SCU", 2024, 11UL);
        C.Store = SqliteCareerStore.Open(Path);
        Season = C.State.SeasonNumber;
        GoalsAtStart = C.League.Staff!.Gms.ToDictionary(g => g.Key, g => g.Value.Goals);
        PointsAtStart = C.League.Staff.Gms.ToDictionary(g => g.Key, g => g.Value.Points);
        C.StartSeason();
        C.SimToPhaseEnd();
        C.SimToPhaseEnd();
        C.Store.Save(C);
    }

    /// <summary>Una copia propia de la carrera en el receso, leída del guardado.</summary>
    public Career Load()
    {
        var c = SqliteCareerStore.Load(Path);
        c.Store.Dispose();
        c.Store = null!;
        return c;
    }

    public void Dispose()
    {
        C.Store.Dispose();
        SqliteConnection.ClearAllPools();
        foreach (var f in new[] { Path, Path + "-wal", Path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
    }
}
