using QualeNix.Awards;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Persistence;

/// <summary>Dónde se guarda una carrera (Career.Store). SqliteCareerStore es la partida en disco.</summary>
public interface ICareerStore : IDisposable
{
    void Save(Career career);
    void SaveSeasonSummary(SeasonSummary s);
    GameResult? LoadGame(int gameId);
    List<SeasonSummary> SeasonSummaries();
    List<SeasonBattingRow> PlayerBatting(int playerId);
    List<SeasonPitchingRow> PlayerPitching(int playerId);
    List<LeaderRow> CareerBattingLeaders(string stat, int limit);
    List<LeaderRow> CareerPitchingLeaders(string stat, int limit);
    List<(int season, LeaderRow row)> SingleSeasonRecords(string stat, int limit);
}

/// <summary>Una fila de líderes: el jugador, el valor y cómo se muestra.</summary>
public sealed record LeaderRow(int PlayerId, double Value, string Display);

/// <summary>La línea de bateo de un jugador en una temporada, con un equipo y una fase.</summary>
public sealed record SeasonBattingRow(int Season, int TeamId, GamePhase Phase, BattingLine Line);

/// <summary>La línea de pitcheo de un jugador en una temporada, con un equipo y una fase.</summary>
public sealed record SeasonPitchingRow(int Season, int TeamId, GamePhase Phase, PitchingLine Line);
