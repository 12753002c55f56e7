using QualeNix.Models;

namespace QualeNix.History;

/// <summary>One pick of a season's draft: who picked whom, where, and the prospect's profile at the time.</summary>
public sealed record DraftRow(int Season, int Year, int Round, int Number, int TeamId, int PlayerId, int? ViaTeamId,
    Position Position, int Age, string Name, string PotentialGrade);

/// <summary>A draft row folded with the player's later career: seasons played, games, career value,
/// current status and team, and an outcome label.</summary>
public sealed record DraftHistoryRow(DraftRow Pick, int SeasonsPlayed, int Games, double CareerValue)
{
    /// <summary>
    /// Null when the player's current status is not set.
    /// </summary>
    public PlayerStatus? Status { get; init; }
    /// <summary>
    /// Null when the player has no current team.
    /// </summary>
    public int? CurrentTeamId { get; init; }
    /// <summary>
    /// Defaults to empty when no outcome has been assigned.
    /// </summary>
    public string Outcome { get; init; } = "";
}
