/*
 * Immutable records for team streaks with season and jornada bounds, and head-to-head tallies.
 */
namespace QualeNix.History;

public sealed record TeamStreak(bool Wins, int Length, int StartSeason, int StartJornada, int EndSeason, int EndJornada);
public sealed record HeadToHead(int RivalId, int W, int L, int PlayoffW, int PlayoffL);
