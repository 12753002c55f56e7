/*
 * Simulates one ball in play from contact until the play settles. Start precomputes the batted
 * ball's path as time-stamped samples, places the nine fielders and up to four runners, picks a
 * chaser and assigns base coverage. Each Step then advances the clock, moves the ball along the
 * samples or along a throw, moves fielders toward their goals, advances runners along a
 * one-dimensional base path, runs coaching decisions every sixth step and checks for the end.
 * Catches, throws and base touches feed Out and Touch, which keep the out count, runs and the
 * Events log, and Finish turns those flags into a scored FieldResult. In manual defense the user
 * steers one fielder and chooses throws; in remote mode the instance runs no simulation and only
 * replays frames made by Capture on another instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Sim.Field;

/// <summary>
/// Motor de bola-en-campo. Un PA por instancia: trayectoria de la pelota, nueve fildeadores,
/// corredores, elección cuadro-primero y mando manual de la defensa.
///
/// Interface for the UI:
///   Start() → loop Step() (120 Hz internal) → Done → Result.
///   Commands: CmdSend(b), CmdSendAll, CmdHoldAll, CmdThrow(b), CmdCutoff, CmdSwitch.
///   State: BX,BY,BZ (ball in metres, BZ = height), each runner S = metres from home,
///          each fielder P/Goal/V, Holder, Events.
/// </summary>
public sealed class FieldPlay
{
    // ---------------- salida pública ----------------

    public double T { get; private set; }
    public bool Done { get; private set; }
    /// <summary>
    /// Ball state machine: Batted follows the precomputed samples, Thrown moves along a throw, Held
    /// sits with Holder, and Dead is used after a home run or ground-rule double.
    /// </summary>
    public BallState Ball { get; private set; } = BallState.Batted;
    public FieldSetup? Setup => _s;

    /// <summary>
    /// Home plate is the origin. Simulate sends a spray angle of 0 along +y, with positive spray
    /// toward +x.
    /// </summary>
    public double BX, BY, BZ; // metros; BZ = altura

    public FieldResult Result { get; private set; } = new();
    /// <summary>
    /// Index into F of the fielder holding the ball, or -1 while the ball is batted, thrown or
    /// dead.
    /// </summary>
    public int Holder { get; private set; } = -1;
    public bool IsHomeRun => _hr;
    public V2 HrLanding { get; private set; }
    /// <summary>
    /// Absolute time at which a fly ball comes down, either at its first bounce or where it clears
    /// the fence. It stays -1 when the ball never rises above FlyMarkHeight.
    /// </summary>
    public double FlyLandT { get; private set; } = -1;
    public double FlyLandX { get; private set; }
    public double FlyLandY { get; private set; }
    public const double FlyMarkHeight = 3.0;
    /// <summary>
    /// UserOffense and UserDefense gate the runner and throw commands. The manual-control paths
    /// also read UserDefense.
    /// </summary>
    public bool UserOffense, UserDefense;
    /// <summary>
    /// Headless play uses a coarser step, skips bounce events and ends as soon as the play settles,
    /// with no display pauses.
    /// </summary>
    public bool Headless;
    /// <summary>
    /// Lets Plan consider a dive on a ball that has reached its final resting sample even when no
    /// dive gain exists.
    /// </summary>
    public bool QaDive;
    public bool ManualDefense { get; set; }
    /// <summary>
    /// Nine fielders indexed by position, with Pos equal to the index. Throughout the class,
    /// indices 6 to 8 are treated as outfielders.
    /// </summary>
    public readonly Fielder[] F = new Fielder[9];
    /// <summary>
    /// R[0] is the batter and R[1..3] are the runners who started on first, second and third. A
    /// slot stays null when that base was empty.
    /// </summary>
    public readonly FieldRunner[] R = new FieldRunner[4];
    public readonly List<FieldEvent> Events = new(64);

    public bool Remote { get; private set; }
    /// <summary>
    /// Remote replicas report the flag received in the last frame. A local play reports whether the
    /// cuadro-first rule has closed.
    /// </summary>
    public bool CuadroClosed => Remote ? _remoteCuadro : _cuadro;
    /// <summary>
    /// Until EnsureManual has run, this predicts the mode from the flags. After that it reports the
    /// mode fixed for the play.
    /// </summary>
    public bool ManualActive => _manInit ? _man : ManualDefense && UserDefense && !Remote;
    /// <summary>
    /// Before manual mode is fixed, this previews who would be given control. Afterwards it is the
    /// controlled fielder, or -1 when manual mode is off.
    /// </summary>
    public int ControlledFielder => Remote ? _remoteCtl : !_manInit ? (ManualDefense && UserDefense ? InitialCtl() : -1) : _man ? _ctl : -1;
    /// <summary>
    /// Incremented whenever control changes or manual state resets, so a viewer can detect a new
    /// controlled fielder by comparing versions.
    /// </summary>
    public int ControlledVersion { get; private set; }
    public int MoveDir => _moveDir;

    /// <summary>
    /// Scheduled release time of the current holder, or -1 when no throw is scheduled.
    /// </summary>
    public double ReleaseAt => Remote ? _remoteRelAt : Ball == BallState.Held && Holder >= 0 ? _releaseAt : -1;
    /// <summary>
    /// Decodes _releaseBase: values of -10 and below name a fielder as -(index+10), so -13 means
    /// fielder 3. Values from 1 to 4 name a base, and anything else gives the default point.
    /// </summary>
    public V2 ReleaseTo => Remote ? _remoteRelTo : _releaseBase > -10 ? ((_releaseBase < 1 || _releaseBase > 4) ? default : FieldGeometry.Bases[_releaseBase]) : F[Math.Clamp(-(_releaseBase + 10), 0, 8)].P;

    /// <summary>
    /// After a home run the ball stays visible only until the replay reaches its landing sample
    /// beyond the fence.
    /// </summary>
    public bool BallVisible => Remote ? _remoteVisible : Ball != BallState.Dead || (_hr && BallIdx <= (_landIdx >= 0 ? _landIdx : _tn - 1));

    /// <summary>
    /// Rebuilt from the _th fields on each read once any throw has been made.
    /// </summary>
    public ThrowView? LastThrow => Remote ? _remoteThrow
        : _anyThrow ? new ThrowView(_thFrom, _thAim, _thTo, _thT0, _thT1, _thBy, _thRecv, _thBase, _thMiss, _thKind) : default(ThrowView?);

    /// <summary>
    /// CheckEnd ends the play with Result.Capped once T passes this many seconds.
    /// </summary>
    public const double MaxPlayTime = 30;
    /// <summary>
    /// Guard on the number of Step calls RunToEnd may make.
    /// </summary>
    public static readonly int MaxPlaySteps = 3840;
    /// <summary>
    /// Capacity of the trajectory buffers. Simulate stops recording when it is full.
    /// </summary>
    private const int MaxSamples = 3200;
    private static readonly double L = FieldGeometry.BaseLen;

    // ---------------- estado interno ----------------
    private double Dt = FieldTuning.Dt;
    /// <summary>
    /// Trajectory samples of the current ball path. Simulate refills them after contact and again
    /// after each error that deflects the ball.
    /// </summary>
    private readonly float[] _tx = new float[MaxSamples], _ty = new float[MaxSamples], _tz = new float[MaxSamples];
    /// <summary>
    /// Key sample indices of the current path: the first ground contact, where the ball cleared the
    /// fence in the air, where it bounced over the fence, where a home-run ball comes down, and the
    /// first wall contact. A value of -1 means the event does not occur.
    /// </summary>
    private int _tn, _bounceIdx = -1, _hrIdx = -1, _grdIdx = -1, _landIdx = -1, _wallIdx = -1;
    /// <summary>
    /// Set at wall contact when every outfielder is farther than OfWallFar from the spot.
    /// WallGather then adds gather time for balls fielded after the wall.
    /// </summary>
    private bool _wallBeat;
    private FieldSetup _s = null!;
    private Rng _rng = null!;
    /// <summary>
    /// Sample indices of up to 32 bounces. _bncNext points at the next bounce for which StepBall
    /// has not yet emitted an event.
    /// </summary>
    private readonly int[] _bnc = new int[32];
    private int _bncN, _bncNext;
    /// <summary>
    /// Clock time of sample 0 of the current path: 0 for the batted ball, or the moment of an error
    /// that re-simulated it.
    /// </summary>
    private double _t0;

    // asignación
    private int _chaser = -1, _backup = -1;
    /// <summary>
    /// Times in seconds, with -1 meaning not scheduled. _gatherAt is when the holder may first
    /// decide a throw, and _releaseAt is when the decided throw leaves his hand.
    /// </summary>
    private double _lungeAt = -1, _gatherAt = -1, _releaseAt = -1;
    /// <summary>
    /// _releaseBase is the throw target, encoded as in ReleaseTo. _stepBase is a base the holder is
    /// walking to with the ball, or -1.
    /// </summary>
    private int _releaseBase = -1, _stepBase = -1;
    /// <summary>
    /// An off-base catch may not count as touching the bag before this time.
    /// </summary>
    private double _stepNotBefore = -1;
    /// <summary>
    /// A throw the user asked for: base 1 to 4, PendCutoff for the cutoff man, or -1 when nothing
    /// is pending.
    /// </summary>
    private int _pendingThrow = -1;

    // tiro en vuelo
    private V2 _thFrom, _thTo, _thAim;
    /// <summary>
    /// _thPeak is the apex added above 1.6 m. _thLag is the extra wait after a stretch throw
    /// arrives. _thMiss is the signed sideways miss in metres.
    /// </summary>
    private double _thT0, _thT1, _thPeak, _thMiss, _thLag;
    /// <summary>
    /// _thRecv and _thBy are the receiving and throwing fielders. _thBase is the target base, or 0
    /// for a relay to a fielder.
    /// </summary>
    private int _thRecv = -1, _thBy = -1, _thBase;
    private ThrowMiss _thKind;
    private bool _anyThrow;

    // vistas
    private int _outsBefore;
    /// <summary>
    /// Latest time the ball was brought to each base 1 to 4 (index 0 is unused), or -1. Tag plays
    /// compare runner arrival against it.
    /// </summary>
    private readonly double[] _ballAtBase = new double[5];
    /// <summary>
    /// Trajectory sample at which the chaser meets the ball. _chaseDive marks that meeting as a
    /// dive.
    /// </summary>
    private int _chaseIdx;
    private bool _chaseDive;
    private double _lungeEnd;
    private V2 _lungeFrom, _lungeTo;

    // final
    private int _outs;
    /// <summary>
    /// _doneAt is when Finish will run. _quietSince starts the current still period. _errorAt is
    /// the time of the first error. _readAt is a delayed runner reaction for fly balls and line
    /// drives with no air chaser; -2 marks it as already fired.
    /// </summary>
    private double _doneAt = -1, _quietSince = -1, _errorAt = -1, _readAt = -1;
    /// <summary>
    /// Starts far in the past so the pivot discount in Decide does not apply to the first throw.
    /// </summary>
    private double _lastForceAt = -9;
    /// <summary>
    /// Base the batter held when the first error happened. Finish uses it to tell reached-on-error
    /// apart from hits and to cap hit credit.
    /// </summary>
    private int _batterBaseAtError = -1;
    private bool _caught, _caughtAir, _hr, _grd, _landed, _through, _thirdOut, _noRuns;
    private bool _batterOutBefore1B, _forceOutOther, _cuadro, _remoteCuadro;
    /// <summary>
    /// _firstTouch is the first fielder to hold the ball. _batterCap is the base the batter had
    /// reached when a throw went to some other base, and it caps his hit credit.
    /// </summary>
    private int _firstTouch = -1, _batterCap = -1;
    /// <summary>
    /// Fielders who handled the ball in order, with repeats in a row collapsed, for the scoring
    /// chain such as 6-4-3. At most 16 entries are kept.
    /// </summary>
    private readonly int[] _touch = new int[16];
    private int _touchN, _stepCount;
    private V2 _contactSpot, _fieldSpot;
    private BallKind _kind;
    /// <summary>
    /// Pseudo-base value that stands for a throw to the cutoff man in _pendingThrow and in the
    /// throw keys.
    /// </summary>
    private const int PendCutoff = 5;

    // ---------------- mando ----------------
    private bool _man, _manInit;
    /// <summary>
    /// _ctl is the controlled fielder. _moveDir is the raw 8-way input, with 0 meaning none.
    /// _ctlDir is the last direction actually applied. _onBag is the base the controlled holder is
    /// standing on. _switchMask holds the fielders already visited by CmdSwitch. _dirLatch is an
    /// input direction ignored until it changes.
    /// </summary>
    private int _ctl = -1, _moveDir, _ctlDir, _onBag, _switchMask, _dirLatch;
    /// <summary>
    /// Set once the user has moved the controlled fielder. SetCtl then leaves a steered cutoff man
    /// where he stands instead of at his cutoff goal.
    /// </summary>
    private bool _steered;
    /// <summary>
    /// Last trajectory sample already checked for a manual catch. _manT0 is the path start it
    /// refers to, so a re-simulated path restarts the scan.
    /// </summary>
    private int _manIdx = -1;
    /// <summary>
    /// Gather time of the current possession. ManualReleaseAt measures the transfer from it.
    /// </summary>
    private double _manT0 = -1, _possGather = -1;
    private int _remoteCtl = -1;
    private double _remoteRelAt = -1;
    private V2 _remoteRelTo;
    private bool _remoteVisible;
    private ThrowView? _remoteThrow;
    /// <summary>
    /// Roles and goals saved before a manual-mode Plan, so a fielder picked by Plan can be put back
    /// when the user keeps the chase.
    /// </summary>
    private readonly FieldRole[] _planRole = new FieldRole[9];
    private readonly V2[] _planGoal = new V2[9];
    /// <summary>
    /// A throw key pressed while the ball was still batted, and the time it was pressed.
    /// ManualBuffered replays it if possession follows soon enough.
    /// </summary>
    private int _bufKey = -1;
    private double _bufAt = -1;

    public FieldPlay()
    {
        // Each fielder's Pos is fixed to his index, so Pos and array index are interchangeable
        // everywhere.
        for (int i = 0; i < 9; i++) F[i] = new Fielder { Pos = i };
    }

    /// <summary>
    /// Must run before Step. It resets every per-play field, builds fielders and runners, simulates
    /// the batted ball, and then plans the chase, coverage and runner leads in that order, because
    /// Assign reads _chaser and ReadAtContact reads the landing indices.
    /// </summary>
    public void Start(FieldSetup s, Rng rng)
    {
        _s = s; _rng = rng;
        // Headless play integrates and steps at a multiple of the normal step, trading accuracy
        // for speed.
        Dt = Headless ? FieldTuning.Dt * FieldTuning.HeadlessStep : FieldTuning.Dt;
        T = 0; Done = false; Events.Clear(); Result = new FieldResult();
        _outsBefore = _outs = s.Outs; _pendingThrow = -1;
        _forceOutOther = _batterOutBefore1B = _noRuns = _thirdOut = _through = _landed = _grd = _hr = _caughtAir = _caught = false;
        _cuadro = false;
        _doneAt = _quietSince = _errorAt = _readAt = -1; _lastForceAt = -9; _batterBaseAtError = -1;
        _batterCap = -1; _firstTouch = -1; _touchN = 0; _stepCount = 0;
        _gatherAt = _releaseAt = -1; _releaseBase = _stepBase = -1;
        _thRecv = _thBy = -1;
        _lungeAt = -1; _anyThrow = false; _thLag = _thMiss = 0; _thKind = ThrowMiss.Clean;
        _stepNotBefore = -1;
        for (int i = 0; i < 5; i++) _ballAtBase[i] = -1;
        Holder = -1;
        ResetManual();
        // Set before the runners are made, because MakeRunner reads the ball kind to decide
        // whether the batter loafs.
        _kind = s.Ball.Kind;

        for (int i = 0; i < 9; i++)
        {
            var f = F[i]; var p = s.Fielders[i];
            // The penalty is subtracted before the clamp, so a 55 defense with a 40 penalty
            // becomes 15 and is then raised to 20.
            int pen = s.DefensePenalty?[i] ?? 0;
            int def = Math.Clamp((p?.Bat.Defense ?? 50) - pen, 20, 80);
            int spd = p?.Bat.Speed ?? 50;
            // Pressure scales reaction, error rate and throw accuracy only when the setup asks for
            // it and a player is present.
            double press = s.Pressure && p != null ? FieldTuning.Pressure(p.Personality) : 1;
            f.Player = p;
            f.Home = s.Geo.Home(i);
            f.P = f.Home; f.Goal = f.Home; f.V = 0;
            // Outfielders (index 6 and up) get an extra route multiplier on top of the speed from
            // speed and defense ratings.
            f.Speed = FieldTuning.FielderSpeed(spd, def) * (i >= 6 ? FieldTuning.OfRoute : 1);
            f.Reaction = FieldTuning.Reaction(def, i >= 6) * press;
            int arm = Math.Clamp(p?.Bat.Arm ?? 50, 20, 80);
            f.Def = def; f.ArmRating = arm;
            f.Arm = FieldTuning.ArmSpeed(arm, i);
            f.TransferTime = FieldTuning.Transfer(def);
            double errPers = p is null ? 1 : FieldTuning.ErrorPersonality(p.Personality);
            f.ErrMul = FieldTuning.ErrFactor(def) * errPers * press;
            // Throw accuracy takes the square root of the personality and pressure factors, so
            // they move throws less than they move fielding errors.
            f.ThrowMul = FieldTuning.ThrowAccuracy(arm) * Math.Sqrt(errPers * press);
            // A fielder does not move until his reaction time has passed from contact.
            f.ReadyAt = f.Reaction;
            f.BusyUntil = 0; f.Role = FieldRole.Idle; f.CoverBase = 0;
        }
        // With a runner on first and second base open, fielder 2 starts from a fixed spot instead
        // of his home position.
        if (s.Bases[0] != null && s.Bases[1] == null) F[2].P = F[2].Goal = new V2(17.6, 21.2);
        // With a runner on first and fewer than two outs, fielders 3 and 5 start from fixed spots
        // at the same depth on either side of x = 0.
        if (s.Bases[0] != null && s.Outs < 2)
        { F[3].P = F[3].Goal = new V2(6.2, 36.4); F[5].P = F[5].Goal = new V2(-6.8, 36.4); }

        // corredores
        for (int i = 0; i < 4; i++) R[i] = null!;
        // The batter always gets a runner. Setup base slot b-1 holds the runner who starts on base
        // b.
        R[0] = MakeRunner(s.Batter, 0);
        for (int b = 1; b <= 3; b++)
            if (s.Bases[b - 1] is { } p) R[b] = MakeRunner(p, b);

        // trayectoria
        var b0 = s.Ball;
        // Exit velocity is split into horizontal and vertical parts by launch angle, and the
        // horizontal part by spray angle, so spray 0 travels straight along +y.
        double la = b0.LaunchDeg * Math.PI / 180, sp = b0.SprayDeg * Math.PI / 180;
        double v = b0.ExitVelo * Math.Cos(la), vz = b0.ExitVelo * Math.Sin(la);
        _contactSpot = new V2(0, 0.6);
        // Only the batted ball is simulated with lift. Paths after errors pass lift as false.
        Simulate(0, 0.6, FieldTuning.ContactHeight, v * Math.Sin(sp), v * Math.Cos(sp), vz, 0, false, true);
        FindFlyLanding();
        Ball = BallState.Batted;
        BX = _tx[0]; BY = _ty[0]; BZ = _tz[0];

        // Plan picks the chaser, Assign sets coverage around him, and then runners take their
        // leads from the estimated carry.
        Plan();
        Assign();
        ReadAtContact();
    }

    /// <summary>
    /// Sets each runner's first reaction from the ball type, going from the lead runner back so
    /// later checks see the runners ahead already committed. With two outs everyone runs. On
    /// grounders forced runners go, and free ones take leads unless the spray or speed conditions
    /// send them. A line drive means a lead. On fly balls the runner on third, or on second when
    /// the carry exceeds 88 m, tags up, and others go part of the way.
    /// </summary>
    private void ReadAtContact()
    {
        double carry = EstCarry();
        for (int b = 3; b >= 1; b--)
        {
            var r = R[b];
            // Runners already running, such as a hit-and-run runner, keep their start.
            if (r is null || r.Mode == RunMode.Run) continue;
            bool forced = ForcedBase(r) > 0;
            if (_outs == 2) { Go(r, b + 1); continue; }
            switch (_kind)
            {
                case BallKind.Grounder:
                    if (forced) Go(r, b + 1);
                    else if (b == 2 && _s.Ball.SprayDeg > 5 && Clear(r, 3)) Go(r, 3);
                    else if (b == 3 && (_s.Ball.SprayDeg > 14 || _s.Ball.ExitVelo < 27) && r.Aggression < 0.05) Go(r, 4);
                    else r.Mode = RunMode.Lead; break;
                case BallKind.LineDrive: r.Mode = RunMode.Lead; break;
                default:
                    // A tag-up runner stands back on his bag. A halfway runner stops past his base
                    // by carry/220 of a base length, clamped to 0.25 to 0.5: a 66 m carry gives
                    // 0.3 and a 40 m carry gives 0.25.
                    if (b == 3 || (b == 2 && carry > 88)) { r.Mode = RunMode.TagUp; r.S = b * L; }
                    else { r.Mode = RunMode.Halfway; r.HalfwayS = b * L + L * Math.Clamp(carry / 220, 0.25, 0.5); }
                    break;
            }
        }
    }

    /// <summary>
    /// Builds a runner whose top speed reproduces his home-to-first time. Vmax = L / (time -
    /// BatterDelay - AccelTime/2), because linear acceleration over AccelT costs half that time
    /// compared with starting at full speed. For example, 4.2 s with a 0.2 s delay and a 1.0 s
    /// acceleration gives L/3.5, and the divisor is never below 1.6 s.
    /// </summary>
    private FieldRunner MakeRunner(Player p, int start)
    {
        int spd = p.Bat.Speed;
        double sec = FieldTuning.HomeToFirst(spd);
        double acc = FieldTuning.AccelTime(spd);
        double vmax0 = L / Math.Max(1.6, sec - FieldTuning.BatterDelay - acc / 2);
        var r = new FieldRunner
        {
            Player = p, Start = start, OnBase = start, Target = start,
            Vmax = vmax0, V = 0, AccelT = acc, Turn = FieldTuning.TurnSpeed(spd),
            S = start * L, Mode = RunMode.Wait,
            StartAt = 0.12,
            Aggression = FieldTuning.Aggression(p.Personality) - (spd - 50) * 0.004,
            SlideGain = p.Personality == Personality.Guerrero ? 0.096 : FieldTuning.SlideGain,
        };
        if (start == 0)
        {
            // The batter leaves after BatterDelay, shortened by LeftyGain for a left-side hitter,
            // and runs toward first from the start.
            r.StartAt = FieldTuning.BatterDelay - (_s.BatSide == Hand.L ? FieldTuning.LeftyGain : 0);
            r.Mode = RunMode.Run; r.Target = 1;
            // Only this personality on a soft grounder can loaf, at random, and a loafing batter
            // runs with reduced top speed.
            if (p.Personality == Personality.Bonchero && _kind == BallKind.Grounder && _s.Ball.ExitVelo < 40 && _rng.Chance(FieldTuning.LoafChance))
            { r.Loaf = true; r.Vmax *= FieldTuning.LoafSpeed; }
            if (p.Personality == Personality.Guerrero) r.Vmax *= 1.015;
        }
        else
        {
            // On a hit-and-run only the runner on first is moving at contact, already at 80% of
            // top speed and heading for second.
            bool have = _s.HitAndRun && start == 1;
            // Runners start past their bag by a lead: the hit-and-run lead, a fixed 2.5 m from
            // third, or the normal lead, plus the secondary lead in every case.
            r.S = start * L + (have ? FieldTuning.LeadOffHnr : start == 3 ? 2.5 : FieldTuning.LeadOff) + FieldTuning.SecondaryLead;
            if (have) { r.V = r.Vmax * 0.8; r.Mode = RunMode.Run; r.Target = 2; r.StartAt = 0; }
        }
        return r;
    }

    // ---------------- trayectoria de la pelota ----------------

    private double EstCarry()
    {
        int idx = _landIdx >= 0 ? _landIdx : _bounceIdx >= 0 ? _bounceIdx : _tn - 1;
        return Math.Sqrt(_tx[idx] * _tx[idx] + _ty[idx] * _ty[idx]);
    }

    /// <summary>
    /// Integrates the ball with gravity, quadratic drag and optional lift at the play's Dt,
    /// recording one sample per step, until it stops, leaves play, lands beyond the fence or fills
    /// the buffer. Passing landed as true marks the path as already on the ground, so sample 0 is
    /// its bounce index and no lift is applied.
    /// </summary>
    private void Simulate(double x, double y, double z, double vx, double vy, double vz, double t0, bool landed, bool lift)
    {
        _t0 = t0;
        _tn = 0;
        _bounceIdx = landed ? 0 : -1;
        _hrIdx = -1; _grdIdx = -1; _landIdx = -1; _wallIdx = -1; _wallBeat = false;
        _bncN = 0; _bncNext = 0;
        // Lift ramps from 0 at a 4 degree launch to full at 24 degrees, then fades above 45
        // degrees. At 30 degrees the factor is 1, and at 60 degrees it is 1 - 15/60 = 0.75.
        double magnus = lift
            ? FieldTuning.Lift * Math.Clamp((_s.Ball.LaunchDeg - 4) / 20, 0, 1) * (1 - Math.Max(0, _s.Ball.LaunchDeg - 45) / 60)
            : 0;
        bool airborne = z > 0.02 || vz > 0.5;
        bool overFence = false;
        var geo = _s.Geo;
        while (_tn < MaxSamples)
        {
            _tx[_tn] = (float)x; _ty[_tn] = (float)y; _tz[_tn] = (float)Math.Max(0, z);
            _tn++;
            // Once the ball has cleared the fence, the path only continues until it reaches the
            // ground, which becomes _landIdx.
            if (overFence && z <= 0) { _landIdx = _tn - 1; break; }

            if (airborne || overFence)
            {
                double vh = Math.Sqrt(vx * vx + vy * vy);
                double v = Math.Sqrt(vh * vh + vz * vz);
                // Lift acts only in the air and before the ball has touched down.
                double lft = airborne && !landed ? magnus * v : 0;
                double ax = -FieldTuning.Drag * v * vx;
                double ay = -FieldTuning.Drag * v * vy;
                // Lift is perpendicular to the velocity in the vertical plane: it pushes up in
                // proportion to horizontal speed and pulls back horizontally in proportion to
                // vertical speed.
                double az = -FieldTuning.Gravity - FieldTuning.Drag * v * vz + lft * vh;
                if (vh > 1e-6)
                {
                    ax -= lft * vz * vx / vh;
                    ay -= lft * vz * vy / vh;
                }
                // Velocity is updated before position, so each step moves with the new velocity.
                vx += ax * Dt; vy += ay * Dt; vz += az * Dt;
                x += vx * Dt; y += vy * Dt; z += vz * Dt;
                // A downward speed over 1.4 m/s bounces, with dirt or grass restitution and
                // horizontal speed reduced. Softer contacts turn into rolling.
                if (!overFence && z <= 0)
                {
                    if (_bounceIdx < 0) _bounceIdx = _tn;
                    if (_bncN < _bnc.Length) _bnc[_bncN++] = _tn;
                    landed = true;
                    bool dirt = IsDirt(x, y);
                    if (-vz > 1.4)
                    {
                        z = 0;
                        vz = -vz * (dirt ? FieldTuning.BounceDirt : FieldTuning.BounceGrass);
                        vx *= FieldTuning.BounceKeep; vy *= FieldTuning.BounceKeep;
                    }
                    else { z = 0; vz = 0; airborne = false; }
                }
            }
            else
            {
                double sp = Math.Sqrt(vx * vx + vy * vy);
                // A ball slower than 0.25 m/s stops. The loop ends once two consecutive samples
                // are identical, which Intercept later treats as the ball at rest.
                if (sp < 0.25)
                {
                    vx = vy = 0;
                    if (_tn > 2 && _tx[_tn - 1] == _tx[_tn - 2] && _ty[_tn - 1] == _ty[_tn - 2]) break;
                }
                else
                {
                    double r2 = x * x + y * y;
                    // Rolling friction is a speed loss per second, taken from the warning-track
                    // rate within 4.5 m of the fence, otherwise from dirt or grass.
                    double friction = (r2 > (geo.MinFence - 5) * (geo.MinFence - 5)
                                       && Math.Sqrt(r2) > geo.FenceFast(Math.Atan2(x, y) * 180 / Math.PI) - 4.5
                        ? FieldTuning.RollTrack : IsDirt(x, y) ? FieldTuning.RollDirt : FieldTuning.RollGrass) * Dt;
                    // The factor never goes below zero, so friction can stop the ball but never
                    // reverse it.
                    double k = Math.Max(0, sp - friction) / sp;
                    vx *= k; vy *= k;
                    x += vx * Dt; y += vy * Dt;
                }
            }

            if (overFence) continue;
            double d2 = x * x + y * y;
            // Inside the shortest fence radius minus 1 m no fence can be hit. A ball more than 12
            // m behind home ends the path.
            if (d2 < (geo.MinFence - 1) * (geo.MinFence - 1))
            {
                if (y < -12) break;
                continue;
            }
            double dist = Math.Sqrt(d2);
            double ang = Math.Atan2(x, y) * 180 / Math.PI;
            // Fence checks apply only within 46 degrees of the +y axis and in front of y = -5.
            // Outside that wedge the path ends once the ball is behind home or beyond 160 m.
            if (y > -5 && ang > -46 && ang < 46)
            {
                double fence = geo.FenceFast(ang);
                if (dist >= fence)
                {
                    // Above wall height, a ball still in flight within 45 degrees clears the fence
                    // for a home run, and one that has already bounced marks a ground-rule double
                    // and ends the path.
                    if (z > FieldGeometry.WallH)
                    {
                        if (!landed && ang >= -45 && ang <= 45) { _hrIdx = _tn - 1; overFence = true; continue; }
                        if (landed) { _grdIdx = _tn - 1; break; }
                    }
                    // Otherwise the ball rebounds: the velocity component toward the fence is
                    // reversed and scaled by WallRadial, the sideways part is scaled by
                    // WallTangent, and the ball is put 0.3 m inside the fence so the next step
                    // does not hit it again.
                    double nx = x / dist, ny = y / dist;
                    double vn = vx * nx + vy * ny;
                    double tx = vx - vn * nx, ty = vy - vn * ny;
                    vx = -vn * FieldTuning.WallRadial * nx + tx * FieldTuning.WallTangent;
                    vy = -vn * FieldTuning.WallRadial * ny + ty * FieldTuning.WallTangent;
                    x = nx * (fence - 0.3);
                    y = ny * (fence - 0.3);
                    if (_wallIdx < 0) _wallIdx = _tn - 1;
                    landed = true;
                    if (_bounceIdx < 0) _bounceIdx = _tn - 1;
                }
            }
            else if (y < -12 || dist > 160) break;
        }
        if (_tn == 0)
        {
            _tx[0] = (float)x; _ty[0] = (float)y; _tz[0] = 0f;
            _tn = 1;
        }
    }

    /// <summary>
    /// Marks a landing spot only for balls that peak above FlyMarkHeight before the home-run or
    /// first-bounce sample. FlyLandT is absolute time, so an error's re-simulated path is timed
    /// from its own _t0.
    /// </summary>
    private void FindFlyLanding()
    {
        FlyLandT = -1;
        int end = _hrIdx >= 0 ? _hrIdx : _bounceIdx >= 0 ? _bounceIdx : _tn - 1;
        if (end <= 0) return;
        float peak = 0f;
        for (int i = 0; i <= end; i++) if (_tz[i] > peak) peak = _tz[i];
        if (peak <= FlyMarkHeight) return;
        FlyLandX = _tx[end]; FlyLandY = _ty[end];
        FlyLandT = _t0 + end * Dt;
    }

    /// <summary>
    /// Dirt is the area within the outer radius in front of y = -6 and within 29.5 m of (0, 18.4),
    /// minus the diamond |x| + |y - 19.4| &lt; 16.2. The 3 m circle around (0, 18.4) counts as dirt
    /// even inside that diamond.
    /// </summary>
    private static bool IsDirt(double x, double y)
    {
        double fromMound = Math.Sqrt(x * x + (y - 18.4) * (y - 18.4));
        bool infieldGrass = Math.Abs(x) + Math.Abs(y - 19.4) < 16.2 && fromMound > 3;
        return (Math.Sqrt(x * x + y * y) < 46.099999999999994 && y > -6 && fromMound < 29.5 && !infieldGrass) || fromMound < 3;
    }

    /// <summary>
    /// Sample for the current clock. After the last sample it stays on the final one, which is
    /// where a stopped ball rests.
    /// </summary>
    private int BallIdx => Math.Clamp((int)((T - _t0) / Dt), 0, _tn - 1);

    // ---------------- movimiento del fildeador ----------------

    private double TimeToReach(Fielder f, double d)
    {
        double wait = Math.Max(0, f.ReadyAt - T);
        if (d <= 0) return wait;
        double top = f.Speed;
        double acc = top / 0.9;
        double v0 = Math.Min(f.V, top);
        double tAcc = (top - v0) / acc;
        double dAcc = v0 * tAcc + 0.5 * acc * tAcc * tAcc;
        if (d <= dAcc) return wait + (-v0 + Math.Sqrt(v0 * v0 + 2 * acc * d)) / acc;
        return wait + tAcc + (d - dAcc) / top;
    }

    /// <summary>
    /// Time to carry the ball to a bag from rest, ignoring reaction. The first 0.9 m is covered by
    /// reach, and under 1.3 m it costs nothing. It uses the same 0.9 s ramp to top speed as
    /// TimeToReach.
    /// </summary>
    private static double CarryTime(Fielder f, double dist)
    {
        if (dist < 1.3) return 0;
        double d = dist - 0.9;
        double top = f.Speed;
        double acc = top / 0.9;
        double dAcc = 0.5 * top * 0.9;
        return d <= dAcc ? Math.Sqrt(2 * d / acc) : 0.9 + (d - dAcc) / top;
    }

    /// <summary>
    /// Distance a fielder would cover in t seconds, stepped tick by tick exactly as StepFielders
    /// moves him, so a lead throw aims where he really will be. Ticks before ReadyAt add nothing.
    /// </summary>
    private double DistIn(Fielder f, double t)
    {
        int ticks = (int)Math.Ceiling(t / Dt - 1e-9);
        double v = f.V;
        double d = 0;
        double acc = f.Speed / 0.9 * Dt;
        double now = T;
        for (int i = 0; i < ticks; i++, now += Dt)
        {
            if (now < f.ReadyAt) v = 0;
            else
            {
                v = Math.Min(f.Speed, v + acc);
                d += v * Dt;
            }
        }
        return d;
    }

    /// <summary>
    /// Aims a throw where a moving receiver will be when it arrives. Flight time is distance/Arm +
    /// 0.05, and because the flight depends on the aim, the estimate is refined twice. It returns
    /// the bag aim, with led false, when the receiver is standing still or will reach his goal
    /// before the ball.
    /// </summary>
    private V2 LeadReceiver(Fielder from, Fielder rf, V2 bagAim, out bool led)
    {
        led = false;
        var path = rf.Goal - rf.P;
        double len = path.Length;
        if (len < 0.05) return bagAim;
        double run = DistIn(rf, from.P.Dist(bagAim) / from.Arm + 0.05);
        if (run >= len) return bagAim;
        var dir = path * (1 / len);
        var aim = rf.P + dir * run;
        for (int k = 0; k < 2; k++)
        {
            run = Math.Min(len, DistIn(rf, from.P.Dist(aim) / from.Arm + 0.05));
            aim = rf.P + dir * run;
        }
        led = true;
        return aim;
    }

    /// <summary>
    /// Finds where a fielder can first reach the remaining trajectory. A coarse pass about every
    /// 1/15 s uses the larger of normal and dive reach to find a candidate. A fine pass about every
    /// 1/60 s, starting one coarse step earlier, returns the first sample reachable with normal
    /// reach and notes the first one reachable by diving. With the 120 Hz step the passes move 8
    /// and 2 samples. when is measured from now.
    /// </summary>
    private (int Idx, int Dive) Intercept(Fielder f, int from, int limit, out double when, out double diveWhen, out bool atRest)
    {
        int dive = -1;
        when = 1e9; diveWhen = 1e9; atRest = false;
        // Time from now until sample 'from' is reached, which is zero when 'from' is the current
        // sample.
        double lead = Math.Max(0, _t0 + from * Dt - T);
        int cand = -1;
        int step = Math.Max(1, (int)Math.Round(1.0 / 15 / Dt));
        for (int i = from; i < limit; i += step)
        {
            double z = _tz[i];
            if (z > FieldTuning.JumpHeight) continue;
            double dt = (i - from) * Dt + lead;
            // Reach depends on ball height: ground reach up to 0.6 m, normal reach up to
            // CatchHeight, and only 0.6 m above that. Samples above JumpHeight are skipped.
            double reach = z <= 0.6 ? FieldTuning.GroundReach : z <= FieldTuning.CatchHeight ? FieldTuning.Reach : 0.6;
            double d = Math.Sqrt((f.P.X - _tx[i]) * (f.P.X - _tx[i]) + (f.P.Y - _ty[i]) * (f.P.Y - _ty[i]));
            if (TimeToReach(f, d - Math.Max(reach, FieldTuning.DiveReach)) <= dt) { cand = i; break; }
        }
        int span = Math.Max(1, (int)Math.Round(1.0 / 60 / Dt));
        int bisectFrom = cand < 0 ? limit : Math.Max(from, cand - step);
        for (int i = bisectFrom; i < limit; i += span)
        {
            double dt = (i - from) * Dt + lead;
            double z = _tz[i];
            if (z > FieldTuning.JumpHeight) continue;
            double reach = z <= 0.6 ? FieldTuning.GroundReach : z <= FieldTuning.CatchHeight ? FieldTuning.Reach : 0.6;
            double d = Math.Sqrt((f.P.X - _tx[i]) * (f.P.X - _tx[i]) + (f.P.Y - _ty[i]) * (f.P.Y - _ty[i]));
            if (TimeToReach(f, d - reach) <= dt)
            {
                when = dt;
                return (i, dive);
            }
            // A dive needs the ball at 1.8 m or lower and the fielder arriving within dive reach
            // at least DiveLungeMin before it.
            if (dive < 0 && z <= 1.8
                         && TimeToReach(f, d - FieldTuning.DiveReach) <= dt - FieldTuning.DiveLungeMin)
            { dive = i; diveWhen = dt; }
        }
        // When the search covers the whole path and the path ends with the ball at rest, the
        // fielder can always walk to it, and atRest tells the caller so.
        if (limit == _tn && _tn > 1 && _tx[_tn - 1] == _tx[_tn - 2] && _ty[_tn - 1] == _ty[_tn - 2] && _tz[_tn - 1] <= 0.05)
        {
            double d = Math.Sqrt((f.P.X - _tx[_tn - 1]) * (f.P.X - _tx[_tn - 1]) + (f.P.Y - _ty[_tn - 1]) * (f.P.Y - _ty[_tn - 1]));
            when = Math.Max((_tn - 1 - from) * Dt, TimeToReach(f, d - 1));
            atRest = true;
            return (_tn - 1, dive);
        }
        return (-1, dive);
    }

    /// <summary>
    /// Chooses the chaser and backup from every fielder's intercept. A fielder who can catch the
    /// ball in the air wins, with a time bonus of 0.45 s for outfielders, 0.2 for 3 and 5, and 0.12
    /// for 2 and 4, so outfielders take close fly balls. Without one, a diver may be chosen at
    /// random odds, and otherwise the fastest fielder chases. The next-fastest becomes backup.
    /// </summary>
    private void Plan()
    {
        _lungeAt = -1;
        // In manual mode the current roles are saved first, so ManualAfterPlan can undo this
        // plan's chase assignment.
        if (_man) KeepRoles();
        int ci = BallIdx;
        int end = _hrIdx >= 0 ? _hrIdx : _grdIdx >= 0 ? _grdIdx : _tn;
        int chaser = -1, fastest = -1, diver = -1, second = -1;
        double best = 1e9, bestWhen = 1e9, secondWhen = 1e9;
        int diveIdx = -1, chaseIdx = -1, fastIdx = -1, secondIdx = -1;
        for (int k = 0; k < 9; k++)
        {
            var f = F[k];
            // A fielder who went down on a failed dive is skipped until he recovers.
            if (f.Role == FieldRole.Down && T < f.ReadyAt) continue;
            var (j, dj) = Intercept(f, ci, end, out double when, out double diveWhen, out bool atRest);
            if (j >= 0)
            {
                bool inAir = _bounceIdx < 0 || j < _bounceIdx;
                double bonus = k >= 6 ? 0.45 : k is 3 or 5 ? 0.2 : k is 2 or 4 ? 0.12 : 0;
                if (inAir && when - bonus < best) { best = when - bonus; chaser = k; chaseIdx = j; }
                if (when < bestWhen)
                {
                    // Keeps the two earliest intercepts. When a new fastest fielder appears, the
                    // old fastest becomes second.
                    if (fastest >= 0) { second = fastest; secondWhen = bestWhen; secondIdx = fastIdx; }
                    bestWhen = when; fastest = k; fastIdx = j;
                }
                else if (when < secondWhen) { second = k; secondWhen = when; secondIdx = j; }
            }
            bool ofDiveBeforeBounce = k >= 6 && _bounceIdx >= 0 && dj >= 0 && dj < _bounceIdx && !(j < _bounceIdx);
            // A dive is wanted when there is no normal intercept, the ball is at rest, an
            // outfielder can only reach a ball in the air by diving, or diving saves at least
            // DiveGain seconds. Among the divers, the earliest dive sample wins.
            bool wantsDive = j < 0 || atRest || ofDiveBeforeBounce || when - diveWhen >= FieldTuning.DiveGain
                             || (QaDive && j == _tn - 1);
            if (dj >= 0 && wantsDive && (_bounceIdx < 0 || dj < _bounceIdx || _kind == BallKind.Grounder)
                && (diver < 0 || dj < diveIdx))
            { diver = k; diveIdx = dj; }
        }
        _chaseDive = false;
        if (chaser >= 0) { _chaser = chaser; _chaseIdx = chaseIdx; }
        else if (diver >= 0
                 && (diver < 6 ? FieldTuning.DiveTryIf >= 1 || _rng.Chance(FieldTuning.DiveTryIf) : _rng.Chance(FieldTuning.DiveTryOf))
                 && (!(fastest >= 0 && fastest < 6) || diver == fastest))
        {
            _chaser = diver; _chaseIdx = diveIdx; _chaseDive = true;
        }
        else if (fastest >= 0) { _chaser = fastest; _chaseIdx = fastIdx; }
        else _chaser = -1;
        _backup = second != _chaser ? second : -1;

        // With no air catch planned for a fly or liner, runners get a delayed read: 0.45 s for
        // line drives, otherwise 1.1 s before the bounce but not before 0.7 s. It is set only
        // while _readAt is below zero and the ball has not landed.
        if (_readAt < 0 && !_landed && _kind != BallKind.Grounder && (chaser < 0 || _chaseDive))
        {
            double bounceT = _bounceIdx >= 0 ? _t0 + _bounceIdx * Dt : T + 1;
            _readAt = _kind == BallKind.LineDrive
                ? Math.Max(T + 0.1, 0.45)
                : Math.Max(T + 0.1, Math.Max(0.7, bounceT - 1.1));
        }

        if (_chaser >= 0)
        {
            var f = F[_chaser];
            f.Role = FieldRole.Chase;
            f.Goal = new V2(_tx[_chaseIdx], _ty[_chaseIdx]);
            if (_chaseDive)
            {
                // A diver's goal is pulled back by DiveGlove toward his position, so his glove
                // rather than his body meets the ball.
                var back = f.Goal - f.P; double bl = back.Length;
                if (bl > FieldTuning.DiveGlove) f.Goal = f.P + back * ((bl - FieldTuning.DiveGlove) / bl);
            }
        }
        if (_backup >= 0 && secondIdx >= 0)
        {
            var bk = F[_backup];
            bk.Role = FieldRole.Backup;
            bk.Goal = new V2(_tx[secondIdx], _ty[secondIdx]);
        }
        if (_man) ManualAfterPlan();
    }

    /// <summary>Coberturas de base, relevo y apoyos según quién persigue la bola.</summary>
    private void Assign()
    {
        int c = _chaser;
        bool deep = c >= 6 || c < 0;
        bool pull = _s.Ball.SprayDeg > 0;
        int first = c != 2 ? 2 : c != 0 ? 0 : 3;
        int second = pull ? (c != 5 ? 5 : 3) : (c != 3 ? 3 : 5);
        int cutoff = -1;
        // On a deep ball (an outfielder or nobody chasing), 5 becomes cutoff for spray under 5
        // degrees and 3 otherwise, and the other middle infielder covers second.
        if (deep)
        {
            cutoff = _s.Ball.SprayDeg < 5 ? 5 : 3;
            second = cutoff == 5 ? 3 : 5;
        }
        // Third is covered by 4, or by 5 when 4 chases and 5 is free, else by 0.
        int third = c != 4 ? 4 : !(second == 5 || cutoff == 5) ? 5 : 0;
        int home = c == 1 ? 0 : 1;

        for (int i = 0; i < 9; i++)
        {
            var f = F[i];
            // The chaser and the backup chosen by Plan keep their roles. Everyone else is reset
            // first, so a fielder who matches none of the branches below ends up idle.
            if (i == c || f.Role == FieldRole.Backup) continue;
            f.Role = FieldRole.Idle; f.CoverBase = 0;
            if (i == first) Cover(f, 1);
            else if (i == second) Cover(f, 2);
            else if (i == third) Cover(f, 3);
            else if (i == home) Cover(f, 4);
            else if (i == cutoff && c >= 0)
            {
                f.Role = FieldRole.Cutoff;
                var cp = F[c].Goal;
                // The cutoff man stands 55% of the way from the chaser's goal toward (0, 30).
                f.Goal = cp.Lerp(new V2(0, 30), 0.55);
            }
            else if (i >= 6 && c >= 0) { f.Role = FieldRole.Backup; f.Goal = f.P.Lerp(F[c].Goal, 0.55); }
            else if (i == 1 && !deep) { f.Role = FieldRole.Backup; f.Goal = new V2(13, 7); }
            else if (i == 0 && deep)
            {
                f.Role = FieldRole.Backup;
                bool manOn = _s.Bases[1] != null || _s.Bases[2] != null;
                // On deep balls fielder 0 backs up at (-3, -9) when a runner is on second or
                // third, otherwise at (-26, 14).
                f.Goal = manOn ? new V2(-3, -9) : new V2(-26, 14);
            }
        }
    }

    private static void Cover(Fielder f, int b)
    {
        f.Role = FieldRole.Cover; f.CoverBase = b;
        var bag = FieldGeometry.Bases[b];
        // Coverers stand just off the bag: 0.6 m to one side for first and third, 0.6 m back at
        // second, and 0.8 m back at home.
        f.Goal = b == 1 ? bag + new V2(-0.6, 0.6) : b == 2 ? bag + new V2(0, -0.6) : b == 3 ? bag + new V2(0.6, 0.6) : bag + new V2(0, -0.8);
    }

    /// <summary>Fielder currently covering the base; otherwise the nearest one who is not holding the ball.</summary>
    private int CoverOf(int b)
    {
        for (int i = 0; i < 9; i++) { var f = F[i]; if (f.Role == FieldRole.Cover && f.CoverBase == b) return i; }
        int best = -1; double bd = 1e9;
        for (int i = 0; i < 9; i++)
        {
            if (i == Holder) continue;
            double d = F[i].P.Dist(FieldGeometry.Bases[b]);
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    // ---------------- comandos del humano ----------------

    public void CmdSendAll()
    {
        if (!UserOffense || Done) return;
        for (int b = 3; b >= 0; b--)
        {
            var r = R[b];
            if (r is null || !r.Alive || r.Mode == RunMode.Trot) continue;
            TrySend(r, r.Mode == RunMode.Return ? r.OnBase + 1 : NextStop(r) + (r.Mode == RunMode.Run ? 1 : 0), user: true);
        }
    }
    /// <summary>
    /// Locks every runner, which keeps BallLoose, CoachAtBag and CoachStanding from sending him.
    /// Forced runners stay locked but keep going. A runner less than HoldBackShare of a base length
    /// past his bag turns back if allowed; otherwise he stops at the next bag, so at S = 1.3L he
    /// stops at second.
    /// </summary>
    public void CmdHoldAll()
    {
        if (!UserOffense || Done) return;
        for (int b = 0; b <= 3; b++)
        {
            var r = R[b];
            if (r is null || !r.Alive || r.Mode == RunMode.Trot) continue;
            r.Locked = true;
            if (ForcedBase(r) > 0) continue; // you can't hold when you're forced
            switch (r.Mode)
            {
                case RunMode.Run:
                    double into = r.S - r.OnBase * L;
                    if (into < L * FieldTuning.HoldBackShare && CanGoBack(r)) TurnBack(r);
                    else r.Target = Math.Max(r.OnBase, (int)Math.Ceiling(r.S / L - 0.001));
                    break;
                case RunMode.Lead: case RunMode.Halfway:
                    r.Mode = RunMode.Return; r.Target = r.OnBase; break;
            }
        }
    }

    /// <summary>Send toward base b: if a runner is heading to b-1, send him to b.</summary>
    public void CmdSend(int b)
    {
        if (!UserOffense || Done || b < 1 || b > 4) return;
        if (b <= 3)
        {
            // first, anyone who can walk back to b holds there
            for (int i = 0; i <= 3; i++)
            {
                var r = R[i];
                if (r is null || !r.Alive || r.OnBase != b || !CanGoBack(r)) continue;
                r.Locked = true; TurnBack(r); return;
            }
        }
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i <= 3; i++)
            {
                var r = R[i];
                if (r is null || !r.Alive) continue;
                int need = pass == 0 ? b : b - 1;
                if (NextStop(r) != need) continue;
                if (TrySend(r, b, user: true)) return;
            }
        }
    }

    /// <summary>
    /// A runner may turn back only from a lead, a halfway spot or an advance, while actually off
    /// his bag, not forced, not owing a retouch, not in an overrun, and with no trailing runner
    /// heading to his bag or within 0.5 m of it.
    /// </summary>
    private bool CanGoBack(FieldRunner r)
    {
        if (!(r.Alive && r.OnBase >= 1 && r.OnBase <= 3) || r.Overrun > 0) return false;
        if (r.Mode is not (RunMode.Lead or RunMode.Run or RunMode.Halfway)) return false;
        if (r.S <= r.OnBase * L + 0.01) return false;
        if (r.Mode == RunMode.Run && r.Target <= r.OnBase) return false;
        if (ForcedBase(r) > 0 || r.MustRetouch) return false;
        for (int i = 0; i < r.Start; i++) // walking back into another runner is not allowed here
        {
            var o = R[i];
            if (o is null || !o.Alive) continue;
            if (NextStop(o) >= r.OnBase || o.S > r.OnBase * L - 0.5) return false;
        }
        return true;
    }

    /// <summary>
    /// A runner who was running turns around from rest.
    /// </summary>
    private static void TurnBack(FieldRunner r)
    {
        if (r.Mode == RunMode.Run) r.V = 0;
        r.Mode = RunMode.Return; r.Target = r.OnBase;
    }

    /// <summary>
    /// In manual mode the key goes to ManualThrowKey. Otherwise it is stored, and Decide runs at
    /// once if the holder has gathered and no release is scheduled; if not, Decide picks it up
    /// later.
    /// </summary>
    public void CmdThrow(int b)
    {
        if (!UserDefense || Done || b < 1 || b > 4) return;
        EnsureManual();
        if (_man) { ManualThrowKey(b); return; }
        _pendingThrow = b;
        if (Ball == BallState.Held && Holder >= 0 && T >= _gatherAt && _releaseAt < 0) Decide(Holder);
    }

    /// <summary>Releases to the cutoff man.</summary>
    public void CmdCutoff()
    {
        if (!UserDefense || Done || Remote) return;
        EnsureManual();
        if (_man) { ManualThrowKey(PendCutoff); return; }
        _pendingThrow = PendCutoff;
        if (Ball == BallState.Held && Holder >= 0 && T >= _gatherAt && _releaseAt < 0) Decide(Holder);
    }

    /// <summary>
    /// Where a runner will next stop: the bag he is returning to, otherwise his target, but never
    /// behind the bag he holds.
    /// </summary>
    private int NextStop(FieldRunner r) => r.Mode == RunMode.Return ? r.OnBase : Math.Max(r.Target, r.OnBase);

    /// <summary>
    /// Refuses once the cuadro-first rule has closed, when b is not ahead of the runner, when a
    /// runner ahead would block it, or after a caught fly while a retouch is still owed. User sends
    /// also lock the runner against coach changes.
    /// </summary>
    private bool TrySend(FieldRunner r, int b, bool user)
    {
        b = Math.Min(4, b);
        if (_cuadro) return false;    // cuadro-primero: ya no se compromete a nadie más
        if (b <= r.OnBase || !Clear(r, b)) return false;
        if (_caughtAir && r.MustRetouch && !r.TaggedUp) return false;
        if (user) r.Locked = true;
        if (r.Mode == RunMode.Return) r.V = 0; // turn it around on the spot
        Go(r, b);
        return true;
    }

    /// <summary>
    /// The target is capped at home, and a trotting runner keeps trotting.
    /// </summary>
    private void Go(FieldRunner r, int b)
    {
        r.Target = Math.Min(4, b);
        if (r.Mode != RunMode.Trot) r.Mode = RunMode.Run;
    }

    /// <summary>Can a runner go to base b without sharing the base with someone who stops before it?</summary>
    private bool Clear(FieldRunner r, int b)
    {
        if (b >= 4) return true; // home
        for (int i = r.Start + 1; i <= 3; i++)
        {
            var o = R[i];
            if (o is null || !o.Alive) continue;
            if (NextStop(o) <= b) return false;
        }
        return true;
    }

    // ---------------- avance del corredor ----------------

    /// <summary>Trailing runners that would meet up are stopped at the base behind the one ahead.</summary>
    private void KeepOneRunnerPerBase()
    {
        int cap = 4;
        for (int i = 3; i >= 0; i--)
        {
            var r = R[i];
            if (r is null || !r.Alive) continue;
            int floor = r.Start == 0 ? 1 : r.Start;
            if (NextStop(r) > cap && cap >= floor)
            {
                if (r.OnBase > cap || (r.OnBase == cap && r.S > cap * L + 0.01 && r.Mode != RunMode.Return))
                {
                    r.OnBase = Math.Min(r.OnBase, cap); r.Target = cap; r.Mode = RunMode.Return; r.V = 0; r.Overrun = 0;
                }
                else r.Target = cap;
            }
            int nd = NextStop(r);
            cap = nd >= 4 ? 4 : (r.Mode is RunMode.Wait or RunMode.Lead or RunMode.Halfway ? cap : Math.Min(cap, nd - 1));
        }
    }

    /// <summary>
    /// A runner is forced only while every runner behind him back to the batter is alive, and no
    /// runner is forced after a fly is caught. The forced base is the one after his start, and the
    /// force ends once he has reached it. With runners on first and third only, the empty
    /// second-base slot means the runner from third is not forced.
    /// </summary>
    private int ForcedBase(FieldRunner r)
    {
        if (!r.Alive) return 0;
        if (_caughtAir) return 0;
        for (int i = 0; i < r.Start; i++)
        {
            var o = R[i];
            if (o is null || o.Out) return 0;
        }
        return r.OnBase < r.Start + 1 ? r.Start + 1 : 0;
    }

    // ---------------- bucle de parada ----------------

    public void RunToEnd()
    {
        if (Remote) return;
        int guard = 0;
        while (!Done && guard++ < MaxPlaySteps) Step();
    }
    /// <summary>
    /// Ball, then fielders, then runners, so runner logic sees this step's ball and fielder
    /// positions. Coaching runs every sixth step, and the end check comes last.
    /// </summary>
    public void Step()
    {
        if (Done || Remote) return;
        // The first step fixes the manual mode for the rest of the play.
        if (!_manInit) EnsureManual();
        T += Dt;
        _stepCount++;
        StepBall();
        StepFielders();
        StepRunners();
        if (_stepCount % 6 == 0) CoachStanding();
        CheckEnd();
    }

    private void StepBall()
    {
        switch (Ball)
        {
            case BallState.Batted:
            {
                int i = BallIdx;
                BX = _tx[i]; BY = _ty[i]; BZ = _tz[i];
                // Emits a bounce event for every recorded bounce the ball has passed since the
                // last step.
                while (_bncNext < _bncN && i >= _bnc[_bncNext])
                {
                    int j = Math.Min(_tn - 1, _bnc[_bncNext++]);
                    if (!Headless) Events.Add(new FieldEvent(T, FieldEventKind.Bounce, -1, -1, 0, false, _tx[j], _ty[j], 0, 0));
                }
                if (_hrIdx >= 0 && i >= _hrIdx && !_hr) HomeRun();
                else if (_grdIdx >= 0 && i >= _grdIdx && !_grd) GroundRule();
                else
                {
                    // The first landing of a non-grounder counts as a drop: runners react, and in
                    // manual mode the chase is replanned.
                    if (!_landed && _bounceIdx >= 0 && i >= _bounceIdx)
                    {
                        _landed = true;
                        if (_kind != BallKind.Grounder)
                        {
                            Events.Add(new FieldEvent(T, FieldEventKind.Drop, -1, -1, 0, false, 0, 0, 0, 0));
                            BallLoose();
                            if (_man) ManualReplan();
                        }
                    }
                    if (_readAt >= 0 && T >= _readAt)
                    {
                        // Set to -2 so this check does not fire again on the next step.
                        _readAt = -2;
                        BallLoose();
                    }
                    if (_wallIdx >= 0 && i == _wallIdx)
                    {
                        Events.Add(new FieldEvent(T, FieldEventKind.Wall, -1, -1, 0, false, 0, 0, 0, 0));
                        double nearest = 1e9;
                        var at = new V2(_tx[i], _ty[i]);
                        for (int k = 6; k < 9; k++) nearest = Math.Min(nearest, F[k].P.Dist(at));
                        // A ball that reaches the wall far from every outfielder costs extra
                        // gather time when it is fielded afterwards.
                        _wallBeat = nearest > FieldTuning.OfWallFar;
                    }
                    // A ball below 1.2 m past the infield radius has gone through the infield, and
                    // runners react.
                    if (!_through && BZ < 1.2 && BX * BX + BY * BY > FieldGeometry.InfieldR * FieldGeometry.InfieldR)
                    {
                        _through = true;
                        BallLoose();
                        if (_man && _ctl < 6) ManualReplan();
                    }
                    if (_man)
                    {
                        // While the ball is batted in manual mode, queued throw keys are dropped,
                        // and catching is left to the controlled fielder's contact check.
                        _pendingThrow = -1;
                        StepManualBall(i);
                    }
                    else
                    {
                        // The AI chaser begins a planned dive before the intercept sample and
                        // tries the play at it. At the final resting sample he tries only once
                        // within 1.7 m. With no chaser and the ball at rest, the plan is retried
                        // every 30 steps.
                        if (_chaser >= 0 && _chaseDive && _lungeAt < 0 && i < _chaseIdx) StartLunge(F[_chaser]);
                        if (_chaser >= 0 && i >= _chaseIdx && (i < _tn - 1 || F[_chaser].P.Dist(new V2(BX, BY)) <= 1.7)) Attempt(F[_chaser]);
                        else if (_chaser < 0 && i >= _tn - 1 && _stepCount % 30 == 0) Plan();
                    }
                }
                break;
            }
            case BallState.Thrown:
            {
                // A throw moves in a straight line on the ground with a parabolic height from 1.6
                // m. 4u(1-u) peaks at 1 halfway, so a 60 m throw with a 3.3 m peak tops out at 4.9
                // m.
                double u = Math.Clamp((T - _thT0) / Math.Max(0.05, _thT1 - _thT0), 0, 1);
                var p = _thFrom.Lerp(_thTo, u);
                BX = p.X; BY = p.Y;
                BZ = 1.6 + _thPeak * 4 * u * (1 - u);
                // Arrival waits an extra lag after the throw reaches its end, which is nonzero
                // only for stretch throws.
                if (u >= 1 && T >= _thT1 + _thLag) ThrowArrives();
                break;
            }
            case BallState.Dead:
                if (_hr)
                {
                    int i = Math.Min(BallIdx, _landIdx >= 0 ? _landIdx : _tn - 1);
                    BX = _tx[i]; BY = _ty[i]; BZ = _tz[i];
                }
                break;
            case BallState.Held:
            {
                var h = F[Holder];
                BX = h.P.X; BY = h.P.Y; BZ = 1.1;
                if (!_cuadro && FieldGeometry.InCuadro(h.P)) CloseCuadro();
                // A manual holder whose walk or release was cancelled gets a gather time of now,
                // so his next throw key can act at once.
                if (_man && _gatherAt < 0 && _stepBase < 0 && _releaseAt < 0) _gatherAt = T;
                if (_releaseAt >= 0 && T >= _releaseAt) Release(h);
                else if (_releaseAt < 0 && _gatherAt >= 0 && T >= _gatherAt && (!_man || _pendingThrow > 0)) Decide(Holder);
                // A walk to a bag counts once the holder is within 0.9 m of it and any off-base
                // delay has passed. It can force runners out, and a 0.1 s regather follows before
                // any throw.
                if (_stepBase > 0 && T >= _stepNotBefore && h.P.Dist(FieldGeometry.Bases[_stepBase]) < 0.9)
                {
                    int b = _stepBase;
                    _stepBase = -1;
                    BallOnBase(b);
                    _gatherAt = T + 0.1;
                    _releaseAt = -1;
                    if (_man) _onBag = b;
                }
                if (_man && Ball == BallState.Held && Holder == _ctl) CarryCheck(h);
                break;
            }
        }
    }

    /// <summary>
    /// A diving chaser is moved along his lunge path, with his speed derived from the step. The
    /// controlled fielder follows the input. Everyone else accelerates toward his goal at the same
    /// rate TimeToReach assumes.
    /// </summary>
    private void StepFielders()
    {
        for (int i = 0; i < 9; i++)
        {
            var f = F[i];
            if (_lungeAt >= 0 && i == _chaser)
            {
                double u = Math.Clamp((T - _lungeAt) / Math.Max(Dt, _lungeEnd - _lungeAt), 0, 1);
                var p = _lungeFrom.Lerp(_lungeTo, u);
                f.V = p.Dist(f.P) / Dt;
                f.P = p;
                continue;
            }
            if (_man && i == _ctl && StepControlled(f)) continue;
            if (T < f.ReadyAt) { f.V = 0; continue; }
            if (f.Role == FieldRole.Down) f.Role = FieldRole.Idle;
            var to = f.Goal - f.P;
            double d = to.Length;
            if (d < 0.05) { f.V = 0; continue; }
            // Idle fielders other than the holder move at half speed.
            double top = f.Role == FieldRole.Idle && i != Holder ? f.Speed * 0.5 : f.Speed;
            f.V = Math.Min(top, f.V + f.Speed / 0.9 * Dt);
            double move = Math.Min(d, f.V * Dt);
            f.P = f.P + to * (move / d);
        }
    }

    // ---------------- recogida ----------------

    private void Attempt(Fielder f)
    {
        int i = BallIdx;
        var ball = new V2(_tx[i], _ty[i]);
        double reach = _chaseDive ? FieldTuning.DiveReach + 0.4 : 1.7;
        if (f.P.Dist(ball) > reach) { Plan(); return; }
        bool air = _bounceIdx < 0 || i < _bounceIdx;
        double hard = _s.Ball.ExitVelo > 44 && i * Dt < 1.2 ? 1.7 : 1;
        if (_chaseDive)
        {
            if (_lungeAt < 0) Events.Add(new FieldEvent(T, FieldEventKind.Dive, f.Pos, -1, 0, false, ball.X, ball.Y, _tz[i], T));
            _lungeAt = -1;
            // Dive success is DiveChance of defense divided by the square root of the personality
            // and pressure part of ErrMul, obtained by dividing out ErrFactor.
            double p = FieldTuning.DiveChance(f.Def) / Math.Sqrt(f.ErrMul / FieldTuning.ErrFactor(f.Def));
            if (_rng.Chance(p))
            {
                f.ReadyAt = T + FieldTuning.DiveRecover * (air ? 1 : 0.7);
                f.V = 0;
                // A successful dive on an air ball is a catch; on a bounced ball it is a pickup
                // with 0.35 s of extra transfer. Either way the fielder must recover before moving
                // again.
                if (air) CatchAir(f, 0.3);
                else Possess(f, FieldEventKind.Fielded, 0.35);
            }
            else
            {
                // A failed dive leaves the fielder down until he recovers, and Plan then picks
                // someone else.
                f.Role = FieldRole.Down;
                f.ReadyAt = T + FieldTuning.DiveRecover;
                f.V = 0;
                _chaser = -1;
                Plan();
            }
        }
        else FieldBall(f, i, ball, air, hard);
    }

    /// <summary>
    /// Applies the error chance for an air or ground ball. On an error the ball deflects from the
    /// spot in a random direction at 1.5 to 4 m/s as a new ground path starting now, the fielder
    /// needs BobbleRecover to move again, and the chase is replanned. The debug flag forces the
    /// play's first error.
    /// </summary>
    private void FieldBall(Fielder f, int i, V2 ball, bool air, double hard)
    {
        double p = (air ? FieldTuning.ErrAir : FieldTuning.ErrGround) * f.ErrMul * hard;
        if (_s.DebugError && Result.Errors.Count == 0) p = 1;
        if (_rng.Chance(p))
        {
            Events.Add(new FieldEvent(T, FieldEventKind.Error, f.Pos, -1, 0, false, 0, 0, 0, 0));
            Result.Errors.Add(f.Pos);
            NoteError();
            double ang = _rng.NextDouble() * Math.PI * 2;
            double sp = 1.5 + _rng.NextDouble() * 2.5;
            Simulate(ball.X, ball.Y, air ? 1 : 0.1, Math.Cos(ang) * sp, Math.Sin(ang) * sp, air ? 0.5 : 0, T, true, false);
            _landed = true;
            f.ReadyAt = T + FieldTuning.BobbleRecover;
            f.V = 0;
            Plan();
            BallLoose();
        }
        else if (air) CatchAir(f, 0);
        else
        {
            // Roll speed is taken from the distance to the next sample. Outfielders always add
            // gather time, plus the wall penalty. An infielder moving faster than 3 m/s on a roll
            // under 16 m/s pays an on-the-run cost that reaches full at 6 m/s.
            int n = Math.Min(_tn - 1, i + 1);
            double roll = Math.Sqrt((_tx[n] - _tx[i]) * (_tx[n] - _tx[i]) + (_ty[n] - _ty[i]) * (_ty[n] - _ty[i])) / Dt;
            double extra = f.Pos >= 6 ? FieldTuning.OfGather + WallGather(i)
                : f.V > 3 && roll < 16 ? FieldTuning.OnTheRun * Math.Min(1, (f.V - 3) / 3) : 0;
            Possess(f, FieldEventKind.Fielded, extra);
        }
    }

    private double WallGather(int i) => (_wallBeat && _wallIdx >= 0 && i >= _wallIdx)
        ? FieldTuning.OfWallGather : 0;

    /// <summary>
    /// Starts a dive only within DiveLunge seconds of the intercept, and for a fielder beyond dive
    /// reach only once DiveLungeMin or less remains. The lunge runs from his current spot to
    /// DiveGlove short of the ball and ends at the intercept time.
    /// </summary>
    private void StartLunge(Fielder f)
    {
        if (T < f.ReadyAt) return;
        double at = _t0 + _chaseIdx * Dt;
        double left = at - T;
        if (left > FieldTuning.DiveLunge) return;
        var spot = new V2(_tx[_chaseIdx], _ty[_chaseIdx]);
        double d = f.P.Dist(spot);
        if (d > FieldTuning.DiveReach && left > FieldTuning.DiveLungeMin) return;
        _lungeAt = T;
        _lungeEnd = at;
        _lungeFrom = f.P;
        _lungeTo = d > FieldTuning.DiveGlove ? f.P + (spot - f.P) * ((d - FieldTuning.DiveGlove) / d) : f.P;
        f.Goal = _lungeTo;
        Events.Add(new FieldEvent(T, FieldEventKind.Dive, f.Pos, -1, 0, false, spot.X, spot.Y, _tz[_chaseIdx], at));
    }

    /// <summary>
    /// A caught fly retires the batter and ends all forces. Runners who were tagging up stand on
    /// their starting bag with the tag-up done. The rest must return and retouch, are unlocked, and
    /// lose SafeBack, so BestPlay may throw behind them.
    /// </summary>
    private void CatchAir(Fielder f, double extraTransfer)
    {
        _caught = _caughtAir = true;
        Events.Add(new FieldEvent(T, FieldEventKind.Catch, f.Pos, -1, 0, false, 0, 0, 0, 0));
        // The batter is put out before possession, so a base touch during Possess can add a
        // retouch out on top of it.
        Out(R[0], 0, f.Pos, false);
        Possess(f, FieldEventKind.Catch, extraTransfer + (f.Pos >= 6 ? 0.15 : 0), false, true);
        for (int b = 1; b <= 3; b++)
        {
            var r = R[b];
            if (r is null || !r.Alive) continue;
            r.SafeBack = false;
            if (r.Mode == RunMode.TagUp)
            {
                r.TaggedUp = true;
                r.Mode = RunMode.Stand;
                r.S = r.Start * L;
                r.OnBase = r.Start;
                r.Target = r.Start;
            }
            else
            {
                r.MustRetouch = true;
                r.Locked = false;
                r.Mode = RunMode.Return;
                r.Target = r.Start;
                r.OnBase = r.Start;
            }
        }
    }

    // ---------------- posesión ----------------

    private void Possess(Fielder f, FieldEventKind kind, double extraTransfer, bool addEvent = true, bool touchBase = true)
    {
        if (addEvent) Events.Add(new FieldEvent(T, kind, f.Pos, -1, 0, false, 0, 0, 0, 0));
        Ball = BallState.Held;
        Holder = f.Pos;
        // A fielder handling the ball twice in a row is recorded once, so touches by 5, 5 and 3
        // read 6-4.
        if ((_touchN == 0 || _touch[_touchN - 1] != f.Pos) && _touchN < _touch.Length) _touch[_touchN++] = f.Pos;
        if (_firstTouch < 0) _firstTouch = f.Pos;
        f.Role = FieldRole.Hold;
        f.Goal = f.P;
        f.V = 0;
        if (_touchN == 1) _fieldSpot = f.P;
        _chaser = -1;
        _gatherAt = T + 0.12 + extraTransfer;
        _releaseAt = -1;
        _stepBase = -1;
        _possGather = _gatherAt;
        if (_man)
        {
            if (_ctl != f.Pos)
            {
                SetCtl(f.Pos, false);
                LatchDirection();
            }
            _onBag = 0;
            if (touchBase)
                for (int b = 1; b <= 4; b++) if (f.P.Dist(FieldGeometry.Bases[b]) < 1.3) _onBag = b;
        }
        if (touchBase)
            for (int b = 1; b <= 4; b++) if (f.P.Dist(FieldGeometry.Bases[b]) < 1.3) BallOnBase(b);
        if (!_cuadro && FieldGeometry.InCuadro(f.P)) CloseCuadro();
        if (!_through && f.Pos >= 6)
        {
            _through = true;
            BallLoose();
        }
        else if (f.Pos < 6 && !_caughtAir) InfieldStop();
        for (int i = 0; i < 9; i++)
            if (F[i].Role == FieldRole.Backup)
            {
                F[i].Role = FieldRole.Idle;
                F[i].Goal = F[i].P;
            }
        if (_man) ManualBuffered();
    }

    /// <summary>
    /// Decides each standing or leading runner's move when the ball gets loose. Forced runners, and
    /// everyone with two outs, advance at least one base. A locked or blocked runner goes back.
    /// Otherwise he goes if the ball's time to the next base beats his own by more than his
    /// aggression plus the home adjustment minus 0.1. With a ball time of 2.4 s, a run of 1.9 s and
    /// aggression 0.2 toward third, 0.5 &gt; 0.1, so he goes.
    /// </summary>
    private void BallLoose()
    {
        // Once the cuadro-first rule has closed, no runner is sent.
        if (_cuadro) return;
        for (int b = 1; b <= 3; b++)
        {
            var r = R[b];
            if (r is null || !r.Alive) continue;
            if (r.Mode is not (RunMode.Lead or RunMode.TagUp or RunMode.Halfway or RunMode.Stand) || r.MustRetouch) continue;
            if (ForcedBase(r) > 0 || _outs == 2)
            {
                Go(r, Math.Max(r.Target, r.OnBase + 1));
                continue;
            }
            int next = r.OnBase + 1;
            if (r.Locked || !Clear(r, next))
            {
                if (r.Mode is RunMode.Lead or RunMode.Halfway) { r.Mode = RunMode.Return; r.Target = r.OnBase; }
                continue;
            }
            double margin = BallEta(next) - RunnerTimeTo(r, next);
            r.CoachLooked |= 1 << next;
            if (margin > HomeAdj(next) + r.Aggression - 0.1)
            {
                Go(r, next);
                r.CoachSent |= 1 << next;
            }
            else if (r.Mode is RunMode.Lead or RunMode.Halfway) { r.Mode = RunMode.Return; r.Target = r.OnBase; }
        }
    }

    /// <summary>
    /// When an infielder fields the ball, runners off their bags on leads go back unless they are
    /// forced or locked.
    /// </summary>
    private void InfieldStop()
    {
        for (int b = 1; b <= 3; b++)
        {
            var r = R[b];
            if (r is null || !r.Alive || r.Locked) continue;
            if (r.Mode is RunMode.Lead or RunMode.Halfway && ForcedBase(r) == 0)
            {
                r.Mode = RunMode.Return;
                r.Target = r.OnBase;
            }
        }
    }

    /// <summary>
    /// Fastest way the holder can get the ball to base b: walking, allowed only within 9 m and only
    /// if quicker, or throwing. A throw costs the wait to gather, the transfer beyond 0.12 s,
    /// flight at Arm plus 0.05 s, and 0.55 s more past 70 m. A 30 m throw at 30 m/s with a 0.5 s
    /// transfer takes 1.43 s. Either way it is no earlier than the coverer can reach the bag.
    /// </summary>
    private double BallTimeTo(Fielder f, int b, out bool step)
    {
        var bag = FieldGeometry.Bases[b];
        double d = f.P.Dist(bag);
        double walk = TimeToReach(f, d - 0.6);
        double wait = Math.Max(0, _gatherAt - T);
        double thr = wait + Math.Max(0, f.TransferTime - 0.12) + d / f.Arm + 0.05 + (d > 70 ? 0.55 : 0);
        int c = CoverOf(b);
        if (c >= 0 && c != f.Pos) thr = Math.Max(thr, TimeToReach(F[c], F[c].P.Dist(bag) - 0.6));
        step = walk < thr && d < 9;
        return step ? walk : thr;
    }

    /// <summary>
    /// Runner time to base b: remaining start delay, 0.15 s more when not already running, then
    /// distance under linear acceleration from current speed, or from zero unless running or
    /// trotting. Returning runners measure back toward a lower base. A turn cost is added when b is
    /// more than one bag past the one he is on or passing.
    /// </summary>
    private double RunnerTimeTo(FieldRunner r, int b)
    {
        double t = Math.Max(0, r.StartAt - T);
        if (r.Mode is RunMode.Wait or RunMode.Lead or RunMode.TagUp or RunMode.Halfway or RunMode.Stand) t += 0.15;
        double d = b * L - r.S;
        if (r.Mode == RunMode.Return && b <= r.OnBase) d = r.S - b * L;
        if (d <= 0) return t;
        double v0 = r.Mode is RunMode.Run or RunMode.Trot ? r.V : 0;
        double acc = r.Vmax / r.AccelT;
        double tAcc = (r.Vmax - v0) / acc;
        double dAcc = v0 * tAcc + 0.5 * acc * tAcc * tAcc;
        double run = d <= dAcc ? (-v0 + Math.Sqrt(v0 * v0 + 2 * acc * d)) / acc : tAcc + (d - dAcc) / r.Vmax;
        return t + run + (b - Math.Max(r.OnBase, (int)(r.S / L)) > 1 ? FieldTuning.TurnCost * (1 - r.Turn) / 0.14 : 0);
    }

    // ---------------- decisión de tiro ----------------

    private void Decide(int holder)
    {
        var f = F[holder];
        // Nothing more is decided once the play's end is scheduled.
        if (_doneAt >= 0) return;
        int b = -1;
        bool step = false;
        if (_pendingThrow == PendCutoff && UserDefense)
        {
            _pendingThrow = -1;
            int cut = CutoffMan();
            int to = cut >= 0 ? cut : holder != 0 ? 0 : -1;
            if (to < 0)
            {
                if (!_man) _gatherAt = T + 0.25;
            }
            else
            {
                _releaseAt = _man ? ManualReleaseAt(f, 1) : T + Math.Max(0, f.TransferTime - 0.12);
                _releaseBase = -(to + 10);
            }
            return;
        }
        if (_pendingThrow > 0 && UserDefense)
        {
            b = _pendingThrow;
            _pendingThrow = -1;
            BallTimeTo(f, b, out step);
            if (_man) step = false;
        }
        else BestPlay(f, out b, out step);
        if (b < 0)
        {
            if (f.Pos >= 6 && !_cuadro)
            {
                // The outfielder throws to the base ahead of the first moving runner found from
                // the lead back, or to second when none is moving.
                int lead = 2;
                for (int i = 3; i >= 0; i--)
                {
                    var r = R[i];
                    if (r != null && r.Alive && r.Moving)
                    {
                        lead = Math.Min(4, Math.Max(r.Target, r.OnBase + 1));
                        break;
                    }
                }
                // A throw to third or home from over 70 m goes to the cutoff man; without one it
                // goes to second.
                b = lead >= 3 && f.P.Dist(FieldGeometry.Bases[lead]) > 70 ? -2 : lead;
                if (b == -2)
                {
                    int cut = CutoffMan();
                    if (cut >= 0)
                    {
                        ThrowTo(f, F[cut].P, cut, 0);
                        return;
                    }
                    b = 2;
                }
                BallTimeTo(f, b, out step);
                step = false;
            }
            else
            {
                _gatherAt = T + 0.25;
                return;
            }
        }
        if (step)
        {
            _stepBase = b;
            f.Goal = FieldGeometry.Bases[b];
            f.Role = FieldRole.Hold;
            _gatherAt = -1;
            _releaseAt = -1;
            return;
        }
        // AI outfielders more than 72 m from the target relay through a cutoff man who stands at
        // least 15 m closer to that base.
        if (!_man && f.Pos >= 6 && f.P.Dist(FieldGeometry.Bases[b]) > 72)
        {
            int cut = CutoffMan();
            if (cut >= 0 && F[cut].P.Dist(FieldGeometry.Bases[b]) < f.P.Dist(FieldGeometry.Bases[b]) - 15)
            {
                _releaseAt = T + Math.Max(0, f.TransferTime - 0.12);
                _releaseBase = -(cut + 10);
                return;
            }
        }
        // A throw within 0.35 s of a force out uses only PivotShare of the transfer time, so the
        // pivot on a double play is quicker.
        double pivot = T - _lastForceAt < 0.35 ? FieldTuning.PivotShare : 1;
        _releaseAt = _man ? ManualReleaseAt(f, pivot) : T + Math.Max(0, f.TransferTime - 0.12) * pivot;
        _releaseBase = b;
    }

    /// <summary>
    /// Scores a play on each runner from the lead back and returns the best base. Forced and
    /// retouch plays need only beat the runner; tag plays need SlideGain + 0.08 more. Plays with
    /// margins of 0.1 s or less are skipped. Score is margin + 0.18 per base + 0.1 for a force,
    /// plus a bonus for a comfortably forced lead runner. A force at second with a 1.5 s run and a
    /// 1.1 s ball scores 0.4 + 0.36 + 0.1 = 0.86.
    /// </summary>
    private void BestPlay(Fielder f, out int bestB, out bool bestStep)
    {
        bestB = -1;
        bestStep = false;
        double best = -1e9;
        for (int i = 3; i >= 0; i--)
        {
            var r = R[i];
            if (r is null || !r.Alive || r.SafeBack) continue;
            int b;
            bool force;
            if (r.MustRetouch && r.Mode == RunMode.Return) { b = r.Start; force = true; }
            else
            {
                int fb = ForcedBase(r);
                if (fb > 0) { b = fb; force = true; }
                else if (r.Moving && r.Mode != RunMode.Return) { b = Math.Max(r.Target, r.OnBase + 1); force = false; }
                else if (r.Mode == RunMode.Return) { b = r.OnBase; force = false; }
                else continue;
            }
            if (b < 1) continue;
            // BestPlay keeps the walk flag of the play it picks, so Decide can have the holder
            // walk to the bag himself.
            double ball = BallTimeTo(f, b, out bool step);
            double run = RunnerTimeTo(r, b);
            double margin = run - ball - (force ? 0 : r.SlideGain + 0.08);
            if (margin <= 0.1) continue;
            double score = margin + b * 0.18 + (force ? 0.1 : 0);
            if (force && i > 0 && margin >= FieldTuning.LeadForceSafe) score += FieldTuning.LeadForceBonus;
            if (score > best)
            {
                best = score;
                bestB = b;
                bestStep = step;
            }
        }
    }

    private int CutoffMan()
    {
        for (int i = 0; i < 9; i++) if (F[i].Role == FieldRole.Cutoff && i != Holder) return i;
        return -1;
    }

    /// <summary>
    /// Fires the scheduled throw. The AI holds the ball when the cuadro is closed and nothing is
    /// moving or forced. A fielder-coded target throws to that fielder. When the holder is himself
    /// the coverer, he walks. Otherwise the coverer is sent to the bag and the throw aims 0.6 m in
    /// front of it on the thrower's side, led if he is still moving.
    /// </summary>
    private void Release(Fielder f)
    {
        int b = _releaseBase;
        _releaseAt = -1;
        if (!_man && CuadroQuiet(AnyMoving()))
        {
            _gatherAt = T + 0.25;
            return;
        }
        if (b <= -10)
        {
            int to = -(b + 10);
            ThrowTo(f, F[to].P, to, 0);
            return;
        }
        int c = CoverOf(b);
        if (c < 0) return;
        if (c == f.Pos)
        {
            _stepBase = b;
            f.Goal = FieldGeometry.Bases[b];
            return;
        }
        var bag = FieldGeometry.Bases[b];
        var rf = F[c];
        rf.Role = FieldRole.Cover;
        rf.CoverBase = b;
        Cover(rf, b);
        var aim = LeadReceiver(f, rf, bag + (bag - f.P).Normalized * -0.6, out bool led);
        if (led) rf.Goal = aim;
        ThrowTo(f, aim, c, b);
    }

    /// <summary>
    /// Launches a throw. Only base throws can miss, by a sideways amount drawn from the inverse CDF
    /// of a Student t with 2 degrees of freedom, (2u-1)/sqrt(2u(1-u)), so u = 0.9 gives 1.89 sigma,
    /// clamped to MissMax. Sigma grows with distance and with a close runner, and shrinks when no
    /// runner is heading to the base. The miss size sets the throw kind, stretch delay, flight time
    /// and arc.
    /// </summary>
    private void ThrowTo(Fielder from, V2 to, int recv, int b)
    {
        double dist = from.P.Dist(to);
        var dir = dist > 1e-6 ? (to - from.P) * (1 / dist) : new V2(0, 1);
        var side = new V2(-dir.Y, dir.X);
        double miss = 0;
        if (b > 0)
        {
            double flight = dist / from.Arm + 0.05;
            double hurry = 1;
            bool play = false;
            for (int i = 0; i <= 3; i++)
            {
                var r = R[i];
                if (r is null || !r.Alive || r.SafeBack || NextStop(r) != b) continue;
                play = true;
                // A runner due less than 0.3 s after the ball arrives hurries the throw.
                if (RunnerTimeTo(r, b) - flight < 0.3) hurry = FieldTuning.MissHurry;
            }
            double sigma = FieldTuning.MissScale * from.ThrowMul * FieldTuning.MissDistance(dist) * hurry * (play ? 1 : FieldTuning.MissNoPlay);
            double u = Math.Clamp(_rng.NextDouble(), 1e-9, 0.999999999);
            miss = Math.Clamp((2 * u - 1) / Math.Sqrt(2 * u * (1 - u)) * sigma, -FieldTuning.MissMax, FieldTuning.MissMax);
            if (_s.DebugMiss is double debugMiss && !_anyThrow) miss = debugMiss;
        }
        double am = Math.Abs(miss);
        _thKind = am <= FieldTuning.MissClean ? ThrowMiss.Clean
            : am <= FieldTuning.MissStretch ? ThrowMiss.Stretch
            : am <= FieldTuning.MissWild ? ThrowMiss.OffBase
            : ThrowMiss.Wild;
        _thMiss = miss;
        _thAim = to;
        _anyThrow = true;
        var land = to + side * miss;
        // Stretch delay rises linearly from StretchLagMin at the clean limit to StretchLagMax at
        // the stretch limit.
        _thLag = _thKind == ThrowMiss.Stretch
            ? FieldTuning.StretchLagMin + (FieldTuning.StretchLagMax - FieldTuning.StretchLagMin) * (am - FieldTuning.MissClean) / (FieldTuning.MissStretch - FieldTuning.MissClean)
            : 0;
        double len = from.P.Dist(land);
        _thFrom = from.P;
        _thTo = land;
        _thT0 = T;
        _thT1 = T + len / from.Arm + 0.05;
        _thPeak = Math.Min(7, len * 0.055);
        _thRecv = recv;
        _thBase = b;
        _thBy = from.Pos;
        // When a base throw goes somewhere other than the batter's next stop after he has reached
        // first, his hit credit is capped at the base he holds.
        if (b > 0 && _batterCap < 0)
        {
            var batter = R[0];
            if (batter != null && batter.Alive && batter.OnBase >= 1 && NextStop(batter) != b) _batterCap = batter.OnBase;
        }
        Ball = BallState.Thrown;
        Holder = -1;
        from.Role = FieldRole.Idle;
        Events.Add(new FieldEvent(T, FieldEventKind.Throw, from.Pos, -1, b, false, land.X, land.Y, 0, 0));
        // In manual mode control passes to the receiver with the current direction latched, and a
        // queued key for this same throw is cleared.
        if (_man && from.Pos == _ctl)
        {
            SetCtl(recv, false);
            LatchDirection();
            if (_pendingThrow == (b == 0 ? PendCutoff : b)) _pendingThrow = -1;
        }
        var rf = F[recv];
        // A relay receiver stops to take the throw. On off-base or wild throws the receiver moves
        // toward the landing side, one metre short of the miss, capped at MissWild.
        if (b == 0)
        {
            rf.Goal = rf.P;
            rf.Role = FieldRole.Cutoff;
        }
        else if (_thKind >= ThrowMiss.OffBase) rf.Goal = to + side * (Math.Sign(miss) * (Math.Min(am, FieldTuning.MissWild) - 1));
    }

    /// <summary>
    /// Resolves a throw at the end of its flight. A receiver more than 1.7 m from his catch point
    /// makes the throw wild. A wild throw is charged to the thrower, and a dropped one, at the
    /// receive error rate, to the receiver. Either way the ball skips on at 13 m/s, the cuadro
    /// reopens and play is replanned.
    /// </summary>
    private void ThrowArrives()
    {
        var rf = F[_thRecv];
        if (_thKind < ThrowMiss.Wild && rf.P.Dist(_thKind == ThrowMiss.OffBase ? _thTo : _thAim) > 1.7) _thKind = ThrowMiss.Wild;
        bool wild = _thKind == ThrowMiss.Wild;
        if (wild || _rng.Chance(FieldTuning.ErrReceive * rf.ErrMul))
        {
            int who = wild ? _thBy : rf.Pos;
            Events.Add(new FieldEvent(T, FieldEventKind.ThrowError, who, -1, _thBase, false, _thTo.X, _thTo.Y, 0, 0));
            Result.Errors.Add(who);
            NoteError();
            var dir = (_thTo - _thFrom).Normalized;
            double side = wild ? Math.Sign(_thMiss) * 3.0 : (_rng.NextDouble() - 0.5) * 8;
            Simulate(_thTo.X, _thTo.Y, 0.8, dir.X * 13 + -dir.Y * side, dir.Y * 13 + dir.X * side, 1, T, true, false);
            Ball = BallState.Batted;
            _landed = true;
            _through = true;
            ReopenCuadro();
            for (int i = 0; i < 9; i++) if (F[i].Role == FieldRole.Chase) F[i].Role = FieldRole.Idle;
            Plan();
            BallLoose();
            return;
        }
        bool offBase = _thKind == ThrowMiss.OffBase && _thBase > 0;
        if (_thKind != ThrowMiss.Clean && _thBase > 0)
            Events.Add(new FieldEvent(T, FieldEventKind.WideThrow, rf.Pos, -1, _thBase, offBase, _thTo.X, _thTo.Y, 0, 0));
        // A received throw gathers 0.05 s after the catch. An off-base catch does not touch the
        // bag, so the receiver must step on after OffBaseLag, and a clean catch 1.3 m or more from
        // the bag also needs a walk.
        Possess(rf, FieldEventKind.Fielded, -0.07, false, !offBase);
        if (offBase)
        {
            _stepBase = _thBase;
            rf.Goal = FieldGeometry.Bases[_thBase];
            _gatherAt = -1;
            _stepNotBefore = T + FieldTuning.OffBaseLag;
        }
        else if (_thBase > 0 && rf.P.Dist(FieldGeometry.Bases[_thBase]) >= 1.3)
        {
            _stepBase = _thBase;
            rf.Goal = FieldGeometry.Bases[_thBase];
            _gatherAt = -1;
        }
    }

    // ---------------- vistas de base alcanzada ----------------

    private void BallOnBase(int b)
    {
        _ballAtBase[b] = T;
        for (int i = 0; i <= 3; i++)
        {
            var r = R[i];
            if (r is null || !r.Alive) continue;
            if (ForcedBase(r) == b)
            {
                _lastForceAt = T;
                Out(r, b, Holder, true);
                if (r.Start > 0 || i > 0) _forceOutOther = _forceOutOther || i > 0;
            }
            else if (r.MustRetouch && r.Start == b && (r.Mode != RunMode.Stand || r.OnBase != b)) Out(r, b, Holder, true);
        }
    }

    /// <summary>
    /// Applies the cuadro-first rule: runners not already committed are either sent to their forced
    /// base, or sent back and marked SafeBack so no play is made on them.
    /// </summary>
    private void CloseCuadro()
    {
        _cuadro = true;
        for (int b = 1; b <= 3; b++)
        {
            var r = R[b];
            if (r is null || !r.Alive || r.Overrun > 0) continue;
            if (r.Mode is RunMode.Run or RunMode.Return or RunMode.Trot) continue;
            int fb = ForcedBase(r);
            if (fb > 0) Go(r, fb);
            else if (r.Mode is RunMode.Wait or RunMode.Lead or RunMode.Halfway)
            {
                r.Mode = RunMode.Return;
                r.Target = r.OnBase;
                r.SafeBack = true;
            }
        }
    }

    /// <summary>
    /// Waiting and leading runners count as moving, so the play cannot end before their lead is
    /// resolved.
    /// </summary>
    private bool AnyMoving()
    {
        for (int i = 0; i <= 3; i++)
        {
            var r = R[i];
            if (r != null && r.Alive && (r.Moving || (r.Overrun > 0 && r.V > 0) || r.Mode is RunMode.Wait or RunMode.Lead)) return true;
        }
        return false;
    }

    /// <summary>
    /// True only when the cuadro has closed, no runner is moving and no runner is still forced.
    /// </summary>
    private bool CuadroQuiet(bool anyMoving)
    {
        if (!_cuadro || anyMoving) return false;
        for (int i = 0; i <= 3; i++)
        {
            var r = R[i];
            if (r != null && r.Alive && ForcedBase(r) > 0) return false;
        }
        return true;
    }

    private void ReopenCuadro()
    {
        if (!_cuadro) return;
        _cuadro = false;
        for (int i = 0; i <= 3; i++)
        {
            var r = R[i];
            if (r != null) r.SafeBack = false;
        }
    }

    /// <summary>
    /// Moves each runner after targets are capped. An overrun slows at 7.5 m/s² and ends once he is
    /// heading past first below 3 m/s. A running runner slows to Turn speed within 3.5 m of a bag
    /// he is rounding and brakes to stop at his target. He calls the coach within 9 m of it and
    /// touches every bag he crosses.
    /// </summary>
    private void StepRunners()
    {
        KeepOneRunnerPerBase();
        for (int i = 0; i <= 3; i++)
        {
            var r = R[i];
            if (r is null || !r.Alive || T < r.StartAt) continue;
            if (r.Overrun > 0)
            {
                r.V = Math.Max(0, r.V - 7.5 * Dt);
                r.Overrun += r.V * Dt;
                if (r.V <= 0) r.Mode = RunMode.Stand;
                if (r.Target > 1 && r.V < 3) r.Overrun = 0;
                continue;
            }
            switch (r.Mode)
            {
                case RunMode.Run:
                case RunMode.Trot:
                {
                    if (r.Target <= r.OnBase && r.S >= r.OnBase * L - 0.01)
                    {
                        r.Mode = RunMode.Stand;
                        r.V = 0;
                        r.S = r.OnBase * L;
                        break;
                    }
                    double top = r.Mode == RunMode.Trot ? r.Vmax * FieldTuning.TrotSpeed : r.Vmax;
                    double toBag = Math.Ceiling(r.S / L + 1e-6) * L - r.S;
                    int nextBag = (int)Math.Ceiling(r.S / L + 1e-6);
                    bool rounding = nextBag < r.Target;
                    if (rounding && toBag < 3.5 && r.Mode == RunMode.Run) top *= r.Turn;
                    r.V = Math.Min(top, r.V + r.Vmax / r.AccelT * Dt);
                    double end = r.Target * L;
                    double left = end - r.S;
                    bool runThrough = r.Start == 0 && r.Target == 1 && r.Mode == RunMode.Run;
                    // Braking caps speed at sqrt(18 * distance left), a 9 m/s² stop with a 1.2 m/s
                    // floor, so 2 m out he may run at most 6 m/s. A batter running through first
                    // and runners heading home do not brake.
                    if (!runThrough && r.Target < 4 && left < r.V * r.V / 18) r.V = Math.Max(1.2, Math.Sqrt(Math.Max(0, 18 * left)));
                    double s = r.S + r.V * Dt;
                    if (!rounding && !r.Locked && r.Mode == RunMode.Run && toBag < 9 && nextBag == r.Target && r.Target < 4) CoachAtBag(r);
                    // Touch is applied to every bag crossed this step. Runners stop at the target,
                    // and a tag out ends the loop.
                    while (r.Alive && Math.Floor(s / L + 1e-9) > Math.Floor(r.S / L + 1e-9))
                    {
                        int bag = (int)Math.Floor(s / L + 1e-9);
                        Touch(r, bag);
                        if (bag >= r.Target) break;
                        r.S = bag * L;
                    }
                    if (!r.Alive) break;
                    if (s >= end - 1e-6)
                    {
                        if (r.Target >= 4) break;
                        if (runThrough)
                        {
                            // The batter running through first is placed on the bag and enters an
                            // overrun instead of stopping.
                            r.S = L;
                            r.Overrun = 0.01;
                            break;
                        }
                        if (r.OnBase < r.Target)
                        {
                            Touch(r, r.Target);
                            if (!r.Alive) break;
                        }
                        r.S = end;
                        r.V = 0;
                        r.Mode = RunMode.Stand;
                    }
                    else r.S = s;
                    break;
                }
                // Returning runners run at 95% speed. Reaching the bag completes any owed retouch,
                // but a non-SafeBack runner is tagged out if the holder stands at that bag and the
                // ball arrived there more than SlideGain before him.
                case RunMode.Return:
                {
                    double home = r.Target * L;
                    r.V = Math.Min(r.Vmax * 0.95, r.V + r.Vmax / r.AccelT * Dt);
                    double s = r.S - r.V * Dt;
                    if (s <= home + 1e-6)
                    {
                        r.S = home;
                        r.V = 0;
                        r.Mode = RunMode.Stand;
                        if (r.MustRetouch)
                        {
                            r.TaggedUp = true;
                            r.MustRetouch = false;
                        }
                        if (!r.SafeBack && Holder >= 0 && Ball == BallState.Held
                            && F[Holder].P.Dist(FieldGeometry.Bases[r.Target]) < 1.3
                            && _ballAtBase[r.Target] >= 0 && T - _ballAtBase[r.Target] > r.SlideGain)
                            Out(r, r.Target, Holder, false);
                    }
                    else r.S = s;
                    break;
                }
                // A halfway runner accelerates at up to 75% speed to his halfway point and waits
                // there.
                case RunMode.Halfway:
                    if (r.S < r.HalfwayS)
                    {
                        r.V = Math.Min(r.Vmax * 0.75, r.V + r.Vmax / r.AccelT * Dt);
                        r.S = Math.Min(r.HalfwayS, r.S + r.V * Dt);
                    }
                    else r.V = 0;
                    break;
            }
        }
    }

    /// <summary>
    /// The highest base reached only ever increases. Reaching home after the third out scores
    /// nothing. A run is logged first and may be undone by a tag at the plate, and tag checks are
    /// skipped on home runs and ground-rule doubles.
    /// </summary>
    private void Touch(FieldRunner r, int b)
    {
        if (b > r.OnBase) r.OnBase = b;
        if (b >= 4)
        {
            if (_thirdOut)
            {
                r.Mode = RunMode.Stand;
                return;
            }
            r.Scored = true;
            r.S = 4 * L;
            Result.ScoredOrder.Add(r.Start);
            Events.Add(new FieldEvent(T, FieldEventKind.Run, -1, r.Start, 4, false, 0, 0, 0, 0));
            if (!_hr && !_grd) TagCheck(r, 4);
        }
        else if (!_hr && !_grd) TagCheck(r, b);
    }

    /// <summary>
    /// A runner is tagged out at a bag where the holder stands with the ball, if the ball arrived
    /// more than SlideGain + 0.04 s before him. Bags he is only passing are ignored, except home. A
    /// run he had just scored is removed. A close play within 0.25 s the other way logs Safe.
    /// </summary>
    private bool TagCheck(FieldRunner r, int b)
    {
        if (Holder < 0 || Ball != BallState.Held) return false;
        if (F[Holder].P.Dist(FieldGeometry.Bases[b]) > 1.3 || _ballAtBase[b] < 0) return false;
        if (b < r.Target && b < 4) return false;
        double late = T - _ballAtBase[b];
        if (late > r.SlideGain + 0.04)
        {
            if (r.Scored)
            {
                r.Scored = false;
                Result.ScoredOrder.Remove(r.Start);
                RemoveLastRun(r.Start);
            }
            Out(r, b, Holder, false);
            return true;
        }
        if (late > -0.25) Events.Add(new FieldEvent(T, FieldEventKind.Safe, -1, r.Start, b, false, 0, 0, 0, 0));
        return false;
    }

    /// <summary>
    /// Removes the newest run event for this runner, so an undone run disappears from the log.
    /// </summary>
    private void RemoveLastRun(int runner)
    {
        for (int i = Events.Count - 1; i >= 0; i--)
            if (Events[i].Kind == FieldEventKind.Run && Events[i].Runner == runner)
            {
                Events.RemoveAt(i);
                return;
            }
    }

    /// <summary>
    /// As a running runner nears his target, sends him one base further when the ball's time there
    /// beats his own by the send margin, his aggression and the home adjustment, plus 0.1 for third
    /// with no outs. Runners are held on uncaught flies with fewer than two outs, and after a catch
    /// a runner who has not tagged up is never sent.
    /// </summary>
    private void CoachAtBag(FieldRunner r)
    {
        if (_cuadro) return;
        int next = r.Target + 1;
        if (next > 4 || !Clear(r, next)) return;
        if (_caughtAir && !r.TaggedUp && r.Start > 0) return;
        if (Ball == BallState.Batted && !_landed && _kind != BallKind.Grounder && _outs < 2) return;
        double margin = BallEta(next) - RunnerTimeTo(r, next);
        double need = (_outs == 2 ? FieldTuning.SendMargin2Outs : FieldTuning.SendMargin) + r.Aggression + HomeAdj(next) + (next == 3 && _outs == 0 ? 0.1 : 0);
        r.CoachLooked |= 1 << next;
        if (margin > need)
        {
            r.Target = next;
            r.CoachSent |= 1 << next;
        }
    }

    /// <summary>
    /// Extra margin required before sending a runner home, larger with no outs.
    /// </summary>
    private double HomeAdj(int b) => b == 4 ? FieldTuning.HoldMarginHome + (_outs == 0 ? FieldTuning.ZeroOutsHome : 0) : 0;

    /// <summary>
    /// Every sixth step, offers each standing, unlocked runner the next base on the same margin
    /// test. Nothing is sent after the end is scheduled, on home runs or ground-rule doubles, or
    /// once the cuadro is closed.
    /// </summary>
    private void CoachStanding()
    {
        if (_doneAt >= 0 || _hr || _grd || _cuadro) return;
        for (int b = 3; b >= 0; b--)
        {
            var r = R[b];
            if (r is null || !r.Alive || r.Locked || r.Mode != RunMode.Stand || (r.Overrun > 0 && r.V > 0)) continue;
            if (_caughtAir && r.Start > 0 && !r.TaggedUp) continue;
            if (Ball == BallState.Batted && !_landed && _kind != BallKind.Grounder) continue;
            int next = r.OnBase + 1;
            if (next > 4 || !Clear(r, next)) continue;
            double margin = BallEta(next) - RunnerTimeTo(r, next);
            double need = (_outs == 2 ? FieldTuning.SendMargin2Outs : FieldTuning.SendMargin) + r.Aggression + HomeAdj(next);
            r.CoachLooked |= 1 << next;
            if (margin > need)
            {
                if (r.Overrun > 0) r.Overrun = 0;
                Go(r, next);
                r.CoachSent |= 1 << next;
            }
        }
    }

    public double BallEtaTo(int b) => BallEta(b);

    /// <summary>
    /// Estimated time until the ball could be at base b. A holder walking to a bag arrives there,
    /// then throws on. Other holders take their release or gather time plus the quicker of throwing
    /// and, within 9 m, walking. A throw takes its remaining flight, lags and carry, then a relay.
    /// A batted ball takes the chaser's intercept, transfer, dive and gather costs, and the throw.
    /// </summary>
    private double BallEta(int b)
    {
        var bag = FieldGeometry.Bases[b];
        switch (Ball)
        {
            case BallState.Held:
                var f = F[Holder];
                if (_stepBase > 0)
                {
                    var unit = FieldGeometry.Bases[_stepBase];
                    double arrive = Math.Max(Math.Max(0, _stepNotBefore - T), TimeToReach(f, f.P.Dist(unit) - 0.9));
                    if (b == _stepBase) return arrive;
                    double g = unit.Dist(bag);
                    return arrive + 0.1 + Math.Max(0, f.TransferTime - 0.12) + g / f.Arm + (g > 70 ? 0.55 : 0);
                }
                double start = Math.Max(0, (_releaseAt >= 0 ? _releaseAt : _gatherAt >= 0 ? _gatherAt + f.TransferTime - 0.12 : T) - T);
                double d = f.P.Dist(bag);
                return start + Math.Min(d / f.Arm + (d > 70 ? 0.55 : 0), d < 9 ? TimeToReach(f, d) : 1e9);
            case BallState.Thrown:
                double now = Math.Max(0, _thT1 + _thLag - T)
                           + (_thKind == ThrowMiss.OffBase ? FieldTuning.OffBaseLag + 0.3 : 0);
                var rf = F[_thRecv];
                double carry = _thBase > 0 && _thKind <= ThrowMiss.Stretch
                    ? CarryTime(rf, _thAim.Dist(FieldGeometry.Bases[_thBase])) : 0;
                if (_thBase == b) return now + carry;
                return now + carry + rf.TransferTime
                    + (carry > 0 ? FieldGeometry.Bases[_thBase] : _thTo).Dist(bag) / rf.Arm;
            case BallState.Batted:
                // With no chaser the estimate is a fixed 6 s.
                if (_chaser < 0) return 6;
                var ch = F[_chaser];
                double ww = Math.Max(0, _t0 + _chaseIdx * Dt - T);
                var hit = new V2(_tx[_chaseIdx], _ty[_chaseIdx]);
                double mw = hit.Dist(bag);
                // The outfield gather cost is added only when the chaser meets the ball after its
                // first bounce.
                bool air = _bounceIdx >= 0 && _chaseIdx >= _bounceIdx;
                return ww + ch.TransferTime + (_chaseDive ? 0.6 : 0)
                          + (air && ch.Pos >= 6 ? FieldTuning.OfGather + WallGather(_chaseIdx) : 0)
                          + mw / ch.Arm + (mw > 70 ? 0.55 : 0);
            default: return 99;
        }
    }

    // ---------------- outs y final ----------------

    private void Out(FieldRunner r, int b, int fielder, bool force)
    {
        if (!r.Alive) return;
        r.Out = true;
        r.V = 0;
        _outs++;
        if (r.Start == 0 && r.OnBase < 1) _batterOutBefore1B = true;
        if (r.Start > 0) _forceOutOther = _forceOutOther || (force && !_caughtAir);
        if (fielder >= 6 && b > 0 && r.Start > 0) Result.OutfieldAssists.Add((fielder, b));
        if (fielder >= 6 && b > 0 && r.Start == 0 && b >= 2) Result.OutfieldAssists.Add((fielder, b));
        Events.Add(new FieldEvent(T, FieldEventKind.Out, fielder, r.Start, b, force, 0, 0, 0, 0));
        if (_outs >= 3 && !_thirdOut)
        {
            _thirdOut = true;
            if (force || _batterOutBefore1B || (_caughtAir && r.Start == 0)) _noRuns = true;
            _doneAt = T + 0.7;
            for (int i = 0; i <= 3; i++)
            {
                var o = R[i];
                if (o != null && o.Alive)
                {
                    o.Mode = RunMode.Stand;
                    o.V = 0;
                }
            }
        }
    }

    /// <summary>
    /// The ball is dead and every runner trots home. Headless play scores them at once, lead runner
    /// first, and ends. Otherwise outfielders drift toward the fence, 60% of the way to a point
    /// near it on the ball's spray line.
    /// </summary>
    private void HomeRun()
    {
        _hr = true;
        Ball = BallState.Dead;
        Events.Add(new FieldEvent(T, FieldEventKind.HomeRun, -1, -1, 0, false, 0, 0, 0, 0));
        int land = _landIdx >= 0 ? _landIdx : _tn - 1;
        // Home-run distance is the landing point's distance from home, converted with
        // FieldGeometry.Ft and rounded.
        Result.HrFeet = (int)Math.Round(Math.Sqrt(_tx[land] * _tx[land] + _ty[land] * _ty[land]) / FieldGeometry.Ft);
        HrLanding = new V2(_tx[land], _ty[land]);
        for (int b = 0; b <= 3; b++)
        {
            var r = R[b];
            if (r is null || !r.Alive) continue;
            r.Mode = RunMode.Trot;
            r.Target = 4;
            r.MustRetouch = false;
            r.Overrun = 0;
            if (r.StartAt > T) r.StartAt = T + 0.2;
        }
        if (Headless)
        {
            for (int b = 3; b >= 0; b--)
            {
                var r = R[b];
                if (r != null && r.Alive) Touch(r, 4);
            }
            _doneAt = T;
        }
        else
        {
            for (int i = 0; i < 9; i++)
            {
                var f = F[i];
                f.Role = FieldRole.Idle;
                f.Goal = f.Pos >= 6 ? f.P.Lerp(_s.Geo.FencePt(_s.Ball.SprayDeg, 0.95), 0.6) : f.P;
            }
            _chaser = -1;
        }
    }

    /// <summary>
    /// Each runner is awarded two bases from where he started, capped at home, and locked so no
    /// coach changes it.
    /// </summary>
    private void GroundRule()
    {
        _grd = true;
        Ball = BallState.Dead;
        Events.Add(new FieldEvent(T, FieldEventKind.GroundRuleDouble, -1, -1, 0, false, 0, 0, 0, 0));
        for (int b = 3; b >= 0; b--)
        {
            var r = R[b];
            if (r is null || !r.Alive) continue;
            r.Mode = RunMode.Trot;
            r.Target = Math.Min(4, r.Start + 2);
            r.Overrun = 0;
            r.Locked = true;
        }
        _chaser = -1;
    }

    /// <summary>
    /// Only the first error records the batter's base, and any error makes the play unearned.
    /// </summary>
    private void NoteError()
    {
        if (_errorAt < 0)
        {
            _errorAt = T;
            var batter = R[0];
            _batterBaseAtError = batter != null && batter.Alive ? batter.OnBase : -1;
        }
        Result.Unearned = true;
    }

    /// <summary>
    /// Ends the play in priority order: a scheduled end, the time cap, home runs and ground-rule
    /// doubles once runners stop, a quiet closed cuadro, manual holding, then any settled state.
    /// Displayed play waits through a short quiet period before scheduling Finish 0.25 s later,
    /// while headless play ends at once.
    /// </summary>
    private void CheckEnd()
    {
        if (_doneAt >= 0)
        {
            if (T >= _doneAt) Finish();
            return;
        }
        if (T > MaxPlayTime)
        {
            Result.Capped = true;
            Finish();
            return;
        }
        bool moving = AnyMoving();
        if (_hr || _grd)
        {
            if (!moving) _doneAt = T + 0.5;
            return;
        }
        if (CuadroQuiet(moving) && (Ball is BallState.Held or BallState.Thrown))
        {
            if (Headless) _doneAt = T;
            else
            {
                double hold = _man ? FieldTuning.ManualHoldEnd : 0.35;
                if (_quietSince < 0) _quietSince = T;
                else if (T - _quietSince > hold) _doneAt = T + 0.25;
            }
            return;
        }
        if (_man && CheckManualHold(moving)) return;
        // A held ball counts as settled only with no release or walk pending, and, outside
        // headless play, with the holder an infielder or within 46 m of home.
        bool settled = !moving && Ball == BallState.Held && _releaseAt < 0 && _stepBase < 0
                       && (Headless || Holder < 6 || F[Holder].P.Length < 46);
        if (Headless && settled)
        {
            _doneAt = T;
            return;
        }
        // An outfielder left holding the ball once everything stops throws it in to second 0.25 s
        // later.
        if (!moving && !_cuadro && Ball == BallState.Held && Holder >= 6 && _releaseAt < 0 && _stepBase < 0 && T >= _gatherAt && _gatherAt >= 0)
        {
            _gatherAt = -1;
            _releaseAt = T + 0.25;
            _releaseBase = 2;
        }
        if (settled)
        {
            if (_quietSince < 0) _quietSince = T;
            else if (T - _quietSince > 0.35) _doneAt = T + 0.25;
        }
        else _quietSince = -1;
    }

    /// <summary>
    /// Builds the final result: where each runner ended, outs made, the outcome and its scoring
    /// mark, the spot, and RBIs. Priority is home run, caught fly, batter out, then batter safe,
    /// which splits into reached on error, fielder's choice or a hit.
    /// </summary>
    private void Finish()
    {
        Done = true;
        var res = Result;
        res.Duration = T;
        int runs = 0;
        for (int i = 0; i <= 3; i++)
        {
            var r = R[i];
            if (r is null)
            {
                res.Final[i] = 0;
                continue;
            }
            // Final base per runner: -1 if out, 4 if scored, otherwise the base held clamped to
            // 1..3. A scored run voided by the third out counts as the base reached, clamped, and
            // a runner who never left home counts as on first.
            res.Final[i] = r.Out ? -1 : r.Scored ? (_noRuns ? Math.Max(1, Math.Min(3, r.OnBase)) : 4) : Math.Clamp(r.OnBase, 1, 3);
            if (r.Scored && !_noRuns) runs++;
            if (!r.Out && !r.Scored && r.OnBase == 0) res.Final[i] = 1;
        }
        if (_noRuns) res.ScoredOrder.Clear();
        res.OutsMade = _outs - _outsBefore;
        res.DoublePlay = res.OutsMade == 2;
        res.TriplePlay = res.OutsMade == 3;
        res.GroundRuleDouble = _grd;
        res.FirstFielder = _firstTouch;
        var batter = R[0];
        var spot = _bounceIdx >= 0 ? new V2(_tx[_bounceIdx], _ty[_bounceIdx]) : new V2(BX, BY);
        // Caught flies and grounders are placed where the first fielder touched the ball, and
        // other balls where they first bounced.
        if (_firstTouch >= 0 && (_caughtAir || _kind == BallKind.Grounder)) spot = _fieldSpot;
        res.Where = _hr
            ? FieldGeometry.Where(_s.Geo.FencePt(_s.Ball.SprayDeg, 1)).Replace("al jardín", "por el jardín")
            : FieldGeometry.Where(spot);
        int pos = _firstTouch + 1;
        if (_hr)
        {
            res.Outcome = PaOutcome.HomeRun;
            res.Mark = "HR";
        }
        else if (_caughtAir)
        {
            double launch = _s.Ball.LaunchDeg;
            double carry = EstCarry();
            // A pop-up needs a launch of 50 degrees or more and under 70 m of carry. Below 22
            // degrees it is a line drive, and anything else is a fly.
            res.Outcome = launch >= 50 && carry < 70 ? PaOutcome.PopOut : launch < 22 ? PaOutcome.LineOut : PaOutcome.FlyOut;
            res.Mark = (res.Outcome == PaOutcome.PopOut ? "P" : res.Outcome == PaOutcome.LineOut ? "L" : "F") + pos + (res.DoublePlay ? " DP" : "");
            res.SacFly = res.Outcome == PaOutcome.FlyOut && _outsBefore < 2 && runs > 0;
        }
        else if (batter.Out)
        {
            // A batter thrown out after reaching first is credited with a hit for the bases he
            // reached, at most three.
            if (batter.OnBase >= 1 && !_batterOutBefore1B)
            {
                res.Outcome = HitFor(Math.Min(3, batter.OnBase));
                res.Mark = HitMark(res.Outcome);
            }
            else
            {
                res.Outcome = PaOutcome.GroundOut;
                res.Mark = Chain();
            }
        }
        else
        {
            int bases = _grd ? 2 : batter.Scored ? 4 : Math.Clamp(batter.OnBase, 1, 3);
            // An error before the batter reached first means he reached on error, and the mark
            // names the first fielder charged.
            bool onError = _errorAt >= 0 && _batterBaseAtError < 1;
            if (onError)
            {
                res.Outcome = PaOutcome.ReachedOnError;
                res.Mark = "E" + (res.Errors[0] + 1);
            }
            else if (_forceOutOther && _firstTouch >= 0 && _firstTouch < 6 && !_through)
            {
                res.Outcome = PaOutcome.FieldersChoice;
                res.Mark = "FC " + Chain();
            }
            else
            {
                // After a later error or a throw elsewhere, hit credit is limited to the base the
                // batter held at that moment.
                if (_batterBaseAtError >= 1) bases = Math.Min(bases, _batterBaseAtError);
                if (_batterCap >= 1 && !batter.Scored) bases = Math.Min(bases, _batterCap);
                res.Outcome = HitFor(bases);
                res.InfieldHit = res.Outcome == PaOutcome.Single && _firstTouch >= 0 && _firstTouch < 6 && !_through;
                res.Mark = HitMark(res.Outcome);
            }
        }
        // No RBIs on reaching by error or on a double play that did not involve a caught fly.
        bool dp = res.DoublePlay && !_caughtAir;
        res.Rbi = res.Outcome == PaOutcome.ReachedOnError || dp ? 0 : runs;
    }

    private static PaOutcome HitFor(int bases) => bases switch
    {
        1 => PaOutcome.Single,
        2 => PaOutcome.Double,
        3 => PaOutcome.Triple,
        _ => PaOutcome.HomeRun,
    };

    private static string HitMark(PaOutcome o) => o switch
    {
        PaOutcome.Single => "1B",
        PaOutcome.Double => "2B",
        PaOutcome.Triple => "3B",
        _ => "HR",
    };

    /// <summary>
    /// Builds the fielding chain from the touch list, numbered 1 to 9. No touch gives "RO", one
    /// gives the fielder plus "U", and touches by 5, 3 and 2 give "6-4-3".
    /// </summary>
    private string Chain()
    {
        if (_touchN == 0) return "RO";
        if (_touchN == 1) return (_touch[0] + 1) + "U";
        var sb = new StringBuilder();
        for (int i = 0; i < _touchN; i++)
        {
            if (i > 0) sb.Append('-');
            sb.Append(_touch[i] + 1);
        }
        return sb.ToString();
    }

    // ---------------- consultas para la UI ----------------

    public FieldRunner? FocusRunner()
    {
        FieldRunner? best = null;
        for (int i = 3; i >= 0; i--)
        {
            var r = R[i];
            if (r != null && r.Alive && r.Moving)
            {
                if (best == null || r.S > best.S) best = r;
            }
        }
        if (best != null) return best;
        var batter = R[0];
        return batter != null && batter.Alive ? batter : null;
    }

    /// <summary>
    /// Bit b marks base b as selectable. Defense may pick any base while the ball is batted or
    /// held. Offense adds each runner's next base when it is open, and return targets are added.
    /// </summary>
    public int ChoosableMask()
    {
        int mask = 0;
        if (UserDefense && (Ball == BallState.Held || Ball == BallState.Batted)) mask = 0b11110;
        if (UserOffense && !CuadroClosed)
        {
            for (int i = 0; i <= 3; i++)
            {
                var r = R[i];
                if (r != null && r.Alive)
                {
                    int b = Math.Min(4, NextStop(r) + 1);
                    if (Clear(r, b)) mask |= 1 << b;
                }
            }
        }
        return mask | ReturnMask();
    }

    /// <summary>
    /// Bit per base a runner could be sent back to.
    /// </summary>
    public int ReturnMask()
    {
        if (!UserOffense || Done) return 0;
        int mask = 0;
        for (int i = 0; i <= 3; i++)
        {
            var r = R[i];
            if (r != null && CanGoBack(r)) mask |= 1 << r.OnBase;
        }
        return mask;
    }

    /// <summary>
    /// Composes the Spanish play-by-play line from the result, then appends a sacrifice fly note,
    /// the first outfield assist and the run count except on home runs.
    /// </summary>
    public string Describe(string batter)
    {
        var res = Result;
        string where = res.Where;
        string text;
        switch (res.Outcome)
        {
            case PaOutcome.HomeRun:
                text = $"¡{batter}: jonrón {where}{(res.HrFeet > 0 ? $" ({res.HrFeet} pies)" : "")}!";
                break;
            case PaOutcome.Triple:
                text = batter + ": triple " + where + ".";
                break;
            case PaOutcome.Double:
                text = res.GroundRuleDouble ? batter + ": doble por regla " + where + "." : batter + ": doble " + where + ".";
                break;
            case PaOutcome.Single:
                text = res.InfieldHit ? batter + ": sencillo al cuadro " + where + "." : batter + ": sencillo " + where + ".";
                break;
            case PaOutcome.GroundOut:
                text = !res.DoublePlay
                    ? $"{batter}: rolata {where} ({res.Mark})."
                    : $"{batter}: rolata {where}, doble play ({res.Mark}).";
                break;
            case PaOutcome.FlyOut:
                text = $"{batter}: elevado {where} ({res.Mark}).";
                break;
            case PaOutcome.LineOut:
                text = $"{batter}: línea {where}, atrapada ({res.Mark}).";
                break;
            case PaOutcome.PopOut:
                text = batter + ": elevado al cuadro (" + res.Mark + ").";
                break;
            case PaOutcome.ReachedOnError:
                text = batter + ": llega por error (" + res.Mark + ").";
                break;
            case PaOutcome.FieldersChoice:
                text = batter + ": llega por selección del fildeador (" + res.Mark + ").";
                break;
            default:
                text = batter + ": en juego.";
                break;
        }
        if (res.SacFly) text = text.TrimEnd('.') + ", fly de sacrificio.";
        if (res.OutfieldAssists.Count > 0) text = text + " Asistencia del " + Pos(res.OutfieldAssists[0].From) + ".";
        int runs = res.ScoredOrder.Count;
        if (runs > 0 && res.Outcome != PaOutcome.HomeRun)
            text += $" {runs} carrera{(runs > 1 ? "s" : "")}.";
        return text;
    }

    public static string Pos(int i) => i switch
    {
        0 => "lanzador",
        1 => "receptor",
        2 => "inicialista",
        3 => "intermedista",
        4 => "antesalista",
        5 => "torpedero",
        6 => "jardinero izquierdo",
        7 => "jardinero central",
        _ => "jardinero derecho",
    };

    // ---------------- defensa manual ----------------

    private void ResetManual()
    {
        _man = false;
        _manInit = false;
        _ctl = -1;
        _moveDir = 0;
        _ctlDir = 0;
        _onBag = 0;
        _switchMask = 0;
        _manIdx = -1;
        _manT0 = -1;
        _dirLatch = 0;
        _steered = false;
        _possGather = -1;
        _bufKey = -1;
        _bufAt = -1;
        ControlledVersion++;
    }

    /// <summary>
    /// Handles a throw key in manual mode. The controlled holder queues a different throw if one is
    /// already scheduled or he is walking to a bag. He does nothing within 1.3 m of the bag, walks
    /// when within ManualStepBag, and otherwise decides now. During a throw a different key is
    /// queued for the receiver. While batted, the key is buffered with its time.
    /// </summary>
    private void ManualThrowKey(int b)
    {
        if (Ball == BallState.Held && Holder >= 0 && Holder == _ctl)
        {
            var f = F[Holder];
            if (_releaseAt >= 0)
            {
                if (!SameThrow(b, _releaseBase)) _pendingThrow = b;
                return;
            }
            if (_stepBase > 0)
            {
                if (b != _stepBase) _pendingThrow = b;
                return;
            }
            if (b <= 4)
            {
                double d = f.P.Dist(FieldGeometry.Bases[b]);
                if (d < 1.3) return;
                if (d < FieldTuning.ManualStepBag)
                {
                    _stepBase = b;
                    f.Goal = FieldGeometry.Bases[b];
                    f.Role = FieldRole.Hold;
                    _gatherAt = -1;
                    return;
                }
            }
            _pendingThrow = b;
            Decide(Holder);
        }
        else if (Ball == BallState.Thrown && _thRecv >= 0 && !SameThrow(b, _thBase == 0 ? -10 : _thBase)) _pendingThrow = b;
        else if (Ball == BallState.Batted)
        {
            _bufKey = b;
            _bufAt = T;
        }
    }

    /// <summary>
    /// The cutoff key matches any scheduled throw to a fielder.
    /// </summary>
    private static bool SameThrow(int b, int releaseBase) => b == PendCutoff ? releaseBase <= -10 : b == releaseBase;

    /// <summary>
    /// Manual release never comes sooner than ManualRelease from now, nor before the transfer time
    /// measured from possession.
    /// </summary>
    private double ManualReleaseAt(Fielder f, double pivot) =>
        Math.Max(T + FieldTuning.ManualRelease, _possGather + Math.Max(0, f.TransferTime - 0.12) * pivot);

    /// <summary>
    /// The direction held at handover is ignored until the input changes, so a stick held for the
    /// last fielder does not drive the new one.
    /// </summary>
    private void LatchDirection() => _dirLatch = _moveDir;

    /// <summary>
    /// Runs once per play and fixes manual mode. Control starts with the chaser, or with the
    /// fielder nearest the pickup spot.
    /// </summary>
    private void EnsureManual()
    {
        if (_manInit) return;
        _manInit = true;
        _man = ManualDefense && UserDefense && !Remote && !Done;
        if (!_man) return;
        int first = InitialCtl();
        ManualAfterPlan();
        if (_ctl < 0 && first >= 0) SetCtl(first, false);
        ControlledVersion++;
    }

    private int InitialCtl()
    {
        if (_chaser >= 0) return _chaser;
        if (_s == null) return -1;
        return NearestTo(PickupSpot(), 0);
    }

    private int NearestTo(V2 spot, int skipMask)
    {
        int best = -1;
        double bd = 1e18;
        for (int i = 0; i < 9; i++)
        {
            if (((skipMask >> i) & 1) != 0) continue;
            double d = F[i].P.Dist(spot);
            if (d < bd)
            {
                bd = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Where the ball will be fielded: the bounce spot of a fly still in the air, otherwise the
    /// trajectory 0.6 s ahead, or a throw's landing point.
    /// </summary>
    private V2 PickupSpot()
    {
        switch (Ball)
        {
            case BallState.Batted:
                int i = BallIdx;
                if (_kind != BallKind.Grounder && _bounceIdx >= 0 && i < _bounceIdx) return new V2(_tx[_bounceIdx], _ty[_bounceIdx]);
                int j = Math.Min(_tn - 1, i + (int)(0.6 / Dt));
                return new V2(_tx[j], _ty[j]);
            case BallState.Thrown:
                return _thTo;
        }
        return new V2(BX, BY);
    }

    /// <summary>
    /// Lets the user keep the chase: if his fielder can reach the ball within ManualKeepChase of
    /// Plan's pick, the pick gets back his saved role and goal and the controlled fielder becomes
    /// chaser. Dives are never auto-planned and backups are released.
    /// </summary>
    private void ManualAfterPlan()
    {
        if (_ctl >= 0 && _chaser >= 0 && _chaser != _ctl && Ball == BallState.Batted && StillChasing(_chaser, out int idx))
        {
            var c = F[_chaser];
            if (c.Role == FieldRole.Chase)
            {
                c.Role = _planRole[_chaser];
                c.Goal = _planGoal[_chaser];
            }
            _chaser = _ctl;
            _chaseIdx = idx;
        }
        _chaseDive = false;
        _lungeAt = -1;
        if (_backup >= 0)
        {
            var bk = F[_backup];
            if (bk.Role == FieldRole.Backup)
            {
                bk.Role = FieldRole.Idle;
                bk.Goal = bk.P;
            }
            _backup = -1;
        }
        if (_chaser >= 0) SetCtl(_chaser, false);
    }

    private void KeepRoles()
    {
        for (int i = 0; i < 9; i++)
        {
            _planRole[i] = F[i].Role;
            _planGoal[i] = F[i].Goal;
        }
    }

    /// <summary>
    /// True when the controlled fielder can reach the ball, and no later than ManualKeepChase after
    /// the other fielder's earliest catch or dive. idx is the controlled fielder's intercept
    /// sample.
    /// </summary>
    private bool StillChasing(int pick, out int idx)
    {
        idx = -1;
        var me = F[_ctl];
        if (me.Role == FieldRole.Down && T < me.ReadyAt) return false;
        int end = _hrIdx >= 0 ? _hrIdx : _grdIdx >= 0 ? _grdIdx : _tn;
        int mine = Intercept(me, BallIdx, end, out double myWhen, out _, out _).Idx;
        if (mine < 0) return false;
        var (j, dj) = Intercept(F[pick], BallIdx, end, out double when, out double diveWhen, out _);
        double theirs = Math.Min(j >= 0 ? when : 1e9, dj >= 0 ? diveWhen : 1e9);
        idx = mine;
        return myWhen <= theirs + FieldTuning.ManualKeepChase;
    }

    /// <summary>
    /// Replays a throw key pressed during the batted phase, if possession by the controlled fielder
    /// came within ManualBuffer seconds of the press.
    /// </summary>
    private void ManualBuffered()
    {
        if (_bufKey < 0) return;
        int key = _bufKey;
        _bufKey = -1;
        if (T - _bufAt <= FieldTuning.ManualBuffer + 1e-9 && Ball == BallState.Held && Holder == _ctl) ManualThrowKey(key);
    }

    private void ManualReplan()
    {
        if (_lungeAt >= 0 || Ball != BallState.Batted) return;
        Plan();
    }

    /// <summary>
    /// The previous fielder drops a chase, returns to any cover spot, and otherwise stops where he
    /// is, though an unsteered cutoff man keeps his goal. The new fielder may move no later than
    /// ManualReaction into the play. Handovers other than switches restart the switch cycle.
    /// </summary>
    private void SetCtl(int i, bool bySwitch)
    {
        if (!bySwitch) _switchMask = 0;
        if (i < 0 || i == _ctl) return;
        if (_ctl >= 0)
        {
            var old = F[_ctl];
            if (old.Role == FieldRole.Chase) old.Role = FieldRole.Idle;
            if (old.Role == FieldRole.Cover && old.CoverBase > 0) Cover(old, old.CoverBase);
            else if (old.Role != FieldRole.Cutoff || _steered) old.Goal = old.P;
        }
        var f = F[i];
        if (T < f.ReadyAt && f.Role != FieldRole.Down) f.ReadyAt = Math.Max(T, FieldTuning.ManualReaction);
        _ctl = i;
        _ctlDir = 0;
        _steered = false;
        ControlledVersion++;
    }

    /// <summary>
    /// Directions 1 to 8 are moves, and 0 or any out-of-range value means stand still. Any change
    /// of direction clears the latch.
    /// </summary>
    public void SetMoveDir(int dir8)
    {
        _moveDir = dir8 >= 0 && dir8 <= 8 ? dir8 : 0;
        if (_moveDir != _dirLatch) _dirLatch = 0;
    }

    private int ActiveDir => _dirLatch != 0 && _moveDir == _dirLatch ? 0 : _moveDir;

    /// <summary>
    /// Each press moves control to the nearest fielder to the pickup spot not yet chosen in this
    /// cycle. When none is left, the cycle restarts excluding only the current fielder. Switching
    /// is refused while the controlled fielder holds the ball or is mid-dive.
    /// </summary>
    public void CmdSwitch()
    {
        if (Done || Remote) return;
        EnsureManual();
        if (!_man) return;
        if (Ball == BallState.Held && Holder >= 0 && Holder == _ctl) return;
        if (_lungeAt >= 0 && _chaser == _ctl) return;
        var spot = PickupSpot();
        if (_switchMask == 0 && _ctl >= 0) _switchMask = 1 << _ctl;
        int next = NearestTo(spot, _switchMask);
        if (next < 0)
        {
            _switchMask = _ctl >= 0 ? 1 << _ctl : 0;
            next = NearestTo(spot, _switchMask);
        }
        if (next < 0) return;
        _switchMask |= 1 << next;
        SetCtl(next, true);
    }

    /// <summary>
    /// Lets a caller preview the AI's throw choice for the current holder, with carry set when it
    /// would walk.
    /// </summary>
    public int AiThrowChoice(out bool carry)
    {
        carry = false;
        if (Remote || Ball != BallState.Held || Holder < 0) return -1;
        BestPlay(F[Holder], out int b, out carry);
        return b;
    }

    /// <summary>
    /// Preview of where and how soon a fielder can first reach the batted ball.
    /// </summary>
    public bool TryIntercept(int fielder, out V2 spot, out double when)
    {
        spot = default;
        when = 1e9;
        if (Remote || Ball != BallState.Batted || fielder < 0 || fielder > 8) return false;
        int end = _hrIdx >= 0 ? _hrIdx : _grdIdx >= 0 ? _grdIdx : _tn;
        int i = Intercept(F[fielder], BallIdx, end, out when, out _, out _).Idx;
        if (i < 0) return false;
        spot = new V2(_tx[i], _ty[i]);
        return true;
    }

    /// <summary>
    /// Moves the controlled fielder from input. It returns false, leaving AI movement in charge,
    /// when he is receiving a throw or walking to a bag with no input. A holder waiting to release
    /// is frozen. A turn sharper than about 45 degrees scales speed by (dot+1)/2, so 90 degrees
    /// halves it and a reversal stops him. His goal is set a second ahead.
    /// </summary>
    private bool StepControlled(Fielder f)
    {
        if (Ball == BallState.Thrown && _thRecv == f.Pos) return false;
        int dir = ActiveDir;
        if (Holder == f.Pos && Ball == BallState.Held)
        {
            if (_releaseAt >= 0)
            {
                f.V = 0;
                return true;
            }
            if (_stepBase > 0)
            {
                if (dir == 0) return false;
                _stepBase = -1;
            }
        }
        if (T < f.ReadyAt)
        {
            f.V = 0;
            return true;
        }
        if (f.Role == FieldRole.Down) f.Role = FieldRole.Idle;
        if (dir == 0)
        {
            f.V = 0;
            f.Goal = f.P;
            _ctlDir = 0;
            return true;
        }
        _steered = true;
        var u = FieldInput.Dir8Unit(dir);
        if (_ctlDir != 0 && _ctlDir != dir)
        {
            var prev = FieldInput.Dir8Unit(_ctlDir);
            double dot = u.X * prev.X + u.Y * prev.Y;
            if (dot < 0.7) f.V *= Math.Max(0, (dot + 1) / 2);
        }
        _ctlDir = dir;
        f.V = Math.Min(f.Speed, f.V + f.Speed / 0.9 * Dt);
        f.P = ClampToField(f.P + u * (f.V * Dt));
        f.Goal = f.P + u * f.Speed;
        return true;
    }

    /// <summary>
    /// Keeps a steered fielder in play: no more than 12 m behind home, within ManualFoulWidth
    /// outside either 45-degree foul line (projected back along the line's normal), and 0.5 m
    /// inside the fence.
    /// </summary>
    private V2 ClampToField(V2 p)
    {
        const double Root2Half = 0.7071067811865476;
        double x = p.X;
        double y = Math.Max(p.Y, -12);
        double outLeft = -(x + y) * Root2Half;
        if (outLeft > FieldTuning.ManualFoulWidth)
        {
            double k = outLeft - FieldTuning.ManualFoulWidth;
            x += k * Root2Half;
            y += k * Root2Half;
        }
        double outRight = (x - y) * Root2Half;
        if (outRight > FieldTuning.ManualFoulWidth)
        {
            double k = outRight - FieldTuning.ManualFoulWidth;
            x -= k * Root2Half;
            y += k * Root2Half;
        }
        double r = Math.Sqrt(x * x + y * y);
        if (y > -5 && r > 1e-6)
        {
            double ang = Math.Clamp(Math.Atan2(x, y) * 180 / Math.PI, -45, 45);
            double limit = _s.Geo.FenceFast(ang) - 0.5;
            if (r > limit)
            {
                x *= limit / r;
                y *= limit / r;
            }
        }
        return new V2(x, y);
    }

    /// <summary>
    /// Manual catching without an automatic chase. Each sample passed since the last step is
    /// checked, and the ball is played if the path between consecutive samples comes within reach
    /// plus slack, so fast balls cannot pass through. Otherwise, when the ball will come within
    /// DiveReach + 1.5 m at 1.8 m or lower within the lunge window, the same dive rules as Plan may
    /// start a dive.
    /// </summary>
    private void StepManualBall(int i)
    {
        if (_ctl < 0) return;
        var f = F[_ctl];
        if (_chaseDive && _chaser == _ctl)
        {
            if (_lungeAt < 0 && i < _chaseIdx) StartLunge(f);
            if (i >= _chaseIdx) Attempt(f);
            return;
        }
        // A new path after an error restarts the scan from the current sample.
        if (_manT0 != _t0)
        {
            _manT0 = _t0;
            _manIdx = i - 1;
        }
        int from = Math.Max(0, Math.Min(_manIdx + 1, i));
        _manIdx = i;
        if (T < f.ReadyAt || f.Role == FieldRole.Down) return;
        for (int k = from; k <= i; k++)
        {
            double z = _tz[k];
            if (z > FieldTuning.JumpHeight) continue;
            double reach = (z <= 0.6 ? FieldTuning.GroundReach : z <= FieldTuning.CatchHeight ? FieldTuning.Reach : 0.6) + FieldTuning.ManualReachSlack;
            int prev = Math.Max(0, k - 1);
            if (SegDist(f.P, _tx[prev], _ty[prev], _tx[k], _ty[k]) > reach) continue;
            var ball = new V2(_tx[i], _ty[i]);
            bool air = _bounceIdx < 0 || i < _bounceIdx;
            double hard = _s.Ball.ExitVelo > 44 && i * Dt < 1.2 ? 1.7 : 1;
            _chaser = _ctl;
            _chaseIdx = i;
            _chaseDive = false;
            FieldBall(f, i, ball, air, hard);
            return;
        }
        int look = Math.Min(_tn, i + (int)(FieldTuning.DiveLunge / Dt) + 2);
        bool near = false;
        double nearR = FieldTuning.DiveReach + 1.5;
        for (int k = i; k < look; k++)
        {
            if (_tz[k] > 1.8) continue;
            double dx = f.P.X - _tx[k];
            double dy = f.P.Y - _ty[k];
            if (dx * dx + dy * dy <= nearR * nearR)
            {
                near = true;
                break;
            }
        }
        if (!near) return;
        int end = _hrIdx >= 0 ? _hrIdx : _grdIdx >= 0 ? _grdIdx : _tn;
        var (j, dj) = Intercept(f, i, end, out double when, out double diveWhen, out bool atRest);
        if (dj < 0) return;
        bool ofDiveBeforeBounce = f.Pos >= 6 && _bounceIdx >= 0 && dj < _bounceIdx && !(j < _bounceIdx);
        if (!(j < 0 || atRest || ofDiveBeforeBounce || when - diveWhen >= FieldTuning.DiveGain)
            || (_bounceIdx >= 0 && dj >= _bounceIdx && _kind != BallKind.Grounder)) return;
        double until = _t0 + dj * Dt - T;
        double dist = f.P.Dist(new V2(_tx[dj], _ty[dj]));
        if (until > FieldTuning.DiveLunge || (dist > FieldTuning.DiveReach && until > FieldTuning.DiveLungeMin)) return;
        _chaser = _ctl;
        _chaseIdx = dj;
        _chaseDive = true;
        StartLunge(f);
        // If StartLunge declined to start, the dive flag is cleared so the fielder is not treated
        // as diving.
        if (_lungeAt < 0) _chaseDive = false;
    }

    /// <summary>
    /// Distance from a point to a segment, projecting onto it and clamping to the ends. A
    /// zero-length segment gives the distance to its start.
    /// </summary>
    private static double SegDist(V2 p, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double len2 = dx * dx + dy * dy;
        double t = len2 < 1e-12 ? 0 : Math.Clamp(((p.X - ax) * dx + (p.Y - ay) * dy) / len2, 0, 1);
        double ex = ax + dx * t - p.X;
        double ey = ay + dy * t - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// While the controlled fielder carries the ball, stepping within CarryBag of a bag counts once
    /// as the ball on that base until he moves 1.3 m away. Any runner within TagReach is tagged out
    /// unless he is within 0.6 m of a bag at or behind the one he holds.
    /// </summary>
    private void CarryCheck(Fielder f)
    {
        if (_stepBase > 0 || _doneAt >= 0 || _hr || _grd || _thirdOut) return;
        if (_onBag > 0 && f.P.Dist(FieldGeometry.Bases[_onBag]) > 1.3) _onBag = 0;
        if (_onBag == 0)
            for (int b = 1; b <= 4; b++)
                if (f.P.Dist(FieldGeometry.Bases[b]) < FieldTuning.CarryBag) { _onBag = b; BallOnBase(b); break; }
        // a runner caught between bases is tagged
        for (int i = 0; i <= 3 && !_thirdOut; i++)
        {
            var rf = R[i];
            if (rf is null || !rf.Alive || rf.Overrun > 0 || rf.Mode == RunMode.Trot || rf.SafeBack) continue;
            int nb = (int)Math.Round(rf.S / L);
            bool onBag = Math.Abs(rf.S - nb * L) < 0.6 && nb <= rf.OnBase;
            if (!onBag && f.P.Dist(rf.Pos) < FieldTuning.TagReach) Out(rf, 0, f.Pos, false);
        }
    }

    /// <summary>
    /// Manual end rules, which replace the normal settle check. A batted ball at rest ends after
    /// three times ManualHoldEnd of stillness. A controlled holder ends the play after
    /// ManualHoldEnd with nothing moving or pending.
    /// </summary>
    private bool CheckManualHold(bool anyMoving)
    {
        if (Ball == BallState.Batted && _tn > 1 && BallIdx >= _tn - 1 && _lungeAt < 0)
        {
            if (anyMoving)
            {
                _quietSince = -1;
                return true;
            }
            if (_quietSince < 0) _quietSince = T;
            else if (T - _quietSince > 3 * FieldTuning.ManualHoldEnd) _doneAt = T + 0.25;
            return true;
        }
        if (!(Ball == BallState.Held && Holder >= 0) || Holder != _ctl) return false;
        bool quiet = !anyMoving && _releaseAt < 0 && _stepBase < 0 && _pendingThrow < 0;
        if (quiet)
        {
            if (_quietSince < 0) _quietSince = T;
            else if (T - _quietSince > FieldTuning.ManualHoldEnd) _doneAt = T + 0.25;
        }
        else _quietSince = -1;
        return true;
    }

    // ---------------- réplica remota ----------------

    public FieldFrame Capture(int fromEvent)
    {
        var pos = new double[18];
        for (int i = 0; i < 9; i++)
        {
            pos[2 * i] = F[i].P.X;
            pos[2 * i + 1] = F[i].P.Y;
        }
        var runners = new RunnerFrame[4];
        for (int i = 0; i < 4; i++)
        {
            var r = R[i];
            if (r != null)
                runners[i] = new RunnerFrame(r.S, r.Overrun, (int)r.Mode, r.OnBase, r.Target, r.Out, r.Scored, r.Locked, r.MustRetouch, r.TaggedUp);
        }
        var events = fromEvent < Events.Count ? Events.GetRange(fromEvent, Events.Count - fromEvent) : new List<FieldEvent>();
        FieldFrameEnd? end = null;
        if (Done)
        {
            var res = Result;
            end = new FieldFrameEnd(res.Outcome, res.InfieldHit, res.DoublePlay, res.TriplePlay, res.SacFly, res.GroundRuleDouble, res.Mark, res.HrFeet, _hr, HrLanding.X, HrLanding.Y);
        }
        var th = LastThrow is ThrowView view ? ThrowFrame.Of(view) : null;
        return new FieldFrame(T, (int)Ball, BX, BY, BZ, Holder, BallVisible, Done, pos, runners, events, end, _hr, HrLanding.X, HrLanding.Y, Result.HrFeet, th,
            FlyLandX, FlyLandY, FlyLandT, ControlledFielder, ReleaseAt, ReleaseTo.X, ReleaseTo.Y, _cuadro);
    }

    /// <summary>
    /// Turns this instance into a replica. Step and RunToEnd do nothing from here on, and state
    /// arrives through ApplyRemote and EndRemote.
    /// </summary>
    public void BeginRemote(Player batter, Player[] bases, Player[] fielders, bool userOffense, bool userDefense)
    {
        Remote = true;
        Done = false;
        T = 0;
        Ball = BallState.Batted;
        Holder = -1;
        _remoteVisible = true;
        _hr = false;
        _remoteThrow = null;
        FlyLandT = -1;
        _remoteCtl = -1;
        ControlledVersion++;
        _remoteRelAt = -1;
        _remoteCuadro = false;
        Events.Clear();
        Result = new FieldResult();
        UserOffense = userOffense;
        UserDefense = userDefense;
        for (int i = 0; i < 9; i++) F[i].Player = i < fielders.Length ? fielders[i] : null;
        for (int i = 0; i < 4; i++) R[i] = null!;
        R[0] = new FieldRunner { Player = batter, Start = 0 };
        for (int b = 1; b <= 3; b++)
        {
            var p = bases[b - 1];
            if (p != null) R[b] = new FieldRunner { Player = p, Start = b, OnBase = b, Target = b, S = b * L };
        }
    }

    /// <summary>
    /// Interpolates continuous values, meaning time, ball, fielders and runner positions, between
    /// frames a and b by u. Discrete state is taken from a, and without b the frame is shown as is.
    /// </summary>
    public void ApplyRemote(FieldFrame a, FieldFrame? b, double u)
    {
        if (!Remote) return;
        u = b == null ? 0 : Math.Clamp(u, 0, 1);
        double Mix(double x, double y) => x + (y - x) * u;

        T = b == null ? a.T : Mix(a.T, b.T);
        Ball = (BallState)a.Ball;
        Holder = a.Holder;
        _remoteVisible = a.Visible;
        _remoteThrow = a.Th?.ToView();
        FlyLandX = a.FlyX;
        FlyLandY = a.FlyY;
        FlyLandT = a.FlyT;
        if (a.Controlled != _remoteCtl)
        {
            _remoteCtl = a.Controlled;
            ControlledVersion++;
        }
        _remoteRelAt = a.RelAt;
        _remoteRelTo = new V2(a.RelX, a.RelY);
        _remoteCuadro = a.Cuadro;
        if (a.Hr)
        {
            _hr = true;
            HrLanding = new V2(a.HrX, a.HrY);
            Result.HrFeet = a.HrFeet;
        }
        BX = b == null ? a.BX : Mix(a.BX, b.BX);
        BY = b == null ? a.BY : Mix(a.BY, b.BY);
        BZ = b == null ? a.BZ : Mix(a.BZ, b.BZ);
        for (int i = 0; i < 9; i++)
            F[i].P = b == null
                ? new V2(a.F[2 * i], a.F[2 * i + 1])
                : new V2(Mix(a.F[2 * i], b.F[2 * i]), Mix(a.F[2 * i + 1], b.F[2 * i + 1]));
        for (int k = 0; k < 4; k++)
        {
            var cur = a.R[k];
            if (cur is null) continue;
            var r = R[k];
            if (r == null) continue;
            var next = b?.R[k] ?? cur;
            r.S = Mix(cur.S, next.S);
            r.Overrun = Mix(cur.Overrun, next.Overrun);
            r.Mode = (RunMode)cur.Mode;
            r.OnBase = cur.OnBase;
            r.Target = cur.Target;
            r.Out = cur.Out;
            r.Scored = cur.Scored;
            r.Locked = cur.Locked;
            r.MustRetouch = cur.MustRetouch;
            r.TaggedUp = cur.TaggedUp;
        }
    }

    /// <summary>
    /// Replicas append events received from the source instance.
    /// </summary>
    public void AddRemoteEvents(FieldFrame f)
    {
        if (Remote) Events.AddRange(f.Events);
    }

    /// <summary>
    /// Ends replica play with the source's final result.
    /// </summary>
    public void EndRemote(FieldFrameEnd e)
    {
        if (!Remote) return;
        Result = new FieldResult
        {
            Outcome = e.Outcome, InfieldHit = e.InfieldHit, DoublePlay = e.DoublePlay, TriplePlay = e.TriplePlay,
            SacFly = e.SacFly, GroundRuleDouble = e.GroundRuleDouble, Mark = e.Mark, HrFeet = e.HrFeet,
        };
        _hr = e.HomeRun;
        HrLanding = new V2(e.HrX, e.HrY);
        Done = true;
    }
}
