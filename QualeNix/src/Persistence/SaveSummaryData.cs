using System.Text.Json;
using Microsoft.Data.Sqlite;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Persistence;

/// <summary>
/// Resumen ligero de un save de carrera leído SIN deserializar el WorldState entero.
/// Vive junto al SqliteCareerStore (que sabe el formato físico) pero es de Core,
/// no de la UI: así el cálculo «del progreso de un save» es reutilizable y testeable
/// sin arrastrar la UI. La UI se limita a pintar este bundle.
///
/// Es una "proyección" (SaveSummaryData es un bundle tonto), y por eso vive en
/// Persistence/ y no en Season/: va de la mano del formato de save.
/// </summary>
public sealed record SaveSummaryData(
    string Abbr,
    int Season,
    SeasonPhase Phase,
    int Jornada,
    int Wins,
    int Losses,
    int Place,
    Zone Zone,
    bool Champion,
    bool Online,
    string CareerName = "")
{
    /// <summary>
    /// Resumen normal de un Career ya vivo.
    /// Vive aquí, junto al resto del bundle, para que la UI no haga queries a mano
    /// y el cálculo del "progreso" del save quede testeable en Core.
    /// </summary>
    public static SaveSummaryData From(Career c)
    {
        var team = c.UserTeam;
        // If the user team has no standings row yet, record and place fall back to 0 rather than
        // failing.
        var row = c.ZoneStandings(team.Zone).FirstOrDefault(r => r.Team.Id == team.Id);
        return new SaveSummaryData(
            team.Abbr, c.State.SeasonNumber, c.State.Phase, c.State.Jornada,
            row?.W ?? 0, row?.L ?? 0, row?.Rank ?? 0, team.Zone,
            c.State.ChampionId == team.Id, c.State.Online, c.State.Name);
    }

    /// <summary>
    /// Lee el resumen de un save sin hidratar el WorldState entero (la UI lo usa
    /// para pintar los saves sin abrir cada partida). Si el save no guardó
    /// resumen o no se puede leer, devuelve null.
    /// </summary>
    public static SaveSummaryData? Read(string path)
    {
        // Any failure to open, query or deserialize returns null, so one bad file never breaks the
        // save list.
        try
        {
            // Read-only with pooling off, so listing saves never writes to a file and no pooled
            // handle keeps it open after the method returns.
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString();
            using var conn = new SqliteConnection(cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM meta WHERE key = 'summary'";
            string? json = cmd.ExecuteScalar() as string;
            // A meta table with no 'summary' row, or a non-text value, yields null, so older saves
            // that never stored a summary just show no progress.
            return json is null ? null : JsonSerializer.Deserialize<SaveSummaryData>(json, SqliteCareerStore.Json);
        }
        catch (Exception)
        {
            // Save corrompido / bloqueado / incompatible: no rompe la lista de saves,
            // la tarjeta simplemente se añade sin resumen.
            return null;
        }
    }
}
