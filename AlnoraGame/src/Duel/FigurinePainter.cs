using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// TUAR-011 - the marker arrow over the held figure, presentation only. A new holder's arrow pops in with
/// overshoot and then bobs; the previous holder's arrow flicks upward and fades out.
/// </summary>
public sealed class FigMarker
{
    public FigMarkKind Kind;
    FigActor _on, _off; float _inAt = -1, _outAt = -1; Vector2 _outTip; float _outSize;
    public const float PopDur = .34f, FlickDur = .22f, BobHz = 1.5f;
    public void Set(FigActor a, float now)
    {
        // Setting the same holder again restarts neither the pop nor the flick.
        if (ReferenceEquals(a, _on)) return;
        // Only one outgoing arrow is tracked, so a second handover inside FlickDur replaces the
        // previous one.
        if (_on != null) { _off = _on; _outAt = now; }     // fling: the old holder keeps its arrow while the new one pops in
        _on = a; _inAt = a != null ? now : -1;
    }
    public FigActor On => _on;
    public FigActor Off => _off;
    public void Clear() { _on = _off = null; _inAt = _outAt = -1; }
    /// <summary>
    /// After the flick time Live turns false even before Draw clears _off.
    /// </summary>
    public bool Live(float now) => _on != null || (_off != null && now - _outAt < FlickDur);
    public void KeepOut(Vector2 tip, float size) { _outTip = tip; _outSize = size; }

    public void Draw(FigBatch b, float now, Vector2 tip, float s, Color team, Vector2 offTip, float offS, Color offTeam)
    {
        if (_off != null)
        {
            float k = (now - _outAt) / FlickDur;
            // _off is cleared only when Draw runs, so Off stays non-null until the next draw.
            if (k >= 1) _off = null;
            else { float e = k * k; Arrow(b, offTip + new Vector2(0, -22 * e), offS, 1 - .55f * k, 1 + .70f * k, 1 - e, offTeam); }
        }
        if (_on == null) return;
        float age = now - _inAt, sx = 1, sy = 1, lift = 0, alpha = 1;
        if (age < PopDur)                // pop in from quarter size with overshoot and a 14 px drop, then settle into the bob
        {
            // Growth finishes at 45% of the pop; after that only the ringing squash changes the
            // shape.
            float p = age / PopDur, g = Math.Min(1, p / .45f);
            // Back-out curve: 0 at g=0, 1 at g=1, and above 1 in between, giving the overshoot.
            float osc = 1 + 2.7f * MathF.Pow(g - 1, 3) + 1.7f * MathF.Pow(g - 1, 2);
            float ring = MathF.Exp(-5.5f * p) * MathF.Cos(13 * p);
            // With osc above 1 lift turns positive and the arrow dips below its rest point before
            // settling.
            lift = -14 * (1 - osc);
            // The decaying ring squashes width and stretches height in opposite phase, so the
            // arrow wobbles instead of just scaling.
            sx = (.25f + .75f * g) * (1 - .28f * ring);
            sy = (.25f + .75f * g) * (1 + .38f * ring);
            alpha = Math.Min(1, p * 4);
            Splash(b, tip, s, p);
        }
        // Bob starts at the end of the pop, so the pop hands over to the bob without a jump.
        float bob = (age - PopDur) * BobHz * Mathf.Tau, by = age > PopDur ? -2.4f * (.5f + .5f * MathF.Sin(bob)) : 0,
              tilt = age > PopDur ? .06f * MathF.Sin(bob + 1.2f) : 0;
        Arrow(b, tip + new Vector2(0, lift + by), s, sx * (1 + tilt), sy * (1 - tilt * .6f), alpha, team);
    }

    /// <summary>Pop splash (TUAR-011): a fading glow above the tip and a ring of inked droplets flung outward.</summary>
    static void Splash(FigBatch b, Vector2 tip, float s, float k)
    {
        float grow = 1 - (1 - k) * (1 - k), fade = 1 - k;
        Color edge = new(FigPainter.Ink, .7f * fade), fill = new(White, fade);
        if (k < .5f) b.Ellipse(tip + new Vector2(0, -s * .45f), s * (.9f + .8f * k), s * (.45f + .3f * k), 0, new Color(White, .45f * (1 - 2 * k)));
        for (int i = 0; i < DropA.Length; i++)
        {
            Vector2 d = new(MathF.Cos(DropA[i]), MathF.Sin(DropA[i]));
            float r = s * (.26f - .20f * k) * (i % 2 == 0 ? 1f : .7f);
            // Droplets shrink with k, and ones under 0.3 px are skipped, not drawn.
            if (r <= .3f) continue;
            Vector2 c = tip + d * (s * DropR[i] * grow) + new Vector2(0, -s * .5f);
            b.Ellipse(c, r + .8f, r + .8f, 0, edge);
            b.Ellipse(c, r, r, 0, fill);
        }
    }

    static readonly Color White = Color.FromHtml("#FFFCF4"), Red = Color.FromHtml("#B8323F");

    /// <summary>The marker arrow: a shaft capsule and a two-half head, each over an ink edge and a drop shadow, with a
    /// team-coloured stripe on the shaft and an accent fan on the head (TUAR-011). sx/sy carry the pop and the
    /// settled tilt; alpha fades the whole mark.</summary>
    void Arrow(FigBatch b, Vector2 tip, float s, float sx, float sy, float alpha, Color team)
    {
        // An invisible or zero-scaled arrow adds no geometry.
        if (alpha <= .01f || sx <= .01f || sy <= .01f) return;
        bool ctrl = Kind == FigMarkKind.Controlled;
        Color fill = ctrl ? Red : White, rim = ctrl ? White : Red;
        Color edge = new(FigPainter.Ink, .9f * alpha), halo = new(FigPainter.Ink, .3f * alpha);
        // Callers pass team by value, so setting its alpha here has no effect outside.
        fill.A = alpha; rim.A = alpha; team.A = alpha;
        float w = s * sx, h = s * sy;
        // Unit arrow coordinates scale by w and h, so the pop and tilt stretch the whole mark
        // about the tip.
        Vector2 P(float x, float y) => tip + new Vector2(x * w, y * h);
        float e = Math.Max(1f, s * .13f);
        Vector2 ta = P(.02f, -.8f), tb = P(-.12f, -2.05f);
        Vector2 ol = new(s * .22f + 1, s * .3f + 1.2f);                     // drop-shadow offset
        // Layers are painted back to front: shadow, ink edge, fill, stripe, accent.
        b.Capsule(ta + ol, tb + ol, s * .36f * sx + e, s * .14f * sx + e, halo);
        Half(b, tip + ol + new Vector2(0, e), w + e, h + e, -1, halo);
        Half(b, tip + ol + new Vector2(0, e), w + e, h + e, +1, halo);
        b.Capsule(ta, tb, s * .36f * sx + e, s * .14f * sx + e * .8f, edge);
        b.Capsule(ta, tb, s * .36f * sx, s * .14f * sx, fill);
        b.Line(P(-.02f, -1), P(-.1f, -1.75f), Math.Max(.8f, s * .09f * sx), team);   // team stripe along the shaft
        Half(b, tip + new Vector2(0, e * .9f), w + e, h + e * .9f, -1, edge);
        Half(b, tip + new Vector2(0, e * .9f), w + e, h + e * .9f, +1, edge);
        Half(b, tip, w, h, -1, fill);
        Half(b, tip, w, h, +1, fill);
        // _p is reused by Half, so the accent is written after the last Half call.
        _p[0] = P(.08f, -.32f); _p[1] = P(.74f, -1f); _p[2] = P(.44f, -1.02f); _p[3] = P(.08f, -.62f);   // accent
        b.Fan(new ReadOnlySpan<Vector2>(_p, 0, 4), rim);
    }

    // One half of the arrowhead as a 4-point fan from the tip; side -1 is the left half, +1 the right.
    void Half(FigBatch b, Vector2 tip, float w, float h, float side, Color c)
    {
        _p[0] = tip; _p[1] = tip + new Vector2(side * w, -1.12f * h);
        _p[2] = tip + new Vector2(side * w * .38f, -1.2f * h); _p[3] = tip + new Vector2(0, -.78f * h);
        b.Fan(new ReadOnlySpan<Vector2>(_p, 0, 4), c);
    }
    static readonly float[] DropA = [-2.7f, -1.95f, -1.2f, -.45f, .35f, 2.75f], DropR = [1.5f, 1.9f, 1.4f, 1.8f, 1.3f, 1.25f];
    readonly Vector2[] _p = new Vector2[4];
}

/// <summary>Figure camera: a flat map (ToS: centre C, zoom Z) plus a pinhole eye built by Look for perspective
/// projection (P3/P2).</summary>
public struct FigCam
{
    public Vector2 Half, C;
    public float Z, S;
    public bool Persp;
    public Vector3 Eye, Fw, Rt, Upv;   // perspective basis: forward, right, up
    public float Fl;                   // perspective focal length (screen px)
    public readonly Vector2 ToS(float x, float y) => Half + new Vector2((x - C.X) * Z, (C.Y - y) * Z);
    public static FigCam Look(Vector3 eye, Vector3 target, float fovDeg, Vector2 size, float s)
    {
        var f = (target - eye).Normalized();
        // Building the right axis from Vector3.Back keeps +Z as world up; looking straight along Z
        // gives a zero right vector.
        var r = f.Cross(Vector3.Back).Normalized();
        var u = r.Cross(f);
        // Fl is half the screen height over tan(half fov): 60 deg on a 720 px tall view gives
        // 360/0.577, about 624 px.
        return new FigCam { Persp = true, Eye = eye, Fw = f, Rt = r, Upv = u, Half = size / 2, S = s, Z = 1, Fl = size.Y / 2 / MathF.Tan(fovDeg * Mathf.Pi / 360) };
    }
    /// <summary>P3: screen x, y and the negated view depth, with the depth clamped to stay in front of the eye.</summary>
    public readonly Vector3 P3(Vector3 w)
    {
        var d = w - Eye;
        // The depth floor of 0.05 keeps points at or behind the eye from dividing by zero or
        // flipping across the screen.
        float k = MathF.Max(d.Dot(Fw), .05f);
        // Screen Y grows downward, so the up component is subtracted.
        return new Vector3(Half.X + Fl * d.Dot(Rt) / k, Half.Y - Fl * d.Dot(Upv) / k, -k);
    }
    public readonly Vector2 P2(Vector3 w) { var p = P3(w); return new Vector2(p.X, p.Y); }
    public readonly float Depth(Vector3 w) => (w - Eye).Dot(Fw);
    /// <summary>Pixels per metre at the depth plane of w.</summary>
    public readonly float Ppm(Vector3 w) => Fl / MathF.Max(.05f, (w - Eye).Dot(Fw));
    /// <summary>Horizontal direction toward the camera.</summary>
    public readonly Vector3 ToCamH(Vector3 w) { var d = Eye - w; d.Z = 0; return d.LengthSquared() > 1e-6f ? d.Normalized() : Vector3.Zero; }
    /// <summary>Full direction toward the camera.</summary>
    public readonly Vector3 ToCam(Vector3 w) => (Eye - w).Normalized();
}
