/*
 * Poses every fielder and base runner each frame from the field simulation, choosing between
 * animation clips, scripted motions such as throws, dives and slides, and blended procedural
 * poses. PlayFigures is the per-frame entry point: it records batted-ball samples, lets PreThrow
 * start a throw clip timed to the simulated release, and then walks the nine fielders and four
 * runners in turn. The helpers below build the clip runs (FigClipRun.Make) and anchors for throws,
 * dives, slides and pivots, and store their state on the actor so that later frames play it back.
 * Fields such as _preBy, _pivotA, _slid and _turnB carry decisions across frames so that each
 * event starts only once.
 */
using System;
using System.Runtime.CompilerServices;
using Godot;
using QualeNix.Sim.Field;

namespace Alnora.Game.Duel;

public partial class Ballpark
{
    private void PlayFigures(FieldPlay fp, float t, float dt, bool snap, FigTeam defT, FigTeam offT)
    {
        Vector2 bp = BallXY(fp);
        // Keeps the two latest batted-ball samples for BallAt, and shifts them only when the
        // simulation time has moved past the newest one, so a repeated frame doesn't record a
        // zero-length gap.
        if (fp.Ball == BallState.Batted && fp.T > _bk0T) { _bk1 = _bk0; _bk1T = _bk0T; _bk0 = new Vector3((float)fp.BX, (float)fp.BY, (float)fp.BZ); _bk0T = fp.T; }
        PreThrow(fp, t);
        for (int k = 0; k < 9; k++)
        {
            // ParkSlot maps the simulation's fielder index k to the actor slot; the slot-specific
            // poses below use the slot, while fp.F and fp.Holder use k.
            int slot = ParkSlot[k];
            var f = _fA[slot];
            if (f.Kit == null) continue;
            f.Mirror = f.Kit.ThrowsL;
            f.Track(W(fp.F[k].P), dt);
            // Settling runs only when no clip is playing; figures moving faster than 1.5 settle
            // with 2.5, and slower ones with 0.
            if (f.Run.Clip == null || f.Run.Over(t)) f.SettleOff(dt, f.Spd > 1.5f ? 2.5f : 0f);
            float? hd = null;
            // Fielders idle in the Ready pose for the first 2.5 s of the play and in Stand after
            // that.
            FigPose fpose = t < 2.5f ? FigPose.Ready : FigPose.Stand;
            if (f.Run.Clip != null && !f.Run.Over(t))
            {
                // A NaN heading on the clip run means the clip sets no heading of its own.
                float? clipHd = !float.IsNaN(f.Run.Hd) ? f.Run.Hd : null;
                // DiveTurn spreads the turn toward the clip heading over the time left until
                // Run.Until, and it is skipped on snapping frames.
                if (f.Move == FigMove.Dive && clipHd is { } ch && t < f.Run.Until && !snap) DiveTurn(f, ch, t, dt);
                f.PoseClip(f.Run.Clip, f.Run.T(t), f.Run.Fade, dt, clipHd, bp, snap);
                Req(f, 1f, f.Kit.Name, LabelAt.Below, defT);
                continue;
            }
            // Once a clip has ended, its run and anchor are cleared, and only the clip-driven
            // moves go back to None; any other move, such as Throw, stays for MovePose to handle.
            if (f.Run.Clip != null) { f.Run = default; f.Unanchor(); switch (f.Move) { case FigMove.Field: case FigMove.Pickup: case FigMove.Slide: case FigMove.Dive: f.Move = FigMove.None; break; } }
            FigPose pose;
            // MovePose goes first, and if it returns false the pose falls through to the
            // slot-specific and locomotion cases.
            if (f.Move != FigMove.None && MovePose(f, fp, k, t, out pose, out hd))
            {
            }
            else if (slot == 0 && t < 0.4f)
            { pose = FigPose.Mix(FigPose.Follow, FigPose.Ready, FigPose.Ease(t / 0.4f)); hd = -MathF.PI / 2; }
            else if (slot == 1 && t < PlayLead)
            { pose = FigPose.Mix(FigPose.Crouch, FigPose.Stand, FigPose.Ease(t / PlayLead)); hd = MathF.PI / 2; }
            else
            {
                // Slot 1 stands from the end of its crouch-to-stand blend onward, even during the
                // first 2.5 s.
                if (slot == 1) fpose = FigPose.Stand;
                // Figures that aren't holding the ball may be posed entirely by the run cycle; if
                // so, only the label is requested.
                if (fp.Holder != k && RunCycle(f, dt, null, bp, snap)) { Req(f, 1f, f.Kit.Name, LabelAt.Below, defT); continue; }
                pose = FigPose.Loco(fpose, f.Spd, f.Ph);
                // During the first 0.2 s, nearly still fielders outside slots 0 and 1 do a split
                // step.
                if (t < 0.2f && slot > 1 && f.Spd < 1.5f) pose = FigPose.SplitStep(FigPose.Ready, t / 0.2f);
                // A nearly still holder of a held ball blends 55% toward the cocked pose.
                if (fp.Holder == k && f.Spd < 1.5f && fp.Ball == BallState.Held) pose = FigPose.Mix(pose, FigPose.Cock, 0.55f);
            }
            f.Pose(pose, dt, hd, bp, snap);
            Req(f, 1f, f.Kit.Name, LabelAt.Below, defT);
        }
        // Runner index 0 is the batter; indices 1 to 3 come from fp.R in the same order.
        for (int m = 0; m <= 3; m++)
        {
            FieldRunner r = fp.R[m];
            var a = _oA[m];
            if (r == null || a.Kit == null) continue;
            // A runner who has scored stays visible for 0.25 s after _runAt records it, then is
            // skipped.
            if (r.Scored && _runAt[m] >= 0f && t - _runAt[m] > 0.25f) continue;
            float alpha = 1f;
            if (r.Out)
            {
                // Until _outAt has been set, the time since the out counts as 0, so alpha stays at
                // 1.
                float since = _outAt[m] >= 0f ? t - _outAt[m] : 0f;
                if (since > 1.4f) continue;
                // A put-out runner fades to 30% opacity over 0.6 s, and is dropped once 1.4
                // seconds have passed since the out.
                alpha = 1f - ParkGeometry.SmoothStep(0f, 0.6f, since) * 0.7f;
            }
            Vector2 pos = W(r.Pos);
            if (m == 0 && r.S < 0.5 && r.Overrun <= 0) pos += Box; // batter at the box until running
            // The batter is mirrored only for a left-side batter (_batL) during the first 0.35 s.
            a.Mirror = m == 0 && _batL && t < 0.35f;
            a.SwingK = 1f;
            a.Track(pos, dt);
            // Sliding runners skip settling so that the slide's anchor isn't pulled back;
            // otherwise fast runners settle with 3 and slow ones with 0.7.
            if (a.Move != FigMove.Slide) a.SettleOff(dt, a.Spd > 1.5f ? 3f : 0.7f);
            if (r.OnBase != _onBase[m])
            {
                // A puff of dust is raised at Bases[1] when OnBase changes from 0 to 1, and
                // _onBase is then updated so the puff fires once per change.
                if (r.OnBase == 1 && _onBase[m] == 0) _dust.Puff(W(FieldGeometry.Bases[1]), 5, 0.6f);
                _onBase[m] = r.OnBase;
            }
            float? hd = null;
            Vector2 dustP = bp;
            // A slide is considered only while running to a target base of 2 or more, when the
            // target's bit is set in _throwMask, when this runner hasn't already slid into that
            // target, and when the runner isn't out.
            if (a.Move == FigMove.None && r.Mode == RunMode.Run && r.Target >= 2
                && (_throwMask & (1 << r.Target)) != 0 && _slid[m] != r.Target && !r.Out)
            {
                Vector2 bag = W(FieldGeometry.Bases[r.Target]);
                float dist = a.SimPos.DistanceTo(bag);
                FigAnimClip sc = SlideFor(a);
                if (sc != null)
                {
                    // The clip slide starts when the runner is faster than 4 and the bag is within
                    // the distance the clip's contact point covers, so the contact lands on the
                    // bag.
                    if (a.Spd > 4f && a.Pos.DistanceTo(bag) <= SlideReach(a, sc)) StartSlide(a, sc, m, r.Target, bag, t);
                }
                else if (dist < 3.2f && a.Spd > 4f) { a.Move = FigMove.Slide; a.MoveT0 = t; a.MoveHd = MathF.Atan2(bag.Y - a.Pos.Y, bag.X - a.Pos.X); a.MoveBase = 0; _slid[m] = r.Target; _dust.Puff(a.Pos, 8, 1f); }
            }
            if (a.Move == FigMove.Slide)
            {
                FigAnimClip sc = a.Run.Clip;
                if (sc != null)
                {
                    float ct = a.Run.T(t);
                    // Dust bursts once, at DropT plus HbpConverge if the clip has a drop, else at
                    // DiveT plus PlayLead, else at PlayLead before BagT; MoveBase set to 1 stops
                    // it from repeating.
                    if (a.MoveBase == 0 && ct >= (sc.DropT >= 0f ? sc.DropT + HbpConverge : sc.DiveT >= 0f ? sc.DiveT + PlayLead : sc.BagT - PlayLead))
                    { a.MoveBase = 1; _dust.Puff(a.Pos, 18, 1.6f, a.MoveHd); }
                    // The clip also ends early when the runner is still faster than 2.5 more than
                    // 0.35 clip seconds after the bag time, handing the runner back to locomotion.
                    if (a.Run.Over(t) || (ct > sc.BagT + 0.35f && a.Spd > 2.5f))
                    { a.Run = default; a.Unanchor(); a.Move = FigMove.None; }
                    else
                    {
                        a.PoseClip(sc, ct, a.Run.Fade, dt, a.MoveHd, dustP, snap);
                        // _fadeAlpha keeps the lowest alpha among the fading runners drawn this
                        // frame.
                        if (alpha < 0.999f) _fadeAlpha = Math.Min(_fadeAlpha, alpha);
                        Req(a, alpha, a.Kit.Name, LabelAt.Above, offT);
                        continue;
                    }
                }
            }
            FigPose pose;
            if (a.Move == FigMove.Slide)
            {
                // Procedural slide timeline: blend from running into the slide over 0.35 s, hold
                // it until 1.1 s or while speed stays above 1.5, then kneel, stand up, and end the
                // move at 1.7 s.
                float ela = t - a.MoveT0;
                hd = a.MoveHd;
                if (ela > PlayLead && a.MoveBase == 0) { a.MoveBase = 1; _dust.Puff(a.Pos, 18, 1.6f, a.MoveHd); }
                if (ela < 0.35f) { FigPose cur = FigPose.Run(a.Ph, 1f); pose = FigPose.Mix(cur, FigPose.Slide, FigPose.EaseOutQ(ela / 0.35f)); }
                else if (ela < 1.1f || a.Spd > 1.5f) pose = FigPose.Slide;
                else if (ela < 1.4f) pose = FigPose.Mix(FigPose.Slide, FigPose.Kneel, FigPose.Ease((ela - 1.1f) / PlayLead));
                else if (ela < 1.7f) pose = FigPose.Mix(FigPose.Kneel, FigPose.Stand, FigPose.Ease((ela - 1.4f) / PlayLead));
                else { pose = FigPose.Stand; a.Move = FigMove.None; hd = null; }
            }
            else if (m == 0 && t < PlayLead && _batSwing.Clip != null)
            {
                // For the first 0.15 s the swing heading is fixed at PI for a left-side batter and
                // 0 otherwise; after that the clip sets no heading.
                a.PoseClip(_batSwing.Clip, _batSwing.T(t), 0f, dt, t < 0.15f ? (_batL ? MathF.PI : 0f) : null, dustP, snap);
                DropBarrel(a); LongBat(a);
                // After ContactMarkDur has passed, BatBaked is cleared.
                if (t >= ContactMarkDur) a.BatBaked = false;
                Req(a, alpha, a.Kit.Name, LabelAt.Left, offT);
                continue;
            }
            else if (m == 0 && t < 0.35f && _batSwing.Clip == null)
            { pose = FigPose.Mix(FigPose.Finish, FigPose.Run(a.Ph, 0.6f), FigPose.Ease(t / 0.35f)); hd = t < 0.15f ? (_batL ? MathF.PI : 0f) : null; }
            else if (r.Mode == RunMode.Lead)
            {
                FigAnimClip lead = Anim?.RunnerLead;
                if (lead != null)
                {
                    // Offsetting the clip time by 0.29 s per runner keeps leading runners out of
                    // step with each other.
                    a.PoseClip(lead, t + m * 0.29f, 0.25f, dt, null, Mound, snap);
                    Req(a, alpha, a.Kit.Name, LabelAt.Above, offT);
                    continue;
                }
                pose = FigPose.Ready;
                dustP = Mound;
            }
            else if (a.Move == FigMove.None && RunnerClip(a, r, m, t, dt, snap))
            {
                if (alpha < 0.999f) _fadeAlpha = Math.Min(_fadeAlpha, alpha);
                // The batter-runner's label sits above the figure until the runner's S reaches 4,
                // and below it otherwise.
                Req(a, alpha, a.Kit.Name, m == 0 && r.S < 4 ? LabelAt.Above : LabelAt.Below, offT);
                continue;
            }
            else pose = FigPose.Loco(FigPose.Stand, a.Spd, a.Ph);
            a.Pose(pose, dt, hd, dustP, snap);
            if (alpha < 0.999f) _fadeAlpha = Math.Min(_fadeAlpha, alpha);
            Req(a, alpha, a.Kit.Name, m == 0 && r.S < 4 ? LabelAt.Above : LabelAt.Below, offT);
        }
    }

    /// <summary>
    /// Plays the ground throw from FieldT minus ContactMarkDur, at a speed chosen so that the clip
    /// reaches the point HbpConverge before release after the fielder's transfer time divided by
    /// PlaySpeed; speed is clamped to 0.6..2.2.
    /// </summary>
    private void GroundRun(FigActor a, FieldPlay fp, int fielder, float t)
    {
        FigAnimClip c = Anim?.GroundThrow;
        if (c == null) return;
        // Outside the range 0..8, the fielder index falls back to a transfer time of 0.6.
        double rel = fielder >= 0 && fielder < 9 ? fp.F[fielder].TransferTime : 0.6d;
        float d = (float)Math.Max(0.2d, rel) / PlaySpeed, e = c.FieldT - ContactMarkDur;
        float sp = Math.Clamp((c.ReleaseT - HbpConverge - e) / d, 0.6f, 2.2f);
        a.Run = FigClipRun.Make(c, t, e, sp, HbpConverge, float.MaxValue, 1f, c.ReleaseT - HbpConverge, t + 1.6f);
    }

    /// <summary>
    /// Starts the throw clip ThrowLead before its release and plays it fast enough to release after
    /// left seconds, or after 0.16 s when left isn't given. For example, with ReleaseT 0.5, a side
    /// throw (lead 0.27) and left 0.1, sp is 0.23/0.1 = 2.3 and the release falls at t + 0.1.
    /// </summary>
    private void ThrowRun(FigActor a, float t, float dist, float left = -1f)
    {
        FigAnimClip c = ThrowClip(dist);
        // A missing clip, or one with no release time, falls back to the ground throw.
        if (c == null || c.ReleaseT <= 0f) { GroundThrowRun(a, t); return; }
        float lead = Math.Max(0f, c.ReleaseT - ThrowLead(c));
        float sp = Math.Clamp((c.ReleaseT - lead) / (left > 0 ? Math.Max(0.01f, left) : 0.16f), PlaySpeed, 2.6f);
        float at = t + (c.ReleaseT - lead) / sp;
        a.Run = FigClipRun.Make(c, t, lead, sp, 0.08f, at, PlaySpeed, -1f, at + (c.Duration - c.ReleaseT) / PlaySpeed);
        a.Run.Hd = a.MoveHd;
        a.Anchor(c, lead, a.Pos, a.MoveHd, FigS, 1f, 0f, float.MaxValue);
    }

    private FigAnimClip ThrowClip(float dist)
    {
        FigAnimSet s = Anim;
        // The throw distance picks the clip: under 8 a flip, under SideMax a sidearm throw, under
        // 40 an overhand throw, and beyond that a crow hop.
        return dist < 8f ? s?.ThrowFlip : dist < SideMax ? s?.ThrowSide : dist < 40f ? s?.ThrowOver : s?.ThrowCrowhop;
    }

    private float ThrowLead(FigAnimClip c)
    {
        FigAnimSet s = Anim;
        // The crow hop's lead covers everything from ContactMarkDur before its hop up to the
        // release; other throws use fixed leads.
        return c == s.ThrowCrowhop && c.HopT >= 0f ? c.ReleaseT - Math.Max(0f, c.HopT - ContactMarkDur)
            : c == s.ThrowFlip ? 0.15f
            : c == s.ThrowSide ? 0.23f
            : PlayLead;
    }

    /// <summary>
    /// Starts the holder's throw just in time for the arm to reach release when the simulation lets
    /// the ball go, and keeps the heading updated while it waits.
    /// </summary>
    private void PreThrow(FieldPlay fp, float t)
    {
        double rel = fp.ReleaseAt;
        // Acts only while a fielder in 0..8 holds the ball and the scheduled release is still in
        // the future.
        if (rel < 0 || fp.Ball != BallState.Held || fp.Holder is < 0 or > 8 || rel <= fp.T) return;
        int by = fp.Holder;
        // The same holder and release time are handled once, so the throw clip isn't restarted
        // every frame.
        if (_preBy == by && _preRel == rel) return;
        if (QaThrowLog && _preSeen != rel)
        { _preSeen = rel; _preSeenAt = Now; GD.Print($"QA tiro: decidido · {by + 1} → ({fp.ReleaseTo.X:0.0}, {fp.ReleaseTo.Y:0.0}) · la suelta en {(rel - fp.T) / PlaySpeed * 1000:0} ms"); }
        FigActor a = _fA[ParkSlot[by]];
        // For 0.4 s after PivotRun, the pivot fielder is left to that held clip.
        if (a.Kit == null || (_pivotA == a && t - _pivotAt < 0.4f)) return;
        Vector2 T = W(fp.ReleaseTo);
        float D = a.SimPos.DistanceTo(T), hd = MathF.Atan2(T.Y - a.Pos.Y, T.X - a.Pos.X);
        float gap = (float)(rel - fp.T) / PlaySpeed;
        FigAnimClip c = ThrowClip(D);
        // left is the real time that ThrowRun's default speed needs to reach release: lead divided
        // by lead/0.16 clamped to PlaySpeed..2.6; for lead 0.23 and PlaySpeed 1 that is 0.16 s.
        float lead = c == null || c.ReleaseT <= 0f ? 0f : Math.Min(ThrowLead(c), c.ReleaseT), left = lead / Math.Clamp(lead / 0.16f, PlaySpeed, 2.6f);
        // While the release is further off than left plus 0.02 s, only the running clip's heading
        // is aimed at the target.
        if (c == null || gap > left + 0.02f) { if (a.Run.Clip != null && !a.Run.Over(t)) a.Run.Hd = hd; return; }
        _preBy = by; _preRel = rel;
        a.Move = FigMove.Throw; a.MoveT0 = t; a.MoveHd = hd;
        ThrowRun(a, t, D, gap);
        if (QaThrowLog) GD.Print($"QA tiro: el brazo arranca +{(Now - _preSeenAt) * 1000f:0} ms");
    }

    private void GroundThrowRun(FigActor a, float t)
    {
        FigAnimClip c = Anim?.GroundThrow;
        if (c == null) return;
        // at is the current time in the ground throw clip if that clip is already playing, and -1
        // otherwise.
        float at = a.Run.Clip == c && !a.Run.Over(t) ? a.Run.T(t) : -1f;
        float fade = HbpConverge;
        // A clip already playing continues without a fade; a fresh start begins 0.12 before
        // release and fades in over HbpConverge.
        if (at >= 0f && at < c.ReleaseT - 0.12f) { a.Cut(0.08f); fade = 0f; at = c.ReleaseT - 0.12f; } // skip ahead to just before the release
        else if (at >= 0f) fade = 0f;
        else at = c.ReleaseT - 0.12f;
        // The run ends 0.55 clip seconds after release, converted to real time through PlaySpeed.
        a.Run = FigClipRun.Make(c, t, at, PlaySpeed, fade, float.MaxValue, 1f, -1f, t + (c.ReleaseT + 0.55f - at) / PlaySpeed);
        a.Run.Hd = a.MoveHd;
    }

    /// <summary>Solves the heading h and the root scale k (clamped to lo..hi) that carry the clip's
    ///  root travel D plus the contact offset g from P onto T; resid is the miss that remains.</summary>
    private static float SolveReach(Vector2 P, Vector2 T, Vector2 D, Vector2 g,
        float lo, float hi, out float h, out Vector2 resid)
    {
        float S = FigS;
        Vector2 e = (T - P) / S;
        float dd = D.Dot(D), bd = D.Dot(g), gg = g.Dot(g), kk = e.Dot(e);
        // k is the larger root of |D*k + g| = |e|, that is dd*k² + 2*bd*k + gg - kk = 0; for D =
        // (1,0), g = 0 and |e| = 2 it gives k = 2. A negative discriminant is treated as 0.
        float k = Math.Clamp((-bd + MathF.Sqrt(Math.Max(0f, bd * bd - dd * (gg - kk)))) / Math.Max(1e-6f, dd), lo, hi);
        Vector2 q = D * k + g;
        h = MathF.Atan2(e.Y, e.X) - MathF.Atan2(q.Y, q.X);
        // resid is zero unless the clamp changed k or no root exists.
        resid = T - (P + FigActor.Rot(h, q) * S);
        return k;
    }

    private static void AnchorReach(FigActor a, FigAnimClip c, float t0, float tAt, float h, float k, Vector2 resid,
        float kUntil = float.MaxValue)
    {
        Vector2 q = FigActor.Rot(h, c.RootAt(t0, a.Mirror)) * (FigS * k);
        // The anchor places the root at t0 so that the scaled, rotated travel ends on target,
        // adding resid to close the rest of the miss.
        a.Anchor(c, t0, a.Pos - q + resid, h, FigS, k, Math.Max(0.01f, tAt - t0), kUntil);
    }

    /// <summary>The ball's position extrapolated from its last two flight samples,
    ///  at most three sample gaps ahead.</summary>
    private Vector3 BallAt(FieldPlay fp, double T)
    {
        if (_bk0T < 0d) return new Vector3((float)fp.BX, (float)fp.BY, (float)fp.BZ);
        // With a single sample, or two samples less than 1e-4 apart, the newest sample is returned
        // without extrapolation.
        if (_bk1T < 0d || _bk0T - _bk1T < 1e-4d) return _bk0;
        // Samples at 1.0 and 1.1 with T = 1.25 give f = 1.5, halfway past one more gap.
        float f = (float)Math.Clamp((T - _bk0T) / (_bk0T - _bk1T), 0d, 3d);
        return _bk0 + (_bk0 - _bk1) * f;
    }


    // Dive: start the clip just before its dive, time it to reach the catch after the lunge,
    // and solve heading and reach so the glove meets the ball.
    private void DiveRun(FigActor a, FigAnimClip dc, Vector3 ball, float t, float lunge)
    {
        float B = dc.CatchT, d0 = dc.DiveT >= 0 ? dc.DiveT : B - 0.15f;
        float t0 = Math.Clamp(d0 - DiveLead, 0, Math.Max(0, B - ContactMarkDur));
        // A lunge longer than 0.04 sets the speed so the catch comes after the lunge, clamped to
        // 0.5..4; otherwise the clip is rushed to reach the catch within 0.08 s, but never slower
        // than PlaySpeed.
        float sp = lunge > 0.04f ? Math.Clamp((B - t0) / lunge, 0.5f, 4f) : Math.Max(PlaySpeed, (B - t0) / 0.08f);
        float at = t + (B - t0) / sp;
        Vector3 gd = dc.JointAt(B, GloveHand(a), a.Mirror, _jBuf);
        // The target takes the ball's ground Y, shifted by 0.9 times the ball's height above the
        // glove's clip height at figure scale.
        Vector2 G = new(ball.X, ball.Y + (Math.Max(0f, ball.Z) - gd.Z * FigS) * 0.9f);
        Vector2 D = dc.RootAt(B, a.Mirror) - dc.RootAt(t0, a.Mirror);
        float k = SolveReach(a.Pos, G, D, new Vector2(gd.X, gd.Y), 0.4f, 2.2f, out float h, out Vector2 resid);
        a.Run = FigClipRun.Make(dc, t, t0, sp, DiveFade, at, PlaySpeed, -1f, at + (dc.Duration - B) / PlaySpeed);
        a.Run.Hd = h; a.MoveHd = h;
        AnchorReach(a, dc, t0, B, h, k, resid);
        QaLatch(a);
        if (QaFig.Kind >= 0)
        {
            Vector2 fromRoot = D * k;
            float miss = fromRoot.Length() * FigS, sim = (at - t) * PlaySpeed;
            GD.Print($"QA dive: {a.Kit?.Name} raíz {miss:0.00} m + alcance {(G - a.Pos).Length():0.00} m en {sim:0.00} s de juego → {miss / Math.Max(0.01f, sim):0.0} m/s (guante {(G - a.Pos).Length() / Math.Max(0.01f, sim):0.0} m/s), k {k:0.00}");
        }
    }

    /// <summary>Turns the heading toward h, spreading the turn over the time left
    ///  until the clip's hold ends.</summary>
    private static void DiveTurn(FigActor a, float h, float t, float dt)
    {
        float left = a.Run.Until - (t - dt);
        // The turn applied this frame is dt over the time left: with 0.21 s left and dt 0.05, a
        // quarter of the remaining wrapped angle.
        a.Hd = FigActor.Wrap(a.Hd + FigActor.Wrap(h - a.Hd) * Math.Min(1f, dt / Math.Max(dt, left - 0.01f)));
    }

    private static FigAnimClip SlideFor(FigActor a)
    {
        FigAnimSet s = Anim;
        FigAnimClip c = s == null ? null : a.Kit?.HeadFirst == true ? s.SlideHead ?? s.SlideFeet : s.SlideFeet ?? s.SlideHead;
        // Only a clip that has a bag mark at a positive time can be used to slide.
        return c is { HasBag: true, BagT: > 0f } ? c : null;
    }

    private static float SlideStart(FigAnimClip c) =>
        Math.Max(0f, (c.DropT >= 0 ? c.DropT : c.DiveT >= 0 ? c.DiveT : c.BagT * 0.45f) - 0.12f);

    private static Vector2 SlideContact(FigAnimClip c, bool mirror)
    {
        // The contact point is whichever of these joints reaches furthest forward at the bag.
        c.Sample(c.BagT, _jBuf, mirror, out _);
        Vector3 tip = _jBuf[15];
        if (_jBuf[16].X > tip.X) tip = _jBuf[16];
        if (_jBuf[9].X > tip.X) tip = _jBuf[9];
        if (_jBuf[10].X > tip.X) tip = _jBuf[10];
        return new Vector2(tip.X, tip.Y);
    }

    // Time scale for the slide clip: the runner's speed against the clip's own root speed
    // where the slide starts.
    private static float SlideK(FigActor a, FigAnimClip c)
    {
        float t0 = SlideStart(c);
        // Root speed by central difference over 1/60 s, scaled by 60.
        float rootRate = (c.RootAt(t0 + 0.008333334f, a.Mirror) - c.RootAt(Math.Max(0f, t0 - 0.008333334f), a.Mirror)).Length() * 60f;
        // A runner moving at 6 against an effective clip speed of 4 gives 1.5, inside the 0.7..1.9
        // clamp.
        return Math.Clamp(a.Spd / Math.Max(0.1f, rootRate * FigS * PlaySpeed), 0.7f, 1.9f);
    }

    private static float SlideReach(FigActor a, FigAnimClip c)
    {
        float t0 = SlideStart(c);
        // The reach is the scaled root travel from slide start to bag plus the contact offset, in
        // world units.
        return ((c.RootAt(c.BagT, a.Mirror) - c.RootAt(t0, a.Mirror)) * SlideK(a, c)
            + SlideContact(c, a.Mirror)).Length() * FigS;
    }

    // Slide into the bag: solve heading and time scale so the body's leading contact point
    // lands on the bag, anchored until it gets there.
    private void StartSlide(FigActor a, FigAnimClip sc, int k, int target, Vector2 bag, float t)
    {
        float t0 = SlideStart(sc);
        Vector2 D = sc.RootAt(sc.BagT, a.Mirror) - sc.RootAt(t0, a.Mirror);
        float k2 = SolveReach(a.Pos, bag, D, SlideContact(sc, a.Mirror), 0.7f, 1.9f, out float h2, out Vector2 resid);
        bool feet = sc == Anim.SlideHead;
        a.Move = FigMove.Slide; a.MoveT0 = t; a.MoveHd = h2; a.MoveBase = 0; _slid[k] = target;
        // The two slide clips get different end parameters: one has a fixed end time, and the
        // other holds at its full duration with no end time.
        a.Run = FigClipRun.Make(sc, t, t0, PlaySpeed, 0.12f, float.MaxValue, 1f, feet ? -1f : sc.Duration, feet ? t + (sc.Duration - t0) / PlaySpeed : -1f);
        a.Run.Hd = h2;
        AnchorReach(a, sc, t0, sc.BagT, h2, k2, resid, sc.BagT);
        QaLatch(a);
        _dust.Puff(a.Pos, 8, 1f);
    }

    /// <summary>The pivot man takes the feed at base b facing first base, the clip held
    ///  just before its release until the throw is due.</summary>
    private void PivotRun(FigActor pv, FigAnimClip dp, int b, float t)
    {
        Vector2 start = W(FieldGeometry.Bases[b]);
        Vector2 bag = W(FieldGeometry.Bases[1]);
        float h = MathF.Atan2(bag.Y - start.Y, bag.X - start.X);
        pv.Move = FigMove.Field; pv.MoveT0 = t; pv.MoveHd = h;
        pv.Run = FigClipRun.Make(dp, t, dp.CatchT, PlaySpeed, HbpConverge, float.MaxValue, 1f, dp.ReleaseT - 0.08f, t + 0.4f + HbpConverge);
        pv.Run.Hd = h;
        // The anchor places the clip's MarkBag point, mirrored in Y for mirrored figures, on base
        // b at the catch time.
        pv.Anchor(dp, dp.CatchT, start - FigActor.Rot(h, pv.Mirror ? new Vector2(dp.MarkBag.X, -dp.MarkBag.Y) : dp.MarkBag) * FigS, h, FigS, 1f, 0.12f, float.MaxValue);
        // PreThrow reads these to keep its own throw off this fielder for 0.4 s.
        _pivotA = pv; _pivotAt = t;
    }
    /// <summary>Releases the pivot's held throw, speeding the clip so the ball leaves
    ///  within about 0.16 s.</summary>
    private void PivotThrow(FigActor pv, float t)
    {
        FigAnimClip dp = pv.Run.Clip;
        float at = Math.Min(pv.Run.T(t), dp.ReleaseT);
        // At clip time 0.4 with release at 0.5, the speed is 0.1/0.16 = 0.625, which is then
        // raised to at least PlaySpeed.
        float sp = Math.Clamp((dp.ReleaseT - at) / 0.16f, PlaySpeed, 2.6f);
        float rel = t + (dp.ReleaseT - at) / sp;
        float hd = pv.Run.Hd;
        pv.Move = FigMove.Throw; pv.MoveT0 = t;
        pv.Run = FigClipRun.Make(dp, t, at, sp, 0f, rel, PlaySpeed, -1f, rel + (dp.Duration - dp.ReleaseT) / PlaySpeed);
        pv.Run.Hd = hd;
    }

    /// <summary>Poses a runner with the turn clip while rounding a base on an attempt, otherwise
    ///  with the run cycle; true when a clip posed the figure.</summary>
    private bool RunnerClip(FigActor a, FieldRunner r, int k, float t, float dt, bool snap)
    {
        FigAnimClip tn = Anim?.RunTurn;
        if (tn != null && r.Mode == RunMode.Run && !r.Out && a.Spd > 4f)
            for (int b = 1; b <= 3; b++)
                if (b < r.Target && _turnB[k] != b && Math.Abs(r.S - b * FieldGeometry.BaseLen) < 2.2)
                { _turnB[k] = b; _turnAt[k] = t; }
        if (tn != null && _turnB[k] > 0 && t - _turnAt[k] < 0.42f)
        {
            // Clip travel per second falls back to 2.7 when the clip reports none.
            float travel = tn.TravelUnits > 0 ? tn.TravelUnits / tn.Duration : 2.7f;
            float sp = Math.Clamp(a.Spd / (travel * Math.Max(0.2f, _cam.S)), 0.7f, 1.8f);
            // The turn clip plays from 0.58 s into the clip for 0.42 s, at the runner's speed
            // relative to the clip's travel.
            a.PoseClip(tn, 0.58f + (t - _turnAt[k]) * sp, 0.12f, dt, null, Vector2.Zero, snap);
            return true;
        }
        return RunCycle(a, dt, null, Vector2.Zero, snap);
    }
}
