/*
 * Holds the picks and the outcome of an all-star game played between two zones. AllStarRoster
 * groups picks by zone and can filter them by role. AllStarResult keeps the score and an optional
 * box score. It maps each zone to the home or away side of that box, so line scores, hits, errors
 * and per-player lines can be read by zone. AllStarPlayerLine pairs a pick with whatever lines it
 * produced.
 */
namespace QualeNix.Season;

using QualeNix.Models;
using QualeNix.Sim;

public sealed class AllStarPick
{
    public int PlayerId { get; set; }
    public int TeamId { get; set; }
    public Position Position { get; set; }
    public AllStarRole Role { get; set; }
    public int Order { get; set; }
    public double Score { get; set; }
    public bool Forced { get; set; }

    /// <summary>
    /// Only the roles Abridor and Relevista count as pitchers; every other role is treated as a
    /// non-pitcher.
    /// </summary>
    public bool IsPitcher => Role is AllStarRole.Abridor or AllStarRole.Relevista;
}

public sealed class AllStarRoster
{
    public Zone Zone { get; set; }
    public string Name => AllStar.ZoneName(Zone);
    public List<AllStarPick> Picks { get; set; } = new();
    public IEnumerable<AllStarPick> Of(AllStarRole role) => Picks.Where(p => p.Role == role);
}

public sealed class AllStarResult
{
    public int OccidenteRuns { get; set; }
    public int OrienteRuns { get; set; }
    public int Innings { get; set; }
    public int? MvpId { get; set; }
    public int? MvpTeamId { get; set; }

    public bool PlayedLive { get; set; }

    public GameResult Box { get; set; }
    public string MvpLine { get; set; } = "";

    /// <summary>
    /// Only a strict lead wins for Occidental, so a tie such as 3-3 reports Oriental as the winner.
    /// </summary>
    public Zone Winner => OccidenteRuns > OrienteRuns ? Zone.Occidental : Zone.Oriental;

    /// <summary>
    /// A zone whose team id matches the home side gets Home; any other zone gets Away, and with no
    /// box the result is null.
    /// </summary>
    BoxTeam Side(Zone z) => Box == null ? null : Box.Home.TeamId == AllStar.TeamIdOf(z) ? Box.Home : Box.Away;
    public IReadOnlyList<int> LineScore(Zone z) => Side(z)?.LineScore ?? new List<int>();
    public int Hits(Zone z) => Side(z)?.Hits ?? 0;
    public int Errors(Zone z) => Side(z)?.Errors ?? 0;

    public BattingLine BattingOf(int playerId)
    {
        BattingLine agg = null;
        // Sums every matching batter entry from both sides into one line, and returns null when
        // the player never batted.
        foreach (var b in (Box?.Home.Batters ?? new List<BoxBatter>()).Concat(Box?.Away.Batters ?? new List<BoxBatter>()))
            if (b.PlayerId == playerId) (agg ??= new()).Add(b.Line);
        return agg;
    }

    /// <summary>
    /// Takes only the first matching pitcher entry, searching home before away; it returns null if
    /// none is found.
    /// </summary>
    public PitchingLine PitchingOf(int playerId) =>
        (Box?.Home.Pitchers ?? new List<BoxPitcher>()).Concat(Box?.Away.Pitchers ?? new List<BoxPitcher>()).FirstOrDefault(p => p.PlayerId == playerId)?.Line;
}

public sealed record AllStarPlayerLine(AllStarPick Pick, Zone Zone,
    BattingLine Batting, PitchingLine Pitching)
{
    /// <summary>
    /// True when the pick has either a batting or a pitching line.
    /// </summary>
    public bool Played => Batting != null || Pitching != null;
}
