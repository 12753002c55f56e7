using QualeNix.Models;

namespace QualeNix.History;

/// <summary>Una entrada de historial completa: impacto + ID de partido + marcador.</summary>
public sealed record GameRecordEntry(int Value, int PlayerId, int TeamId, int OppId, int Season, int Jornada, GamePhase Phase, int GameId, int TeamRuns = 0, int OppRuns = 0)
{
    /// <summary>
    /// Rank is not a constructor parameter and stays 0 until set through an initializer or with.
    /// </summary>
    public int Rank { get; init; }
}
