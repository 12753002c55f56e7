using Microsoft.Data.Sqlite;
using QualeNix.Awards;
using QualeNix.Persistence;
using QualeNix.Season;

namespace QualeNix.Tests.Season;

/// <summary>
/// Una carrera guardada en el parón del Juego de Estrellas (tras la jornada 45), el punto de la
/// temporada que ninguna de las otras carreras compartidas guarda; una sola vez para la clase.
/// Cada prueba carga su propia copia del guardado.
/// </summary>
public sealed class BreakFixture : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"alnora-break-{Guid.NewGuid():N}.db");
    /// <summary>Las carreras de premios al corte de la jornada 20.</summary>
    public AwardRaceState RacesAtJ20 { get; }

    public BreakFixture()
    {
        var c = Career.New("parón", "MTZ", 2024, 31UL);
        c.Store = SqliteCareerStore.Open(Path);
        c.StartSeason();
        c.SimJornadas(20);
        RacesAtJ20 = c.State.Races!;
        c.SimJornadas(90, stopAtAllStar: true);
        c.Store.Save(c);
        c.Store.Dispose();
    }

    /// <summary>Una copia propia de la carrera en el parón; con <paramref name="store"/>, con el guardado
    /// abierto para leer de él (sin guardar nada).</summary>
    public Career Load(bool store = false)
    {
        var c = SqliteCareerStore.Load(Path);
        if (store) return c;
        c.Store.Dispose();
        c.Store = null!;
        return c;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var f in new[] { Path, Path + "-wal", Path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
    }
}
