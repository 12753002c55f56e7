namespace QualeNix.Sim.Field;

using QualeNix.Models;
using QualeNix.Util;

/// <summary>
/// Duelo terminado -> bola bateada (launch angle + exit velocity + spray). Arcade path: contact
/// quality drives exit velocity; the batter's actual swing (timing + aim) drives launch angle and spray.
/// </summary>
public static class BattedBallModel
{
    // Legacy Duel (cell-math) path constants (used only by the retired duel front ends):
    public static double EvBase = 26.4, EvSlope = 24.0;  // m/s por calidad
    public static double LaBase = 11, LaSd = 17;

    // Arcade EV ramp: EV = ArcEvBase + ArcEvSlope·q^ArcEvExp + power term, clamped to 12..51 m/s.
    public static double ArcEvBase = 15.2, ArcEvSlope = 40.0, ArcEvExp = 1.0;
    public static double ArcEvPower = 0.13;                // m/s por (batter_power − 50)
    public static double ArcEvSd = 2.4;                    // reading noise

    // Launch angle: peaks at the timing center and drops toward early/late swings; weak contact is noisier.
    public static double ArcLaPerfect = 17.0, ArcLaEarly = 24.0, ArcLaLate = 26.0, ArcLaSd = 4, ArcLaSdWeak = 9;

    // Spray: early pulls, late goes oppo; the swing's aim direction adds up to ±ArcDirDeg.
    public static double ArcSprayPerWindow = 18, ArcPullBias = 4, ArcDirDeg = 25;
    public static double ArcSpraySd = 6, ArcSpraySdWeak = 11, ArcSpraySdPopup = 18;

    /// <summary>Which field the batter pulls / the pitcher works: the switch hits opposite the pitcher.</summary>
    public static Hand Side(Player batter, Player pitcher) => batter.Bats == Hand.S ? (pitcher.Throws == Hand.L ? Hand.R : Hand.L) : batter.Bats;

    /// <summary>
    /// Shaped ball from an arcade swing: EV from quality, LA/spray from the swing itself. Defensive
    /// frame: 0° = center field, negative = left-field side.
    /// </summary>
    public static BattedBall From(ArcadeResult r, Player batter, Player pitcher, DuelContext ctx, Rng rng)
    {
        // Quality outside 0..1 is clamped, so EV from quality alone spans 15.2 to 55.2 m/s before
        // the power term, noise and the final clamp.
        double q = Math.Clamp(r.Quality, 0, 1);
        bool solid = r.Kind == ContactKind.Solid;

        double bonus = ArcadeDuel.BatterBoost(batter, ctx);
        double powerTerm = batter.Bat.PowerVs(pitcher.Throws) + bonus;
        // Timing error is measured in effective windows and clamped to ±4; Math.Max guards a zero
        // window from dividing by zero.
        double timingNorm = Math.Clamp(r.Swing.TimingErrMs / Math.Max(1, r.EffWindowMs), -4, 4);
        // Negative timing (early) uses ArcLaEarly, late uses ArcLaLate; one full window late gives
        // 17 − 26 = −9° before noise, a grounder.
        double launch = ArcLaPerfect - Math.Abs(timingNorm) * (timingNorm < 0 ? ArcLaEarly : ArcLaLate) + rng.Gaussian(0, solid ? ArcLaSd : ArcLaSdWeak);
        launch = Math.Clamp(launch, -35, 82);

        // A power term of 50 is neutral; 70 adds (70 − 50) × 0.13 = 2.6 m/s.
        double ev = ArcEvBase + ArcEvSlope * Math.Pow(q, ArcEvExp) + (powerTerm - 50.0) * ArcEvPower + rng.Gaussian(0, ArcEvSd);
        // No penalty within 0..24°; beyond that EV drops 1/60 per degree, capped at 36%. At 60°
        // the loft is 48 from 12, (48 − 12) / 60 = 0.6, capped to 0.36, so EV × 0.64.
        ev *= 1.0 - Math.Clamp((Math.Abs(launch - 12) - 12) / 60.0, 0, 0.36); // effective-loft penalty
        // The clamp runs after the loft penalty, so even a heavily penalized ball keeps at least
        // 12 m/s.
        ev = Math.Clamp(ev, 12, 51);

        double dir = Math.Clamp(r.Swing.Dir, -1, 1);
        // Early swings (negative timing) raise pull; ArcPullBias pulls slightly even at perfect
        // timing.
        double pull = -timingNorm * ArcSprayPerWindow + ArcPullBias;
        // Popups (LA above 50) scatter the most, whatever the contact kind.
        double sd = launch > 50 ? ArcSpraySdPopup : solid ? ArcSpraySd : ArcSpraySdWeak;
        // Pull is positive for a left-side hitter and mirrored for a right-side one, since
        // negative spray is the left-field side.
        double dirDeg = (Side(batter, pitcher) == Hand.L ? pull : -pull) + dir * ArcDirDeg + rng.Gaussian(0, sd);
        // Tanh keeps the angle inside foul lines smoothly: 43.5° raw maps to about 33°, and large
        // values approach ±43.5 without a hard corner.
        dirDeg = 43.5 * Math.Tanh(dirDeg / 43.5); // soft saturation at ±43.5°

        return new(ev, launch, dirDeg);
    }

    /// <summary>
    /// Legacy duel (cell-math) path, retired; new front ends go through the arcade From() above.
    /// </summary>
    [Obsolete("The \"Hundir la flota\" duel is retired (DECISIONS.md §19): use From(ArcadeResult, …).")]
    public static BattedBall From(DuelResult d, Player batter, Player pitcher, DuelNumbers n, Rng rng)
    {
        bool miss = d.Kind == ContactKind.Miss;
        double timing = d.Timing.Quality;
        int heat = Duel.Heat(batter, false)[d.BallCell];
        // A miss still yields a weak ball with q in 0.06..0.18; otherwise q may reach 1.10, above
        // the arcade cap of 1.
        double q = miss ? 0.06 + rng.NextDouble() * 0.12 : Math.Clamp(0.55 * d.Quality + 0.45 * timing + heat * 0.035 - (d.Chase ? 0.12 : 0), 0, 1.10);
        // Radius floor of 0.3 keeps the aim offset ratio finite.
        double rr = Math.Max(0.3, d.Radius);
        double aimOffset = Math.Clamp((d.BatAim.Y - d.Ball.Y) / rr, -1.6, 1.6);
        double launchSd = miss ? 28 : LaSd + (1 - timing) * 8 + (1 - d.Quality) * 8;
        double launch = (miss ? 22 : LaBase) + aimOffset * 34 + (n.Power - 50) * 0.2 + (1.5 - d.Ball.Y) * 3 + rng.Gaussian(0, launchSd);
        launch = Math.Clamp(launch, -35, 82);
        double ev = EvBase + EvSlope * q + (n.Power - 50) * 0.13 + rng.Gaussian(0, 2.4);
        ev *= 1.0 - Math.Clamp((Math.Abs(launch - 12) - 12) / 60.0, 0, 0.36);
        ev = Math.Clamp(ev, 12, 51);
        double net = d.SwingPoint ?? 0.5;
        // A missing swing point counts as 0.5, centered; each 0.1 earlier adds 10.5° of pull.
        double pull = (0.5 - net) * 105 + (1.5 - d.Ball.X) * 8 + 6;
        double dir = Side(batter, pitcher) == Hand.L ? pull : -pull;
        dir += rng.Gaussian(0, launch > 50 ? 24 : 16);
        // Hard clamp here, unlike the arcade path's tanh.
        dir = Math.Clamp(dir, -43.5, 43.5);
        return new(ev, launch, dir);
    }
}
