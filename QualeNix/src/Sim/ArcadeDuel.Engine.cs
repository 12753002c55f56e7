/*
 * Runs a one-pitch duel between pitcher and batter. A pitch call (type, target x, meter release)
 * is checked against the streak rules. Throw turns it into a flight with random scatter; Plan does
 * the same with no scatter. At, TimeAt and TimeWarp trace the flight in space and time, and
 * Resolve scores the batter's timing error against it, handing in-play balls to the batted-ball
 * model. AiPitchCall and AiSwing can stand in for either side. The tuning fields are mutable
 * statics shared by every call, and UsePitchFeel changes PitchTimeScale and SliderBreak for all
 * later flights.
 */
using System;
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Sim;

/// Timing Showdown. PITCH: aim, pick the type, set force and accuracy on a two-bar meter.
/// SWING: press once, inside the window.
public static class ArcadeDuel
{
    public const double PlateHalf = 0.216, BallRadius = 0.037, BallVisualScale = 1.2;
    /// <summary>
    /// Works out to 0.216 + 0.037 * 1.2 = 0.2604, so a ball whose center is just past the plate
    /// edge still counts as in the zone.
    /// </summary>
    public const double ZoneHalf = PlateHalf + BallRadius * BallVisualScale;
    public const double CrossZ = 0.77;
    /// <summary>
    /// Build puts every flight's start here, with X mirrored by ArmOf, so left-handers release from
    /// the opposite side.
    /// </summary>
    public const double ReleaseX = 0.45, ReleaseY = 16.93, ReleaseZ = 1.8;
    /// <summary>
    /// Every flight ends on this Y, and MittU and the flight time are both measured from it.
    /// </summary>
    public const double StrikeLineY = 0.432;
    public const double ContactY = StrikeLineY;
    [Obsolete("Use StrikeLineY: the decision line is the plate's front edge.")]
    public const double PlateY = StrikeLineY;
    public const double TargetMaxX = 0.8, PlaySpeed = 1.4;
    /// <summary>
    /// Build uses MphToMs to convert mph to metres per second. SliderBreak is divided by
    /// ReferenceBreak, so the default feel "d" (1.7) gives a feel scale of exactly 1.
    /// </summary>
    public const double MphToMs = 0.44704, ReferenceBreak = 1.7;
    public const string DefaultPitchFeel = "d";
    /// <summary>
    /// Any negative effort means no meter was used: ReleaseEffect then returns a neutral effect,
    /// and AccuracyBand skips the effort squeeze.
    /// </summary>
    public const double NoMeter = -1;
    /// <summary>
    /// Negative, so it lies past the strike line, and MittU comes out above 1.
    /// </summary>
    public const double MittY = -0.62;

    /// <summary>
    /// The sign mirrors both the release X and the lateral break in Build and At.
    /// </summary>
    public static int ArmOf(Player pitcher) => pitcher.Throws == Hand.L ? -1 : 1;

    /// Inside the plate INCLUDING the ball, like the strike zone: edge to edge.
    public static bool InZone(double x) => Math.Abs(x) <= ZoneHalf;

    /// <summary>
    /// Zero anywhere inside the zone; for example x = 0.30 gives 0.30 - 0.2604 = 0.0396.
    /// </summary>
    public static double OutDist(double x) => Math.Max(0, Math.Abs(x) - ZoneHalf);
    /// <summary>
    /// NaN becomes 0 (the plate's center) before clamping to ±0.8, so no NaN reaches the zone math.
    /// </summary>
    public static double ClampTarget(double x) => Math.Clamp(double.IsNaN(x) ? 0 : x, -TargetMaxX, TargetMaxX);

    /// A swing or a pitch in the zone is a strike; a hit-by-pitch never is.
    public static bool ReviewStrike(bool swung, bool inZone, bool hitByPitch = false) =>
        !hitByPitch && (swung || inZone);

    /// <summary>
    /// RatingMath converts the Guerrero bonus from display points into rating units.
    /// </summary>
    public static double Clutch(Player x) => x.Mind.Clutch + (x.Personality == Personality.Guerrero ? RatingMath.FromDisplayPoints(2) : 0);

    /// <summary>
    /// The bonus needs all three: a non-null ctx, BigGame, and the Estrella personality.
    /// </summary>
    public static double StarBonus(Player x, DuelContext ctx) =>
        ctx != null && ctx.BigGame && x.Personality == Personality.Estrella ? RatingMath.FromDisplayPoints(StarBigGamePoints) : 0;

    public static double BatterBoost(Player batter, DuelContext ctx) => (ctx?.BatterDay ?? 0) + StarBonus(batter, ctx);

    public static readonly PitchingRatings DefaultPitch = new() { Velocity = 25, Control = 25, Movement = 25, Stamina = 30 };

    /// <summary>
    /// Day and star bonuses add to both ratings, while fatigue subtracts per point: Control 60 at
    /// fatigue 40 with no ctx gives 60 - 40 * 0.35 = 46.
    /// </summary>
    public static (double Velocity, double Control) Effective(Player pitcher, double fatigue, DuelContext ctx)
    {
        var p = pitcher.Pitch ?? DefaultPitch;
        var bonus = (ctx?.PitcherDay ?? 0) + StarBonus(pitcher, ctx);
        return (p.Velocity + bonus - fatigue * FatigueVelo, p.Control + bonus - fatigue * FatigueControl);
    }

    /// <summary>
    /// Unlike Effective, movement gets no fatigue penalty.
    /// </summary>
    public static double EffectiveMovement(Player pitcher, DuelContext ctx) =>
        (pitcher.Pitch ?? DefaultPitch).Movement + (ctx?.PitcherDay ?? 0) + StarBonus(pitcher, ctx);

    public static double FatigueVelo = 0.25, FatigueControl = 0.35;

    /// <summary>
    /// Standard deviation of landing x at control 20 and 80, before the release and pitch-type
    /// multipliers in Throw.
    /// </summary>
    public static double SigmaAt20 = 0.090, SigmaAt80 = 0.030;

    /// Cut and curve break at rating 20 / 80.
    public static double MovementAt20 = 0.700, MovementAt80 = 1.300;

    /// <summary>
    /// Zones run from 0 (outside left) through 1, 2, 3 (left third, middle, right third) to 4
    /// (outside right).
    /// </summary>
    public const int ZoneCount = 5;
    /// <summary>
    /// Comes to about 0.0868. ZoneStep pushes a moved target just past the edge of a blocked zone.
    /// </summary>
    public const double ThirdEdge = ZoneHalf / 3;
    public const double ZoneStep = 0.010;

    /// <summary>
    /// Returns the clamped x unchanged unless its zone is blocked. Otherwise it jumps one step
    /// outside that zone. Zone 0 always moves up and zone 4 always moves down; the inner zones
    /// follow dir, or with dir 0 the nearer edge. Example: x = 0.05 in a blocked zone 2 gives above
    /// 0.0968 and below -0.0968; 0.0468 &lt; 0.1468, so the result is 0.0968.
    /// </summary>
    public static double NearestLegalX(double x, PitchStreak streak, int dir = 0)
    {
        x = ClampTarget(x);
        var z = ZoneOf(x);
        if (!streak.ZoneBlocked(z)) return x;
        var (lo, hi) = ZoneRange(z);
        var below = lo - ZoneStep;
        var above = hi + ZoneStep;
        var goHigh = z switch { 0 => true, 4 => false, _ => dir > 0 || dir == 0 && (above - x) < (x - below) };
        return Math.Clamp(goHigh ? above : below, -TargetMaxX, TargetMaxX);
    }

    /// <summary>
    /// Searches in repertoire order; if every type is blocked, it falls back to the first type.
    /// </summary>
    public static PitchType FirstLegalType(Player pitcher, PitchStreak streak)
    {
        var rep = Repertoire(pitcher);
        foreach (var t in rep) if (!streak.TypeBlocked(t)) return t;
        return rep[0];
    }

    /// <summary>
    /// The type changes only when the type itself is blocked. X always passes through
    /// NearestLegalX, which only clamps it when its zone is free. Effort and accuracy carry over
    /// through the with expression.
    /// </summary>
    public static PitchCall Legalize(Player pitcher, PitchCall call, PitchStreak streak)
    {
        if (streak.Allows(call)) return call;
        var t = streak.TypeBlocked(call.Type) ? FirstLegalType(pitcher, streak) : call.Type;
        var x = NearestLegalX(call.TargetX, streak);
        return call with { Type = t, TargetX = x };
    }

    /// <summary>
    /// Uses == against a freshly built Pitchout, so only a call matching its type, x and neutral
    /// meter counts.
    /// </summary>
    public static bool IsPitchout(PitchCall call, Player batter, Player pitcher) => call == Pitchout(batter, pitcher);

    /// <summary>
    /// At fatigue 100 the factor is 1 - 0.45 = 0.55, which is above this floor.
    /// </summary>
    public static double BandFatigueShrink = 0.45; 
    public static double BandFatigueFloor = 0.45;

    /// Effort squeezes the accuracy band back: at max strength, aim carries at most 55% of the
    /// control band.
    public static double AccuracyEffortSqueeze = 0.45; 

    /// <summary>
    /// With 0, power rises linearly from 0 at the bottom of the strength band to 1 at its top.
    /// </summary>
    public static double PowerInBand = 0;

    /// <summary>
    /// Below the strength band, power falls toward -1 and reaches it when effort drops to 0.30.
    /// </summary>
    public static double EffortSoftFloor = 0.30;

    /// <summary>
    /// Speed added at power 1, and speed removed at power -1.
    /// </summary>
    public static double EffortMaxMph = 5, EffortSoftMph = 6;

    /// Max strength buys break.
    public static double EffortBreakGain = 0.30, EffortCost = 0.45;
    /// <summary>
    /// The scatter multiplier is 0.80 at a dead-center release and approaches 2.0 outside the band.
    /// A missing accuracy reading gives 2.4.
    /// </summary>
    public static double ReleasePerfect = 0.80, ReleaseMissMax = 2.0, ReleaseMissScale = 0.08, ReleaseWild = 2.4;
    /// <summary>
    /// Hang starts at 0.4 just outside the band and rises toward 1. It lowers PitchCost and costs
    /// up to 5 mph.
    /// </summary>
    public static double HangMin = 0.4, HangScale = 0.08, HangCost = 0.7, HangMph = 5;
    /// <summary>
    /// At full hang, break is multiplied by 1 - 0.6 = 0.4.
    /// </summary>
    public static double HangBreakLoss = 0.6;
    public static double EffortMaxFrom = 0.8; 

    /// <summary>
    /// Timing window in milliseconds for contact 20 and 80.
    /// </summary>
    public static double WindowAt20 = 22, WindowAt80 = 40;

    /// The timing window scales by 1 - (mph - 90) * .007, clamped to [.85,1.15].
    public static double FastPivotMph = 90, FastSlope = 0.007, FastMin = 0.85, FastMax = 1.15;

    /// Cost of where it ends up, by how far outside the plate it is.
    public static double OutLinear = 3, OutQuad = 15;

    /// <summary>
    /// An error in [1, 1.9) is weak contact. A timing error over 0.16 s (160 ms late) always
    /// misses.
    /// </summary>
    public static double WeakEdge = 1.9, LateSwingCut = 0.16;
    /// <summary>
    /// Solid quality is 1 - 0.53 * err, so err 0.5 gives 0.735. Weak quality falls linearly from
    /// 0.6 at err 1 to 0.12 at err 1.9.
    /// </summary>
    public static double SolidLoss = 0.53, WeakTop = 0.6, WeakBottom = 0.12;

    /// <summary>
    /// Under pressure each clutch point above 50 widens the window 0.25%; clutch 70 gives ×1.05.
    /// </summary>
    public static double ClutchWindow = 0.0025;

    public static double StarBigGamePoints = 1;

    /// <summary>
    /// A pitch landing more than 0.1 past the zone edge on the batter's side hits him 75% of the
    /// time.
    /// </summary>
    public static double HbpInside = 0.1, HbpChance = 0.75;

    /// <summary>
    /// Picks a weighted type among unblocked pitches, then a target and a meter reading that both
    /// depend on control. It reads rng in a fixed order, so one seed reproduces the whole call.
    /// </summary>
    public static PitchCall AiPitchCall(Player batter, Player pitcher, Rng rng,
                                        double fatigue = 0, DuelContext ctx = null, PitchStreak streak = default)
    {
        var rep = Repertoire(pitcher);
        double total = 0;
        foreach (var t in rep) if (!streak.TypeBlocked(t)) total += PitchSpecs.Of(t).AiWeight;
        // Weighted pick: with weights 2 and 1 and r = 2.5, the first type leaves 0.5 and the
        // second drives r below 0. If every type is blocked, total is 0 and type stays as the last
        // in the repertoire.
        var r = rng.NextDouble() * total;
        var type = rep[^1];
        foreach (var t in rep)
        {
            if (streak.TypeBlocked(t)) continue;
            type = t;
            r -= PitchSpecs.Of(t).AiWeight;
            if (r < 0) break;
        }

        // Drawn before x, because both the edge/off-plate target and the blocked-middle escape use
        // the same side.
        double dir = rng.NextDouble() < 0.5 ? -1 : 1;
        // 88% land in the zone: 30% of those spread evenly within ±0.10 of center, and the rest
        // sit up to 0.12 inside an edge. The other 12% land 0.02 to 0.15 past an edge.
        double x = rng.Chance(AiZoneShare)
            ? (rng.Chance(AiMiddleShare) ? (rng.NextDouble() * 2 - 1) * AiMiddleHalf
                                         : dir * (ZoneHalf - AiEdgeIn * rng.NextDouble()))
            : dir * (ZoneHalf + AiOffMin + rng.NextDouble() * (AiOffMax - AiOffMin));
        int blocked = streak.BlockedZone;
        // The zones are symmetric, so mirroring moves a blocked outer or third zone to its
        // opposite. A blocked middle instead goes toward the edge.
        if (blocked >= 0 && ZoneOf(x) == blocked)
            x = blocked == 2
                ? dir * Math.Max(ThirdEdge + ZoneStep, ZoneHalf - AiEdgeIn * Math.Min(1, Math.Abs(x) / ThirdEdge))
                : -x;
        double control = (pitcher.Pitch ?? DefaultPitch).Control;
        var bands = Bands(pitcher, fatigue, ctx);
        // Control 50 gives 0.32 and control 80 gives 0.50, kept within 0..1.
        double effort = Math.Clamp(AiEffortDepth + (control - 50) * AiEffortDepthSlope, 0, 1);
        // Centers the AI's effort inside the strength band; depth is that fraction of the band's
        // width above StrengthStart.
        double depth = Math.Clamp(rng.Gaussian(bands.StrengthStart + effort * bands.StrengthWidth, AiEffortSd), 0, 1);
        // The spread narrows with control: 0.045 at control 50 and 0.033 at control 80, never
        // below 0.020.
        double meter = rng.Gaussian(0, Math.Max(AiMeterSdMin, AiMeterSd - (control - 50) * AiMeterSdSlope));
        return new PitchCall(type, x, depth, meter);
    }

    /// <summary>
    /// Contact 50 with no boost gives 22 + 18 * 0.5 = 31 ms before any pressure scaling.
    /// </summary>
    public static double WindowMs(Player batter, Player pitcher, DuelContext ctx)
    {
        double contact = batter.Bat.ContactVs(pitcher.Throws) + BatterBoost(batter, ctx);
        double w = Lerp01(WindowAt20, WindowAt80, contact);
        if (ctx?.Pressure == true) w *= 1 + (Clutch(batter) - 50) * ClutchWindow;
        return w;
    }

    /// <summary>
    /// A positive error means a late press, so only late swings are cut; early ones are scored
    /// normally.
    /// </summary>
    public static bool IsLateSwing(double timingErrMs) => timingErrMs > LateSwingCut * 1000;

    /// <summary>
    /// MittU is past 1, so this deadline lies after the ball reaches the strike line.
    /// </summary>
    public static double PressDeadline(PitchFlight f) => TimeAt(f, MittU);
    /// <summary>
    /// 100 mph gives 0.93 and 70 mph gives 1.14, so faster pitches shrink the window.
    /// </summary>
    public static double SpeedFactor(double mph) => Math.Clamp(1 - (mph - FastPivotMph) * FastSlope, FastMin, FastMax);

    /// <summary>
    /// AI timing spread is 35 ms at contact 50 and narrows 0.3 ms per contact point.
    /// </summary>
    public static double AiTimingSd = 35, AiTimingSlope = 0.3;
    public static double AiZoneShare = 0.88, AiMiddleShare = 0.3;
    public static double AiMiddleHalf = 0.10;
    public static double AiEdgeIn = 0.12, AiOffMin = 0.02, AiOffMax = 0.15;

    public static double AiEffortDepth = 0.32, AiEffortDepthSlope = 0.006, AiEffortSd = 0.04;
    public static double AiMeterSd = 0.045, AiMeterSdSlope = 0.0004, AiMeterSdMin = 0.020;

    /// <summary>
    /// The AI takes 2% of zone pitches. Its chase chance is 0.75 * e^(-d/0.15), so a pitch 0.15
    /// outside draws about 0.276.
    /// </summary>
    public static double AiZoneTake = 0.02, AiChase = 0.75, AiChaseDecay = 0.15;

    /// <summary>
    /// (16.93 + 0.62) / 16.498 ≈ 1.064 on the flight parameter u.
    /// </summary>
    public static readonly double MittU = (ReleaseY - MittY) / (ReleaseY - StrikeLineY);

    /// <summary>
    /// This cost is added to the timing error in Resolve. Break and effort make contact harder,
    /// hang makes it easier, and landing off the plate adds a penalty: d = 0.05 adds 0.15 + 0.0375.
    /// </summary>
    public static double PitchCost(PitchFlight f)
    {
        var spec = PitchSpecs.Of(f.Type);
        double d = OutDist(f.End.X);
        return spec.BreakCost * f.Movement + EffortCost * f.Power - (HangCost + spec.HangBonus) * f.Hang
            + OutLinear * d + OutQuad * d * d;
    }

    /// The one place batter and pitcher meet.
    public static ArcadeResult Resolve(Player batter, Player pitcher, PitchFlight flight, SwingInput swing,
                                       DuelContext ctx, Rng rng)
    {
        bool inZone = InZone(flight.End.X);

        var r = new ArcadeResult { Flight = flight, InZone = inZone, OutDist = OutDist(flight.End.X), Swing = swing, Took = !swing.Swung };
        r.WindowMs = WindowMs(batter, pitcher, ctx);
        r.EffWindowMs = r.WindowMs * SpeedFactor(flight.SpeedMph);
        var side = Field.BattedBallModel.Side(batter, pitcher);
        // Measured toward the batter's body, as distance past the zone edge on his side.
        double inside = (side == Hand.L ? flight.End.X : -flight.End.X) - ZoneHalf;
        if (inside > HbpInside && rng.Chance(HbpChance)) { r.Outcome = PaOutcome.HitByPitch; return r; }
        // With no swing, one pitch ends the plate appearance: in the zone is a called strikeout,
        // anything else a walk.
        if (!swing.Swung) { r.Outcome = inZone ? PaOutcome.StrikeoutLooking : PaOutcome.Walk; return r; }

        double ms = swing.TimingErrMs;
        // For example, 20 ms late with a 28.83 ms effective window gives 0.694 plus PitchCost. A
        // negative cost can pull err down, but never below 0. A non-finite timing is a certain
        // miss.
        double err = double.IsFinite(ms) ? Math.Max(0, Math.Abs(ms) / r.EffWindowMs + PitchCost(flight)) : double.PositiveInfinity;
        // Stores 99 in place of infinity so the error stays finite.
        r.Error = double.IsFinite(err) ? err : 99;
        // Runs after Error is set, so a late swing keeps its real error but still misses.
        if (IsLateSwing(ms)) err = double.PositiveInfinity;

        if (err < 1)  { r.Kind = ContactKind.Solid; r.Quality = 1 - SolidLoss * err; }
        else if (err < WeakEdge) { r.Kind = ContactKind.Weak; r.Quality = WeakTop - (err - 1) / (WeakEdge - 1) * (WeakTop - WeakBottom); }
        else { r.Kind = ContactKind.Miss; r.Quality = 0; r.Outcome = PaOutcome.Strikeout; return r; }

        r.Outcome = PaOutcome.InPlay;
        r.Batted = Field.BattedBallModel.From(r, batter, pitcher, ctx, rng);
        return r;
    }

    /// <summary>
    /// The legacy scale maps 0.5 to the ideal press time. Its span is twice that time, but never
    /// under 0.05 s.
    /// </summary>
    public static double LegacyCrossTime(PitchFlight f) => Math.Max(0.05, 2 * f.IdealPressTime);

    public static SwingInput FromLegacyPoint(PitchFlight f, double? point, double deadline)
    {
        // A null, NaN or past-deadline point is a take; a negative point is treated as 0.
        if (point is not { } p || double.IsNaN(p) || p > deadline) return SwingInput.Take;
        // With a 0.4 s span, p = 0.6 gives (0.1) * 0.4 * 1000 = 40 ms late.
        return SwingInput.Press((Math.Max(0, p) - 0.5) * LegacyCrossTime(f) * 1000, 0);
    }

    /// <summary>
    /// A 0.4 s span gives 0.875, which is 150 ms late, just inside LateSwingCut.
    /// </summary>
    public static double LegacyDeadline(PitchFlight f) => 0.5 + 0.15 / LegacyCrossTime(f);

    /// <summary>
    /// Maps the zone edges to 0 and 3 on the legacy grid, with the center at 1.5; FromLegacyZone is
    /// its inverse.
    /// </summary>
    public static Pt LegacyZonePoint(PitchFlight f) => new Pt(1.5 + f.End.X / ZoneHalf * 1.5, 1.5);

    public static double FromLegacyZone(double x) => (x - 1.5) / 1.5 * ZoneHalf;

    /// <summary>
    /// Every legacy aim collapses onto the ball's point. SwingPoint reverses FromLegacyPoint's
    /// mapping.
    /// </summary>
    public static DuelResult ToLegacy(ArcadeResult r, PitchRelease? release = null)
    {
        var aim = r.Flight is { } f ? LegacyZonePoint(f) : new Pt(1.5, 1.5);
        return new DuelResult
        {
            BatAim = aim,
            PitchAim = aim,
            Ball = aim,
            Radius = 1.0,
            Sigma = 0.0,
            Distance = r.Kind == ContactKind.Solid ? 0 : 0.5,
            Quality = r.Quality,
            Kind = r.Kind,
            Took = r.Took,
            Chase = !r.InZone,
            SwingPoint = r.Took || r.Flight is null ? null : 0.5 + r.Swing.TimingErrMs / 1000 / LegacyCrossTime(r.Flight),
            Release = release,
            Timing = new TimingRead(r.Quality, r.KindLabel, r.Kind == ContactKind.Solid, r.Kind != ContactKind.Miss),
            Outcome = r.Outcome,
            Batted = r.Batted,
            BallCell = 4,
        };
    }

    /// <summary>
    /// The exact edges ±ZoneHalf and ±ThirdEdge fall into the inner zone, matching InZone's
    /// inclusive test.
    /// </summary>
    public static int ZoneOf(double x)
    {
        x = ClampTarget(x);
        if (x < -ZoneHalf) return 0;
        if (x < -ThirdEdge) return 1;
        if (x <= ThirdEdge) return 2;
        if (x <= ZoneHalf) return 3;
        return 4;
    }

    /// <summary>
    /// Only 0..4 are valid; any other value throws.
    /// </summary>
    public static (double Lo, double Hi) ZoneRange(int zone) => zone switch
    {
        0 => (-TargetMaxX, -ZoneHalf),
        1 => (-ZoneHalf, -ThirdEdge),
        2 => (-ThirdEdge, ThirdEdge),
        3 => (ThirdEdge, ZoneHalf),
        4 => (ZoneHalf, TargetMaxX),
        _ => throw new System.ArgumentOutOfRangeException(nameof(zone), zone, "A plate zone is 0..4."),
    };

    /// <summary>
    /// Matches by trimmed name, ignoring case; a null name matches none. An unmatched name returns
    /// false and leaves all three settings as they were.
    /// </summary>
    public static bool UsePitchFeel(string name)
    {
        foreach (var set in PitchFeels)
        {
            if (!string.Equals(set.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            PitchFeel = set.Name;
            PitchTimeScale = set.TimeScale;
            SliderBreak = set.SliderBreak;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The starting values of PitchTimeScale (1.0) and SliderBreak (1.7) match the "d" set.
    /// </summary>
    public static string PitchFeel { get; private set; } = DefaultPitchFeel;

    public readonly record struct PitchFeelSet(string Name, double TimeScale, double SliderBreak);
    public static readonly PitchFeelSet[] PitchFeels =
    {
        new("a", 1.0, 1.1), new("b", 0.85, 1.4), new("c", 0.7, 1.7), new("d", 1.0, 1.7),
    };
    /// <summary>
    /// Dividing flight time by it shortens or lengthens travel without changing drop, which Build
    /// computes from the nominal time.
    /// </summary>
    public static double PitchTimeScale = 1.0;
    public static double SwingLead = 0.19, MinMph = 30, SpeedKeep = 0.95, SliderBreak = 1.7;

    /// <summary>
    /// The strength band is the top StrengthWidth of the meter, from StrengthStart up to 1.
    /// </summary>
    public readonly record struct MeterBands(double StrengthStart, double StrengthWidth, double AccuracyHalf);

    /// <summary>
    /// Control 50 with no fatigue gives half = 0.1 + 0.2 * 0.5 = 0.2, so the band runs 0.8..1.
    /// </summary>
    public static MeterBands Bands(Player pitcher, double fatigue = 0, DuelContext ctx = null, double effort = NoMeter)
    {
        double control = Effective(pitcher, fatigue, ctx).Control;
        double half = StrengthBand(control, fatigue);
        return new MeterBands(1 - half, half, AccuracyBand(control, fatigue, effort));
    }

    /// <summary>
    /// Always uses no fatigue, no ctx and no effort, so it is the widest accuracy band for this
    /// pitcher.
    /// </summary>
    public static double ReleaseBand(Player pitcher) => Bands(pitcher).AccuracyHalf;

    public static double StrengthBand(double control, double fatigue) =>
        Lerp01(StrengthBandAt20, StrengthBandAt80, control) * BandFatigue(fatigue);

    public static double BandFatigue(double fatigue) => Math.Max(BandFatigueFloor, 1.0 - BandFatigueShrink
        * Math.Clamp(double.IsNaN(fatigue) ? 0 : fatigue, 0, 100) / 100);

    /// <summary>
    /// Control 50 with no fatigue gives 0.035 + 0.075 * 0.5 = 0.0725; at full depth this shrinks to
    /// 55% of that.
    /// </summary>
    public static double AccuracyBand(double control, double fatigue, double effort = NoMeter)
    {
        double band = Lerp01(AccuracyBandAt20, AccuracyBandAt80, control) * BandFatigue(fatigue);
        if (effort < 0 || double.IsNaN(effort)) return band;
        double depth = Math.Clamp(StrengthDepth(effort, control, fatigue), 0, 1);
        return band * (1 - AccuracyEffortSqueeze * depth);
    }

    /// <summary>
    /// Can be negative below the band; AccuracyBand clamps it. With width 0.2, effort 0.9 gives
    /// depth 0.5.
    /// </summary>
    public static double StrengthDepth(double effort, double control, double fatigue)
    {
        double width = StrengthBand(control, fatigue);
        return (Math.Clamp(effort, 0, 1) - (1 - width)) / width;
    }

    public static double StrengthBandAt20 = 0.100, StrengthBandAt80 = 0.300;
    public static double AccuracyBandAt20 = 0.035, AccuracyBandAt80 = 0.110;

    public readonly record struct MeterEffect(double MphDelta, double SigmaMult, double Power, double Hang,
                                              bool InStrength, bool InAccuracy);

    public static MeterEffect ReleaseEffect(PitchRelease r, Player pitcher, double fatigue = 0, DuelContext ctx = null)
    {
        // A negative effort means no meter was used, so the pitch gets no speed change, normal
        // scatter and no hang. A NaN effort fails this test and is treated as 0 below.
        if (r.Effort < 0) return new MeterEffect(0, 1, 0, 0, false, true);

        double control = Effective(pitcher, fatigue, ctx).Control;
        double effort = double.IsNaN(r.Effort) ? 0 : Math.Clamp(r.Effort, 0, 1);
        // Strength and accuracy bands are both sized from Control, not Velocity.
        double width = StrengthBand(control, fatigue);
        double start = 1 - width;
        bool inStrength = effort >= start;
        // With width 0.2, effort 0.9 gives power 0.5. Effort 0.55 gives -(0.25 / 0.5) = -0.5.
        double power = inStrength
            ? PowerInBand + (1 - PowerInBand) * Math.Clamp((effort - start) / width, 0, 1)
            : -Math.Clamp((start - effort) / Math.Max(1e-6, start - EffortSoftFloor), 0, 1);

        double sigma;
        double hang;
        bool inAccuracy;
        // A missing or NaN accuracy reading counts as a full miss: wild scatter and full hang.
        if (r.Accuracy is not { } accuracy || double.IsNaN(accuracy))
        {
            sigma = ReleaseWild;
            hang = 1;
            inAccuracy = false;
        }
        else
        {
            double band = AccuracyBand(control, fatigue, effort);
            double miss = Math.Abs(accuracy);
            inAccuracy = miss <= band;
            if (inAccuracy)
            {
                // The multiplier grows with the square of the offset: 0.8 at the center, 0.95
                // halfway out, 1.0 at the band edge.
                double t = miss / band;
                sigma = ReleasePerfect + (1 - ReleasePerfect) * t * t;
                hang = 0;
            }
            else
            {
                // A miss 0.08 past the band gives 1 - e^-1 ≈ 0.632, so sigma ≈ 1.632. Hang is
                // about 0.779 for the same miss.
                double outside = 1 - Math.Exp(-(miss - band) / ReleaseMissScale);
                sigma = 1 + (ReleaseMissMax - 1) * outside;
                hang = HangMin + (1 - HangMin) * (1 - Math.Exp(-(miss - band) / HangScale));
            }
        }

        // Power 0.5 gives +2.5 mph and power -0.5 gives -3 mph; a hang of 0.779 takes off another
        // 3.9.
        double mphDelta = (power >= 0 ? EffortMaxMph : EffortSoftMph) * power - HangMph * hang;
        return new MeterEffect(mphDelta, sigma, power, hang, inStrength, inAccuracy);
    }

    /// <summary>
    /// Matches Throw except that it draws nothing: no scatter and seed 0, so the aimed path is
    /// predictable.
    /// </summary>
    public static PitchFlight Plan(Player pitcher, PitchCall call, double fatigue = 0,
                                   DuelContext ctx = null)
    {
        double x = ClampTarget(call.TargetX);
        var (velocity, control) = Effective(pitcher, fatigue, ctx);
        var release = ReleaseEffect(call.Release, pitcher, fatigue, ctx);
        return Build(call.Type, ArmOf(pitcher), BaseMph(call.Type, velocity) + release.MphDelta, x,
                     release.Power, release.Hang, MovementScale(EffectiveMovement(pitcher, ctx)), 0);
    }

    /// <summary>
    /// Effort NoMeter makes ReleaseEffect return the neutral effect.
    /// </summary>
    public static PitchCall Neutral(PitchType type, double targetX, Player pitcher) =>
        new(type, targetX, NoMeter, 0);

    /// <summary>
    /// Rating 50 gives the midpoint of the type's speed range, and the result never goes below
    /// MinMph.
    /// </summary>
    public static double BaseMph(PitchType type, double velo)
    {
        var spec = PitchSpecs.Of(type);
        return Math.Max(MinMph, Lerp01(spec.MphMin, spec.MphMax, velo));
    }

    /// <summary>
    /// Rating 50 gives 1.0.
    /// </summary>
    public static double MovementScale(double movement) => Lerp01(MovementAt20, MovementAt80, movement);

    public static PitchType[] Repertoire(Player pitcher) => (pitcher.Pitch ?? DefaultPitch).Pitches;

    public static PitchType LegalType(Player pitcher, PitchType type)
    {
        var rep = Repertoire(pitcher);
        // A type the pitcher does not throw becomes his first type.
        return Array.IndexOf(rep, type) >= 0 ? type : rep[0];
    }

    /// <summary>
    /// Control 50 gives 0.06.
    /// </summary>
    public static double Sigma(double control) => Lerp01(SigmaAt20, SigmaAt80, control);

    public static PitchFlight Throw(Player pitcher, PitchCall call, Rng rng, double fatigue = 0,
                                    DuelContext ctx = null)
    {
        double x = ClampTarget(call.TargetX);
        var spec = PitchSpecs.Of(call.Type);
        var (velocity, control) = Effective(pitcher, fatigue, ctx);
        var release = ReleaseEffect(call.Release, pitcher, fatigue, ctx);
        double sigma = Sigma(control) * release.SigmaMult * spec.Scatter;
        // The landing x is limited to ±1.2, wider than the aim limit.
        double ex = Math.Clamp(x + rng.Gaussian(0, sigma), -1.2, 1.2);
        // Only types with a zigzag or jitter get a seed. Shifting out 34 bits leaves 30, so the
        // int is positive, and +1 keeps it from being 0.
        int seed = spec.Zigzag != null || spec.Jitter != null ? (int)(rng.NextULong() >> 34) + 1 : 0;
        return Build(spec.Type, ArmOf(pitcher), BaseMph(spec.Type, velocity) + release.MphDelta, ex,
                     release.Power, release.Hang, MovementScale(EffectiveMovement(pitcher, ctx)), seed);
    }

    static PitchFlight Build(PitchType type, int arm, double mph, double ex, double power, double hang,
                             double movScale, int seed)
    {
        var spec = PitchSpecs.Of(type);
        var curve = PitchSpecs.Curve(spec.Type, seed);
        mph = Math.Max(MinMph, mph);
        var start = new Vec3(-(spec.ReleaseX ?? ReleaseX) * arm, ReleaseY, ReleaseZ);
        var end = new Vec3(ex, StrikeLineY, CrossZ);
        // 16.498 equals ReleaseY - StrikeLineY. At 90 mph this gives 16.498 / (90 * 0.44704 *
        // 0.95) ≈ 0.432 s before the curve ratio.
        double nominal = (16.498 / (mph * MphToMs * SpeedKeep)) * curve.Ratio;
        double flight = nominal / PitchTimeScale;
        double drop = Math.Min(1.5, 4.905 * nominal * nominal * 0.9);
        // Movement 1 at full power and no hang gives 1.3; full hang then multiplies it by 0.4.
        double breakScale = movScale * (1 + EffortBreakGain * power) * (1 - HangBreakLoss * hang);
        double feelScale = SliderBreak / ReferenceBreak;
        double liveScale = breakScale * feelScale;
        var path = spec.Path;
        var off = new Vec3(0, 0, 0);
        double curveFrom = 0;
        if (path.Length > 0)
        {
            var t = path[0];
            // A glove-side term breaks in the arm's sign, and an arm-side term breaks the other
            // way.
            off = new Vec3((t.Side == PitchSide.Glove ? arm : -arm) * t.Size * liveScale, 0, 0);
            // Only the first path term sets the lateral offset, and a break term also sets
            // where the curve begins.
            curveFrom = t.Kind == PathKind.Break ? t.Start : 0;
        }
        else if (spec.Zigzag is { } z)
        {
            off = new Vec3(arm * z.AmpMax * liveScale, 0, 0);
            curveFrom = z.From;
        }
        return new PitchFlight(spec.Type, start, end, mph, flight, off, curveFrom, drop, flight,
                               InZone(ex), OutDist(ex), arm, power, hang, seed, breakScale, feelScale,
                               mph * curve.VEnd);
    }

    public static FlightCurve Curve(PitchFlight f) => PitchSpecs.Curve(f.Type, f.Seed);

    /// <summary>
    /// u = 0 is release and u = 1 is the strike line. Y moves linearly, and Z adds a drop arc that
    /// peaks at Drop / 4 at u = 0.5.
    /// </summary>
    public static Vec3 At(PitchFlight f, double u)
    {
        var curve = Curve(f);
        double scale = f.Movement * f.FeelScale;
        double x;
        if (u <= 1)
        {
            x = f.Start.X + (f.End.X - f.Start.X) * u + curve.OffsetAt(Math.Max(0, u), f.Arm, scale);
        }
        else
        {
            // Past the plate the ball keeps the heading it had just before it.
            double atEnd = f.End.X + curve.OffsetAt(1, f.Arm, scale);
            double before = f.Start.X + (f.End.X - f.Start.X) * 0.999 + curve.OffsetAt(0.999, f.Arm, scale);
            // The slope comes from the last 0.001 of u before the plate and carries on unchanged
            // past it.
            x = atEnd + (atEnd - before) / 0.001 * (u - 1);
        }
        return new Vec3(x, f.Start.Y + (f.End.Y - f.Start.Y) * u,
                        f.Start.Z + (f.End.Z - f.Start.Z) * u + f.Drop * u * (1 - u));
    }

    public static Vec3 AtTime(PitchFlight f, double t) => At(f, TimeWarp(f, t));

    /// <summary>
    /// Removes the curve's time ratio, using a tiny floor so it never divides by zero.
    /// </summary>
    static double BaseTime(PitchFlight f, FlightCurve c) => f.FlightTime / Math.Max(1e-9, c.Ratio);

    public static double TimeAt(PitchFlight f, double u)
    {
        if (f.FlightTime <= 0) return 0;
        var curve = Curve(f);
        double baseTime = BaseTime(f, curve);
        // Past the plate the ball keeps its end speed VEnd, matching At's straight extension.
        if (u >= 1) return f.FlightTime + (u - 1) * baseTime / Math.Max(1e-6, curve.VEnd);
        return baseTime * curve.TimeAt(u);
    }

    /// <summary>
    /// The inverse of TimeAt, turning elapsed time into u. A zero-length flight is already at the
    /// plate.
    /// </summary>
    public static double TimeWarp(PitchFlight f, double t)
    {
        if (f.FlightTime <= 0) return 1;
        var curve = Curve(f);
        double baseTime = BaseTime(f, curve);
        if (t >= f.FlightTime) return 1 + (t - f.FlightTime) * curve.VEnd / baseTime;
        return curve.UAt(t / baseTime);
    }

    public static double SpeedAt(PitchFlight f, double u) => Curve(f).SpeedAt(Math.Clamp(u, 0, 1));

    /// <summary>
    /// Falls back to SpeedMph * VEnd when the stored plate speed is not positive.
    /// </summary>
    public static double PlateMph(PitchFlight f) => f.PlateMph > 0 ? f.PlateMph : f.SpeedMph * Curve(f).VEnd;

    /// <summary>
    /// Rating 20 gives a and rating 80 gives b, with values outside clamped; 50 gives the midpoint.
    /// </summary>
    static double Lerp01(double a, double b, double rating) => a + (b - a) * Math.Clamp((rating - 20) / 60.0, 0, 1);

    public static ArcadeResult AutoDuel(Player batter, Player pitcher, double fatigue, DuelContext ctx, Rng rng, PitchStreak streak = default)
    { return AutoDuel(batter, pitcher, fatigue, ctx, rng, streak, out _); }
    /// <summary>
    /// Draws from rng in order: pitch call, scatter, swing, then the result, so one seed replays
    /// the whole duel.
    /// </summary>
    public static ArcadeResult AutoDuel(Player batter, Player pitcher, double fatigue, DuelContext ctx, Rng rng, PitchStreak streak, out PitchCall call)
    {
        call = AiPitchCall(batter, pitcher, rng, fatigue, ctx, streak);
        var flight = Throw(pitcher, call, rng, fatigue, ctx);
        var ai = AiSwing(batter, pitcher, flight, ctx, rng);
        return Resolve(batter, pitcher, flight, ai, ctx, rng);
    }

    public static PitchFlight ThrowFor(PaRequest r, PitchCall? call, Rng rng)
    {
        // A pitchout skips Legalize, so the streak rules never pull it back toward the zone.
        var c = call is { } authored
            ? (IsPitchout(authored, r.Batter, r.Pitcher) ? authored : Legalize(r.Pitcher, authored, r.Streak))
            : AiPitchCall(r.Batter, r.Pitcher, rng, r.PitcherFatigue, r.Ctx, r.Streak);
        // Stores the call and flight on the request so ResolveFor can reuse that flight.
        r.Call = c;
        r.Flight = Throw(r.Pitcher, c, rng, r.PitcherFatigue, r.Ctx);
        return r.Flight;
    }

    public static ArcadeResult ResolveFor(PaRequest r, SwingInput? swing, Rng rng)
    {
        // With no stored flight, it throws an AI pitch first.
        var f = r.Flight ?? ThrowFor(r, null, rng);
        var input = swing ?? AiSwing(r.Batter, r.Pitcher, f, r.Ctx, rng);
        var play = Resolve(r.Batter, r.Pitcher, f, input, r.Ctx, rng);
        r.Action = PaAction.Pitch;
        r.Outcome = play.Outcome;
        r.Batted = play.Batted;
        r.Arcade = play;
        return play;
    }

    public static SwingInput AiSwing(Player batter, Player pitcher, PitchFlight flight, DuelContext ctx, Rng rng)
    {
        double rd = OutDist(flight.End.X);
        bool swings = rd <= 0 ? !rng.Chance(AiZoneTake) : rng.Chance(AiChase * Math.Exp(-rd / AiChaseDecay));
        if (!swings) return SwingInput.Take;

        double contact = batter.Bat.ContactVs(pitcher.Throws) + BatterBoost(batter, ctx);
        double sd = Math.Clamp(AiTimingSd - (contact - 50) * AiTimingSlope, 12, 120);
        double deception = PitchSpecs.Of(flight.Type).DeceptionMs;
        // Deception adds to the spread in quadrature: 35 and 20 give about 40.3 ms.
        if (deception > 0) sd = Math.Sqrt(sd * sd + deception * deception);
        return SwingInput.Press(rng.Gaussian(0, sd), 0);
    }

    public static PitchCall Pitchout(Player batter, Player pitcher)
    {
        // Aims at the far edge, -0.8 when the side is L and +0.8 otherwise.
        double x = (Field.BattedBallModel.Side(batter, pitcher) == Hand.L ? -1.0 : 1.0) * TargetMaxX;
        return new PitchCall(PitchoutType(pitcher), x, NoMeter, 0);
    }

    public static PitchType PitchoutType(Player pitcher)
    {
        var rep = Repertoire(pitcher);
        if (Array.IndexOf(rep, PitchType.Recta) >= 0) return PitchType.Recta;
        var best = rep[0];
        // With no Recta, the type with the highest MphMax wins, and the first one listed wins a
        // tie.
        foreach (var t in rep) if (PitchSpecs.Of(t).MphMax > PitchSpecs.Of(best).MphMax) best = t;
        return best;
    }

    public static string PitchWithArticle(PitchType type)
    {
        // Recta, Curva and Bombita take "la" and every other type takes "el", followed by the
        // lowercased name.
        bool feminine = type is PitchType.Recta or PitchType.Curva or PitchType.Bombita;
        return (feminine ? "la " : "el ") + PitchSpecs.Of(type).Name.ToLowerInvariant();
    }
}
