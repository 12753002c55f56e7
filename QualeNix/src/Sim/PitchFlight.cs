using QualeNix.Models;

namespace QualeNix.Sim;

/// <summary>
/// What the pitcher is about to throw: the pitch type, its horizontal target, the
/// <b>effort</b> put into it and an optional accuracy value.
/// </summary>
public readonly record struct PitchCall(PitchType Type, double TargetX, double Effort, double? Accuracy)
{
    /// <summary>The release of this call ready to be thrown.</summary>
    public PitchRelease Release => new(Effort, Accuracy);
}

/// <summary>
/// One pitch described as a <b>deterministic trajectory</b>: start and end points, speed,
/// flight time, break, contact time and whether it crossed the zone.
/// </summary>
public sealed record PitchFlight(
    PitchType Type,
    Vec3 Start, Vec3 End, double SpeedMph, double FlightTime,
    Vec3 BreakVec, double BreakStartT, double Drop, double ContactTime,
    bool InZone, double OutDist, int Arm,
    double Power = 0, double Hang = 0, int Seed = 0, double Movement = 1, double FeelScale = 1,
    double PlateMph = 0)
{
    /// <summary>When the swing should be pressed: the contact time minus
    /// <see cref="ArcadeDuel.SwingLead"/>.</summary>
    public double IdealPressTime => ContactTime - ArcadeDuel.SwingLead;
}
