/*
 * Poses the fielders, runners and batter while no ball is in play, and stages the hit-by-pitch
 * sequence. BatterHit stores the shared timing state: _flinchAt, _hbpAt, the batter and catcher
 * clip runs, the contact point and the ball's rest point. HbpBallAt, HbpBatter and HbpCatcher then
 * read that state every frame. Setting _flinchAt below zero cancels the whole sequence on the next
 * read. RestFigures drives each frame: fielders first, then walking or resting runners, then the
 * batter. StartPlayFigures clears this per-play state before a live play begins.
 */
using System;
using Godot;
using QualeNix.Sim;
using QualeNix.Sim.Field;

namespace Alnora.Game.Duel;

public partial class Ballpark : Control
{
    /// <summary>触身球卷曲到位剩余时间。</summary>
    public float HbpTrotIn
    {
        // With a reaction clip, the result is the time until the clip reaches its handoff frame.
        // The clip clock equals ImpactT at _hbpAt, so the handoff frame comes at _hbpAt + handoff
        // - ImpactT. Without the clip, it is whatever remains of the fixed 0.45 s flinch.
        get
        {
            FigAnimClip hr;
            if (_hbpAt >= 0 && (hr = Anim?.HbpReact) is not null)
            {
                return Mathf.Max(0, _hbpAt + HbpHandoff(hr) - hr.ImpactT - Now);
            }
            return _flinchAt < 0 ? 0 : Mathf.Max(0, _flinchAt + 0.45f - Now);
        }
    }

    public void BatterFlinch() => BatterHit(Now, PitchEndX);

    /// <summary>触身卷曲：打者受击反应，并排好接手野送。</summary>
    public void BatterHit(float impactAt, float endX)
    {
        // _flinchAt is set even when the clip is missing, so the plain 0.45 s flinch still plays
        // in that case.
        float now = Now;
        _flinchAt = now; _hbpEndX = endX;
        FigAnimClip hr = Anim?.HbpReact;
        if (hr is null || hr.ImpactT < 0 || _geo is null)
        {
            _hbpAt = -1; Wake(); return;
        }
        // The clip is scheduled so its impact frame lands on impactAt. If that start is already
        // past, the clip starts partway in at now. Example: impactAt = now - 0.1 and ImpactT = 0.3
        // give at = now - 0.4 and start = 0.4, which puts _hbpAt back at impactAt. The start is
        // capped at ImpactT + ContactMarkDur, so a very late call shows impact later than asked.
        float at = impactAt - hr.ImpactT, start = 0f, fade = 0.12f;
        if (at < now)
        {
            start = Mathf.Min(now - at, hr.ImpactT + ContactMarkDur);
            at = now;
            fade = DiveFade;
        }
        float hrHandoff = HbpHandoff(hr);
        _hbpRun = FigClipRun.Make(hr, at, start, 1, fade, float.MaxValue,
            1, hrHandoff, at + (hrHandoff - start) + 0.6f, true);
        _hbpAt = at + (hr.ImpactT - start); _hbpBatAnch = false;
        // Clearing the stance run keeps a stale stance clip from resuming once the reaction ends.
        _bRun = default;
        float hd = _batL ? Mathf.Pi : 0; float k = FigS;
        hr.Sample(hr.ImpactT, _hbpBuf, _batL, out Vector3 rt);
        // The contact point lies 35% of the way between two sampled joints, chosen by batting
        // side. It is rotated to the batter's heading and scaled into field units. Its Z keeps the
        // joint height, which later starts the roll.
        int ia = _batL ? 4 : 3, fa = _batL ? 8 : 7;
        Vector3 ag = _hbpBuf[ia] + (_hbpBuf[fa] - _hbpBuf[ia]) * 0.35f;
        Vector2 h = Box + FigActor.Rot(hd, new(rt.X + ag.X, rt.Y + ag.Y)) * k;
        _hbpHit = new(h.X, h.Y, ag.Z * k);

        // depth maps how far the pitch ended beyond the inside edge onto 0..1 over 0.35 units.
        // Deeper pitches send the ball closer to straight up the screen: depth 1 gives an 11°
        // lean, depth 0 gives 35°.
        float depth = Mathf.Clamp((Mathf.Abs(_hbpEndX) - (float)(0.2604 + ArcadeDuel.HbpInside)) / 0.35f, 0, 1);
        float fwd = _batL ? -1 : 1;
        // Angle starts straight up the screen (-π/2) and leans toward the batter's facing side by
        // 35° minus 24° times depth.
        float ang = -Mathf.Pi / 2 + fwd * (35 - 24f * depth) * Mathf.Pi / 180;
        Vector2 dir = new(MathF.Cos(ang), MathF.Sin(ang));
        Vector2 catMound = CatcherSpot;
        FigAnimClip ret = Anim.CatcherRetrieve;
        FigActor backstop = _fA[1];
        // The retrieve clip's ball mark sets the catcher's reach radius, with (2.66, 0) as the
        // fallback. It is mirrored for a left-throwing catcher.
        Vector2 rt2 = ret != null && ret.HasBall ? ret.MarkBall : new(2.66f, 0);
        if (backstop.Kit?.ThrowsL ?? false) rt2.Y = -rt2.Y;
        float ballR = rt2.Length() * k;
        Vector2 ball = new(_hbpHit.X, _hbpHit.Y);
        Vector2 bear = ball - catMound;
        // This intersects the ray from the ball along dir with the circle of radius ballR around
        // the catcher's spot, using c = bear·dir and disc = c² - (|bear|² - r²).
        float c = bear.Dot(dir), disc = c * c - (bear.LengthSquared() - ballR * ballR);
        // With a positive discriminant the far root is used so the ball rests where the catcher's
        // reach lands; otherwise it rolls 3 units, and either way the distance stays between
        // 1.5 and 7.
        float S = Mathf.Clamp(disc > 0 ? -c + Mathf.Sqrt(disc) : 3, 1.5f, 7);
        _hbpRest = ball + dir * S;
        Vector2 ro = _hbpRest - catMound;
        // The heading turns the clip's ball-mark direction onto the direction of the rest point,
        // so the clip's reach lines up with the ball.
        _hbpCatHd = MathF.Atan2(ro.Y, ro.X) - MathF.Atan2(rt2.Y, rt2.X);
        // Clip scale stretches the retrieve to reach the rest point, kept between 0.6 and
        // 1.4.
        _hbpCatK = Mathf.Clamp(ro.Length() / Mathf.Max(0.1f, ballR), 0.6f, 1.4f);
        // The retrieve starts 0.15 s after impact. Without a retrieve clip the run stays empty and
        // the ball uses the fixed timing in HbpBallEnd.
        _hbpCRun = ret == null ? default : FigClipRun.Make(ret, _hbpAt + 0.15f, 0, 1, 0.2f, float.MaxValue,
            1, -1, _hbpAt + 0.15f + ret.Duration, true);
        _hbpCatAnch = false; _cRun = default;
        Wake();
    }

    /// <summary>接手站位（本垒后方）。</summary>
    private Vector2 CatcherSpot => _geo.FielderHome(ParkGeometry.FieldPositions[1])
                                   + new Vector2(0, -HomeLens.CatcherBack);

    public bool HbpBallLive => _hbpAt >= 0 && _flinchAt >= 0 && Now < HbpBallEnd;

    /// <summary>
    /// Without a retrieve run, the ball lasts 1.3 s of rolling plus 1.5 s at rest after impact.
    /// </summary>
    private float HbpBallEnd => _hbpCRun.Clip is null ? _hbpAt + 1.3f + 1.5f : _hbpCRun.End;

    public Vector3? HbpBallAt(Vector3 flight = default)
    {
        // A cleared flinch also cancels the ball, so it returns to normal pitch flight.
        if (_hbpAt >= 0 && _flinchAt < 0) _hbpAt = -1;
        if (_hbpAt < 0) return flight;
        float now = Now, t = now - _hbpAt;
        if (t < -HbpConverge) return flight;
        Vector3 g;
        // Within HbpConverge before impact, the mapped pitch position is eased toward the contact
        // point. Height is folded into screen Y at 0.9 per unit before the perspective is undone.
        if (t < 0)
        {
            Vector2 s = HomeLens.MapPitch(flight.X, flight.Y, _hbpEndX)
                        .Lerp(new(_hbpHit.X, _hbpHit.Y + _hbpHit.Z * 0.9f), FigPose.Ease(1 + t / HbpConverge));
            return Unlens(s);
        }

        FigAnimClip frc = _hbpCRun.Clip;
        // Null means the ball is hidden once the retrieve ends.
        if (now >= HbpBallEnd) return null;
        // After the clip's FieldT mark, the ball rides a catcher hand joint picked by mirroring;
        // before it, the ball follows the roll.
        if (frc is { FieldT: >= 0 } && now >= _hbpCRun.At + frc.FieldT && _fA[1].Kit != null)
        { var s = _fA[1]; g = s.WorldOf(s.J[s.Mirror ? 9 : 10], FigS); }
        else g = HbpRollAt(t);
        return Unlens(new(g.X, g.Y + g.Z * 0.9f));
    }

    private Vector3 HbpRollAt(float s)
    {
        // The ground path eases out and reaches the rest point at s = 1.3 s.
        float u = 1 - MathF.Pow(1 - Mathf.Min(1, s / 1.3f), 1.6f);
        Vector2 xy = new Vector2(_hbpHit.X, _hbpHit.Y).Lerp(_hbpRest, u);
        // Height follows a throw with initial height v0, upward speed 1.2 and g = 9.8; land is the
        // positive root of 4.9s² - 1.2s - v0 = 0. Example: v0 = 0 gives land = 2.4 / 9.8 ≈ 0.245
        // s. After landing there is one bounce at HbpBounce times the landing speed, and height is
        // clamped at 0.
        float v0 = Mathf.Max(0, _hbpHit.Z), land = (1.2f + MathF.Sqrt(1.44f + 19.6f * v0)) / 9.8f;
        float z = s < land ? v0 + 1.2f * s - 4.9f * s * s
            : Mathf.Max(0, HbpBounce * (9.8f * land - 1.2f) * (s - land) - 4.9f * (s - land) * (s - land));
        return new(xy.X, xy.Y, Mathf.Max(0, z));
    }

    /// <summary>透视自镜头倒回场地。</summary>
    private Vector3 Unlens(Vector2 g) => new(g.X - _hbpEndX * (HomeLens.Kx(g.Y) - 1), g.Y, 0);

    /// <summary>
    /// This stays true through the plain 0.45 s flinch, and through a hit-by-pitch until both the
    /// reaction run and the ball's time have ended.
    /// </summary>
    private bool FlinchLive(float now) => (_flinchAt >= 0 && now - _flinchAt < 0.45f)
        || (_hbpAt >= 0 && (now < _hbpRun.End || now < HbpBallEnd));

    /// <summary>触身卷曲打者。</summary>
    private bool HbpBatter(FigActor bt, float now, float dt, bool snap)
    {
        // Anchoring happens once per hit because BatterHit resets _hbpBatAnch. The last position
        // and heading are kept so the walk can start from where the reaction left the batter.
        if (_hbpAt >= 0 && _flinchAt < 0) { _hbpAt = -1; _hbpCRun = default; }
        if (_hbpAt < 0 || _hbpRun.Clip is not { } hr || _hbpRun.Over(now) || !_hbpRun.Showing(now)) return false;
        float hd = _batL ? Mathf.Pi : 0, its = _hbpRun.T(now);
        if (!_hbpBatAnch) { bt.Anchor(hr, its, Box, hd, FigS, 1, 0.15f); _hbpBatAnch = true; }
        bt.SwingK = 1; bt.PoseClip(hr, its, _hbpRun.Fade, dt, hd, snap: snap);
        LongBat(bt); _hbpLast = bt.Pos; _hbpLastHd = bt.Hd;
        return true;
    }

    /// <summary>触身卷曲接手野送：接手赴球；片段结束后回位。</summary>
    private bool HbpCatcher(FigActor a, float now, float dt, bool snap)
    {
        if (_hbpCRun.Clip is not { } rt) return false;
        // If the flinch was cleared, the retrieve is dropped and the anchor and offset are reset,
        // so the idle crouch starts clean.
        if (_flinchAt < 0) { _hbpCRun = default; a.Unanchor(); a.Off = Vector2.Zero; return false; }
        // When the clip finishes, the catcher goes back through BeginReturn instead of snapping
        // home.
        if (_hbpCRun.Over(now)) { _hbpCRun.Clip = null; BeginReturn(); return false; }
        if (!_hbpCRun.Showing(now)) return false;
        float ct = _hbpCRun.T(now);
        if (!_hbpCatAnch) { a.Anchor(rt, ct, CatcherSpot, _hbpCatHd, FigS, _hbpCatK, 0.2f); _hbpCatAnch = true; }
        a.PoseClip(rt, ct, _hbpCRun.Fade, dt, _hbpCatHd, snap: snap);
        return true;
    }



    /// <summary>
    /// rk is the eased return from _retFrom to each home spot over 1.1 s; it goes back to -1 once
    /// the return is done.
    /// </summary>
    private void RestFigures(float now, float dt, bool snap, FigTeam defT, FigTeam offT)
    {
        float rw = ReadyW(now);
        float rk = _retT0 < 0 ? 1 : Mathf.Clamp((now - _retT0) / 1.1f, 0, 1);
        if (rk >= 1) _retT0 = -1;
        int d;
        for (d = 0; d < 9; d++)
        {
            var f = _fA[d];
            if (f.Kit is null) continue;
            f.Mirror = f.Kit.ThrowsL;
            Vector2 home = _geo.FielderHome(ParkGeometry.FieldPositions[d])
                           + (d == 1 ? new Vector2(0, -HomeLens.CatcherBack) : Vector2.Zero);
            if (rk < 1)
            {
                f.Track(_retFrom[d].Lerp(home, FigPose.Ease(rk)), dt);
                // A fielder moving faster than 1.8 shows the run cycle and skips the other poses,
                // but still gets its label.
                if (f.Spd > 1.8f && RunCycle(f, dt, null, HomeFace, snap)) { Req(f, 1, f.Kit.Name, LabelAt.Below, defT); continue; }
            }
            else f.Track(home, dt);
            var ak = Anim;
            if (d == 0 && ak?.Pitch != null)
            {
                PromotePitch(now);
                ShowRun(f, ref _pRun, ak.PitchIdle, now + PlayLead, now, dt, -Mathf.Pi / 2, default, snap);
            }
            else if (d == 0) f.Pose(PitcherPose(now), dt, -Mathf.Pi / 2, default, snap);
            else if (d == 1 && HbpCatcher(f, now, dt, snap)) { }
            else if (d == 1 && ak?.CatcherIdle != null)
                ShowRun(f, ref _cRun, ak.CatcherIdle, now, now, dt, Mathf.Pi / 2, default, snap);
            else if (d == 1) f.Pose(in FigPose.Crouch, dt, Mathf.Pi / 2, default, snap);
            else if (ak?.FielderReady is { } rdy && rw > 0.5f)
                f.PoseClip(rdy, now + d * 0.37f, PlayLead, dt, null, HomeFace, snap);
            else if (ak?.FielderSet is { } set)
            {
                // The set clip plays from the pitch relax time once that has passed, or else from
                // _settleAt. It is staggered by ContactMarkDur per fielder and clamped to the
                // clip's length.
                float settle = _pitchT0 >= 0 && now >= PitchRelax ? PitchRelax : _settleAt;
                f.PoseClip(set, Mathf.Clamp(now - settle - d * ContactMarkDur, 0, set.Duration), 0.35f, dt,
                    null, HomeFace, snap);
            }
            else f.Pose(FigPose.Mix(in FigPose.Stand, in FigPose.Ready, rw), dt, default, HomeFace, snap);
            Req(f, 1, f.Kit.Name, LabelAt.Below, defT);
        }

        if (_walkT0 >= 0 && _walkN > 0 && now >= _walkT0)
        {
            // When the walk follows a hit-by-pitch, the start is delayed by 0.35 * (1 -
            // e^(-raw/0.35)), which levels off at 0.35 s. Example: raw = 0.35 becomes about 0.13.
            bool ack = _hbpAt >= 0 && _flinchAt >= 0 && _walkT0 >= _hbpAt;
            float raw = now - _walkT0;
            if (ack) raw -= 0.35f * (1 - MathF.Exp(-raw / 0.35f));
            // Runners cover 7 field units per second at PlaySpeed, converted into base-path units;
            // each runner's progress is capped at its v1.
            float ub = raw * 7f * PlaySpeed / (float)FieldGeometry.BaseLen;
            int k;
            for (k = 0; k < _walkN; k++)
            {
                var (bi, v0, v1, hb) = _walk[k];
                var ro = _wA[bi];
                if (ro.Kit is null) continue;
                float u = Mathf.Min(v1, v0 + ub);
                ro.Mirror = false; ro.SwingK = 1;
                // For the hit batter, the path is offset from the batter's last reaction position.
                // The offset fades out by u = 0.4, so the walk starts where the reaction ended.
                Vector2 hy = ack && hb ? (_hbpLast - ParkGeometry.BasePos(0)) * (1 - ParkGeometry.SmoothStep(0, 0.4f, u)) : Vector2.Zero;
                if (ack && hb && u <= 0) ro.Hd = _hbpLastHd;
                // An arrived runner gets the same (-1.6, 1.6) offset that RunnerAtRest uses, so
                // there is no jump when the walk ends.
                ro.Track(ParkGeometry.BasePos(u) + hy + (u >= v1 ? new(-1.6f, 1.6f) : Vector2.Zero), dt);
                if (!RunCycle(ro, dt, null, Mound, snap))
                    ro.Pose(FigPose.Loco(FigPose.Stand, ro.Spd, ro.Ph), dt, default, Mound, snap);
                Req(ro, 1, ro.Kit.Name, hb && u < 0.3f ? LabelAt.Right : LabelAt.Below, offT);
            }

            for (int base2 = 0; base2 < 3; base2++)
            {
                bool dep = false, arr = false;
                // Bases that are neither a start nor a goal of any walk entry keep their resting
                // runner. The batter is not drawn during the walk.
                for (k = 0; k < _walkN; k++) { if (_walk[k].goal == base2 + 1) dep = true; if (_walk[k].start == base2 + 1) arr = true; }
                if (!dep && !arr) RunnerAtRest(base2 + 1, now, dt, snap, 0, offT);
            }
            return;
        }

        for (d = 1; d <= 3; d++) RunnerAtRest(d, now, dt, snap, rw, offT);
        var r = _oA[0];
        if (r.Kit is null || _batterOff) return;
        r.Mirror = _batL;

        float k2;
        if (_kAt >= 0)
        {
            // While _kAt is set, the batter walks from the box toward (-16, -9) over 1.6 s. The
            // figure fades to 0.15 alpha, and no other batter pose runs.
            k2 = Mathf.Clamp((now - _kAt) / 1.6f, 0, 1);
            r.SwingK = 0; r.Track(Box.Lerp(new(-16, -9f), DuelArt.EaseOut(k2)), dt);
            r.Pose(FigPose.Loco(FigPose.Stand, r.Spd, r.Ph), dt, default, new(-16, -9), snap);
            _fadeAlpha = 1 - k2 * 0.85f;
            Req(r, _fadeAlpha, r.Kit.Name, LabelAt.Left, offT);
            return;
        }

        Vector2 gl = Vector2.Zero;
        if (_flinchAt >= 0 && _hbpAt < 0)
        {
            // The plain flinch is a sine jolt toward the side of the box's X sign. It peaks at gk
            // ≈ 0.31, is back at zero by gk = 0.625, and _flinchAt is cleared at gk = 1.
            float gk = (now - _flinchAt) / 0.45f;
            if (gk >= 1) _flinchAt = -1;
            else gl = new Vector2(Math.Sign(Box.X) * 0.5f, -0.2f) * Mathf.Sin(Mathf.Pi * Mathf.Min(1, gk * 1.6f)) * (1 - gk * 0.4f);
        }

        r.Track(Box + gl, dt);
        // The hit-by-pitch clip takes priority, then the style stance clip, then the procedural
        // batter pose.
        if (!HbpBatter(r, now, dt, snap))
        {
            FigAnimClip stance;
            if ((stance = StyleStance) is not null)
            {
                r.SwingK = 1;
                ShowRun(r, ref _bRun, stance, now, now, dt, _batL ? Mathf.Pi : 0, default, snap);
                DropBarrel(r); LongBat(r);
            }
            else r.Pose(BatterPose(now, r), dt, _batL ? Mathf.Pi : 0, default, snap);
        }

        Req(r, 1, r.Kit.Name, LabelAt.Left, offT);
    }

    private void RunnerAtRest(int b, float now, float dt, bool snap, float rw, FigTeam offT)
    {
        var f = _oA[b]; if (f.Kit is null) return; f.Mirror = false; f.SwingK = 1;
        // Leftover run state, anchor and offset from a play are cleared before the runner settles
        // at its base.
        if (f.Off != Vector2.Zero || f.Run.Clip is not null) { f.Unanchor(); f.Off = Vector2.Zero; f.Run = default; f.Move = FigMove.None; }
        f.Track(ParkGeometry.Bases[b] + new Vector2(-1.6f, 1.6f), dt);
        // The b * 0.29 s phase offset keeps the runners' lead loops out of step with each other.
        if (Anim?.RunnerLead is { } lead && rw > 0.5f) f.PoseClip(lead, Now + b * 0.29f, PlayLead, dt, null, Mound, snap);
        else f.Pose(FigPose.Mix(in FigPose.Stand, in FigPose.Ready, rw), dt, default, Mound, snap);
        Req(f, 1, f.Kit.Name, LabelAt.Above, offT);
    }

    private static void ShowRun(FigActor a, ref FigClipRun run, FigAnimClip idle, float idleT, float now,
        float dt, float? hd, Vector2 face = default, bool snap = false)
    {
        // A finished run is dropped so later frames fall through to the idle clip, or to standing
        // when there is no idle clip.
        if (run.Clip is not null && run.Over(now)) run.Clip = null;
        if (run.Clip is not null && run.Showing(now)) a.PoseClip(run.Clip, run.T(now), run.Fade, dt, hd, face, snap);
        else if (idle is not null) a.PoseClip(idle, idleT, PlayLead, dt, hd, face, snap);
        else a.Pose(in FigPose.Stand, dt, hd, face, snap);
    }

    /// <summary>奔跑循环：片速随速度映射到慢跑~冲刺。</summary>
    private bool RunCycle(FigActor a, float dt, float? hd, Vector2 face, bool snap)
    {
        // The speed threshold is 1.8 while the run loop is already playing and 2.6 to start it.
        // This hysteresis stops flicker near the threshold.
        if (Anim?.RunLoop is not { } rl || a.Spd < (ReferenceEquals(a.Clip, rl) ? 1.8f : 2.6f)) return false;
        // Playback rate is speed divided by the clip's speed in camera-scaled units, clamped to
        // 0.7 to 1.8.
        float rate = Mathf.Clamp(a.Spd / (Mathf.Max(0.5f, rl.SpeedUnits) * Mathf.Max(0.2f, _cam.S)), 0.7f, 1.8f);
        a.LoopT = (a.LoopT + dt * rate) % rl.Duration;
        a.PoseClip(rl, a.LoopT, 0.18f, dt, hd, face, snap);
        return true;
    }

    private void StartPlayFigures()
    {
        _throwMask = 0; _dust.Clear();
        for (int i = 0; i < 4; i++) { _slid[i] = 0; _onBase[i] = i; _oA[i].Move = FigMove.None; }
        for (int i = 0; i < 9; i++) _fA[i].Move = FigMove.None;
        for (int i = 0; i < 9; i++) { _fA[i].Run = default; _fA[i].Unanchor(); _fA[i].Off = Vector2.Zero; }
        for (int i = 0; i < 4; i++) { _turnB[i] = 0; _oA[i].Run = default; _oA[i].Unanchor(); _oA[i].Off = Vector2.Zero; }
        _pivotA = null; _bHolder = -1; _bThrower = -1; _bRelAt = -1; _bk0T = _bk1T = -1;
        _qaAuto = null; _preBy = -1; _preRel = -1;
        var r = _oA[0];
        _batSwing = default;
        // With a baked bat, the swing starts at the midpoint of the bat's two baked points and
        // continues the current clip from its present time. Without one, it starts at a fixed spot
        // beside the box, set by batting side.
        if (r.BatBaked && r.Clip is { } s)
        {
            var from = r.WorldOf(r.BatK.Lerp(r.BatT, 0.5f), _cam.S);
            _batFrom = new Vector2(from.X, from.Y); _batFromH = from.Z;
            _batSwing = FigClipRun.Make(s, 0, r.ClipT, PlaySpeed);
        }
        else { _batFrom = Box + new Vector2(_batL ? -0.4f : 0.4f, 0.1f); _batFromH = 1.1f; }
        _pitchT0 = -1; _swingT0 = -1;
        _pRun = default; _pRunNext = default; _bRun = default; _cRun = default;
        _relaxAt = -1; _pitchEnd = -1;
    }

    /// <summary>球心坐标（死球时取 HomeFace）。</summary>
    private Vector2 BallXY(FieldPlay fp) => fp.Ball == BallState.Dead ? HomeFace : new((float)fp.BX, (float)fp.BY);
}
