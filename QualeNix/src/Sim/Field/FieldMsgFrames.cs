namespace QualeNix.Sim.Field;

/// <summary>
/// Positional record, so parameter order is the wire order; reordering fields changes the message
/// shape.
/// </summary>
public sealed record RunnerFrame(
    double S, double Overrun,
    int    Mode,     // bases.RMode wire (0 Still,1 Advancing,2 Retreat,3 Committed)
    int    OnBase, int Target,
    bool   Out, bool Scored, bool Locked, bool MustRetouch, bool TaggedUp);

/// All back-derivable play-end events (SAC/DP/TP/HR/GR).
public sealed record FieldFrameEnd(
    PaOutcome Outcome, bool InfieldHit, bool DoublePlay, bool TriplePlay,
    bool SacFly, bool GroundRuleDouble, string Mark, int HrFeet,
    bool HomeRun, double HrX, double HrY);

/// <summary>A resolved Throw for the client — ctor-order wire, recoverable to
/// <see cref="ThrowView"/> for replay.</summary>
public sealed record ThrowFrame(
    double FX, double FY, double AX, double AY, double MX, double MY,
    double T0, double T1, int By, int Receiver, int Base, double Miss, int Kind)
{
    /// <summary>
    /// Kind is cast straight to ThrowMiss with no range check, so a wire value outside the enum
    /// still yields a ThrowView. Each V2 is rebuilt from its X and Y pair in ctor order.
    /// </summary>
    public ThrowView ToView() => new(new V2(FX, FY), new V2(AX, AY), new V2(MX, MY),
        T0, T1, By, Receiver, Base, Miss, (ThrowMiss)Kind);
    /// <summary>
    /// Exact inverse of ToView: From, Aim and To flatten into FX/FY, AX/AY and MX/MY, and Kind goes
    /// out as its int value.
    /// </summary>
    public static ThrowFrame Of(ThrowView v) => new(
        v.From.X, v.From.Y, v.Aim.X, v.Aim.Y, v.To.X, v.To.Y,
        v.T0, v.T1, v.By, v.Receiver, v.Base, v.Miss, (int)v.Kind);
}
