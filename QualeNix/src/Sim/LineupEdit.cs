using QualeNix.Models;

namespace QualeNix.Sim;

/// <summary>Pure helpers behind the lineup/rotation screens. Everything mutates the list you pass in and nothing else — the caller decides when to write it back to the team.</summary>
public static class LineupEdit
{
    /// <summary>Shift the player at <paramref name="from"/> up or down the order. No-op past either end.</summary>
    public static void Move(List<LineupSlot> slots, int from, int to)
    {
        // Insert after RemoveAt puts the player at index 'to' of the shortened list, so moving 0
        // to 2 ends with him third.
        if (from == to || from < 0 || to < 0 || from >= slots.Count || to >= slots.Count) return;
        var s = slots[from]; slots.RemoveAt(from); slots.Insert(to, s);
    }

    /// <summary>Put <paramref name="benchPlayerId"/> into the slot, benching whoever was there. Returns that player's id, or −1 if nothing could be swapped.</summary>
    public static int SwapIn(List<LineupSlot> slots, int slot, int benchPlayerId)
    {
        if (slot < 0 || slot >= slots.Count) return -1;
        // Rejects a player already batting anywhere, including this slot, so the order never holds
        // duplicates.
        foreach (var s in slots) if (s.PlayerId == benchPlayerId) return -1;   // already in the order elsewhere
        int benched = slots[slot].PlayerId;
        // Only the id changes; the slot keeps its field position, and the LineupSlot object itself
        // is mutated.
        slots[slot].PlayerId = benchPlayerId;
        return benched;
    }

    /// <summary>Hitters on the active roster who aren't in the order — the bench.</summary>
    public static List<int> Bench(List<LineupSlot> slots, IEnumerable<Player> hitters)
    {
        var bench = new List<int>();
        foreach (var h in hitters)
        {
            bool inOrder = false;
            foreach (var s in slots) if (s.PlayerId == h.Id) { inOrder = true; break; }
            if (!inOrder) bench.Add(h.Id);
        }
        return bench;
    }

    /// <summary>
    /// Fresh slot objects, so SwapIn on the copy leaves the source slots untouched.
    /// </summary>
    public static List<LineupSlot> Copy(IEnumerable<LineupSlot> slots) => slots.Select(s => new LineupSlot { PlayerId = s.PlayerId, Position = s.Position }).ToList();

    /// <summary><c>null</c> when the order can be played: 9 hitters, each on the roster and each filling a different field position. Otherwise a short reason.</summary>
    public static string? Problem(List<LineupSlot> slots, List<Player> roster)
    {
        // ToDictionary throws if the roster repeats an id.
        var byId = roster.ToDictionary(p => p.Id);
        if (slots.Count != 9) return "La alineación necesita 9 bateadores.";
        var dup = slots.GroupBy(s => s.PlayerId).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) return $"{Name(dup.Key)} aparece dos veces en la alineación.";
        // An id missing from the roster or belonging to a pitcher is reported in the same way.
        if (slots.FirstOrDefault(s => !byId.TryGetValue(s.PlayerId, out var p) || p.IsPitcher) is { } bad)
            return $"{Name(bad.PlayerId)} no es un bateador de la nómina activa.";
        // P is used as the "none found" marker and is assumed not to be a lineup position; a
        // doubled position also lists the positions that are missing.
        var twice = PositionInfo.LineupPositions.FirstOrDefault(pos => slots.Count(s => s.Position == pos) > 1, Position.P);
        var missing = PositionInfo.LineupPositions.Where(pos => slots.All(s => s.Position != pos)).Select(PositionInfo.Abbr).ToList();
        if (twice != Position.P) return $"Dos jugadores en {PositionInfo.Abbr(twice)}: {string.Join(" y ", slots.Where(s => s.Position == twice).Select(s => Name(s.PlayerId)))}." + (missing.Count > 0 ? " Falta " + string.Join(", ", missing) + "." : "");
        if (missing.Count > 0) return "Falta " + string.Join(", ", missing) + " en la alineación.";
        return null;

        // Ids not on the roster show as "#" plus the number.
        string Name(int id) => byId.TryGetValue(id, out var p) ? p.LastName : $"#{id}";
    }
}
