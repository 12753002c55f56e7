using System.Collections.Generic;
using QualeNix.Models;

namespace QualeNix.History;

/// <summary>
/// La temporada de un equipo: récord, zona, resultado en playoffs, rachas y líderes.
/// </summary>
public sealed record TeamSeasonRow(
    int Season, int TeamId,
    int W, int L, int RS, int RA,
    Zone Zone, int ZoneRank,
    PlayoffResult Playoff, int Seed,
    int LongWinStreak, int LongLossStreak,
    int? TeamMvpId)
{
    /// <summary>
    /// Starts as an empty list, so a season with no leaders is never null.
    /// </summary>
    public List<TeamLeader> Leaders { get; init; } = new();
    /// <summary>
    /// With no games played this returns 0 instead of dividing by zero. Example: 60 wins and 40
    /// losses give 60 / 100 = 0.600.
    /// </summary>
    public double Pct => W + L == 0 ? 0 : W / (double)(W + L);
    public bool Champion => Playoff == PlayoffResult.Champion;
}

/// <summary>Un líder del equipo en su temporada, con su valor y el texto a mostrar.</summary>
public sealed record TeamLeader(string Stat, int PlayerId, double Value, string Display);
