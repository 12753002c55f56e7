/*
 * Immutable result records: inducted players with class season, score and plaque, plus per-class
 * ballot data listing near misses.
 */
using System.Collections.Generic;

namespace QualeNix.History;

public sealed record HallOfFameEntry(int PlayerId, int ClassSeason, double Score, HallOfFamePlaque Plaque);
public sealed record HallOfFameNearMiss(int PlayerId, double Score, double CareerValue, double AwardPoints, double TitlePoints);
/// <summary>
/// Record equality compares NearMisses by list reference, not contents.
/// </summary>
public sealed record HallOfFameClassInfo(int ClassSeason, double Line, int Ballots, List<HallOfFameNearMiss> NearMisses);
