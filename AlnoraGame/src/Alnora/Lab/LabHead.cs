using System;
using System.Collections.Generic;
using Godot;

namespace Alnora.Lab;

/// The head as a loft of rings: each ring is [z, front, back, half-width], with a
/// profile exponent that rounds the section like a superellipse, Gaussian bumps on
/// the face side (brow, nose, chin), and ears as ellipsoids.
public static class LabHead
{
    /// Build the head as mesh data.  [res] scales the resolution.
    public static LabMeshData Build(HeadP p, float R, float res = 1f)
    {
        var m = new LabMeshData();
        var rings = p.Rings;
        int nR = Math.Max(8, (int)(p.RingsN * res)), nC = Math.Max(8, (int)(p.Cols * res));
        var xs = new float[rings.Length]; var hs = new float[rings.Length]; var bs = new float[rings.Length]; var ws = new float[rings.Length];
        for (var i = 0; i < rings.Length; i++) { hs[i] = rings[i][0]; xs[i] = rings[i][1]; bs[i] = rings[i][2]; ws[i] = rings[i][3]; }
        float pow = 2f / p.Exp, zMid = (rings[0][0] + rings[^1][0]) * 0.5f;
        Vector3 anchor = new Vector3(0, 0, zMid) * R;          // the head's centre
        int first = m.Count;
        // The two poles sit at the ends of the block and ring vertices wrap around modulo nC, so
        // column nC maps back to column 0.
        int Idx(int ch, int ci) => ch == 0 ? first : ch == nR ? first + 1 + (nR - 1) * nC : first + 1 + (ch - 1) * nC + ((ci % nC) + nC) % nC;
        for (var ch = 0; ch <= nR; ch++)
        {
            // Cosine spacing over the head's length: rings cluster at the chin and the crown.
            float tMod = (float)ch / nR;
            // For nR = 44 the first step covers about 0.1% of the length against about 3.6% at
            // mid-head.
            float hT = rings[0][0] + (rings[^1][0] - rings[0][0]) * (1 - MathF.Cos(MathF.PI * tMod)) * 0.5f;
            var xch = Interp(hs, xs, hT); var cch = Interp(hs, bs, hT); var bump = MathF.Max(0f, Interp(hs, ws, hT));
            // Front and back reach are folded into a centre offset and a half-depth, so an
            // asymmetric profile stays continuous.
            float cz = (xch - cch) * 0.5f, hw = MathF.Max(0f, (xch + cch) * 0.5f);
            if (ch == 0 || ch == nR)
            {
                Add(m, new Vector3(cz, 0, hT) * R, 0f);
                continue;
            }
            for (var ci = 0; ci < nC; ci++)
            {
                float a = Mathf.Tau * ci / nC, s = MathF.Cos(a), u = MathF.Sin(a);
                float v = cz + hw * MathF.Sign(s) * MathF.Pow(MathF.Abs(s), pow);
                float uu = bump * MathF.Sign(u) * MathF.Pow(MathF.Abs(u), pow);
                // Bumps fade in over cos between 0.15 and 0.55, so they are only embossed on the
                // front of the head.
                float faceF = Smooth(0.15f, 0.55f, s);
                if (faceF > 0 && p.Bumps != null)
                    foreach (var b in p.Bumps) v += faceF * Bump(b, uu, hT);
                Add(m, new Vector3(v, uu, hT) * R, 0f);
            }
        }
        var tris = new List<(int, int, int)>();
        for (var ci = 0; ci < nC; ci++)
        {
            // These two fans close the chin and crown poles.
            tris.Add((Idx(0, 0), Idx(1, ci + 1), Idx(1, ci)));
            tris.Add((Idx(nR, 0), Idx(nR - 1, ci), Idx(nR - 1, ci + 1)));
        }
        for (var ch = 1; ch < nR - 1; ch++)
            for (var ci = 0; ci < nC; ci++)
            {
                int a = Idx(ch, ci), b = Idx(ch, ci + 1), c = Idx(ch + 1, ci), d = Idx(ch + 1, ci + 1);
                tris.Add((a, c, d)); tris.Add((a, d, b));
            }
        Emit(m, tris, anchor, first);
        // Ears: one ellipsoid on each side, mirrored in y.  [Ear] is centre, radii and
        // yaw in degrees.
        for (var side = -1; side <= 1; side += 2)
        {
            var yaw = Mathf.DegToRad(p.Ear[6]) * side;
            var basis = new Basis(Vector3.Back, yaw);
            var centre = new Vector3(p.Ear[0], p.Ear[1] * side, p.Ear[2]);
            var radii = new Vector3(p.Ear[3], p.Ear[4], p.Ear[5]);
            Ellipsoid(m, basis, centre * R, radii * R, 14, 10);
        }
        return m;
    }

    static void Add(LabMeshData m, Vector3 v, float part) { m.V.Add(v); m.N.Add(Vector3.Zero); m.U.Add(Vector2.Zero); m.U2.Add(new Vector2(part, 0)); }

    /// Outward vertex normals (area-weighted), and triangles wound to face outward.
    static void Emit(LabMeshData m, List<(int, int, int)> tris, Vector3 pivot, int from)
    {
        foreach (var (a0, b0, c0) in tris)
        {
            int a = a0, b = b0, c = c0;
            var n = (m.V[b] - m.V[a]).Cross(m.V[c] - m.V[a]);
            if (n.LengthSquared() < 1e-18f) continue;
            // Triangles whose normal points toward the pivot are flipped, so the winding does not
            // depend on the order indices were built.
            if (n.Dot((m.V[a] + m.V[b] + m.V[c]) / 3f - pivot) > 0) { (b, c) = (c, b); n = -n; }
            m.I.Add(a); m.I.Add(b); m.I.Add(c);
            // Normals are accumulated negated, so they come out opposite to the flipped face
            // normal; changing this sign turns every shading normal around.
            m.N[a] -= n; m.N[b] -= n; m.N[c] -= n;
        }
        for (var v = from; v < m.Count; v++) m.N[v] = m.N[v].LengthSquared() > 1e-20f ? m.N[v].Normalized() : Vector3.Up;
    }

    static void Ellipsoid(LabMeshData m, Basis b, Vector3 c, Vector3 r, int seg, int rings)
    {
        int first = m.Count;
        for (var i = 0; i <= rings; i++)                       // pole to pole
        {
            float t = -Mathf.Pi / 2 + Mathf.Pi * i / rings;
            for (var j = 0; j < seg; j++)
            {
                float u = Mathf.Tau * j / seg;
                Vector3 d = new(MathF.Cos(t) * MathF.Cos(u), MathF.Cos(t) * MathF.Sin(u), MathF.Sin(t));
                Add(m, c + b * new Vector3(d.X * r.X, d.Y * r.Y, d.Z * r.Z), 1f);
            }
        }
        var tris = new List<(int, int, int)>();
        for (var i = 0; i < rings; i++)
            for (var j = 0; j < seg; j++)
            {
                int a = first + i * seg + j, bb2 = first + i * seg + (j + 1) % seg;
                int cc = a + seg, d = bb2 + seg;
                tris.Add((a, cc, d)); tris.Add((a, d, bb2));
            }
        Emit(m, tris, c, first);
    }

    /// Gaussian emboss, mirrored across the centre when [sym] is set, with separate
    /// heights above and below its centre.
    static float Bump(float[] b, float y, float z)   // [y, z, width, up, down, amp, sym]
    {
        float f = 0;
        for (var side = 0; side < (b[6] > 0.5f ? 2 : 1); side++)
        {
            float d = (side == 0 ? b[0] : -b[0]) - y, e = z - b[1];
            // The vertical falloff uses the up height above the centre and the down height below
            // it.
            e /= e > 0 ? b[3] : b[4];
            f += b[5] * MathF.Exp(-(d * d / (b[2] * b[2]) + e * e));
        }
        return f;
    }

    static float Smooth(float a, float b, float x)
    {
        float t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// Monotone cubic Hermite interpolation: no overshoot between the rings.
    public static float Interp(float[] xs, float[] ys, float x)
    {
        int n = xs.Length;
        float Slope(int i) => (ys[i + 1] - ys[i]) / (xs[i + 1] - xs[i]);
        float Tan(int i)
        {
            if (i == 0) return Slope(0);
            if (i == n - 1) return Slope(n - 2);
            var a = Slope(i - 1); var b = Slope(i);
            // A harmonic mean of neighbouring slopes, and zero at a local extremum, which keeps
            // each span within its two end values.
            return a * b <= 0 ? 0 : 2f / (1 / a + 1 / b);
        }
        if (x <= xs[0]) return ys[0];
        if (x >= xs[n - 1]) return ys[n - 1];
        int k = 0;
        while (k < n - 2 && x > xs[k + 1]) k++;
        float h = xs[k + 1] - xs[k], t = (x - xs[k]) / h, t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * ys[k] + (t3 - 2 * t2 + t) * h * Tan(k) + (-2 * t3 + 3 * t2) * ys[k + 1] + (t3 - t2) * h * Tan(k + 1);
    }
}
