using Microsoft.Data.Sqlite;

namespace QualeNix.History;

/// <summary>
/// A stat's value, its display text and its rank, for batting or pitching.
/// </summary>
public sealed record StatRank(string Stat, bool Pitching, double Value, string Display, int Rank);

/// <summary>One ranked player row for a stat.</summary>
public sealed record RankRow(string Stat, bool Pitching, int Rank, int PlayerId, double Value, string Display);

/// <summary>
/// A team's all-time summary. W and L count wins and losses. LongestDroughtFrom and
/// LongestDroughtTo default to null, so a summary can be built without the drought's span.
/// </summary>
public sealed record TeamHistorySummary(
    int Seasons,
    int W,
    int L,
    int Titles,
    int Finals,
    int PlayoffAppearances,
    int CurrentDrought,
    int LongestDrought,
    TeamSeasonRow? Best,
    TeamSeasonRow? Worst,
    int? LongestDroughtFrom = null,
    int? LongestDroughtTo = null);
