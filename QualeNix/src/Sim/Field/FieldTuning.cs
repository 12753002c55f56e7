/*
 * Holds the field simulator's tunable constants and turns player ratings into physical quantities
 * such as times, speeds, reaction delays and throw accuracy. Most rating formulas interpolate
 * linearly from a base at rating 20 or 50, and some clamp the rating to 20–80 first. Values
 * declared `static` rather than `const` can be reassigned at runtime; `const` values are fixed
 * when compiled.
 */
namespace QualeNix.Sim.Field;

using QualeNix.Models;

/// <summary>Constantes afinables del campo.</summary>
public static class FieldTuning
{
    public const double Gravity = 9.81, Drag = 0.005, Lift = 0.00115;
    public static int HeadlessStep = 2;
    /// <summary>
    /// Equals 1/120 of a second.
    /// </summary>
    public const double Dt = 0.008333333333333333;
    public static double HomeToFirstSlow = 4.9, HomeToFirstFast = 3.6, AccelSlow = 1.5, AccelFast = 0.8;
    public static double TurnSlow = 0.8, TurnFast = 0.92;
    public const double ContactHeight = 1.0;
    public const double BounceGrass = 0.42, BounceDirt = 0.48, BounceKeep = 0.8;
    public const double RollGrass = 3.4, RollDirt = 3.0, RollTrack = 6.0;
    public const double WallRadial = 0.32, WallTangent = 0.65;
    public const double BatterDelay = 0.36;
    public static double HoldBackShare = 0.5, ReactOf = 0.55, ReactIf = 0.38, GroundReach = 0.8, ReactPerPoint = 0.0033, OfRoute = 0.92;
    public const double TurnCost = 0.12, LeadOff = 3.2, LeadOffHnr = 9.0;
    public const double LeftyGain = 0.1;
    public static double ArmPerPoint = 0.30, MissScale = 0.23, MissHurry = 1.35, MissNoPlay = 0.50, MissClean = 0.6, MissStretch = 1.4, MissWild = 3.0, MissMax = 12.0;
    public static double StretchLagMin = 0.06, StretchLagMax = 0.18, OffBaseLag = 0.3;
    public static double DiveReach = 3.0, DiveLunge = 0.45, DiveLungeMin = 0.3, DiveGlove = 1.2, DiveGain = 0.45;
    public static double DiveTryIf = 1.0, DiveTryOf = 0.55;
    public const double ReceiverReach = 1.0;
    public const double Reach = 1.0, CatchHeight = 2.5, JumpHeight = 3.0;
    public const double DiveCatch = 0.55, DiveRecover = 0.9, BobbleRecover = 0.7;
    public const double ErrGround = 0.022, ErrAir = 0.008, ErrReceive = 0.003;
    public static double LeadForceSafe = 0.3, LeadForceBonus = 1.0, PivotShare = 0.5, OfGather = 0.6;
    public static double OfWallGather = 1.5, OfWallFar = 10.0;
    public const double SendMargin = 0.15, SendMargin2Outs = 0.08, HoldMarginHome = -0.15, ZeroOutsHome = 0.1, SecondaryLead = 1.2, TrotSpeed = 0.85, SlideGain = 0.06, LoafChance = 0.15, LoafSpeed = 0.85;
    public static double OnTheRun = 0.3, ManualReaction = 0.15, ManualReachSlack = 0.2, ManualHoldEnd = 1.0;
    public static double CarryBag = 0.9, TagReach = 1.0;
    public static double ManualFoulWidth = 14.0;
    public static double ManualRelease = 0.15, ManualStepBag = 3.0, ManualBuffer = 0.21, ManualKeepChase = 0.5;

    /// <summary>
    /// Runs from HomeToFirstSlow at vel 20 to HomeToFirstFast at vel 80, so vel 50 gives 4.9 -
    /// 30*1.3/60 = 4.25. Unlike the two formulas below, vel is not clamped, so vel 100 gives about
    /// 3.17.
    /// </summary>
    public static double HomeToFirst(int vel) => HomeToFirstSlow - (vel - 20) * (HomeToFirstSlow - HomeToFirstFast) / 60.0;
    /// <summary>
    /// Clamping keeps the result between AccelFast and AccelSlow; vel 50 gives 1.5 - 30*0.7/60 =
    /// 1.15.
    /// </summary>
    public static double AccelTime(int vel) => AccelSlow - (Math.Clamp(vel, 20, 80) - 20) * (AccelSlow - AccelFast) / 60.0;
    public static double TurnSpeed(int vel) => TurnSlow + (Math.Clamp(vel, 20, 80) - 20) * (TurnFast - TurnSlow) / 60.0;
    /// <summary>
    /// Not clamped; vel 50 and def 50 give 6.2 + 0.9 + 0.399 ≈ 7.5.
    /// </summary>
    public static double FielderSpeed(int vel, int def) => 6.2 + (vel - 20) * 0.03 + (def - 20) * 0.0133;
    /// <summary>
    /// Outfielders start from ReactOf and infielders from ReactIf, and each point of def above 50
    /// subtracts ReactPerPoint; infield def 80 gives 0.38 - 0.099 = 0.281.
    /// </summary>
    public static double Reaction(int def, bool outfield) => (outfield ? ReactOf : ReactIf) - (def - 50) * ReactPerPoint;
    /// <summary>
    /// Floored at 0.3, which is reached once def passes about 88.
    /// </summary>
    public static double Transfer(int def) => Math.Max(0.3, 0.62 - (def - 50) * 0.0085);
    /// <summary>
    /// The base is 34 for pos 4 through 8, 33 for pos 1 and 30 otherwise; arm 60 adds 3.
    /// </summary>
    public static double ArmSpeed(int arm, int pos) => (pos is >= 4 and <= 8 ? 34.0 : pos == 1 ? 33.0 : 30.0) + (arm - 50) * ArmPerPoint;
    /// <summary>
    /// Equals 1 at arm 50, about 0.48 at arm 80 and about 2.08 at arm 20.
    /// </summary>
    public static double ThrowAccuracy(int arm) => Math.Exp(-(Math.Clamp(arm, 20, 80) - 50) * 0.0244);
    /// <summary>
    /// Equals 1 at d 35; d below 14 gives 0.4 and d above 77 gives 2.2.
    /// </summary>
    public static double MissDistance(double d) => Math.Clamp(d / 35.0, 0.4, 2.2);
    /// <summary>
    /// The clamp bounds are 0.12 and 3.2; def 20 gives 1 + 30*0.067 = 3.01, def 80 gives 1 -
    /// 30*0.028 = 0.16.
    /// </summary>
    public static double ErrFactor(int def) => Math.Clamp(def < 50 ? 1.0 + (50 - def) * 0.067 : 1.0 - (def - 50) * 0.028, 0.12, 3.2);
    /// <summary>
    /// The base is 0.7; def 50 gives 0.55*0.7 = 0.385, def 80 gives 0.55*1.3
    /// = 0.715.
    /// </summary>
    public static double DiveChance(int def) => DiveCatch * Math.Clamp(0.7 + (def - 50) * 0.02, 0.2, 1.35);
    /// <summary>
    /// Any personality not listed gives 0.
    /// </summary>
    public static double Aggression(Personality p) => p switch { Personality.Guerrero => -0.16, Personality.Estrella => -0.1, Personality.Profesional => 0.06, Personality.Lider => 0.03, _ => 0.0 };
    public static double ErrorPersonality(Personality p) => p switch { Personality.Bonchero => 1.5, Personality.Profesional => 0.7, _ => 1.0 };
    public static double Pressure(Personality p) => p switch { Personality.Estrella => 0.85, Personality.Guerrero => 0.88, Personality.Lider => 0.97, _ => 1.08 };
}
