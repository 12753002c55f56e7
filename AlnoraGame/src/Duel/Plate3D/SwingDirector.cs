/*
 * Drives a batter's swing animation and the pitched ball from one action phase φ. Pitch fits a
 * straight-line ball path with gravity on Z, then places the loading ramp so the ideal press lands
 * the sweet spot on the ball. Press (or Take) leaves the Pitched state. Press calls Plan, which
 * fits a stride-then-whip phase curve reaching the contact phase as the ball arrives, and Result
 * may replan it before contact. Eval is called each frame: it reads the current state and sets the
 * clip time, IK offsets and ball position, mirroring X for a lefty through M. Reset returns
 * everything to Idle.
 */
using System;
using Godot;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// 挥棒导演: 由动作相位 φ 驱动击球动画片段、球棒样条与球的轨迹.
/// 装载 (Hold 之前) → 迈步 → 挥棒 (Whip 起) → 敲击 (Contact) → 跟随 → 回位.
/// </summary>
public sealed class SwingDirector
{
    /// <summary>
    /// Bat samples its table at φ·Fps, so phase is measured in 60 fps frames of the clip.
    /// </summary>
    public const float Fps = 60f;

    /// <summary>
    /// Phase the load ramp in LoadPhase eases up to and holds at while waiting for the press.
    /// </summary>
    public const float Hold = 0.53333336f;

    /// <summary>
    /// Phase where the stride ends and the constant-rate whip segment of LaunchPhase begins.
    /// </summary>
    public const float Whip = 0.73333335f;

    /// <summary>
    /// Nominal contact phase; Plan shifts it by up to two frames for spray and never lets it fall
    /// within one frame of the whip start.
    /// </summary>
    public const float Contact = 0.8333333f;

    // Phase > 1.4: end of the baseball clip
    public const float ClipEnd = 1.4f;

    public const float ReturnAt = 1.55f;

    public const float ReturnLen = 0.5833333f;

    public const float BatLen = 0.86f;

    public const float Sweet = 0.7f;

    public const float GripMid = 0.1f;

    public const float WeakEnd = 0.83f;

    public const float WeakHandle = 0.42f;

    public const float Touch = 0.07f;

    public const float StrideRate = 1f;

    public const float WhipRate = 1.3f;

    /// <summary>
    /// Seconds subtracted from the sweet spot's crossing time to give IdealPress.
    /// </summary>
    public const float Lead = 0.27692303f;

    public const float LoadTime = 0.8f;

    public const float LoadEarly = 0.05f;

    public const float Kick = 1f;

    /// <summary>
    /// Subtracted from every press time before planning.
    /// </summary>
    public const float PressLag = 0.004166667f;

    public const float StrideMin = 0.3f;

    public const float StrideMax = 2.5f;

    public const float WhipMin = 1.05f;

    public const float WhipMax = 1.6f;

    public const float BallWarp = 0.2f;

    public const float HandShare = 0.4f;

    public const float TiltMax = 0.55f;

    public const float IkIn = 0.15f;

    public const float IkOut = 0.22f;

    public const float MissGap = 0.17f;

    public const float ExitClock = 1.4f;

    public const float TakeBack = 0.35f;

    public const float BallGone = 0.1f;

    public const float PlaneY = 0.3f;

    public const float NaturalZ = 0.72f;

    public const float PitchT = 0.1f;

    private const float FollowK = 0.12f;

    private const float DipK = 0.035f;

    private const float Dip = 0.3f;

    private const int T0 = 36;

    private const int TN = 25;

    private static readonly Vector3 Grav = new Vector3(0f, 0f, -9.81f);

    /// <summary>
    /// 25 rows of six floats: Bat reads the first three of a row as the knob position and the last
    /// three as the tip position.
    /// </summary>
    private static readonly float[] Tab =
    {
        -0.6661f, -0.3552f, 1.0754f, -1.2846f, -0.3279f, 1.4021f,
        -0.6348f, -0.3258f, 1.0556f, -1.27f, -0.3773f, 1.3451f,
        -0.5912f, -0.2906f, 1.0341f, -1.2322f, -0.4281f, 1.2795f,
        -0.5349f, -0.2457f, 1.0117f, -1.1694f, -0.4767f, 1.1961f,
        -0.4652f, -0.1835f, 0.99f, -1.0768f, -0.5107f, 1.0843f,
        -0.3864f, -0.0921f, 0.9744f, -0.9409f, -0.5194f, 0.9674f,
        -0.3361f, -0.0043f, 0.966f, -0.7946f, -0.5266f, 0.8823f,
        -0.3056f, 0.0906f, 0.9632f, -0.646f, -0.5049f, 0.8236f,
        -0.2996f, 0.1854f, 0.9637f, -0.519f, -0.4519f, 0.7747f,
        -0.3164f, 0.2733f, 0.9643f, -0.3907f, -0.3847f, 0.7371f,
        -0.3665f, 0.3104f, 0.9615f, -0.2586f, -0.3274f, 0.6939f,
        -0.4058f, 0.3745f, 0.9752f, -0.1209f, -0.1836f, 0.6632f,
        -0.4608f, 0.4253f, 0.9916f, -0.0135f, -0.0009f, 0.6624f,
        -0.5118f, 0.4545f, 0.9961f, 0.0607f, 0.2058f, 0.6792f,
        -0.56f, 0.4671f, 0.9806f, 0.0866f, 0.4195f, 0.7166f,
        -0.6f, 0.4616f, 0.9504f, 0.0481f, 0.6476f, 0.7624f,
        -0.6052f, 0.4485f, 0.9186f, -0.0348f, 0.8363f, 0.7992f,
        -0.57f, 0.4464f, 0.8978f, -0.1208f, 0.9816f, 0.8562f,
        -0.5173f, 0.459f, 0.8968f, -0.2234f, 1.0936f, 0.9258f,
        -0.4688f, 0.5026f, 0.9245f, -0.3577f, 1.187f, 1.0207f,
        -0.4357f, 0.5586f, 0.9598f, -0.4964f, 1.241f, 1.1036f,
        -0.4225f, 0.6217f, 0.9976f, -0.6451f, 1.2593f, 1.1818f,
        -0.4269f, 0.6782f, 1.0341f, -0.7942f, 1.2371f, 1.241f,
        -0.443f, 0.7285f, 1.0707f, -0.9309f, 1.1813f, 1.2875f,
        -0.4679f, 0.7708f, 1.1095f, -1.0455f, 1.0997f, 1.3294f,
    };

    private enum St : byte
    {
        Idle = 0,
        Pitched = 1,
        Launch = 2,
        Take = 3,
    }

    /// <summary>
    /// Idle → Pitched (Pitch) → Launch (Press, via Plan) or Take (Take); only Reset returns to
    /// Idle.
    /// </summary>
    private St _st;
    private bool _lefty;
    private float _tRel;
    private float _T;
    private Vector3 _R;
    private Vector3 _V;
    /// <summary>
    /// Start of the load ramp, set by Pitch so the ramp completes LoadEarly seconds before
    /// IdealPress.
    /// </summary>
    private float _tLoad;
    private bool _hasResult;
    private SwingKind _kind;
    private float _ev;
    private float _la;
    private float _spray;
    private float _t0;
    private float _phi0;
    private float _rIn;
    private float _Ds;
    private float _r0;
    private float _r1;
    /// <summary>
    /// Correction added to the stride rate curve so its integral over _Ds equals the stride phase
    /// exactly.
    /// </summary>
    private float _A;
    private float _rw;
    private float _tw;
    private float _phiw;
    private float _tc;
    private float _phic;
    /// <summary>
    /// Ball-clock offset that Plan could not remove by choosing swing timing; Eval blends it into
    /// the ball's time up to contact.
    /// </summary>
    private float _delta;
    private float _dip;
    private float _tilt;
    private float _sBat;
    /// <summary>
    /// Phase, rate and time of the last evaluated launch frame, used by Result to replan from where
    /// the swing currently is.
    /// </summary>
    private float _lastPhi;
    private float _lastRate;
    private float _pt;
    private float _pphi;
    private float _prate;
    private Vector3 _shift;
    private Vector3 _C;
    private Vector3 _vExit;
    private bool _contact;
    private float _tt;
    private float _phit;

    /// <summary>
    /// −1 means no launch frame has been evaluated since the last plan.
    /// </summary>
    private float _last = -1f;

    public float Clip { get; private set; }

    /// <summary>当前动作相位 φ</summary>
    public float Phase { get; private set; }

    /// <summary>回位片段内的时间, 不在回位时为 -1</summary>
    public float Ret { get; private set; } = -1f;

    /// <summary>理想的按键时刻, 未投球时为 -1</summary>
    public float IdealPress { get; private set; } = -1f;

    public float IkWeight { get; private set; }

    public Vector3 IkShift { get; private set; }

    public float IkTilt { get; private set; }

    public bool BallVisible { get; private set; }

    public Vector3 BallPos { get; private set; }

    /// <summary>
    /// −1 unless a swing is in progress.
    /// </summary>
    public float ContactTime => _st == St.Launch ? _tc : -1f;

    public Vector3 ContactPoint => M(_C);

    public bool Contacts => _st == St.Launch && _contact;

    /// <summary>该帧刚好落在敲击时刻上</summary>
    public bool ContactFrame { get; private set; }

    public float BatPoint => _sBat;

    /// <summary>
    /// Ball speed times the timing gap left after clamping and warping, i.e. roughly how far the
    /// ball is off the planned contact point.
    /// </summary>
    public float PlanError { get; private set; }

    public bool Swinging => _st == St.Launch;

    public void Reset()
    {
        _st = St.Idle;
        _hasResult = false;
        _last = -1f;
        IdealPress = -1f;
    }

    public void Pitch(float tRelease, float flight, Vector3 release, Vector3 plate, bool lefty)
    {
        _lefty = lefty;
        _R = M(release);
        _T = Math.Max(0.1f, flight);
        // Solves R + V·T + ½·g·T² = plate for the release velocity, so BallAt(T) lands exactly on
        // the plate point.
        _V = (M(plate) - _R) / _T - 0.5f * Grav * _T;

        _tRel = tRelease;

        // SAtY of the sweet spot's Y at the contact phase gives the ball time when it reaches the
        // bat; adding the release time and subtracting Lead yields the press moment.
        float pTarget = _tRel + SAtY(Bat(Contact, Sweet, out _, out _).Y) - Lead;
        IdealPress = pTarget;
        _tLoad = pTarget - LoadEarly - LoadTime;
        _hasResult = false;
        _last = -1f;
        _st = St.Pitched;
    }

    public void Press(float t)
    {
        if (_st != St.Pitched)
        {
            return;
        }

        // Phase and rate are taken from the load ramp at the lagged press time and become the
        // launch's starting conditions.
        _pt = t - PressLag;
        _pphi = LoadPhase(_pt, out _prate);
        _last = -1f;
        Plan(_pt, _pphi, _prate);
    }

    public void Result(SwingKind kind, float exitVelo, float launchDeg, float sprayDeg)
    {
        _hasResult = true;
        _kind = kind;
        _ev = exitVelo;
        _la = launchDeg;
        _spray = sprayDeg;

        if (_st != St.Launch)
        {
            return;
        }

        // If no launch frame has run yet, replans from the press; if the swing has not reached
        // contact, replans from the last frame so phase stays continuous; after contact the result
        // only affects nothing already planned.
        if (_last < 0f)
        {
            Plan(_pt, _pphi, _prate);
        }
        else if (_last < _tc)
        {
            Plan(_last, _lastPhi, _lastRate);
        }
    }

    public void Take(float t)
    {
        if (_st != St.Pitched)
        {
            return;
        }

        _phit = LoadPhase(t, out _);
        _tt = t;
        _st = St.Take;
    }

    public void Eval(float t, float dt)
    {
        ContactFrame = false;

        IkWeight = 0f;
        IkShift = Vector3.Zero;
        IkTilt = 0f;
        Ret = -1f;

        float trel = t - _tRel;
        float phi = 0f;

        switch (_st)
        {
            case St.Idle:
                Clip = 0f;
                Phase = 0f;
                BallVisible = false;
                return;

            case St.Pitched:
                phi = LoadPhase(t, out _);
                break;

            case St.Take:
            {
                // Take eases the held load phase back to zero over TakeBack seconds with a
                // smoothstep.
                float k = Math.Clamp((t - _tt) / TakeBack, 0f, 1f);
                phi = _phit * (1f - k * k * (3f - 2f * k));
                break;
            }

            case St.Launch:
            {
                float f = t;

                // Snaps a frame within half a step of contact onto the exact contact time so one
                // frame shows the contact pose and raises ContactFrame.
                if (Math.Abs(t - _tc) <= 0.5f * dt)
                {
                    f = _tc;
                    ContactFrame = true;
                }

                phi = LaunchPhase(f, out float rate);
                _last = f;
                _lastPhi = phi;
                _lastRate = rate;

                float w = IkWeightAt(f);
                IkWeight = w;
                IkShift = M(_shift * w);
                IkTilt = _tilt * w;
                // Before contact the ball's clock gains a smoothly growing share of _delta,
                // reaching all of it at contact, so the warp has no jump.
                trel = f - _tRel + (f >= _tc ? _delta : _delta * Smooth((f - _t0) / Math.Max(0.0001f, _tc - _t0)));

                if (_contact && f >= _tc)
                {
                    // Exit flight runs ExitClock times faster than real time; below height 0.037
                    // the depth under that level is reflected and scaled by HandShare, giving a
                    // damped bounce.
                    float age = (f - _tc) * ExitClock;
                    Vector3 p = _C + _vExit * age + 0.5f * Grav * age * age;

                    if (p.Z < 0.037f)
                    {
                        p.Z = 0.037f + (0.037f - p.Z) * HandShare;
                    }

                    Pose(phi);
                    BallVisible = age < 1.6800001f;
                    BallPos = M(p);
                    return;
                }

                break;
            }
        }

        Pose(phi);
        BallVisible = trel >= 0f && trel <= _T + 0.1f;
        BallPos = BallVisible ? M(BallAt(trel)) : Vector3.Zero;
    }

    private void Plan(float t0, float phi0, float rIn)
    {
        _st = St.Launch;

        bool hit = _hasResult;
        // Without a known result the swing is planned as contact; only a known Miss plans a whiff.
        _contact = !hit || _kind != SwingKind.Miss;

        float spray = hit && _contact ? (_lefty ? _spray : -_spray) : 0f;
        // Spray/26 is clamped to −1.5…1.75 and scaled to 1/30 phase; e.g. spray 13 gives 0.5·1/30,
        // shifting contact one 60 fps frame later.
        _phic = _contact
            ? Contact + Math.Clamp(spray / 26f, -1.5f, 1.75f) * (1f / 30f)
            : Contact;

        _phic = Math.Max(_phic, Math.Max(phi0, Whip) + 1f / Fps);

        float ballZ = BallAt(_T).Z;
        float ballX = BallAt(_T).X;

        _sBat = Sweet;

        float z;

        if (!_contact)
        {
            // A low ball (below NaturalZ) gives −MissGap, which raises the target and so sends the
            // bat over it; a high ball sends it under.
            z = ballZ < NaturalZ ? -MissGap : MissGap;
        }
        else if (hit && _kind == SwingKind.Weak)
        {
            _sBat = ballX < -0.08f ? WeakHandle : WeakEnd;
            z = _la > 35f ? 0.03f : _la < 2f ? -0.03f : 0f;
        }
        else
        {
            // Launch angle nudges the bat vertically: e.g. 55° gives +0.012, 15° gives 0, clamped
            // at ±0.012.
            z = hit ? Math.Clamp((_la - 15f) / 40f, -1f, 1f) * 0.012f : 0f;
        }

        Vector3 q = Bat(_phic, _sBat, out Vector3 r0, out Vector3 d0);
        // Central difference of the bat point's motion, with its component along the bat removed,
        // gives the swing direction across the bat; the ball is placed Touch ahead along it.
        Vector3 d1 = Bat(_phic + 0.5f / Fps, _sBat, out _, out _) - Bat(_phic - 0.5f / Fps, _sBat, out _, out _);
        d1 -= d0 * d1.Dot(d0);
        Vector3 normal = d1.LengthSquared() > 0.00000001f ? d1.Normalized() : Vector3.Zero;
        Vector3 ballOffset = _contact ? normal * Touch : Vector3.Zero;

        // Because Y motion is linear, pk is the ball time at which the ball reaches the contact
        // point's Y; _C is where the ball is then.
        float pk = SAtY(q.Y + ballOffset.Y);
        _C = BallAt(pk);
        var target = _C - ballOffset - new Vector3(0f, 0f, z) - q;

        Vector3 knobP = r0 + d0 * GripMid;
        Vector3 axis = q - knobP;
        float halfLength = axis.Length();
        // Angles of the knob-to-contact axis below horizontal, before and after adding 60% of the
        // vertical correction; their clamped difference becomes the IK tilt.
        float liftFull = MathF.Asin(Math.Clamp(-axis.Z / halfLength, -1f, 1f));
        float liftHit = MathF.Asin(Math.Clamp(-(axis.Z + 0.6f * target.Z) / halfLength, -1f, 1f));
        _tilt = Math.Clamp(liftHit - liftFull, -TiltMax, TiltMax);

        // Vertical and horizontal displacement the tilt already produces at the contact point; the
        // IK shift covers only what remains of the target.
        float drop = -halfLength * (MathF.Sin(liftFull + _tilt) - MathF.Sin(liftFull));
        float reach = halfLength * (MathF.Cos(liftFull + _tilt) - MathF.Cos(liftFull));
        Vector3 flat = new Vector3(axis.X, axis.Y, 0f);
        float flatLength = flat.Length();
        flat = flatLength > 0.00001f ? flat / flatLength : Vector3.Zero;
        _shift = target - new Vector3(0f, 0f, drop) - flat * reach;

        float stride = Math.Max(0f, Whip - phi0);
        float whip = _phic - Math.Max(phi0, Whip);
        // Seconds the swing has until the ball reaches pk, measured from the start time t0.
        float elapsed = _tRel + pk - t0;
        float natural = stride / StrideRate + whip / WhipRate;
        float residual = 0f;
        float hitTime;

        if (!_contact)
        {
            hitTime = natural;
            PlanError = 0f;
        }
        else
        {
            // Fastest and slowest feasible swing durations from the rate limits; e.g. elapsed 0.5
            // with a maximum of 0.4 gives hitTime 0.4, warp limit 0.08, residual 0.08 and
            // PlanError 0.02·|V|.
            float minimumHit = stride / StrideMax + whip / WhipMax;
            float maximumHit = stride / StrideMin + whip / WhipMin;
            hitTime = Math.Clamp(elapsed, minimumHit, maximumHit);
            float appliedWarp = BallWarp * hitTime;
            residual = Math.Clamp(elapsed - hitTime, -appliedWarp, appliedWarp);
            PlanError = Math.Abs(elapsed - hitTime - residual) * _V.Length();
        }

        float l1 = WhipRate;
        // Stride time is what remains after the whip at its nominal rate, clamped to the stride
        // rate limits; the whip rate is then recomputed to fill hitTime exactly.
        _Ds = stride > 0f ? hitTime - whip / l1 : 0f;

        if (stride > 0f)
        {
            float whipMin = stride / StrideMax;
            float whipMax = stride / StrideMin;

            if (_Ds < whipMin)
            {
                _Ds = whipMin;
            }
            else if (_Ds > whipMax)
            {
                _Ds = whipMax;
            }

            if (hitTime - _Ds > 0.0001f)
            {
                l1 = whip / (hitTime - _Ds);
            }
        }
        else
        {
            l1 = whip / Math.Max(0.0001f, hitTime);
        }

        // The stride starts at least at Kick and ends at the whip rate so the rate is continuous
        // into the whip; the sum of both ends is capped at five times the mean stride rate.
        float rA = Math.Max(rIn, Kick);
        float rB = l1;
        float rRms = _Ds > 0f ? stride / _Ds : l1;

        if (_Ds > 0f)
        {
            float maxTotal = 5f * rRms;

            if (rA + rB > maxTotal)
            {
                rA = Math.Max(0.05f, Math.Min(rA, maxTotal - rB));

                if (rA + rB > maxTotal)
                {
                    rB = Math.Max(0.05f, maxTotal - rA);
                }
            }
        }

        _t0 = t0;
        _phi0 = phi0;
        _rIn = rIn;
        _r0 = rA;
        _r1 = rB;
        _A = rRms - 0.5f * (rA + rB);
        _rw = l1;
        _tw = t0 + _Ds;
        _phiw = phi0 + stride;
        _tc = _tw + whip / l1;
        _delta = residual;
        // Post-contact rate dip scales with the whip rate; a whiff gets none.
        _dip = _contact ? Dip * l1 : 0f;

        if (_contact && hit)
        {
            float launch = Mathf.DegToRad(_la);
            float dir = Mathf.DegToRad(_lefty ? -_spray : _spray);
            // Exit velocity from launch angle above horizontal and spray angle off the +Y axis,
            // with spray sign flipped for a lefty.
            _vExit = _ev * new Vector3(
                MathF.Sin(dir) * MathF.Cos(launch),
                MathF.Cos(dir) * MathF.Cos(launch),
                MathF.Sin(launch));
            return;
        }

        // Fixed exit velocity used when contact is planned before any result is known.
        _vExit = new Vector3(0f, 30f, 6f);
    }

    private float LaunchPhase(float t, out float rate)
    {
        if (t <= _t0)
        {
            rate = _r0;
            return _phi0;
        }

        // Stride segment: linear rate blend plus a 6u(1−u) bump of area _A; the phase is its
        // integral, so it reaches _phiw exactly at _tw.
        if (t < _tw && _Ds > 0f)
        {
            float u = (t - _t0) / _Ds;
            rate = _r0 + (_r1 - _r0) * u + _A * 6f * u * (1f - u);
            return _phi0 + _Ds * (_r0 * u + (_r1 - _r0) * u * u * 0.5f + _A * (3f * u * u - 2f * u * u * u));
        }

        if (t < _tc)
        {
            rate = _rw;
            return _phiw + _rw * (t - _tw);
        }

        // After contact the rate decays from the whip rate toward 1 (time constant FollowK) minus
        // a short dip (DipK); the returned phase is the closed-form integral of that rate.
        float after = t - _tc;
        float follow = MathF.Exp(-after / FollowK);
        float dip = MathF.Exp(-after / DipK);
        rate = 1f + (_rw - 1f) * follow - _dip * dip;
        return _phic + after + (_rw - 1f) * FollowK * (1f - follow) - _dip * DipK * (1f - dip);
    }

    private float LoadPhase(float t, out float rate)
    {
        float u = Math.Clamp((t - _tLoad) / LoadTime, 0f, 1f);
        // Rate is the time derivative of the smoothstep phase: 6·Hold·u(1−u)/LoadTime.
        rate = 3.2000003f * u * (1f - u) / LoadTime;
        return Hold * u * u * (3f - 2f * u);
    }

    private float IkWeightAt(float t)
    {
        // Ramp-in ends exactly at contact and lasts at most 80% of the launch; IK then fades out
        // over IkOut.
        float ramp = Math.Min(IkIn, 0.8f * (_tc - _t0));

        if (t <= _tc)
        {
            return ramp <= 0f ? 1f : Smooth((t - (_tc - ramp)) / ramp);
        }

        return 1f - Smooth((t - _tc) / IkOut);
    }

    private void Pose(float phi)
    {
        Phase = phi;

        // Below ReturnAt the clip follows φ but holds at ClipEnd; for ReturnLen after ReturnAt the
        // return clip plays; beyond that both are at rest.
        if (phi < ReturnAt)
        {
            Clip = Math.Min(phi, ClipEnd);
            Ret = -1f;
            return;
        }

        if (phi - ReturnAt < ReturnLen)
        {
            Clip = 0f;
            Ret = phi - ReturnAt;
            return;
        }

        Clip = 0f;
        Ret = -1f;
    }

    private Vector3 M(Vector3 v)
    {
        return _lefty ? new Vector3(-v.X, v.Y, v.Z) : v;
    }

    private Vector3 BallAt(float s)
    {
        return _R + _V * s + 0.5f * Grav * s * s;
    }

    private float SAtY(float y)
    {
        // Ball Y is linear in time since gravity is only on Z; a near-zero Y velocity falls back
        // to the flight time.
        return Math.Abs(_V.Y) < 0.0001f ? _T : (y - _R.Y) / _V.Y;
    }

    public static Vector3 Bat(float phi, float s, out Vector3 knob, out Vector3 dir)
    {
        // Maps the phase to a fractional table row, clamped so i1 stays within 0…23 and phases
        // past the table hold the last interval.
        float h = Math.Clamp(phi * Fps - T0, 0f, 23.999f);
        int i1 = (int)h;
        float u = h - i1;
        int i0 = Math.Max(0, i1 - 1);
        int i2 = Math.Min(TN - 1, i1 + 1);
        int i3 = Math.Min(TN - 1, i1 + 2);

        knob = Cr(Row(i0, 0), Row(i1, 0), Row(i2, 0), Row(i3, 0), u);
        Vector3 tip = Cr(Row(i0, 3), Row(i1, 3), Row(i2, 3), Row(i3, 3), u);
        dir = (tip - knob).Normalized();
        // Point s along the bat from the knob, in the unmirrored frame.
        return knob + dir * s;
    }

    private static Vector3 Row(int i, int o)
    {
        return new Vector3(Tab[i * 6 + o], Tab[i * 6 + o + 1], Tab[i * 6 + o + 2]);
    }

    private static Vector3 Cr(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        // Catmull-Rom interpolation between p1 and p2, with end rows repeated at the table edges.
        return 0.5f * (2f * p1
                       + (p2 - p0) * u
                       + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u * u
                       + (3f * p1 - p0 - 3f * p2 + p3) * u * u * u);
    }

    /// <summary>
    /// Smoothstep with its input clamped to 0…1, so it returns 0 or 1 outside that range.
    /// </summary>
    private static float Smooth(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }
}
