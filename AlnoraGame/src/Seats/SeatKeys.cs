using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Seats;

/// <summary>
/// Keys per seat: maps physical keys to seat actions for Solo and Hot Seat.
/// </summary>
public static class SeatKeys
{
    /// <summary>
    /// Size of the PhysKey-indexed reverse table; every mapped PhysKey value must be below this or
    /// BuildToGodot throws.
    /// </summary>
    private const int KeyCount = 56;

    /// <summary>QA scenarios force the held direction per seat here; null or -1 = read the keyboard.</summary>
    public static int[] QaRun;

    /// <summary>SeatMap of the active mode.</summary>
    public static SeatMap Map => SeatMap.For(Mode);

    /// <summary>Mode a seat belongs to.</summary>
    public static SeatMode ModeOf(Seat s) => s != Seat.Solo ? SeatMode.HotSeat : SeatMode.Solo;

    /// <summary>SeatMap for a seat.</summary>
    public static SeatMap MapOf(Seat s) => SeatMap.For(ModeOf(s));

    /// <summary>
    /// Letters, digits and keypad digits rely on Godot's Key and PhysKey listing each range in
    /// consecutive order, from A, Key0/Num0 and Kp0.
    /// </summary>
    private static Dictionary<Key, PhysKey> BuildToPhys()
    {
        var map = new Dictionary<Key, PhysKey>(80);
        for (int i = 0; i < 26; i++)
            map[Key.A + i] = (PhysKey)((int)PhysKey.A + i);
        for (int i = 0; i < 10; i++)
            map[Key.Key0 + i] = (PhysKey)((int)PhysKey.Num0 + i);
        for (int i = 0; i < 10; i++)
            map[Key.Kp0 + i] = (PhysKey)((int)PhysKey.Kp0 + i);
        map[Key.KpDivide]   = PhysKey.KpDivide;
        map[Key.KpMultiply] = PhysKey.KpMultiply;
        map[Key.KpSubtract] = PhysKey.KpSubtract;
        map[Key.Up]         = PhysKey.Up;
        map[Key.Down]       = PhysKey.Down;
        map[Key.Left]       = PhysKey.Left;
        map[Key.Right]      = PhysKey.Right;
        map[Key.Enter]      = PhysKey.Enter;
        map[Key.KpEnter]    = PhysKey.KpEnter;
        return map;
    }

    /// <summary>
    /// Reverse of BuildToPhys; PhysKey slots with no Godot key stay Key.None (the default of 0).
    /// </summary>
    private static Key[] BuildToGodot()
    {
        var keys = new Key[KeyCount];
        foreach (var (godot, phys) in BuildToPhys())
            keys[(int)phys] = godot;
        return keys;
    }

    /// <summary>Godot key for one of our keys, or Key.None.</summary>
    public static Key GodotKey(PhysKey p)
    {
        // Guards the array bounds so out-of-range or None values give Key.None instead of
        // throwing.
        if (p == PhysKey.None || (int)p >= KeyCount) return Key.None;
        return ToGodot[(int)p];
    }

    /// <summary>Physical key of the event, falling back to the keycode; None if unmapped.</summary>
    public static PhysKey Phys(InputEventKey k)
    {
        // Physical keycode keeps bindings on the same key position on any layout; the logical
        // keycode covers events without one.
        var key = k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode;
        return ToPhys.TryGetValue(key, out var p) ? p : PhysKey.None;
    }

    /// <summary>Enter or keypad Enter, whatever the seat.</summary>
    public static bool IsEnter(InputEventKey k)
    {
        var p = Phys(k);
        return p is PhysKey.Enter or PhysKey.KpEnter;
    }

    /// <summary>Resolve a key to (seat, actions) in the active mode.</summary>
    public static (Seat, SeatActs)? Resolve(InputEventKey k) => Resolve(k, Mode);

    /// <summary>Resolve a key to (seat, actions) in the given mode.</summary>
    public static (Seat, SeatActs)? Resolve(InputEventKey k, SeatMode mode)
    {
        if (!SeatMap.For(mode).TryResolve(Phys(k), out var seat, out var acts)) return null;
        return (seat, acts);
    }

    /// <summary>Actions of a key for a seat; None if the key does not belong to that seat.</summary>
    public static SeatActs ActsFor(InputEventKey k, Seat seat)
    {
        var resolved = Resolve(k, ModeOf(seat));
        // A key that resolves to another seat in the same mode gives None, so one seat cannot
        // trigger another seat's actions.
        if (resolved is { } r && r.Item1 == seat) return r.Item2;
        return SeatActs.None;
    }

    public static int BaseOf(InputEventKey k, Seat seat) => ActsFor(k, seat).Base;

    public static int PitchOf(InputEventKey k, Seat seat) => ActsFor(k, seat).Pitch;

    public static int AimOf(InputEventKey k, Seat seat) => ActsFor(k, seat).Aim;

    private static bool Down(SeatMap map, Seat seat, SeatAction a)
    {
        foreach (var b in map.Bindings(seat))
        {
            // Checks every binding of the action, so an action with several keys counts as held if
            // any one is down.
            if (b.Action == a && Input.IsPhysicalKeyPressed(ToGodot[(int)b.Key]))
                return true;
        }
        return false;
    }

    /// <summary>Does the seat physically hold this action?</summary>
    public static bool IsHeld(Seat seat, SeatAction a) => Down(MapOf(seat), seat, a);

    /// <summary>Eight-way direction held by the seat.</summary>
    public static int HeldRun(Seat seat)
    {
        var qa = QaRun;
        // A QA override of -1 or less falls back to reading the keyboard for that seat only.
        if (qa is not null && qa[(int)seat] >= 0) return qa[(int)seat];
        var m = MapOf(seat);
        return SeatMap.Dir8(
            Down(m, seat, SeatAction.RunUp),
            Down(m, seat, SeatAction.RunDown),
            Down(m, seat, SeatAction.RunLeft),
            Down(m, seat, SeatAction.RunRight));
    }

    /// <summary>Horizontal aim held by the seat (-1/0/+1).</summary>
    public static int HeldAimX(Seat seat)
    {
        var m = MapOf(seat);
        var l = Down(m, seat, SeatAction.RunLeft);
        // Left and right held together cancel out to 0.
        return (Down(m, seat, SeatAction.RunRight) ? 1 : 0) - (l ? 1 : 0);
    }

    /// <summary>Caption of the main key of a seat's action.</summary>
    public static string Label(Seat seat, SeatAction a) => MapOf(seat).Label(seat, a);

    public static string RunLabel(Seat seat) => RunLabels[(int)seat];

    public static string[] AimCaps(Seat seat) => AimCapsTable[(int)seat];

    public static string[] MeterCaps(Seat seat) => MeterCapsTable[(int)seat];

    public static string SeatTag(Seat seat) => seat switch
    {
        Seat.P1 => "J1",
        Seat.P2 => "J2",
        _       => null,
    };

    /// <summary>Online player number (1 or 2) to seat; anything else is Solo.</summary>
    public static Seat FromPlayer(int player) => player switch
    {
        1 => Seat.P1,
        2 => Seat.P2,
        _ => Seat.Solo,
    };

    /// <summary>Active mode: Solo or Hot Seat.</summary>
    public static SeatMode Mode { get; set; } = SeatMode.Solo;

    /// <summary>
    /// These initialisers run in textual order: ToPhys and ToGodot must stay above the tables,
    /// since Label and the lookups run during static initialisation.
    /// </summary>
    private static readonly Dictionary<Key, PhysKey> ToPhys = BuildToPhys();
    private static readonly Key[] ToGodot = BuildToGodot();

    /// <summary>
    /// Row order must follow the numeric Seat values (Solo, P1, P2), since the tables are indexed
    /// by (int)seat.
    /// </summary>
    private static readonly string[] RunLabels =
    {
        SeatMap.Solo.RunLabel(Seat.Solo),
        SeatMap.HotSeat.RunLabel(Seat.P1),
        SeatMap.HotSeat.RunLabel(Seat.P2),
    };

    private static readonly string[][] AimCapsTable =
    {
        new[] { Label(Seat.Solo, SeatAction.RunLeft), Label(Seat.Solo, SeatAction.RunRight) },
        new[] { Label(Seat.P1, SeatAction.RunLeft),   Label(Seat.P1, SeatAction.RunRight) },
        new[] { Label(Seat.P2, SeatAction.RunLeft),   Label(Seat.P2, SeatAction.RunRight) },
    };

    private static readonly string[][] MeterCapsTable =
    {
        new[] { Label(Seat.Solo, SeatAction.Action) },
        new[] { Label(Seat.P1, SeatAction.Action) },
        new[] { Label(Seat.P2, SeatAction.Action) },
    };
}
