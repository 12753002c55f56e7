/*
 * Positional record grouping an inning marker, two per-side line lists, run totals, counts and
 * BugBatter entries.
 */
using System.Collections.Generic;

namespace Alnora.Game.Duel;

/// <summary>
/// Generated record equality compares the three list members by reference, not element by element.
/// </summary>
public sealed record TicketHalf(
    int PrevInning,
    bool PrevBottom,
    IReadOnlyList<int> LineAway,
    IReadOnlyList<int> LineHome,
    int RunsAway,
    int RunsHome,
    int Runs,
    int Hits,
    int Errors,
    IReadOnlyList<BugBatter> Next
);
