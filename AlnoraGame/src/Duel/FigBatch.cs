using System;
using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// Low-level batch for the figurine look: indexed triangle meshes submitted in one call. Primitives write
/// straight into preallocated backing arrays; nothing boxes or grows.
/// </summary>
public sealed class FigBatch
{
    // Headroom, not a per-frame cost: the buffers live on the batch and only the used part is submitted.
    const int MaxV = 0x10000, MaxI = 0x30000;
    /// <summary>
    /// Positions and colours share the vertex index _nv; _i holds triangle indices into them.
    /// </summary>
    readonly Vector2[] _p = new Vector2[MaxV];
    readonly Color[] _c = new Color[MaxV];
    readonly int[] _i = new int[MaxI];
    /// <summary>
    /// Shared scratch for outline points: 96 covers the largest capsule (two caps of up to 21
    /// points) and half ellipse, and being static it allows use from one thread only.
    /// </summary>
    static readonly Vector2[] Tmp = new Vector2[96];
    int _nv, _ni;

    /// <summary>TUAR-006: when valid, Room() flushes the pending batch into this canvas item instead of refusing
    /// a primitive that no longer fits.</summary>
    public Rid AutoFlush;

    public void Flush(Rid item)
    {
        // Triangles are submitted only when indices exist; the counters reset either way.
        if (_ni > 0)
            // The engine call takes arrays, so the used part of each buffer is copied out.
            RenderingServer.CanvasItemAddTriangleArray(item, _i[.._ni], _p[.._nv], _c[.._nv]);
        _nv = _ni = 0;
    }

    /// <summary>TUAR-006: drop the pending batch WITHOUT submitting it. Buffers stay allocated.</summary>
    public void Discard() { _nv = _ni = 0; }
    /// <summary>
    /// Triangle counts here are estimated as three indices per vertex. Without AutoFlush a full
    /// batch drops the primitive silently; with it the pending batch is submitted first. A
    /// primitive larger than the whole buffer is always refused.
    /// </summary>
    bool Room(int nv) { if (_nv + nv <= MaxV && _ni + nv * 3 <= MaxI) return true; if (!AutoFlush.IsValid || nv * 3 > MaxI) return false; Flush(AutoFlush); return true; }

    /// <summary>Convex polygon as a triangle fan.</summary>
    public void Fan(ReadOnlySpan<Vector2> pts, Color c)
    {
        int n = pts.Length;
        if (n < 3 || !Room(n)) return;
        int v0 = _nv;
        pts.CopyTo(new Span<Vector2>(_p, v0, n));
        Array.Fill(_c, c, v0, n);
        _nv += n;
        var t = _i; int ti = _ni;
        // n points give n-2 triangles, all sharing the first vertex.
        for (int i = 1; i < n - 1; i++) { t[ti] = v0; t[ti + 1] = v0 + i; t[ti + 2] = v0 + i + 1; ti += 3; }
        _ni = ti;
    }

    /// <summary>TUAR-002 - a polygon fanned from its centroid, so star-shaped (non-convex) outlines fill cleanly.</summary>
    public void Star(ReadOnlySpan<Vector2> pts, Color c)
    {
        int n = pts.Length;
        // Room is checked before any write, so a rejected polygon leaves no partial vertices or
        // indices.
        if (n < 3 || !Room(n + 1)) return;     // all or nothing
        Vector2 ctr = Vector2.Zero;
        for (int i = 0; i < n; i++) ctr += pts[i];
        ctr /= n;
        int v0 = _nv;
        _p[_nv] = ctr; _c[_nv++] = c;
        for (int i = 0; i < n; i++) { _p[_nv] = pts[i]; _c[_nv++] = c; }
        // The modulo closes the ring by joining the last outline point back to the first.
        for (int i = 0; i < n; i++) { _i[_ni++] = v0; _i[_ni++] = v0 + 1 + i; _i[_ni++] = v0 + 1 + (i + 1) % n; }
    }

    public static float PxScale = 1;
    static ulong _scaleFrame = ulong.MaxValue;
    /// <summary>
    /// Recomputed at most once per process frame however many canvas items call it.
    /// </summary>
    public static void UpdateScale(CanvasItem ci) { ulong f = Engine.GetProcessFrames(); if (f == _scaleFrame) return; _scaleFrame = f; var t = ci.GetViewportTransform(); PxScale = Math.Clamp(t.X.Length(), 1f, 4f); }   // canvas px per world px, ~1 default

    /// <summary>~1.1 segs per final canvas px, floored so near figures stay round and capped for batch size;
    /// shared by the ellipse paths.</summary>
    public static int Segs(float r) => Math.Clamp((int)(r * PxScale * 1.1f) + 6, 8, 44);

    // Cos/sin tables per segment count, so the hot paths do no trig in the steady state.
    public static readonly float[][] CosT = Ring(true), SinT = Ring(false);
    /// <summary>
    /// Tables go up to 48 segments, above the 44 cap from Segs; entry n holds n angles evenly
    /// spread over a full turn.
    /// </summary>
    static float[][] Ring(bool cos) { var t = new float[49][]; for (int n = 0; n < t.Length; n++) { t[n] = new float[n]; for (int i = 0; i < n; i++) { float a = i * Mathf.Tau / n; t[n][i] = cos ? MathF.Cos(a) : MathF.Sin(a); } } return t; }

    public void Ellipse(Vector2 c, float rx, float ry, float rot, Color col)
    {
        rx = Math.Max(0.4f, rx); ry = Math.Max(0.4f, ry);   // floor the radii so tiny ellipses don't degenerate
        int seg = Segs(Math.Max(rx, ry));
        float cb = MathF.Cos(rot), sb = MathF.Sin(rot);
        float[] cs = CosT[seg], sn = SinT[seg];
        for (int i = 0; i < seg; i++) { float x = cs[i] * rx, y = sn[i] * ry; Tmp[i] = c + new Vector2(x * cb - y * sb, x * sb + y * cb); }
        Fan(new ReadOnlySpan<Vector2>(Tmp, 0, seg), col);
    }

    /// <summary>TUAR-012 - an upper half-ellipse fan with a flat bottom, optionally extended downward by drop.</summary>
    public void HalfEllipse(Vector2 c, float rx, float ry, float rot, Color col, float drop = 0)
    {
        // Half the full segment count plus 2, so small arcs still get a few steps; seg+1 points
        // keep both ends of the flat base.
        int seg = Segs(Math.Max(rx, ry)) / 2 + 2;
        float cb = MathF.Cos(rot), sb = MathF.Sin(rot);
        int n = 0;
        for (int i = 0; i <= seg; i++)
        {
            float a = Mathf.Pi + i * Mathf.Pi / seg;                       // 180 -> 360 deg: the top half only
            float lx = MathF.Cos(a) * rx, ly = MathF.Sin(a) * ry;
            Tmp[n++] = c + new Vector2(lx * cb - ly * sb, lx * sb + ly * cb);
        }
        // The two extra points run along the rotated local +Y, extending the flat base by drop.
        if (drop > 0) { Vector2 nrm = new Vector2(-sb, cb) * drop, L = Tmp[n - 1], F = Tmp[0]; Tmp[n++] = L + nrm; Tmp[n++] = F + nrm; }
        Fan(new ReadOnlySpan<Vector2>(Tmp, 0, n), col);
    }

    // TUAR-010 - two round end caps of radius r1 and r2 joined along their tangents.
    public void Capsule(Vector2 a, Vector2 b, float r1, float r2, Color col)
    {
        r1 = Math.Max(0.4f, r1); r2 = Math.Max(0.4f, r2);
        float dx = b.X - a.X, dy = b.Y - a.Y, len = MathF.Sqrt(dx * dx + dy * dy);
        // When one cap contains the other there is no outer tangent, so only the larger cap is
        // drawn as a circle.
        if (len <= Math.Abs(r1 - r2) + .01f) { Vector2 C = r1 > r2 ? a : b; float M = Math.Max(.5f, Math.Max(r1, r2)); Ellipse(C, M, M, 0, col); return; }
        // b0 is the angle from the axis to the tangent points; Acos is clamped against rounding
        // just outside [-1, 1].
        float ang = MathF.Atan2(dy, dx), b0 = MathF.Acos(Math.Clamp((r1 - r2) / len, -1f, 1f));
        int s1 = Math.Clamp((int)(r1 * PxScale * .9f) + 5, 5, 20), s2 = Math.Clamp((int)(r2 * PxScale * .9f) + 5, 5, 20);
        int n = 0;
        // Adding Tau makes the a cap sweep the far side, away from b.
        float o1 = ang + b0, o2 = ang - b0 + Mathf.Tau;   // around the a cap, then the b cap
        for (int i = 0; i <= s1; i++) { float a2 = o1 + (o2 - o1) * i / s1; Tmp[n++] = a + new Vector2(MathF.Cos(a2), MathF.Sin(a2)) * r1; }
        float q2 = ang - b0, q1 = ang + b0;
        for (int i = 0; i <= s2; i++) { float a2 = q2 + (q1 - q2) * i / s2; Tmp[n++] = b + new Vector2(MathF.Cos(a2), MathF.Sin(a2)) * r2; }
        Fan(new ReadOnlySpan<Vector2>(Tmp, 0, n), col);
    }

    // Soft ellipse: a solid core out to core times the radius, then a feathered rim fading to alpha 0.
    public void SoftEllipse(Vector2 c, float rx, float ry, Color col, float core = .55f)
    {
        rx = Math.Max(.6f, rx); ry = Math.Max(.6f, ry);
        int n = Segs(Math.Max(rx, ry));
        // Each segment writes 9 indices rather than the 3 Room assumes, so indices are checked
        // separately and a full batch skips the ellipse.
        if (!Room(1 + 2 * n) || _ni + n * 9 > MaxI) return;
        Color fade = new(col, 0);
        int v0 = _nv;
        _p[_nv] = c; _c[_nv++] = col;
        float[] cs = CosT[n], sn = SinT[n];
        for (int i = 0; i < n; i++)
        {
            Vector2 d = new(cs[i] * rx, sn[i] * ry);
            _p[_nv] = c + d * core; _c[_nv++] = col;
            _p[_nv] = c + d; _c[_nv++] = fade;
        }
        for (int i = 0; i < n; i++)
        {
            // Vertices alternate per segment as inner core point, then outer faded point; n2 wraps
            // the last segment back to the first.
            int o = v0 + 1 + 2 * i, n2 = v0 + 1 + 2 * ((i + 1) % n);
            _i[_ni++] = v0; _i[_ni++] = o; _i[_ni++] = n2;
            _i[_ni++] = o; _i[_ni++] = o + 1; _i[_ni++] = n2 + 1;
            _i[_ni++] = o; _i[_ni++] = n2 + 1; _i[_ni++] = n2;
        }
    }

    /// <summary>Screen strip over explicit polyline points (ROUND-49): per point the offset is the half-width / cos(half
    /// the turn) along the averaged segment normals, so interior caps meet without a notch or fold. closed rings the
    /// polyline; an open one that double-backs through its own middle can still pinch where three points turn together.</summary>
    public void Strip(ReadOnlySpan<Vector2> pts, float w, Color col, bool closed = false)
    {
        int n = pts.Length;
        // Room reserves two extra vertices for the repeated closing point of a ring.
        if (n < 2 || !Room(n * 2 + 2)) return;
        float hw = w / 2;
        // A closed strip repeats point 0 at the end so the final quad joins back to the start.
        int v0 = _nv, lim = closed ? n + 1 : n;
        for (int o = 0; o < lim; o++)
        {
            int k = o % n;
            Vector2 Q = pts[k];
            // Open ends reuse their own point as neighbour, so their direction comes from the
            // single real segment.
            Vector2 Qp = closed || k > 0 ? pts[(k - 1 + n) % n] : Q, Qn = closed || k < n - 1 ? pts[(k + 1) % n] : Q;
            Vector2 dp = Q - Qp, dn = Qn - Q;
            float lp = dp.Length(), ln = dn.Length();
            dp = lp > 1e-5f ? dp / lp : Vector2.Zero; dn = ln > 1e-5f ? dn / ln : Vector2.Zero;
            Vector2 nr = dp + dn; float nl = nr.Length();
            // For a full reversal the averaged direction cancels, so the adjacent segment is used
            // instead.
            nr = nl > 1e-5f ? nr / nl : (ln > 1e-5f ? dn : dp);
            Vector2 nrm = new(-nr.Y, nr.X), seg = lp > 1e-5f ? dp : dn;
            // Example: a 90 degree turn has cos 45 deg = 0.707, widening the half width about
            // 1.41x; the 0.35 floor and 2.5 cap keep sharp hairpins from spiking.
            float k2 = Math.Clamp(1 / Math.Max(.35f, MathF.Abs(nrm.Dot(new Vector2(-seg.Y, seg.X)))), 1, 2.5f);   // across a joint the half width widens by 1/cos(half turn), capped at 2.5x
            _p[_nv] = Q + nrm * (hw * k2); _c[_nv++] = col;
            _p[_nv] = Q - nrm * (hw * k2); _c[_nv++] = col;
        }
        for (int o = 0; o < lim - 1; o++)
        {
            int s = v0 + o * 2;
            _i[_ni++] = s; _i[_ni++] = s + 1; _i[_ni++] = s + 2;
            _i[_ni++] = s + 1; _i[_ni++] = s + 3; _i[_ni++] = s + 2;
        }
    }

    /// <summary>A straight stroke of width w: a capsule with equal ends.</summary>
    public void Line(Vector2 a, Vector2 b, float w, Color col)
    { Capsule(a, b, w / 2, w / 2, col); }
}
