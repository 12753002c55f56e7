using QualeNix.Models;

namespace QualeNix.Awards;

public static partial class BateDePlata
{
    /// <summary>
    /// La plaza donde más juegos reunió: los tres jardines suman como una. A igualdad, la de su
    /// posición natural y después la primera en <see cref="Spots"/>; <c>null</c> sin juegos.
    /// </summary>
    public static Spot? Pick(Dictionary<Position, int> gamesByPosition, Player p)
    {
        var bySpot = new Dictionary<Spot, int>();
        foreach (var (pos, games) in gamesByPosition)
            if (games > 0 && Fold(pos) is { } s) bySpot[s] = bySpot.GetValueOrDefault(s) + games;
        if (bySpot.Count == 0) return null;
        var own = Fold(p.Position);
        return bySpot.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key == own ? 0 : 1)
            .ThenBy(kv => kv.Key).First().Key;
    }
}
