using System;
using Godot;
using QualeNix.Sim.Field;

namespace Alnora.Game.Duel;

/// <summary>The play camera, the runner inset that follows a runner the camera leaves behind, and the hi-res bakes
/// of the home area.</summary>
public partial class Ballpark : Control
{
    Vector2 _ballPrev;

    /// <summary>Frames the play each frame: the ball (led along its travel), where a fly comes down and the fielder
    /// the user controls, kept inside the view and eased from the framing the play started in.</summary>
    void UpdateCamera(float dt, float adt)
    {
        var fp = _fp;
        float k = ViewK * ZoomBoost;
        var ball = new Vector2((float)fp.BX, (float)fp.BY);
        if (!_aimSet)
        {
            _aimSet = true; _camAim = _playFromC; _zAim = _playFromZ; _ballPrev = ball;
            _camVel = Vector2.Zero; _zVel = 0f;
        }
        if (adt > 0f)
        {
            _ballVel = _ballVel.Lerp((ball - _ballPrev) / adt, 1f - MathF.Exp(-adt * 6f));
            _ballPrev = ball;
        }
        // Subjects: the ball and its lead, a fly's landing, the controlled fielder.
        var lead = _ballVel * 0.35f;
        if (lead.Length() > PlayLeadMax) lead = lead.Normalized() * PlayLeadMax;
        bool fly = fp.FlyLandT >= 0 && fp.Ball == BallState.Batted && fp.T < fp.FlyLandT;
        _flyWLin = Math.Clamp(_flyWLin + (fly ? adt : -adt) / 0.4f, 0f, 1f);
        _flyW = FigPose.Ease(_flyWLin);
        int ctl = fp.ControlledFielder;
        if (fp.ControlledVersion != _ctlVer) { _ctlVer = fp.ControlledVersion; _ctlIdx = ctl; _ctlSwT = dt; }
        _ctlWLin = Math.Clamp(_ctlWLin + (ctl >= 0 ? adt : -adt) / 0.5f, 0f, 1f);
        _ctlW = FigPose.Ease(_ctlWLin);
        var landing = new Vector2((float)fp.FlyLandX, (float)fp.FlyLandY);
        _subj[0] = new Vector4(ball.X + lead.X, ball.Y + lead.Y, 1f, FlyPadX);
        _subj[1] = new Vector4(landing.X, landing.Y, _flyW, FlyPadX);
        var ctlPos = ctl >= 0 && Fa(ctl) is { Kit: not null } ca ? ca.Pos : ball;
        _subj[2] = new Vector4(ctlPos.X, ctlPos.Y, _ctlW, FlyPadX * 0.6f);
        // The box over the subjects, each pulled in by its weight toward the ball.
        var lo = ball; var hi = ball;
        for (int i = 0; i < _subj.Length; i++)
        {
            var s = _subj[i];
            var p = ball.Lerp(new Vector2(s.X, s.Y), s.Z);
            lo = lo.Min(p - new Vector2(s.W, 2f)); hi = hi.Max(p + new Vector2(s.W, s.W));
        }
        hi.Y += PlayPadAbove;
        var span = (hi - lo).Max(new Vector2(1f, 1f));
        var view = DesignSize;
        float zMax = Math.Min(PlayZMax, PlayZ * PlayZoomMaxK) * k;
        // A home run is followed into the seats, so the camera may open all the way.
        float zMin = (_hrAt >= 0f ? BaseZ * 0.7f : BaseZ) * k;
        float zWant = Math.Clamp(Math.Min(view.X * PlayKeepMax / span.X, view.Y * PlayFillY / span.Y), zMin, zMax);
        // The ball keeps its place: the box centre, but never farther from the ball than the keep share allows.
        var cWant = (lo + hi) / 2f;
        // Springs: critically damped on the centre and on the log zoom.
        const float wc = 3.5f, wz = 2.5f;
        if (adt > 0f)
        {
            _camVel += ((cWant - _camAim) * wc * wc - _camVel * 2f * wc) * adt;
            _camAim += _camVel * adt;
            float lz = MathF.Log(MathF.Max(0.01f, _zAim)), lw = MathF.Log(zWant);
            _zVel += ((lw - lz) * wz * wz - _zVel * 2f * wz) * adt;
            _zAim = MathF.Exp(lz + _zVel * adt);
        }
        // Opening: ease out of the framing the play started in.
        _openQ = _openDur > 0f ? FigPose.Ease(dt / _openDur) : 1f;
        _camZ = MathF.Exp(Mathf.Lerp(MathF.Log(MathF.Max(0.01f, _playFromZ)), MathF.Log(MathF.Max(0.01f, _zAim)), _openQ));
        _camC = _playFromC.Lerp(_camAim, _openQ);
        // The controlled fielder never leaves the view: pull the centre toward him when he nears an edge.
        if (_ctlW > 0f && ctl >= 0)
        {
            var half = view / (2f * _camZ);
            var keep = new Vector2(half.X * CtlKeepMax, half.Y * CtlKeepMax);
            var d = ctlPos - _camC;
            var over = new Vector2(MathF.Max(0f, MathF.Abs(d.X) - keep.X) * MathF.Sign(d.X),
                                   d.Y > 0 ? MathF.Max(0f, d.Y - half.Y * CtlKeepTopMax) : MathF.Min(0f, d.Y + keep.Y));
            _keepW = _ctlW;
            _camC += over * _keepW;
        }
        _favLin = Math.Clamp((dt - _ctlSwT) / 0.5f, 0f, 1f);
        _favF = FigPose.Ease(_favLin);
        var qc = _camC;
        QaCamera(ref qc);
        _camC = qc;
        LayoutView();
    }

    /// <summary>The runner inset: while a runner is on the move and out of the main view, a second camera frames him
    /// and the base he runs to (and a second runner when both fit).</summary>
    void UpdateInset(float dt, float adt)
    {
        var fp = _fp;
        if (!_insetOn || fp.Done) { if (_insShow) { _insShow = false; _insVer++; InsetWake?.Invoke(); } return; }
        int lead = -1, second = -1;
        for (int i = 3; i >= 0; i--)
        {
            var r = fp.R[i];
            if (r == null || !r.Moving || _oA[i].Kit == null) continue;
            if (lead < 0 || r.S > fp.R[lead].S) { second = lead; lead = i; }
            else if (second < 0) second = i;
        }
        bool want = false;
        if (lead >= 0)
        {
            var a = _oA[lead];
            var view = new Rect2(Vector2.Zero, Size).Grow(-InsSafeTop);
            want = !view.HasPoint(ToS(a.Pos)) && dt > 0.4f;
        }
        if (!want)
        {
            if (_insShow) { _insShow = false; _insVer++; InsetWake?.Invoke(); }
            return;
        }
        var rl = fp.R[lead];
        int target = Math.Clamp(rl.Target, 1, 4);
        var run = _oA[lead].Pos;
        var bag = W(FieldGeometry.Bases[target]);
        bool pair = second >= 0 && _oA[second].Pos.DistanceTo(run) < 30f;
        var lo = run.Min(bag); var hi = run.Max(bag);
        if (pair) { lo = lo.Min(_oA[second].Pos); hi = hi.Max(_oA[second].Pos); }
        var span = (hi - lo).Max(new Vector2(6f, 6f)) + new Vector2(6f, 6f);
        float zWant = Math.Clamp(Math.Min(_insPic.X / span.X, _insPic.Y / span.Y), PlayZ * ViewK, DuelZ * ViewK);
        var cWant = (lo + hi) / 2f;
        bool fresh = !_insShow || lead != _insLead || target != _insTarget || pair != _insPair;
        if (fresh)
        {
            _insLead = lead; _insTarget = target; _insPair = pair; _insSecond = pair ? second : -1;
            _insLabel = pair ? "DOS EN MARCHA" : target == 4 ? "HACIA HOME" : $"HACIA {BaseName(target)}";
            if (!_insShow) { _insC = cWant; _insLz = MathF.Log(zWant); }
            _insShow = true; _insVer++;
            InsetWake?.Invoke();
        }
        float f = 1f - MathF.Exp(-adt * 5f);
        _insC = _insC.Lerp(cWant, f);
        _insLz = Mathf.Lerp(_insLz, MathF.Log(zWant), f);
    }

    static string BaseName(int b) => b switch { 1 => "PRIMERA", 2 => "SEGUNDA", 3 => "TERCERA", _ => "HOME" };

    void ResetInset()
    {
        bool was = _insShow;
        _insShow = false; _insPair = false; _insLead = _insTarget = _insSecond = -1; _insLabel = "";
        if (was) { _insVer++; InsetWake?.Invoke(); }
    }

    // ─── hi-res layers ───

    /// <summary>Plans the hi-res bakes: the near rectangle around home (what the duel framing shows) and the
    /// pixels per metre of the near and mid bakes, capped by the texture budget.</summary>
    void PlanHiRes(out Rect2 nearRect, out float nearS, out float midS)
    {
        var view = DesignSize;
        float zd = DuelZ * ViewK * ZoomBoost;
        float pk = Math.Max(1f, PhysK());
        // The duel view's world footprint, centred where the duel framing rests, never smaller than the default.
        var half = view / (2f * zd) + new Vector2(3f, 3f);
        var c = new Vector2(0f, 0.3f * view.Y / zd);
        var r = new Rect2(c - half, half * 2f).Merge(new Rect2(-27, -5, 54, 31));
        nearRect = new Rect2(Mathf.Floor(r.Position.X), Mathf.Floor(r.Position.Y), Mathf.Ceil(r.Size.X), Mathf.Ceil(r.Size.Y));
        nearS = FitScale(zd * pk, nearRect.Size, 24e6f);
        midS = FitScale(PlayZMax * ViewK * pk, MidRect.Size, 24e6f);
    }

    /// <summary>Turns the hi-res near and mid layers on (with fresh bakes) or off. Only the full-scale park has them.</summary>
    void PrepareHiRes(bool on)
    {
        _nearOn = _midOn = on && _mat != null;
        if (!_nearOn) { _bakeStage = 0; _near.Visible = _mid.Visible = false; return; }
        PlanHiRes(out var nr, out var tn, out var tm);
        _nearRect = nr; _nearS = tn; _midS = tm; _bakeK = Math.Max(1f, PhysK());
        _matNear = SubMat(nr);
        _matMid = SubMat(MidRect);
        var szN = new Vector2I(Math.Max(2, (int)(nr.Size.X * tn)), Math.Max(2, (int)(nr.Size.Y * tn)));
        var szM = new Vector2I(Math.Max(2, (int)(MidRect.Size.X * tm)), Math.Max(2, (int)(MidRect.Size.Y * tm)));
        _vpNear.Size = szN; _canvasNear.Position = Vector2.Zero; _canvasNear.Size = szN; _canvasNear.Material = _matNear;
        _vpMid.Size = szM; _canvasMid.Position = Vector2.Zero; _canvasMid.Size = szM; _canvasMid.Material = _matMid;
        // The near and mid bakes follow over the next frames (StepBake), one a frame.
        _bakeStage = 1;
    }

    /// <summary>The park material over a world sub-rectangle, lit as the park is now.</summary>
    ShaderMaterial SubMat(Rect2 r)
    {
        var m = (ShaderMaterial)_mat.Duplicate();
        m.SetShaderParameter("world", new Vector4(r.Position.X, r.Position.Y, r.End.X, r.End.Y));
        ParkShader.SetHour(m, _night, _warm, _sunNow);
        return m;
    }

    /// <summary>--arcade-demo DIR: once the park is in, a demo plays a pitch and a hit and writes its frames to DIR.</summary>
    void MaybeStartDemo()
    {
        var a = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(a, "--arcade-demo");
        if (i < 0 || i + 1 >= a.Length || _park == null || _away == null || GetNodeOrNull("DemoRunner") != null) return;
        AddChild(new DemoRunner(this, a[i + 1]) { Name = "DemoRunner" });
    }
}
