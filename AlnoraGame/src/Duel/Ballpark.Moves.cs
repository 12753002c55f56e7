using Godot;
using QualeNix.Models;
using QualeNix.Sim.Field;
using Alnora.Game;
using Alnora.Game.Audio;
using Alnora.Game.Perf;
using System;
using System.Diagnostics;
using Field = QualeNix.Sim.Field;

namespace Alnora.Game.Duel;

/// <summary>The ballpark art, one control: outfield, dirt, bases, ball. Fully anchored, always
/// layout-sized and pixel-centred (the play view and the 1B detail).</summary>
public partial class Ballpark : Control
{
    /// <summary>One move clock: the scripted pose of fielder i at time t, with an optional
    /// facing override. Returns false once the move has ended (and clears it).</summary>
    bool MovePose(FigActor a, Field.FieldPlay fp, int i, float t, out FigPose pose, out float? hd)
    {
        float k = t - a.MoveT0;             // clock seconds since the move began
        hd = null; pose = FigPose.Stand;
        bool charge = fp.Holder == i;
        switch (a.Move)
        {
            case FigMove.Dive:              // reach with a lift, hold the layout, kneel, stand
                hd = a.MoveHd;
                if (k < PlayLead) { var r = FigPose.Mix(FigPose.Ready, FigPose.Layout,
                        FigPose.EaseOutQ(k / PlayLead)); pose = r.WithLift(0.35f * MathF.Sin(MathF.PI * k / PlayLead)); }
                else if (k < 1.1f) pose = FigPose.Layout;
                else if (k < 1.45f) pose = FigPose.Mix(FigPose.Layout, FigPose.Kneel, FigPose.Ease((k - 1.1f) / 0.35f));
                else if (k < 1.8f) pose = FigPose.Mix(FigPose.Kneel, FigPose.Stand, FigPose.Ease((k - 1.45f) / 0.35f));
                else { a.Move = FigMove.None; return false; }
                return true;
            case FigMove.Field:
                if (k < 0.15f) pose = FigPose.Mix(FigPose.Ready, FigPose.Field, k / 0.15f);
                else if (k < 0.45f) pose = FigPose.Field;
                else if (charge && k < 1.4f)   // the holder cocks to throw, then holds the set
                {
                    // The cock blend is clamped so the pose holds at full Cock from 0.45 +
                    // PlayLead until 1.4 s.
                    float x = Mathf.Clamp((k - 0.45f) / PlayLead, 0f, 1f);
                    pose = FigPose.Mix(FigPose.Field, FigPose.Cock, FigPose.Ease(x));
                    // Only outfield slots (6 and up) get the hop while cocking. The lift peaks
                    // halfway through the cock and returns to zero at both ends.
                    if (ParkSlot[i] >= 6) pose = pose.WithLift(0.35f * MathF.Sin(MathF.PI * x));
                }
                else { a.Move = FigMove.None; return false; }
                return true;
            case FigMove.Reach:             // the glove close over ~0.55 s, then hold
                if (k < 0.15f) pose = FigPose.Mix(FigPose.Ready, FigPose.Reach, k / 0.15f);
                else if (k < 0.55f) pose = FigPose.Reach;
                else { a.Move = FigMove.None; return false; }
                return true;
            case FigMove.Throw:
                // The facing override covers only the first 0.6 s. After that the thrower settles
                // to its own heading.
                if (k < 0.6f) hd = a.MoveHd;
                if (k < 0.4f) pose = FigPose.Mix(FigPose.Cock, FigPose.Follow, FigPose.Ease(k / 0.4f));
                else if (k < 0.85f) pose = FigPose.Mix(FigPose.Follow, FigPose.Stand, FigPose.Ease((k - 0.4f) / 0.45f));
                else { a.Move = FigMove.None; return false; }
                return true;
            case FigMove.Receive:           // the ball’s reach window: catch + recovery inside
                // The receive pose lasts exactly 2.5 clock seconds from the move's start, then
                // clears.
                if (k > 2.5f) { a.Move = FigMove.None; return false; }
                hd = a.MoveHd;              // faces the incoming ball
                pose = FigPose.Mix(FigPose.Ready,
                    a.MoveMiss || (a.MoveBase == 1 && a.Role == FigRole.FirstBase) ? FigPose.Stretch : FigPose.Ready,
                    FigPose.Ease(k / 0.25f));
                return true;
            case FigMove.Tag:               // short lunge at the runner, settle to ground
                if (k < 0.12f) pose = FigPose.Mix(FigPose.Ready, FigPose.Tag, k / 0.12f);
                else if (k < 0.6f) pose = FigPose.Tag;
                else { a.Move = FigMove.None; return false; }
                return true;
            default: return false;
        }
    }
    /// <summary>Scripted move tables: consumes stream events in the order they arrive, no
    /// lookahead pass.</summary>
    void FigEvent(Field.FieldPlay fp, Field.FieldEvent e, float t)
    {
        Vector2 ball = new((float)fp.BX, (float)fp.BY);
        switch (e.Kind)
        {
            case FieldEventKind.Dive:
            {
                FigActor fa = Fa(e.Fielder);
                if (fa == null) return;
                bool toCatch = e.At > e.T;
                fa.Move = FigMove.Dive; fa.MoveT0 = t;
                // A dive toward a later catch (At > T) aims at the event's catch point. A dive
                // with no lead time aims at where the ball is now.
                fa.MoveHd = e.At > e.T ? MathF.Atan2((float)e.Y - fa.Pos.Y, (float)e.X - fa.Pos.X)
                                       : MathF.Atan2(ball.Y - fa.Pos.Y, ball.X - fa.Pos.X);
                fa.Run = default;                    // any ground clip ends here
                fa.Unanchor();
                var diveClip = e.Fielder >= 6 ? Anim?.DiveLayout : Anim?.DiveInfield;
                if (diveClip != null && diveClip.HasBall && diveClip.CatchT > 0f)
                    DiveRun(fa, diveClip, toCatch
                        ? new Vector3((float)e.X, (float)e.Y, (float)e.Z) : BallAt(fp, e.T),
                        t, toCatch ? Math.Max(0, (float)(e.At - fp.T) / PlaySpeed) : 0);
                _dust.Puff(fa.Pos, 14, 1.4f, fa.MoveHd);
                return;
            }
            case FieldEventKind.Catch:
            {
                FigActor fa = Fa(e.Fielder);
                // A fly event never overrides a dive that has already been committed.
                if (fa == null || fa.Move == FigMove.Dive) return;   // a committed dive outranks
                // A high ball runs the fly-catch clip; anything else is a ground run.
                bool hr = fp.BZ > 1.6;              // the same trigger as the flight amplitude
                fa.Move = hr ? FigMove.Fly : FigMove.Camp; fa.MoveT0 = t;
                if (!hr) _dust.Puff(fa.Pos, 6, 0.8f, null);
                if (hr)
                {
                    var flyClip = Anim?.FlyCatch;
                    if (flyClip != null)
                    {
                        fa.Run = FigClipRun.Make(flyClip, t, flyClip.CatchT - HbpConverge, PlaySpeed, HbpConverge,
                            float.MaxValue, 1f, -1f, t + 0.5f, false);
                        return;
                    }
                }
                else GroundRun(fa, fp, e.Fielder, t);
                return;
            }
            case FieldEventKind.Fielded:
            {
                FigActor fa = Fa(e.Fielder);
                if (fa == null) return;
                FigMove cm = fa.Move;
                // The `is` pattern binds tighter than `&&`, so this reads as (Fly, Camp or
                // Receive) and started under 0.5 s ago. A fielder who has only just begun chasing
                // or receiving ignores a Cover; after 0.5 s the Cover takes over.
                if (cm is FigMove.Fly or FigMove.Camp or FigMove.Receive && t - fa.MoveT0 < 0.5f) return;
                fa.Move = FigMove.Field; fa.MoveT0 = t;
                GroundRun(fa, fp, e.Fielder, t);
                return;
            }
            case FieldEventKind.Throw:
            {
                FigActor th = Fa(e.Fielder);
                if (th == null) return;
                int b = Math.Clamp(e.Base, 0, 4);
                Vector2 dab = W(Field.FieldGeometry.Bases[b]);
                // A pivot arrival already chained its own ReleaseT; re-anchoring here
                // would restart the clip and erase the release.
                bool pivotRun = ReferenceEquals(_pivotA, th) && t - _pivotAt < 0.4f
                    && th.Run.Clip == Anim?.DpPivot && th.Run.Clip != null && b == 1;
                // A thrower already inside a live throw clip keeps it.
                bool preRelease = _preBy == e.Fielder && th.Move == FigMove.Throw && th.Run.Clip != null &&
                    !th.Run.Over(t);
                // The pending pre-release and pivot claims are used up by this Throw, whichever
                // branch runs.
                _preBy = -1; _preRel = -1;
                if (!pivotRun && !preRelease)
                {
                    th.Move = FigMove.Throw; th.MoveT0 = t;
                    th.MoveHd = MathF.Atan2(dab.Y - th.Pos.Y, dab.X - th.Pos.X);
                }
                _pivotA = null;
                // Bit b marks that a throw went to base b, for bases 1–4. The clamp on b above
                // keeps the shift inside 0–4.
                if (b >= 1) _throwMask |= 1 << b;
                if (pivotRun) PivotThrow(th, t);        // the arrival already anchored this clip
                else if (!preRelease) ThrowRun(th, t, th.SimPos.DistanceTo(dab));
                // Base 0 is home. The throw animation has already been set up, but no receive pose
                // is scripted for home.
                if (b == 0) return;  // home is never a figure recipient
                Vector2 land = e.X != 0 || e.Y != 0 ? new Vector2((float)e.X, (float)e.Y) : dab;
                Field.ThrowMiss miss = fp.LastThrow?.Kind ?? Field.ThrowMiss.Clean;
                // Name the receiver, with the nearest-to-base scan (within 5 m) as the fallback.
                FigActor recv = fp.LastThrow is { Receiver: >= 0 and < 9 } lt && lt.Receiver != e.Fielder
                    ? _fA[ParkSlot[lt.Receiver]] : null;
                float best = 5f;
                if (recv == null)
                    for (int g = 0; g < 9; g++)
                    {
                        if (g == e.Fielder) continue;
                        FigActor ga = _fA[ParkSlot[g]];
                        float d = ga.Pos.DistanceTo(dab);
                        if (d < best) { best = d; recv = ga; }
                    }
                // Only an idle fielder, or one already receiving, takes the throw. A fielder
                // mid-dive, mid-throw or mid-tag keeps that move, and no receive starts.
                if (recv is not { Move: FigMove.None or FigMove.Receive }) return;
                recv.Move = FigMove.Receive; recv.MoveT0 = t; recv.MoveBase = b;
                recv.MoveHd = MathF.Atan2(th.Pos.Y - recv.Pos.Y, th.Pos.X - recv.Pos.X);
                // Any miss reads off-line at the fielder: face the landing spot instead.
                recv.MoveMiss = miss != Field.ThrowMiss.Clean;
                if (recv.MoveMiss)
                {
                    recv.Run = default;
                    recv.MoveHd = MathF.Atan2(land.Y - recv.Pos.Y, land.X - recv.Pos.X);
                    return;
                }
                FigAnimClip recvClip = Anim?.ReceiveThrow;
                if (recvClip == null || (b == 1 && recv.Role == FigRole.FirstBase)) return;
                // Arm values of 10 or below, or a thrower index outside 0–8, fall back to 30. This
                // keeps the division above from using a tiny or unset arm.
                double arm = e.Fielder >= 0 && e.Fielder < 9 && fp.F[e.Fielder].Arm > 10 ? fp.F[e.Fielder].Arm : 30;
                // Dividing by PlaySpeed turns sim seconds into clock seconds, like every other
                // clip time here.
                float transit = t + (float)(th.Pos.DistanceTo(land) / arm) / PlaySpeed; // the pegger's ARM, not the runner's speed
                // Start the receive clip so its CatchT frame lands when the ball arrives. Example:
                // a 30 m peg with arm 30 at PlaySpeed 1 gives a transit of t+1.0; with CatchT 0.4
                // the clip starts at t+0.6.
                float recvStart = transit - recvClip.CatchT / PlaySpeed;
                float recvSkip = 0f;
                // If the clip's catch lead is longer than the transit, it starts now, skipped
                // ahead in clip time. Example: transit t+1.0 with CatchT 1.5 gives recvStart
                // t-0.5, so 0.5 clip seconds are skipped.
                if (recvStart < t) { recvSkip = (t - recvStart) * PlaySpeed; recvStart = t; }
                recv.Run = FigClipRun.Make(recvClip, recvStart, recvSkip, PlaySpeed, 0.12f,
                    float.MaxValue, 1f, -1f,
                    transit + 0.5f / PlaySpeed, false);
                recv.Run.Hd = recv.MoveHd;
                return;
            }
            case FieldEventKind.Out:
            case FieldEventKind.Safe:
                break;
            default:
                return;
        }
        // Out and Safe share the stand-down / tag / pivot handling below.
        for (int i = 0; i < 9; i++)           // a superseded receiver stands the pose down
        {
            FigActor ra = _fA[i];
            // Any fielder still holding a receive pose on the tagged or resulting base drops it.
            // This stops a stale stretch from lingering after the play at that base resolves.
            if (ra.Move == FigMove.Receive && ra.MoveBase == e.Base) ra.Move = FigMove.None;
        }
        if (e.Kind == FieldEventKind.Out && !e.Force && e.Base > 0)
        {
            FigActor f = Fa(e.Fielder);            // the tagger
            if (f != null) { f.Move = FigMove.Tag; f.MoveT0 = t; f.Run = default; f.Unanchor(); }
        }
        // This parses as Out and Force and (Base is 2 or 3). Only a force out at second or third
        // can start a pivot.
        bool pivot = e.Kind == FieldEventKind.Out && e.Force && e.Base is 2 or 3;
        if (pivot && e.Fielder is >= 2 and <= 5)
        {
            FigActor pv = Fa(e.Fielder);
            Field.FieldRunner out0 = fp.R[0];
            if (pv != null &&
                Anim?.DpPivot is { HasBag: true, CatchT: > 0, ReleaseT: > 0 } pivClip &&
                out0 is { Out: false, Scored: false })
                PivotRun(pv, pivClip, e.Base, t);
        }
    }
    bool MarkLive(float now) => _markT0 >= 0f && now - _markT0 < ContactMarkDur;
    public void ShowContactMark(Vector3 worldPos, float quality, bool homeRun = false)
    {
        _markAt = worldPos; _markQ = Mathf.Clamp(quality, 0f, 1f); _markT0 = Now;
        ContactSound(quality, homeRun);
        Wake();
    }
    /// <summary>Every contact-sound call goes through this one source.</summary>
    public void ContactSound(float quality, bool homeRun = false)
    {
        GameSounds.Crack(quality >= ReplayHomeK, homeRun);
    }

    /// <summary>The fielding geometry for external overlays; null before the
    /// layout pass builds it.</summary>
    public Field.FieldGeometry FieldGeo => _geo?.Field;

    void PaintContactMark(Layer l)
    {
        float now = Now;
        // Once the mark expires it is disarmed, so later frames skip it without recomputing.
        if (!MarkLive(now)) { _markT0 = -1f; return; }
        // Example: halfway through ContactMarkDur, x is 1.5. The rays then reach 1.525× length and
        // the ink is at 58% alpha.
        float x = (now - _markT0) / ContactMarkDur * 3f;        // 0 → 3 over ContactMarkDur
        bool hrd = _markQ >= ReplayHomeK;
        var c = ToS(new Vector2(_markAt.X, _markAt.Y)) - new Vector2(0f, _markAt.Z * _camZ * 0.9f);
        // The 7–16 px clamp keeps the mark legible at any zoom. Weaker contact draws at 62% of the
        // size.
        float half = Mathf.Clamp(0.42f * _camZ, 7f, 16f) * (hrd ? 1f : 0.62f);  // readability floor
        float expand = 1f + x * 0.35f;
        var ink = new Color(FigPainter.Ink, 1f - x * 0.28f);
        // Every ray for solid contact, every other ray (four) for chipped contact.
        // Capsule widths keep a floor so thin strokes survive low-resolution output.
        for (int n = hrd ? Ballpark.MarkAng.Length : 4, side = 0; side < n; side++)
        {
            // Weak contact uses angle indices 0, 2, 4 and 6, so MarkAng and MarkLen need at least
            // 7 entries.
            int m = hrd ? side : side * 2;
            var u = new Vector2(MathF.Cos(Ballpark.MarkAng[m]), MathF.Sin(Ballpark.MarkAng[m]));
            float Ry = half * (0.45f + 0.25f * x);                  // beside-the-ball start
            float Rz = half * Ballpark.MarkLen[m] * expand * 1.25f;
            _batch.Capsule(c + u * Ry, c + u * Rz,
                Math.Max(0.8f, half * 0.13f * (1f - x * 0.25f)), 0.35f, ink);
        }
        // The centre ring is dropped for the last third of the mark, before its radii shrink
        // toward zero.
        if (x < 2.0f)
            _batch.Ellipse(c, half * (0.32f - x * 0.10f), half * (0.26f - x * 0.08f), 0.4f, ink);
        _batch.Flush(l.GetCanvasItem());
    }
    Vector2 JointScr(FigActor a, int j) { Vector3 p = a.WorldOf(a.J[j], FigS); return ToS(new Vector2(p.X, p.Y)) - new Vector2(0f, p.Z * _camZ * 0.9f); }
    bool BallInHand => _bThrower >= 0 && _bRelAt < 0f && _fp?.Ball == Field.BallState.Thrown;
    static int ThrowHand(FigActor a) => a.Mirror ? 9 : 10;
    static int GloveHand(FigActor a) => a.Mirror ? 10 : 9;
    /// <summary>The drawn ball position: carried into the holder's glove, held in the thrower's
    /// hand until the clip's release, then eased back onto the sim path. Null once the ball has
    /// settled in the glove.</summary>
    Vector2? PlayBallAt(Field.FieldPlay fp, float t, float now, Vector2 sim)
    {
        EnsureFigures();
        int h = fp.Ball == Field.BallState.Held ? fp.Holder : -1;
        if (h is >= 0 and < 9)
        {
            FigActor a = _fA[ParkSlot[h]];
            if (h != _bHolder) { _bHolder = h; _bHeldAt = now; _bFrom = _bLast; _bThrower = -1; }
            // A figure with no kit has no hand joints, so the ball is drawn straight on the sim
            // path.
            if (a.Kit == null) return _bLast = sim;
            float ek = now - _bHeldAt;
            // After 0.14 s the ball is drawn as part of the glove, so no separate ball is
            // returned. The carry into the glove completes at 0.08 s.
            if (ek >= 0.14f) return null;
            Vector2 sc = JointScr(a, GloveHand(a));   // glove hand
            return _bLast = _bFrom.Lerp(sc, FigPose.Ease(Math.Min(1f, ek / 0.08f)));
        }
        // The ball leaving a holder while in flight hands that fielder over as the thrower, with
        // no release recorded yet. Any state other than in flight clears both.
        if (fp.Ball == Field.BallState.Thrown && _bHolder >= 0) { _bThrower = _bHolder; _bHolder = -1; _bRelAt = -1f; }
        else if (fp.Ball != Field.BallState.Thrown) { _bHolder = -1; _bThrower = -1; }
        if (_bThrower is >= 0 and < 9 && fp.Ball == Field.BallState.Thrown)
        {
            FigActor a = _fA[ParkSlot[_bThrower]];
            if (a.Kit != null)
            {
                if (_bRelAt < 0f)
                {
                    var clip = a.Run.Clip;
                    bool hold = clip is { ReleaseT: > 0f } && !a.Run.Over(t) &&
                        a.Run.T(t) < clip.ReleaseT;
                    Vector2 sc = JointScr(a, ThrowHand(a));   // throw hand
                    // The ball stays in the hand until the clip passes ReleaseT. A clip with no
                    // release, or one that is already over, lets the ball go on the first frame.
                    if (hold) return _bLast = sc;   // still cocked: ball rides the hand
                    // The hand-to-path gap is captured once at release and then faded out.
                    _bRelAt = now; _bRelOff = sc - sim;
                    if (QaThrowLog) GD.Print($"QA tiro: la bola sale de la mano +{(now - _preSeenAt) * 1000f:0} ms");
                }
                // Over 0.15 s the offset shrinks from the full gap to zero, so the ball never
                // jumps at release.
                float rk = 1f - FigPose.Ease(Math.Min(1f, (now - _bRelAt) / 0.15f));
                return _bLast = sim + _bRelOff * rk;
            }
        }
        return _bLast = sim;
    }
    /// <summary>The pitch's display start: for the first 0.15 s the drawn ball blends from the
    /// pitcher's release hand onto the mapped flight path; otherwise the flight is returned
    /// unchanged.</summary>
    public Vector3 PitchFromHand(Vector3 flight, Vector3 start, float t, float relAt)
    {
        // The blend applies only within the first 0.15 s of the pitch. Negative t, a missing
        // release frame or an unkitted pitcher return the flight unchanged.
        if ((t >= 0.15f || t < 0f) || (_pitchClip ?? Anim?.Pitch) is not { ReleaseT: > 0f } clip ||
            _fA[0].Kit == null) return flight;
        // The hand position is sampled once per release time and reused on every later frame of
        // the same pitch.
        if (_pitchHandRel != relAt)
        {
            var a = _fA[0];
            clip.Sample(clip.ReleaseT, _pitchBuf, a.Mirror, out _);
            // Throw hand — the FacingScreenDown rotation (yaw -90°): screen = local.
            Vector3 hj = _pitchBuf[a.Mirror ? 9 : 10];
            float ya = -MathF.PI / 2; float ca = MathF.Cos(ya), sa = MathF.Sin(ya);
            float s = FigS;
            Vector3 hw = new Vector3(a.Pos.X + s * (hj.X * ca - hj.Y * sa),
                a.Pos.Y + s * (hj.X * sa + hj.Y * ca), a.Z0 + s * hj.Z);
            // Height is folded into screen y with the same 0.9 factor JointScr uses for screen
            // lift.
            _pitchHandG = new Vector2(hw.X, hw.Y + hw.Z * 0.9f);
            _pitchHandRel = relAt;
        }
        // The hand-to-start gap eases to zero, so the drawn ball lands on the mapped path at 0.15
        // s.
        Vector2 G = HomeLens.MapPitch(flight.X, flight.Y, PitchEndX)
            + (_pitchHandG - HomeLens.MapPitch(start.X, start.Y, PitchEndX)) * (1f - FigPose.Ease(t / 0.15f));
        // This undoes the lens x scaling so the caller can map the point again without doubling
        // it.
        return new Vector3(G.X - PitchEndX * (HomeLens.Kx(G.Y) - 1f), G.Y, 0);   // inverse lens, x unscaled
    }
    // --possession-style N — QA probe; 0 is off, missing or unreadable values give 5.
    static int ParsePossession()
    {
        var a = OS.GetCmdlineUserArgs();
        int k = Array.IndexOf(a, "--possession-style");
        // Examples: "--possession-style 2" gives 2, "9" clamps to 5, and a missing or non-numeric
        // value gives 5.
        return k >= 0 && k + 1 < a.Length && int.TryParse(a[k + 1], out int v) ? Math.Clamp(v, 0, 5) : 5;
    }
    /// <summary>The animated holder’s figure, or null while the ball is bare: a glove holder
    /// counts once the ball has settled in the glove, a thrower until release.</summary>
    FigActor Holder()
    {
        // The marker drops 0.2 s before a finished play's end time, so it fades with the scene
        // rather than after it.
        if (_fp == null || (_fp.Done && _endAt >= 0f && Now - _t0 > _endAt - 0.2f)) return null;
        if (_fp.Ball == Field.BallState.Held && _fp.Holder is >= 0 and <= 8)
        {
            FigActor a = _fA[ParkSlot[_fp.Holder]];
            // The 0.08 s wait matches the end of the glove carry, so the marker appears once the
            // ball is visually in the glove.
            return a.Kit != null && _bHolder == _fp.Holder && Now - _bHeldAt >= 0.08f ? a : null;
        }
        if (_fp.Ball == Field.BallState.Thrown && _bThrower is >= 0 and <= 8 && _bRelAt < 0f)
        {
            FigActor a = _fA[ParkSlot[_bThrower]];
            return a.Kit != null ? a : null;
        }
        return null;
    }
    /// <summary>The marked holder's position in Ballpark-local coordinates — the possession
    /// mark's anchor.</summary>
    public Vector2? HolderScreen()
    {
        var a = _mark.On;
        return a == null ? null : _cam.ToS(a.Pos.X, a.Pos.Y);
    }
    /// <summary>Time since the mark last changed holder (seconds); -1 while no one is marked.</summary>
    public float MarkAge => _mark.On != null ? Now - _markIn : -1f;
    /// <summary>QA seam: a synthetic redraw through the normal paint path.</summary>
    public void QaRedraw() => RedrawDyn();
    (Vector2 head, float r) MarkAt(FigActor a)
    {
        Vector2 h = JointScr(a, 2); float S = _cam.S * _cam.Z;
        float r = Math.Clamp(S * 0.24f, 6, 14f);
        return (new Vector2(h.X, h.Y - S * 0.24f - 3f), r);
    }
    // Possession marker over the holder's head, fading between holders.
    void PaintPossession(CanvasItem l)
    {
        if (PossessionStyle == 0 || _fp == null) { _mark.Clear(); return; }
        float t = Now;
        FigActor h = Holder();
        if (h != _mark.On)
        {
            _mark.Set(h, t);
            _markIn = t;
            if (h != null) _markTeam = _def != null ? TeamKit(_def) : null;
        }
        if (!_mark.Live(t)) return;
        Color hat = _markTeam?.Line ?? DuelArt.Cream;
        (Vector2 head, float r) pp = default, po = default;
        if (_mark.On is { } pa) pp = MarkAt(pa);
        if (_mark.Off is { } oa) po = MarkAt(oa);
        _mark.Draw(_batch, t, pp.head, pp.r != 0 ? pp.r : 6f, hat, po.head, po.r != 0 ? po.r : 6f, hat);
        _batch.Flush(l.GetCanvasItem());
    }
    /// <summary>Casts a shadow for every mostly-opaque figure request, offset by the sun;
    /// skipped at full night.</summary>
    void PaintShadows(Painter2D n)
    {
        long st = Stopwatch.GetTimestamp();
        EnsureFigures();
        // At 0.999 night or above, shadows are skipped entirely.
        if (!_ready || _night >= 0.999f) return;
        Vector2 off = _sunNow / 10f;
        for (int i = 0; i < _frN; i++)
        {
            ref var rq = ref _fr[i];        // alpha>0.5 = figure body
            if (rq.Alpha <= 0.5f) continue;
            _figP.Shadow(_batch, rq.A, _cam, off, Colors.White);
        }
        _batch.Flush(n.GetCanvasItem());
        if (PerfProbe.Active) PerfProbe.Cost("fig.shadow", Stopwatch.GetElapsedTime(st).TotalMilliseconds);
    }
    /// <summary>Shadow composite: every live shadow in one draw over the cached texture, folded
    /// into one multiplier (0.3·(1−night)).</summary>
    void PaintShadowComp(Painter2D n)
    {
        EnsureFigures();
        if (!_ready || _night >= 0.999f || _shSize.X <= 2) return;
        bool parked = false;
        // The loop stops at the first body-opaque figure. One is enough to justify the composite
        // draw.
        for (int i = 0; i < _frN && !parked; i++) parked = _fr[i].Alpha > 0.5f;
        if (!parked) return;
        float kk = 0.3f * (1f - _night);
        var mul = FigPainter.Ink;
        n.DrawTextureRect(_shadowTex, new Rect2(0f, 0f,
            _shSize.X / _shK, _shSize.Y / _shK), false,
            new Color(mul.R * kk, mul.G * kk, mul.B * kk, kk));
    }
    /// <summary>Draws the figures that are still fading (alpha below one), in depth order.</summary>
    void PaintFading(Painter2D n)
    {
        EnsureFigures();
        if (!_ready) { WarmGroup(n); return; }
        _figP.Cull = FigCull;
        for (int i = 0; i < _frN; i++)
        {
            ref var rq = ref _fr[_frOrd[i]];
            if (rq.Alpha < 0.999f) _figP.Draw(n, _batch, rq.A, _cam);
        }
        _figP.Cull = default;
        _batch.Flush(n.GetCanvasItem());
    }
    // Depth = the art’s own rule now: back to front.
    void PaintFigures(Layer l)
    {
        long st = Stopwatch.GetTimestamp();
        EnsureFigures();
        var co = l.GetCanvasItem();
        if (_fp != null && _oA[0].Kit != null)
        {
            // Loose bat: tumbles from where it left the batter to its rest spot beside the plate.
            float bk = Mathf.Clamp((Now - _t0 - ContactMarkDur) / 0.32f, 0f, 1f);
            Vector2 end = new Vector2(_batL ? 2.3f : -2.3f, -1.3f);
            Vector2 tip = _batFrom.Lerp(end, bk);
            float h = FigPose.Lerp(_batFromH, 0.05f, bk) + 0.5f * _cam.S * MathF.Sin(MathF.PI * bk);
            float ang = -2.6f + 9f * (1f - bk);     // 9 rad over 0.32 s
            _figP.LooseBat(_batch, _cam, tip, h, ang);
        }
        _figP.Cull = FigCull;
        for (int i = 0; i < _frN; i++)      // queue order, sorted
        {
            ref var rq = ref _fr[_frOrd[i]];
            if (rq.Alpha >= 0.999f) _figP.Draw(l, _batch, rq.A, _cam);
        }
        _figP.Cull = default;
        // World dust above the figures.
        _dust.Draw(_batch, _toS, _camZ);
        _batch.Flush(co);
        if (PerfProbe.Active)
            PerfProbe.Cost("fig.draw", Stopwatch.GetElapsedTime(st).TotalMilliseconds);
    }
    void LayoutTags()
    {
        // Greedy overlap assignment in queue order: non-Below tags first, Below tags second,
        // each avoiding the obstacles, the control's edges and the tags already placed.
        _nameN = 0;
        int no = 0;
        if (_fp == null && _duelFrame)
        {
            // The batter standing at the plate is an obstacle for the tags.
            float half = HomeLens.StickHalf + 0.45f;
            float ny = HomeLens.H.Y - HomeLens.M * HomeLens.H.Y - 0.3f;
            var mn = ToS(new Vector2(-half, 1.1f));
            var mx = ToS(new Vector2(half, ny));
            _tagObst[no++] = new Rect2(mn, mx - mn);
        }
        if (_fp != null && ChoiceMask != 0 && !_fp.Done)
        {
            for (int bb = 1; bb <= 4; bb++)
                if ((ChoiceMask & (1 << bb)) != 0)
                {
                    var cp = ToS(W(Field.FieldGeometry.Bases[bb]));
                    var slab = bb switch { 1 => cp + new Vector2(BallGrowCap, 0), 2 => cp + new Vector2(0, -32), 3 => cp + new Vector2(-32, 0), _ => cp + new Vector2(0, DuelBottomPx) };
                    // Each 26×26 obstacle matches the drawn choice rect centred on its slab.
                    _tagObst[no++] = new Rect2(slab - new Vector2(13, 13), new Vector2(26, 26));  // the drawn rect
                }
        }
        var bounds = new Rect2(Vector2.Zero, Size);
        for (int pass = 0; pass < 2; pass++)
            for (int k = _frN - 1; k >= 0; k--)
            {
                int ri = _frOrd[k];
                ref var rq = ref _fr[ri];
                // Pass 0 places tags above or beside their figures, and pass 1 places Below tags.
                // This lets Below tags route around the rest. Figures with no label are skipped.
                if (rq.Label.Length == 0 || (rq.At == LabelAt.Below) != (pass == 1)) continue;
                int chosen = -1; float bestW = float.MaxValue; Rect2 bb = default;
                int prefer = rq.A.TagSlot;
                // z = -1 tries the slot this figure used last frame first, which keeps tags from
                // hopping. The loop later skips that slot so it is not scored twice.
                for (int z = -1; z < 7; z++)
                {
                    int j = z < 0 ? prefer : z; if (z >= 0 && j == prefer) continue;
                    var cand = TagBox(ref rq, j);
                    var vis = bounds.Intersection(cand);
                    // Any part of a candidate box off the control counts as overlap, the same as
                    // an obstacle.
                    float w = cand.Size.X * cand.Size.Y - vis.Size.X * vis.Size.Y;
                    for (int i = 0; i < no; i++) { var o = _tagObst[i].Intersection(cand); w += o.Size.X * o.Size.Y; }
                    // Placed tags are grown by 1.5, so neighbouring tags keep a gap rather
                    // than merely not touching.
                    for (int i = 0; i < _nameN; i++) { var o = _tagBox[i].Grow(1.5f).Intersection(cand); w += o.Size.X * o.Size.Y; }
                    if (w < bestW) { bestW = w; chosen = j; bb = cand; }
                    // A candidate with no overlap at all ends the search early.
                    if (w <= 0f) break;
                }
                rq.A.TagSlot = chosen;
                _tagBox[_nameN] = bb; _tagReq[_nameN] = ri; _tagSlot[_nameN] = chosen; _nameN++;
            }
    }
}
