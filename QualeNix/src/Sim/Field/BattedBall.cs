namespace QualeNix.Sim.Field;

/// <summary>Batted ball. Units: m/s at contact, degrees (LA from horizontal, spray from center field, negative = left-field side).</summary>
public readonly record struct BattedBall(double ExitVelo, double LaunchDeg, double SprayDeg)
{
    /// <summary>
    /// Bands: under 10° grounder, 10..25 line drive, 25..50 fly, 50 and up popup.
    /// </summary>
    public BallKind Kind => LaunchDeg < 10 ? BallKind.Grounder : LaunchDeg < 25 ? BallKind.LineDrive : LaunchDeg < 50 ? BallKind.FlyBall : BallKind.Popup;
    /// <summary>
    /// 0.44704 m/s is exactly one mph.
    /// </summary>
    public double Mph => ExitVelo / ArcadeDuel.MphToMs; // m/s -> mph
}
