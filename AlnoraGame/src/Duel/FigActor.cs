using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// One figurine on the field (fielder, batter or runner): where it stands, where the sim has it, its heading and
/// gait, the move and clip it is playing, and its posed joints in figure space (x forward, y left, z up), which the
/// painter, the 3D rig and the Lab all read. A new pose or clip cross-fades from whatever was shown.
/// </summary>
public sealed class FigActor
{
    /// <summary>Metres of ground one full stride cycle covers (the gait phase turns once per stride).</summary>
    public const float Stride = 3.7f;
    const float TurnRate = 10f, DefaultFade = 0.15f, RunSpd = 1.5f;
    static readonly object Procedural = new();

    /// <summary>Drawn position on the ground (world metres).</summary>
    public Vector2 Pos;
    /// <summary>Where the sim puts the figure; the drawn position is this plus <see cref="Off"/> unless anchored.</summary>
    public Vector2 SimPos;
    /// <summary>Drawn-minus-sim offset, left by an anchored clip and settled back to zero afterwards.</summary>
    public Vector2 Off;
    /// <summary>Heading on the ground (radians, 0 = +x).</summary>
    public float Hd;
    /// <summary>Height of the figure's ground under it.</summary>
    public float Z0;
    /// <summary>Ground speed (world metres per second) and gait phase (radians).</summary>
    public float Spd, Ph;
    public FigRole Role = FigRole.Fielder;
    public FigKit Kit;
    /// <summary>The scripted move and its clock, heading, base and whether a throw missed the figure.</summary>
    public FigMove Move;
    public float MoveT0, MoveHd;
    public int MoveBase;
    public bool MoveMiss;
    /// <summary>The clip run the figure is playing, if any.</summary>
    public FigClipRun Run;
    /// <summary>The clip last posed and its clip time; null after a procedural pose.</summary>
    public FigAnimClip Clip;
    public float ClipT;
    /// <summary>Clip time of the run loop, carried from frame to frame.</summary>
    public float LoopT;
    /// <summary>Drawn as a left-hander (or a left-handed batter).</summary>
    public bool Mirror;
    /// <summary>Swing phase of the procedural bat (0..1); 1 and above puts the bat away.</summary>
    public float SwingK = 1f;
    /// <summary>True while the bat comes from the clip's bat slots (<see cref="BatK"/> knob, <see cref="BatT"/> tip).</summary>
    public bool BatBaked;
    public Vector3 BatK, BatT;
    /// <summary>Posed joints, figure space (<see cref="FigJoints"/> slots).</summary>
    public readonly Vector3[] J = new Vector3[FigAnimClip.MaxJ];
    /// <summary>Facing (from the head), chest normal and spine up, unit vectors in figure space.</summary>
    public Vector3 Fwd = Vector3.Right, ChestN = Vector3.Right, Up = Vector3.Back;
    /// <summary>The name-tag slot this figure used last frame, tried first next frame.</summary>
    public int TagSlot;

    /// <summary>Batters and runners wear the helmet and no glove.</summary>
    public bool Helmet => Role is FigRole.Batter or FigRole.Runner;
    public bool NoGlove => Role is FigRole.Batter or FigRole.Runner;

    readonly Vector3[] _buf = new Vector3[FigAnimClip.MaxJ], _from = new Vector3[FigAnimClip.MaxJ],
                       _shown = new Vector3[FigAnimClip.MaxJ];
    object _src;
    float _xT, _xDur;
    bool _fresh = true, _tracked;
    Vector2 _vel;
    // Anchor: the clip's root placed in the world from an origin, heading, scale and root scale.
    bool _anch;
    FigAnimClip _aClip;
    float _aT0, _aHd, _aS, _aK, _aBlend, _aKUntil;
    Vector2 _aO, _aOff;

    public FigActor()
    {
        FigPose.Stand.Solve(_shown);
        FigAnimClip.ToActor(_shown, this);
    }

    /// <summary>Rotates v by a radians.</summary>
    public static Vector2 Rot(float a, Vector2 v)
    {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    /// <summary>An angle wrapped into (-π, π].</summary>
    public static float Wrap(float a)
    {
        a = MathF.IEEERemainder(a, MathF.Tau);
        return a <= -MathF.PI ? a + MathF.Tau : a;
    }

    /// <summary>A figure-space point in world coordinates (x, y on the ground, z up) at figure scale s.</summary>
    public Vector3 WorldOf(Vector3 local, float s)
    {
        var g = Pos + Rot(Hd, new Vector2(local.X, local.Y)) * s;
        return new Vector3(g.X, g.Y, Z0 + local.Z * s);
    }

    /// <summary>A fresh figure: no move, clip, anchor or offset, and the next pose shows at once.</summary>
    public void Reset()
    {
        Off = Vector2.Zero; _vel = Vector2.Zero; Spd = 0f; Ph = 0f; _tracked = false;
        Move = FigMove.None; MoveT0 = MoveHd = 0f; MoveBase = 0; MoveMiss = false;
        Run = default; Clip = null; ClipT = LoopT = 0f; BatBaked = false; TagSlot = 0;
        _anch = false; _aClip = null; _src = null; _xDur = 0f; _fresh = true;
    }

    /// <summary>Follows the sim position: speed and gait phase come from its motion, and the drawn position
    /// follows it (plus the offset) unless a clip holds the figure.</summary>
    public void Track(Vector2 sim, float dt)
    {
        if (_tracked && dt > 0f)
        {
            var v = (sim - SimPos) / dt;
            _vel = _vel.Lerp(v, 1f - MathF.Exp(-dt * 12f));
        }
        else _vel = Vector2.Zero;
        SimPos = sim; _tracked = true;
        Spd = _vel.Length();
        Ph = (Ph + dt * Spd * MathF.Tau / Stride) % MathF.Tau;
        if (!_anch) Pos = SimPos + Off;
    }

    /// <summary>Closes the drawn-minus-sim offset: an exponential settle, never slower than minSpeed metres per
    /// second.</summary>
    public void SettleOff(float dt, float minSpeed)
    {
        float len = Off.Length();
        if (len <= 1e-5f) { Off = Vector2.Zero; return; }
        float step = MathF.Max(len * (1f - MathF.Exp(-dt * 4f)), minSpeed * dt);
        Off = step >= len ? Vector2.Zero : Off * (1f - step / len);
        if (!_anch) Pos = SimPos + Off;
    }

    /// <summary>Places clip c's root in the world while it plays: origin plus its root track turned by hd and scaled
    /// by s, the track itself scaled by k up to clip time kUntil. The gap between where the figure stands and the
    /// root at clip time t0 closes over blend clip-seconds.</summary>
    public void Anchor(FigAnimClip c, float t0, Vector2 origin, float hd, float s, float k, float blend,
                       float kUntil = float.MaxValue)
    {
        _anch = true; _aClip = c; _aT0 = t0; _aO = origin; _aHd = hd; _aS = s; _aK = k;
        _aBlend = blend; _aKUntil = kUntil;
        _aOff = Vector2.Zero;
        _aOff = Pos - AnchorPos(t0);
    }

    /// <summary>Lets go of the anchor; the offset it left settles through <see cref="SettleOff"/>.</summary>
    public void Unanchor()
    {
        if (_anch) Off = Pos - SimPos;
        _anch = false; _aClip = null;
    }

    Vector2 AnchorPos(float ct)
    {
        var c = _aClip;
        Vector2 r = ct <= _aKUntil ? c.RootAt(ct, Mirror) * _aK
            : c.RootAt(_aKUntil, Mirror) * _aK + (c.RootAt(ct, Mirror) - c.RootAt(_aKUntil, Mirror));
        float w = _aBlend > 0f ? Math.Clamp((ct - _aT0) / _aBlend, 0f, 1f) : 1f;
        return _aO + Rot(_aHd, r) * _aS + _aOff * (1f - w);
    }

    /// <summary>Starts a cross-fade of dur seconds from the pose now on screen, to hide a jump in the clip.</summary>
    public void Cut(float dur)
    {
        Array.Copy(_shown, _from, _from.Length);
        _xT = 0f; _xDur = dur;
    }

    /// <summary>Poses the figure from a procedural pose, facing hd or else the way it runs or toward face.</summary>
    public void Pose(in FigPose p, float dt, float? hd, Vector2 face = default, bool snap = false)
    {
        p.Solve(_buf);
        if (Mirror) MirrorBuf(_buf);
        Show(Procedural, DefaultFade, dt, snap);
        Clip = null; ClipT = 0f; BatBaked = false;
        Face(hd, face, dt, snap);
    }

    /// <summary>Poses the figure from clip c at clip time t, cross-fading over fade seconds when the clip changes.
    /// An anchor on this clip places the figure. When the clip plays at a set heading (hd, or its anchor's) the
    /// clip's own root turn turns the body on top of it; a figure facing its run or a point keeps that facing.</summary>
    public void PoseClip(FigAnimClip c, float t, float fade, float dt, float? hd, Vector2 face = default, bool snap = false)
    {
        c.Sample(t, _buf, Mirror, out var root);
        bool anchored = _anch && ReferenceEquals(_aClip, c);
        if (root.Z != 0f && (hd.HasValue || anchored))
            for (int i = 0; i < _buf.Length; i++)
            {
                var q = Rot(root.Z, new Vector2(_buf[i].X, _buf[i].Y));
                _buf[i] = new Vector3(q.X, q.Y, _buf[i].Z);
            }
        if (anchored) { Pos = AnchorPos(t); Off = Pos - SimPos; }
        Show(c, fade, dt, snap);
        Clip = c; ClipT = t;
        BatBaked = c.Bat;
        if (c.Bat) { BatK = _shown[FigAnimClip.BatK]; BatT = _shown[FigAnimClip.BatT]; }
        Face(hd, face, dt, snap);
    }

    void Show(object src, float fade, float dt, bool snap)
    {
        if (snap || _fresh)
        {
            Array.Copy(_buf, _shown, _shown.Length);
            _xDur = 0f; _fresh = false; _src = src;
        }
        else
        {
            if (!ReferenceEquals(src, _src))
            {
                Array.Copy(_shown, _from, _from.Length);
                _xT = 0f; _xDur = MathF.Max(0f, fade); _src = src;
            }
            if (_xDur > 0f && _xT < _xDur)
            {
                _xT += dt;
                FigAnimClip.Blend(_from, _buf, FigPose.Ease(_xT / _xDur), _shown);
            }
            else Array.Copy(_buf, _shown, _shown.Length);
        }
        FigAnimClip.ToActor(_shown, this);
    }

    void Face(float? hd, Vector2 face, float dt, bool snap)
    {
        float target;
        if (hd is float h) target = h;
        else if (Spd > RunSpd && _vel.LengthSquared() > 0.01f) target = MathF.Atan2(_vel.Y, _vel.X);
        else
        {
            var d = face - Pos;
            if (d.LengthSquared() < 1e-4f) return;
            target = MathF.Atan2(d.Y, d.X);
        }
        Hd = snap ? Wrap(target) : Wrap(Hd + Wrap(target - Hd) * MathF.Min(1f, dt * TurnRate));
    }

    /// <summary>Mirrors a procedural pose the way <see cref="FigAnimClip.Sample"/> mirrors a clip: paired joints
    /// trade sides and y flips.</summary>
    static void MirrorBuf(Vector3[] b)
    {
        for (int i = 3; i < 17; i += 2) (b[i], b[i + 1]) = (b[i + 1], b[i]);
        for (int i = 0; i < b.Length; i++) b[i].Y = -b[i].Y;
    }
}
