/*
 * Accumulates per-game box-score lines into season totals keyed by player, team and phase, so
 * regular-season and playoff numbers never mix. Apply fills the three dictionaries from one
 * GameResult: it adds each batter's and pitcher's line into the total for its key, creating that
 * total the first time the key appears. In regular-season games it also credits one game per
 * distinct player and position. The query methods then add up the stored entries, either across
 * teams for one player and phase or across all players for league totals, and Clear empties
 * everything.
 */
using QualeNix.Models;

namespace QualeNix.Season;

/// <summary>Acumula estadísticas de temporada (regular y playoffs por separado).</summary>
public sealed class SeasonStats
{
    /// <summary>
    /// The key includes the team, so a player who appears for two teams gets a separate line for
    /// each, and BattingFor and PitchingFor add them together.
    /// </summary>
    public Dictionary<StatKey, BattingLine> Batting { get; } = new();
    public Dictionary<StatKey, PitchingLine> Pitching { get; } = new();
    /// <summary>(jugador, posición) → partidos jugados en esa posición (regular).</summary>
    public Dictionary<(int playerId, Position pos), int> PositionGames { get; } = new();

    /// <summary>
    /// Totals are only added to, never replaced, so applying the same result twice counts its lines
    /// twice.
    /// </summary>
    public void Apply(GameResult r)
    {
        foreach (var team in new[] { r.Home, r.Away })
        {
            foreach (var b in team.Batters)
            {
                var key = new StatKey(b.PlayerId, team.TeamId, r.Phase);
                if (!Batting.TryGetValue(key, out var line)) Batting[key] = line = new BattingLine();
                line.Add(b.Line);
                // Only regular-season games count toward position totals; a pinch hitter takes
                // the slot's position, so he is credited with it.
                if (r.Phase == GamePhase.Regular
                    && !CountedEarlier(team.Batters, b))
                {
                    var k = (b.PlayerId, b.Position);
                    // GetValueOrDefault returns 0 for a pair not seen before, so the first credit
                    // stores 1.
                    PositionGames[k] = PositionGames.GetValueOrDefault(k) + 1;
                }
            }

            foreach (var p in team.Pitchers)
            {
                var key = new StatKey(p.PlayerId, team.TeamId, r.Phase);
                if (!Pitching.TryGetValue(key, out var line)) Pitching[key] = line = new PitchingLine();
                line.Add(p.Line);
            }
        }
    }

    // Un jugador+posición queda registrado en el primer turno al bate en ese puesto
    static bool CountedEarlier(List<BoxBatter> batters, BoxBatter b)
    {
        // Walks the lineup in order until it reaches b itself, so only earlier entries count as
        // duplicates.
        foreach (var x in batters)
        {
            // Comparing by reference keeps b from matching itself even when another entry has the
            // same player and position.
            if (ReferenceEquals(x, b)) return false;
            // If a player is listed at shortstop in the first and fourth entries, the fourth
            // returns true and the game is credited once.
            if (x.PlayerId == b.PlayerId && x.Position == b.Position) return true;
        }
        return false;
    }

    /// <summary>
    /// Scans every pair, and returns an empty dictionary for a player with no regular-season
    /// entries.
    /// </summary>
    public Dictionary<Position, int> PositionsOf(int playerId)
    {
        var dict = new Dictionary<Position, int>();
        foreach (var kv in PositionGames)
            if (kv.Key.playerId == playerId) dict[kv.Key.pos] = kv.Value;
        return dict;
    }

    public BattingLine BattingFor(int playerId, GamePhase phase = GamePhase.Regular)
    {
        // Starts from an empty line, so a player with no entries in that phase gets all zeros.
        var sum = new BattingLine();
        foreach (var kv in Batting)
            if (kv.Key.PlayerId == playerId && kv.Key.Phase == phase) sum.Add(kv.Value);
        return sum;
    }

    public PitchingLine PitchingFor(int playerId, GamePhase phase = GamePhase.Regular)
    {
        var sum = new PitchingLine();
        foreach (var kv in Pitching)
            if (kv.Key.PlayerId == playerId && kv.Key.Phase == phase) sum.Add(kv.Value);
        return sum;
    }

    public void Clear()
    {
        Batting.Clear();
        Pitching.Clear();
        PositionGames.Clear();
    }

    /// <summary>Totales de la categoría (para el promediador: lg_ba y ppca).</summary>
    public (BattingLine Batting, PitchingLine Pitching) LeagueTotals(GamePhase phase = GamePhase.Regular)
    {
        // These sums cover every key in the phase, so they are league-wide totals.
        var bat = new BattingLine();
        var pit = new PitchingLine();
        foreach (var kv in Batting) if (kv.Key.Phase == phase) bat.Add(kv.Value);
        foreach (var kv in Pitching) if (kv.Key.Phase == phase) pit.Add(kv.Value);
        return (bat, pit);
    }
}
