/*
 * Data types for simulating one fielded play. FieldSetup describes the situation going in:
 * geometry, fielders, runners on base, batter, outs, score and the batted ball. FieldRunner and
 * Fielder hold the per-runner and per-fielder state, kept in public mutable fields. FieldEvent and
 * ThrowView describe individual happenings and throws. FieldResult gathers the outcome, including
 * the final array, scoring order, errors, assists and play flags.
 */
namespace QualeNix.Sim.Field;

using QualeNix.Models;
using QualeNix.Sim;

public readonly record struct FieldEvent(
    double T, FieldEventKind Kind, int Fielder = -1, int Runner = -1, int Base = 0,
    bool Force = false, double X = 0, double Y = 0, double Z = 0, double At = 0);

public readonly record struct ThrowView(
    V2 From, V2 Aim, V2 To, double T0, double T1, int By, int Receiver, int Base,
    double Miss, ThrowMiss Kind);

/// <summary>Setup for a single field play.</summary>
public sealed class FieldSetup
{
    public required FieldGeometry Geo;
    public required Player[] Fielders;
    /// <summary>
    /// Has three slots, one per base, and each slot starts as null.
    /// </summary>
    public Player[] Bases = new Player[3];
    public required Player Batter;
    public Hand BatSide = Hand.R;
    public int Outs;
    public int Inning;
    public int ScoreDiff;
    public bool HitAndRun;
    public bool Pressure;
    public BattedBall Ball;

    public int[] DefensePenalty;

    public bool DebugError;
    public double? DebugMiss;
}

public sealed class FieldRunner
{
    public required Player Player;
    public int Start;
    public double S;
    public double V;
    public double Vmax;
    public double StartAt;
    public int OnBase;
    public int Target;
    public RunMode Mode;
    public double AccelT = 1.15;
    public double Turn = 0.86;
    public bool Out;
    public bool Scored;
    public bool Loaf;
    public bool Locked;
    public bool TaggedUp;
    public bool MustRetouch;
    public double Overrun;
    public double HalfwayS;
    public double Aggression;
    public double SlideGain;
    public int CoachLooked;
    public int CoachSent;
    public bool SafeBack;
    /// <summary>
    /// A runner stays alive until marked out or scored.
    /// </summary>
    public bool Alive => !Out && !Scored;
    /// <summary>
    /// Only these three modes (the runner committed to a base) count as moving, and a runner who
    /// is out or has scored never moves whatever the Mode says.
    /// </summary>
    public bool Moving => Alive && Mode is RunMode.Run or RunMode.Trot or RunMode.Return;

    /// <summary>
    /// While Overrun is positive, the position lies past Bases[1] along a unit diagonal, since each
    /// component is about 1/√2. An Overrun of 3 shifts both X and Y by about 2.12. Otherwise the
    /// position comes from the base path at distance S.
    /// </summary>
    public V2 Pos => Overrun > 0
        ? FieldGeometry.Bases[1] + new V2(0.7071, 0.7071) * Overrun
        : FieldGeometry.PathPos(S);
}

public sealed class Fielder
{
    public int Pos;
    public Player Player;
    public V2 P;
    public V2 Home;
    public V2 Goal;
    public double V;
    public double Speed;
    public double Reaction;
    public int Def = 50;
    public int ArmRating = 50;
    public double Arm;
    public double ThrowMul = 1.0;
    public double TransferTime;
    public double ErrMul;
    public double ReadyAt;
    public double BusyUntil;
    public FieldRole Role;
    public int CoverBase;
    public string Name => Player?.LastName ?? "";
}

public sealed class FieldResult
{
    public PaOutcome Outcome;
    /// <summary>
    /// These are readonly references, so the array and lists cannot be replaced but their contents
    /// are filled in place; Final always has four entries.
    /// </summary>
    public readonly int[] Final = new int[4];
    public readonly List<int> ScoredOrder = new();
    public readonly List<int> Errors = new();
    public readonly List<(int From, int To)> OutfieldAssists = new();
    public bool InfieldHit;
    public bool DoublePlay;
    public bool TriplePlay;
    public bool SacFly;
    public bool GroundRuleDouble;
    public bool Unearned;
    public int OutsMade;
    public int Rbi;
    public int HrFeet;
    public string Mark = "";
    public string Where = "";
    public int FirstFielder = -1;
    public double Duration;
    public bool Capped;
}
