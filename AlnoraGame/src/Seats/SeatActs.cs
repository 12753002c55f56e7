using System;
using System.Collections.Generic;

namespace Alnora.Game.Seats;

/// <summary>
/// Immutable set of actions resolved from a key press.
/// </summary>
public readonly struct SeatActs
{
    /// <summary>
    /// One bit per SeatAction value, so SeatAction values must stay between 0 and 31.
    /// </summary>
    private readonly uint _bits;

    /// <summary>Empty action set.</summary>
    public static readonly SeatActs None;

    private SeatActs(uint bits) => _bits = bits;

    /// <summary>At least one action present?</summary>
    public bool Any => _bits != 0u;

    /// <summary>
    /// An action sets its bit as 1 shifted by its enum value; Pitch2 at value 5 would be bit 0x20.
    /// </summary>
    public bool Has(SeatAction a) => (_bits & (1u << (int)a)) != 0;

    /// <summary>
    /// Returns a new set and leaves this one unchanged; adding an action that is already present is
    /// harmless.
    /// </summary>
    public SeatActs With(SeatAction a) => new SeatActs(_bits | (1u << (int)a));

    /// <summary>Base (0 none, 1-4), Base1 first.</summary>
    public int Base
    {
        // With several bases pressed together, the lowest one wins.
        get
        {
            if (Has(SeatAction.Base1)) return 1;
            if (Has(SeatAction.Base2)) return 2;
            if (Has(SeatAction.Base3)) return 3;
            if (Has(SeatAction.Base4)) return 4;
            return 0;
        }
    }

    /// <summary>Pitch (-1 none, 0-2), Pitch1 first.</summary>
    public int Pitch
    {
        get
        {
            if (Has(SeatAction.Pitch1)) return 0;
            if (Has(SeatAction.Pitch2)) return 1;
            if (Has(SeatAction.Pitch3)) return 2;
            return -1;
        }
    }

    /// <summary>Aim from the run keys: -1 left, 0 neither, +1 right.</summary>
    public int Aim
    {
        get
        {
            // Left wins when both run keys are in the set, unlike HeldAimX, which cancels them to
            // 0.
            if (Has(SeatAction.RunLeft)) return -1;
            return Has(SeatAction.RunRight) ? 1 : 0;
        }
    }

    /// <summary>Is any movement direction part of this set?</summary>
    public bool IsRun =>
        Has(SeatAction.RunUp) ||
        Has(SeatAction.RunDown) ||
        Has(SeatAction.RunLeft) ||
        Has(SeatAction.RunRight);

    public override string ToString()
    {
        // An empty set prints as a dash rather than an empty string.
        if (_bits == 0u) return "—";
        var names = new List<string>();
        foreach (var v in Enum.GetValues<SeatAction>())
        {
            if (Has(v)) names.Add(v.ToString());
        }
        return string.Join("+", names);
    }
}
