/*
 * Checks and describes in-game lineup changes. Check tests a LineupSub against a team's LiveLineup
 * and returns the message for the first rule it breaks. Describe turns an applied SubReport into
 * play-by-play text.
 */
namespace QualeNix.Sim;

using QualeNix.Models;

/// <summary>A requested lineup change: a bench player in for a slot, or a defensive position swap.</summary>
public sealed record LineupSub(int TeamId, SubKind Kind, int Slot, int InId = 0, int OtherSlot = -1);

/// <summary>A team's in-game lineup: batting order with positions, bench and players already removed.</summary>
public sealed class LiveLineup
{
    public int TeamId;
    public int Next;
    /// <summary>
    /// Once set, every later Check returns OneOnline before looking at the request.
    /// </summary>
    public bool SubUsed;
    /// <summary>
    /// Order and Pos are parallel lists: Pos[i] is the position of the player at Order[i]. Check
    /// bounds slots by Order.Count and then indexes Pos with them.
    /// </summary>
    public readonly List<Player> Order = new();
    public readonly List<Position> Pos = new();
    public readonly List<Player> Bench = new();
    public readonly List<Player> Gone = new();

    /// <summary>
    /// Linear scan by id: returns the first matching slot, or -1 when the player is not in the
    /// order.
    /// </summary>
    public int SlotOf(int playerId)
    {
        for (int i = 0; i < Order.Count; i++) if (Order[i].Id == playerId) return i;
        return -1;
    }

    public bool OnBench(int playerId)
    {
        foreach (Player p in Bench) if (p.Id == playerId) return true;
        return false;
    }
}

/// <summary>Outcome of an applied lineup change, with its play-by-play text.</summary>
public sealed class SubReport
{
    public required Player In;
    public required Player Out;
    public SubKind Kind;
    public int TeamId;
    public int Slot;
    public Position Pos;
    public Position OtherPos;
    public bool PinchHit;
    public bool PinchRun;
    public string Text = "";
}

public static class Substitution
{
    public const string OneOnline = "Ya hiciste un cambio en este turno.";

    /// <summary>Null when the change is allowed; otherwise the reason it is not.</summary>
    public static string? Check(LiveLineup l, bool batting, LineupSub s)
    {
        // Rules run in a fixed order and the first failure wins, so a used change is reported even
        // for an invalid slot.
        if (l.SubUsed) return OneOnline;
        if (s.Slot < 0 || s.Slot >= l.Order.Count) return "Elige un puesto de la alineación.";
        if (s.Kind == SubKind.Swap)
        {
            if (batting) return "Los cambios de posición se hacen a la defensa.";
            // OtherSlot defaults to -1, so a swap that names no second slot fails here.
            if (s.OtherSlot < 0 || s.OtherSlot >= l.Order.Count || s.OtherSlot == s.Slot) return "Elige a otro jugador para cambiar de posición.";
            if (l.Pos[s.Slot] == Position.DH || l.Pos[s.OtherSlot] == Position.DH) return "El bateador designado no pasa a la defensa: se perdería el BD.";
            return null;
        }
        // Any bench player is accepted at once. The loops below only choose a more specific
        // refusal, and the default InId of 0 falls through to them.
        if (l.OnBench(s.InId)) return null;
        foreach (Player p in l.Order) if (p.Id == s.InId) return p.LastName + " ya está en la alineación.";
        foreach (Player p in l.Gone) if (p.Id == s.InId) return p.LastName + " ya salió del juego: no puede volver.";
        return "Ese jugador no está en la banca (los lanzadores entran con «Cambiar lanzador»).";
    }

    public static string Describe(SubReport r)
    {
        // In a swap, In takes Pos and Out takes OtherPos.
        if (r.Kind == SubKind.Swap)
            return $"{r.In.ShortName} pasa a {PositionInfo.Abbr(r.Pos)} y {r.Out.ShortName} a {PositionInfo.Abbr(r.OtherPos)}.";
        // PinchRun takes precedence over PinchHit, and a plain defensive change gets no tag.
        string tag = r.PinchRun ? "corredor emergente · " : r.PinchHit ? "emergente · " : "";
        return $"Entra {r.In.ShortName} por {r.Out.ShortName} ({tag}{PositionInfo.Abbr(r.Pos)}).";
    }
}
