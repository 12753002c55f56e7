using System;

namespace Alnora.Game.Seats;

/// The one description of "keys → seat actions". There is one instance per
/// seat mode. In <c>Solo</c>, one seat reads both hands' keys, and the second
/// hand's keys are aliases. In <c>HotSeat</c>, each hand's keys belong to their
/// own seat.
public sealed class SeatMap {
    public readonly record struct Binding(PhysKey Key, SeatAction Action, bool Alias);

    /// <summary>
    /// Seats and Actions size the flat [Seat,Action] index seat*Actions+action. Every Seat and
    /// SeatAction value must be below these bounds.
    /// </summary>
    const int Actions = 18, Seats = 3;
    /// <summary>
    /// Every PhysKey value must be below Keys, because the per-key arrays are indexed by it
    /// directly.
    /// </summary>
    const int Keys = 56; // PhysKey.None plus every key

    /// SoloSeats / HotSeats: the complete seat set of each of the two modes.
    public static readonly Seat[] SoloSeats = new Seat[1];

    /// <summary>
    /// Seat.P1 and Seat.P2 index _bySeat and _primary, so their values must be below Seats.
    /// </summary>
    public static readonly Seat[] HotSeats = new Seat[2] { Seat.P1, Seat.P2 };

    public static SeatMap For(SeatMode m) => m == SeatMode.HotSeat ? HotSeat : Solo;

    /// The seats this map's mode runs. Readers ask the map instead of
    /// restating the mode check.
    public Seat[] SeatsOf => Mode == SeatMode.HotSeat ? HotSeats : SoloSeats;

    public SeatMode Mode { get; }

    readonly Seat[] _seat = new Seat[Keys];                     // PhysKey → Seat
    readonly SeatActs[] _acts = new SeatActs[Keys];             // PhysKey → bitmask of Actions
    readonly Binding[][] _bySeat = new Binding[Seats][];        // Seat → its table (the help overlay reads this)
    /// <summary>
    /// Entries stay default, with PhysKey.None as the key, until Add finds a non-alias key for that
    /// slot.
    /// </summary>
    readonly Binding[] _primary = new Binding[Seats * Actions]; // [Seat,Action] → first non-alias key

    SeatMap(SeatMode mode) {
        Mode = mode;
        // Solo fills only the Solo seat's slot, and HotSeat fills only P1 and P2. Bindings for any
        // other seat return the empty array.
        if (mode == SeatMode.Solo) { Add(Seat.Solo, SoloBindings); return; }

        // Two hand halves, one per seat.
        Add(Seat.P1, Teclado1(false));
        Add(Seat.P2, Teclado2(false));
    }

    static Binding B(PhysKey k, SeatAction a, bool alias) => new(k, a, alias);

    static Binding[] Teclado1(bool alias) => [ // W A S D + L I J K + Z X C + Q + E + B
        B(PhysKey.W, SeatAction.RunUp,    alias), B(PhysKey.S, SeatAction.RunDown, alias),
        B(PhysKey.A, SeatAction.RunLeft,  alias), B(PhysKey.D, SeatAction.RunRight,alias),
        B(PhysKey.L, SeatAction.Base1,    alias), B(PhysKey.I, SeatAction.Base2,   alias),
        B(PhysKey.J, SeatAction.Base3,    alias), B(PhysKey.K, SeatAction.Base4,   alias),
        B(PhysKey.K, SeatAction.Action,   alias),
        B(PhysKey.Z, SeatAction.Pitch1,   alias), B(PhysKey.X, SeatAction.Pitch2, alias), B(PhysKey.C, SeatAction.Pitch3, alias),
        B(PhysKey.Q, SeatAction.Switch,   alias), B(PhysKey.Q, SeatAction.Brake,  alias), B(PhysKey.E, SeatAction.Cutoff, alias),
        B(PhysKey.E, SeatAction.SendAll,  alias), B(PhysKey.B, SeatAction.Bench,  alias),
    ];

    /// <summary>
    /// Kp2 carries both Base4 and Action, and Kp7 and Kp9 each carry two actions as well. Each pair
    /// mirrors the matching keys in the left-hand table.
    /// </summary>
    static Binding[] Teclado2(bool alias) => [ // arrows + Numpad 6 8 4 2 + / * - + 7 + 9 + 0
        B(PhysKey.Up, SeatAction.RunUp,     alias), B(PhysKey.Down, SeatAction.RunDown, alias),
        B(PhysKey.Left, SeatAction.RunLeft, alias), B(PhysKey.Right, SeatAction.RunRight,alias),
        B(PhysKey.Kp6, SeatAction.Base1,    alias), B(PhysKey.Kp8, SeatAction.Base2,   alias),
        B(PhysKey.Kp4, SeatAction.Base3,    alias), B(PhysKey.Kp2, SeatAction.Base4,   alias),
        B(PhysKey.Kp2, SeatAction.Action,   alias),
        B(PhysKey.KpDivide, SeatAction.Pitch1, alias), B(PhysKey.KpMultiply, SeatAction.Pitch2, alias), B(PhysKey.KpSubtract, SeatAction.Pitch3, alias),
        B(PhysKey.Kp7, SeatAction.Switch,   alias), B(PhysKey.Kp7, SeatAction.Brake,  alias), B(PhysKey.Kp9, SeatAction.Cutoff, alias),
        B(PhysKey.Kp9, SeatAction.SendAll,  alias), B(PhysKey.Kp0, SeatAction.Bench,  alias),
    ];

    /// SOLO's table is the concatenation of the two hand halves. The second
    /// hand's keys are aliases, plus the number-row twins of the pitch keys.
    static readonly Binding[] SoloBindings = [
        .. Teclado1(alias: false), .. Teclado2(alias: true),
        B(PhysKey.Num1, SeatAction.Pitch1, true), B(PhysKey.Num2, SeatAction.Pitch2, true),
        B(PhysKey.Num3, SeatAction.Pitch3, true),
    ];

    /// <summary>
    /// These are built during static initialization and must come after SoloBindings. Static fields
    /// initialize in textual order, and the Solo constructor reads SoloBindings.
    /// </summary>
    public static readonly SeatMap Solo = new(SeatMode.Solo);
    public static readonly SeatMap HotSeat = new(SeatMode.HotSeat);

    void Add(Seat seat, Binding[] list) {
        _bySeat[(int)seat] = list;
        foreach (var (key, action, alias) in list) {
            int k = (int)key;
            // A key may carry several actions, but only for one seat. A key speaking TWO
            // seats is a bug that would let one physical key drive both hands.
            if (_acts[k].Any && _seat[k] != seat)
                throw new InvalidOperationException($"SeatMap {Mode}: {key} belongs to {_seat[k]} and {seat}.");
            // The same action twice on one key is a table bug.
            if (_acts[k].Has(action))
                throw new InvalidOperationException($"SeatMap {Mode}: {key} is bound to {action} twice.");
            _seat[k] = seat;
            _acts[k] = _acts[k].With(action);
            int p = (int)seat * Actions + (int)action;
            // Only the first non-alias key for each seat and action becomes primary, so Label
            // shows the first unaliased entry in table order. A key of PhysKey.None in a slot
            // means no primary key was bound there.
            if (!alias && _primary[p].Key == PhysKey.None) _primary[p] = B(key, action, false);
        }
    }

    public bool TryResolve(PhysKey key, out Seat seat, out SeatActs acts)
    {
        // Out-of-range values and unbound keys resolve to false with Seat.Solo and no actions, so
        // callers never index past the tables.
        if (key > PhysKey.None && (int)key < Keys && _acts[(int)key].Any) {
            seat = _seat[(int)key]; acts = _acts[(int)key]; return true;
        }
        seat = Seat.Solo; acts = SeatActs.None; return false;
    }
    public Binding[] Bindings(Seat seat) => _bySeat[(int)seat] ?? [];

    /// First NON-alias key for this action on this seat.
    public Binding Primary(Seat seat, SeatAction a) => _primary[(int)seat * Actions + (int)a];

    /// The four held directions as one of 8 directions (0 stopped, 1 up,
    /// then clockwise).
    static readonly int[] Dir8Table = [8, 1, 2, 7, 0, 3, 6, 5, 4]; // (1-dy)*3+(dx+1)
    public static int Dir8(bool up, bool down, bool left, bool right) {
        int dx = (right ? 1 : 0) - (left ? 1 : 0), dy = (up ? 1 : 0) - (down ? 1 : 0);
        // Row is 1-dy and column is dx+1. Up and right gives dx=1, dy=1, so index 2 and direction
        // 2. Opposite keys cancel, so up and down held together counts as no vertical movement.
        return Dir8Table[(1 - dy) * 3 + (dx + 1)];
    }

    /// Unit vector of a direction (0 stopped), y pointing up.
    public static (float x, float y) Dir8Unit(int i) => i switch {
        1 => (0f,  1f),
        2 => (0.70710677f,  0.70710677f),
        3 => (1f,  0f),
        4 => (0.70710677f, -0.70710677f),
        5 => (0f, -1f),
        6 => (-0.70710677f, -0.70710677f),
        7 => (-1f,  0f),
        8 => (-0.70710677f,  0.70710677f),
        _ => (0f, 0f),
    };

    // ----- legend (what the key-help shows) ---------------------------------
    /// Display name of each key, indexed by PhysKey.
    static readonly string[] KeyNames = BuildNames();

    static string[] BuildNames() {
        var n = new string[Keys]; n[0] = "";
        // This assumes A..Z, Num0..Num9 and Kp0..Kp9 are each contiguous in PhysKey, because names
        // are derived from the offset within each range.
        for (var k = PhysKey.A; k <= PhysKey.Z; k++) n[(int)k] = ((char)('A' + (k - PhysKey.A))).ToString();
        for (var k = PhysKey.Num0; k <= PhysKey.Num9; k++) n[(int)k] = "" + (char)('0' + (k - PhysKey.Num0));
        for (var k = PhysKey.Kp0; k <= PhysKey.Kp9; k++) n[(int)k] = "Num" + (char)('0' + (k - PhysKey.Kp0));
        n[(int)PhysKey.KpDivide] = "Num/"; n[(int)PhysKey.KpMultiply] = "Num*"; n[(int)PhysKey.KpSubtract] = "Num-";
        n[(int)PhysKey.Up] = "↑"; n[(int)PhysKey.Down] = "↓"; n[(int)PhysKey.Left] = "←"; n[(int)PhysKey.Right] = "→";
        // Both Enter keys share one label, so a legend cannot tell them apart.
        n[(int)PhysKey.Enter] = "Enter"; n[(int)PhysKey.KpEnter] = "Enter"; // the second Enter key
        return n;
    }

    /// Legend of an action: the name of its primary key. Aliases never show.
    public string Label(Seat seat, SeatAction a) => Glyph(Primary(seat, a).Key);

    /// The four run keys in Up, Left, Down, Right order.
    public string RunLabel(Seat seat) =>
        Label(seat, SeatAction.RunUp) + Label(seat, SeatAction.RunLeft) + Label(seat, SeatAction.RunDown) + Label(seat, SeatAction.RunRight);

    /// <summary>
    /// None and out-of-range keys give an empty string, so a missing primary key shows as nothing
    /// rather than throwing.
    /// </summary>
    public static string Glyph(PhysKey k) => k > PhysKey.None && (int)k < Keys ? KeyNames[(int)k] : "";
}
