using QualeNix.Models;

namespace QualeNix.History;

/// <summary>
/// Una serie de playoffs entre el equipo mejor sembrado (High) y el otro (Low), con su ganador y su MVP.
/// </summary>
public sealed record SeriesRow(
    int Season, int Id, int Round, Zone? Zone,
    int HighId, int LowId, int HighSeed, int LowSeed,
    int HighWins, int LowWins, int WinnerId,
    int? MvpId = default, string MvpLine = "")
{
    /// <summary>
    /// Any winner other than HighId is treated as Low winning, so this returns HighId.
    /// </summary>
    public int LoserId => WinnerId == HighId ? LowId : HighId;
    public bool Involves(int teamId) => HighId == teamId || LowId == teamId;
}
