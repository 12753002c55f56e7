using System;
using System.Collections.Generic;
using Godot;

namespace Alnora.Lab;

/// <summary>Procedural mesh builder: everything is built from rings around a centre-line; the transform
/// given by the caller positions the piece. Winding: outward front.</summary>
public sealed class LabMeshData
{
    /// <summary>
    /// Never read; the winding rule is applied in Tri, which orders each triangle by the normals
    /// passed in, not by the index order callers use.
    /// </summary>
    private const bool FrontCcw = false;

    public readonly List<Vector3> V = new();
    public readonly List<Vector3> N = new();
    public readonly List<Vector2> U = new();
    public readonly List<Vector2> U2 = new();
    public readonly List<int> I = new();

    public int Count => V.Count;
    private int Vert(in Transform3D xf, Vector3 p, Vector3 n, Vector2 uv = default, Vector2 uv2 = default)
    {
        V.Add(xf * p); N.Add((xf.Basis * n).Normalized()); U.Add(uv); U2.Add(uv2);
        return V.Count - 1;
    }
    /// <summary>
    /// Emits a triangle whose winding is chosen from the vertex normals, so callers can pass
    /// corners in any order. Degenerate triangles (cross product under 1e-16) are dropped, which is
    /// what removes the zero-width slivers at the poles.
    /// </summary>
    private void Tri(int a, int b, int c)
    {
        var gn = (V[b] - V[a]).Cross(V[c] - V[a]);
        if (gn.LengthSquared() < 1e-16f) return;
        if (gn.Dot(N[a] + N[b] + N[c]) > 0) { I.Add(a); I.Add(c); I.Add(b); } // ccw outward → flip to clockwise front face
        else { I.Add(a); I.Add(b); I.Add(c); }
    }
    /// <summary>
    /// Stitches rings already laid out as (cols + 1) vertices each; the extra vertex per ring
    /// repeats the seam at angle Tau with its own UV. Example: cols = 18 gives 19 vertices per
    /// ring, so vertex a in ring j sits above a + 19 in ring j + 1.
    /// </summary>
    private void Band(int first, int rings, int cols)
    {
        for (int j = 0; j < rings - 1; j++) for (int i = 0; i < cols; i++)
        {
            int a = first + j * (cols + 1) + i, b = a + 1, c = a + cols + 1, d = c + 1;
            Tri(a, c, d); Tri(a, d, b);
        }
    }

    /// <summary>Closed capsule: ends stay at 0 / len (transform places them), radius r0 → r1.</summary>
    public void Capsule(in Transform3D xf, float len, float r0, float r1, int seg, int hr)
    {
        // ring normals lean toward the slimmer end (cone normal)
        float lean = MathF.Asin(Math.Clamp((r0 - r1) / len, -0.9f, 0.9f));
        // Two hemispheres of hr + 1 rings each; the last ring of the lower half and the first of
        // the upper share the latitude lean, so the band between them is the straight tapered
        // side.
        int first = V.Count, rings = 0;
        for (int s = 0; s < 2; s++) for (int j = 0; j <= hr; j++)
        {
            // Lower half sweeps from the south pole up to lean around centre 0, upper half from
            // lean to the north pole around centre len. Example: r0 = r1 gives lean = 0, a plain
            // capsule.
            float lat = s == 0 ? -MathF.PI / 2 + (lean + MathF.PI / 2) * j / hr : lean + (MathF.PI / 2 - lean) * j / hr;
            float r = s == 0 ? r0 : r1;
            var c = new Vector3(0, s == 0 ? 0f : len, 0);
            for (int i = 0; i <= seg; i++)
            {
                float th = MathF.Tau * i / seg;
                var n = new Vector3(MathF.Cos(lat) * MathF.Cos(th), MathF.Sin(lat), MathF.Cos(lat) * MathF.Sin(th));
                Vert(in xf, c + n * r, n);
            }
            rings++;
        }
        Band(first, rings, seg);
    }

    /// <summary>Ellipsoid; with <paramref name="dome"/> it starts at latitude <paramref name="cut"/> and is capped there.</summary>
    public void Ellipsoid(in Transform3D xf, Vector3 c, Vector3 r, int seg, int rings, bool dome = false, float cut = 0f)
    {
        int first = V.Count;
        float start = dome ? cut : -MathF.PI / 2;
        // Rings run from start to the north pole, so a dome leaves an open edge at start that Cap
        // closes.
        for (int j = 0; j <= rings; j++)
        {
            float lat = start + (MathF.PI / 2 - start) * j / rings;
            for (int i = 0; i <= seg; i++)
            {
                float th = MathF.Tau * i / seg;
                var n = new Vector3(MathF.Cos(lat) * MathF.Cos(th), MathF.Cos(lat) * MathF.Sin(th), MathF.Sin(lat));
                // Normals of a scaled sphere are n divided by the radii, not multiplied, so they
                // stay perpendicular to the stretched surface.
                Vert(in xf, c + new Vector3(n.X * r.X, n.Y * r.Y, n.Z * r.Z), new Vector3(n.X / r.X, n.Y / r.Y, n.Z / r.Z).Normalized());
            }
        }
        Band(first, rings + 1, seg);
        // The cap disc at latitude start has radii r.X·cos(start) and r.Y·cos(start) and faces -Z,
        // closing the cut base of the dome.
        if (dome) Cap(in xf, c + new Vector3(0, 0, r.Z * MathF.Sin(start)), r.X * MathF.Cos(start), r.Y * MathF.Cos(start), seg, -1);
    }

    /// <summary>Elliptical disc cap at local c with normal dir · Z.</summary>
    private void Cap(in Transform3D xf, Vector3 c, float a, float b, int seg, int dir)
    {
        var n = new Vector3(0, 0, dir);
        // The centre and rim use their own vertices with a flat normal, so the cap edge stays hard
        // against the curved wall. UV2.Y = 1 tags them as cap vertices.
        int mid = Vert(in xf, c, n, default, new Vector2(0, 1));
        int first = V.Count;
        for (int i = 0; i <= seg; i++)
        {
            float th = MathF.Tau * i / seg;
            Vert(in xf, c + new Vector3(a * MathF.Cos(th), b * MathF.Sin(th), 0), n, default, new Vector2(0, 1));
        }
        // A fan from the centre; the winding is still decided by Tri from the normal, so dir alone
        // picks the facing side.
        for (int i = 0; i < seg; i++) Tri(mid, first + i, first + i + 1);
    }

    /// <summary>Closed loft along local Z: rings = (z, Y radius, X radius) of elliptical cross-sections,
    /// both ends capped. UV = arc length around the section (centred) by z.</summary>
    public void Loft(in Transform3D xf, ReadOnlySpan<Vector3> rings, int seg)
    {
        int first = V.Count;
        int nr = rings.Length;
        // seg + 1 floats on the stack; a very large seg would overflow the stack.
        Span<float> arc = stackalloc float[seg + 1]; // arc length up to each section point
        for (int j = 0; j < nr; j++)
        {
            var q = rings[j];
            float zc = q.X, hg = q.Y, hl = q.Z; // vertical and lateral radius of the section ellipse
            // Neighbouring rings, clamped at the ends, give a central difference of the mean
            // radius over z. That slope tilts the normals along Z so a widening section shades as
            // a cone.
            var p = rings[Math.Max(0, j - 1)]; var m = rings[Math.Min(nr - 1, j + 1)];
            // Rings must rise in z (LabParams.Check enforces this); if they don't, the slope falls
            // back to 0 rather than dividing by a zero or negative span.
            float slope = (m.X - p.X) > 1e-5f ? ((m.Y + m.Z) - (p.Y + p.Z)) * 0.5f / (m.X - p.X) : 0f;
            arc[0] = 0f;
            for (int i = 1; i <= seg; i++)
            {
                // Angles start at PI, so the seam and the arc origin sit on the -X side of the
                // section.
                float t0 = MathF.PI + MathF.Tau * (i - 1) / seg, t1 = MathF.PI + MathF.Tau * i / seg;
                arc[i] = arc[i - 1] + new Vector2(hl * (MathF.Cos(t1) - MathF.Cos(t0)), hg * (MathF.Sin(t1) - MathF.Sin(t0))).Length();
            }
            // U runs from -v0 to +v0, centred on the section's far side; UV2.X carries v0 so a
            // shader can tell how wide the section is.
            float v0 = arc[seg] * 0.5f; // half the section's arc
            for (int i = 0; i <= seg; i++)
            {
                float th = MathF.PI + MathF.Tau * i / seg;
                float ct = MathF.Cos(th), st = MathF.Sin(th);
                // The ellipse normal swaps the radii against the position (hg·cos, hl·sin for a
                // point hl·cos, hg·sin), so it stays perpendicular to the outline.
                var t2 = new Vector2(hg * ct, hl * st).Normalized(); // outward
                Vert(in xf, new Vector3(hl * ct, hg * st, zc), new Vector3(t2.X, t2.Y, -slope).Normalized(),
                    new Vector2(arc[i] - v0, zc), new Vector2(v0, 0));
            }
        }
        Band(first, nr, seg);
        Cap(in xf, new Vector3(0, 0, rings[0].X), rings[0].Z, rings[0].Y, seg, -1);
        Cap(in xf, new Vector3(0, 0, rings[nr - 1].X), rings[nr - 1].Z, rings[nr - 1].Y, seg, 1);
    }

    /// <summary>Sleeve: a rounded shoulder cap up to len (radius r0 → r1), then a hem turned in to
    /// radius rin that runs back inside as a lining.</summary>
    public void Sleeve(in Transform3D xf, float len, float r0, float r1, float rin, int seg, int hr)
    {
        int first = V.Count, rings = 0;
        // A local copy: the ring function below cannot capture the in parameter.
        var at = xf;
        // v = 0 on the rounded part, 1 from the hem on; inside = 1 on the hem and lining.
        void Ring(float y, float r, float ny, float nr_, float v, float inside)
        {
            var n = new Vector2(nr_, ny).Normalized();
            for (int i = 0; i <= seg; i++)
            {
                float th = MathF.Tau * i / seg, cs = MathF.Cos(th), sn = MathF.Sin(th);
                Vert(in at, new Vector3(r * cs, y, r * sn), new Vector3(n.X * cs, n.Y, n.X * sn),
                    new Vector2((float)i / seg, v), new Vector2(inside, 0));
            }
            rings++;
        }
        // Same cone lean as Capsule, clamped to ±0.9 so Asin stays defined when the radius
        // difference is close to len.
        float lean = MathF.Asin(Math.Clamp((r0 - r1) / len, -0.9f, 0.9f));
        for (int j = 0; j <= hr; j++) // rounded shoulder cap
        {
            float lat = -MathF.PI / 2 + (lean + MathF.PI / 2) * j / hr;
            Ring(MathF.Sin(lat) * r0, MathF.Cos(lat) * r0, MathF.Sin(lat), MathF.Cos(lat), 0, 0);
        }
        // Two rings share the hem height: first with the side normal, then with an upward one.
        // That gives a hard crease before the flat hem turns inward.
        Ring(len, r1, MathF.Sin(lean), MathF.Cos(lean), 1, 0); // hem edge
        Ring(len, r1, 1, 0, 1, 1);            // hem
        Ring(len, rin, 1, 0, 1, 1);           // hem inner edge
        // The lining runs back 35% of len at 98% of rin, inside the sleeve, with normals facing
        // the axis.
        Ring(len - 0.35f * len, rin * 0.98f, 0, -1, 1, 1); // lining
        Band(first, rings, seg);
    }

    /// <summary>Merge another mesh, transformed by xf.</summary>
    public void Append(LabMeshData src, in Transform3D xf)
    {
        // Indices of src are shifted by the current vertex count so they point at the copied
        // vertices.
        int off = V.Count;
        for (int i = 0; i < src.V.Count; i++)
        {
            V.Add(xf * src.V[i]); N.Add((xf.Basis * src.N[i]).Normalized()); U.Add(src.U[i]); U2.Add(src.U2[i]);
        }
        for (int i = 0; i < src.I.Count; i++) I.Add(src.I[i] + off);
    }

    public Godot.Collections.Array Arrays()
    {
        var a = new Godot.Collections.Array(); a.Resize((int)Mesh.ArrayType.Max);
        a[(int)Mesh.ArrayType.Vertex] = V.ToArray();
        a[(int)Mesh.ArrayType.Normal] = N.ToArray();
        a[(int)Mesh.ArrayType.TexUV] = U.ToArray();
        a[(int)Mesh.ArrayType.TexUV2] = U2.ToArray();
        a[(int)Mesh.ArrayType.Index] = I.ToArray();
        return a;
    }
    public ArrayMesh ToMesh()
    {
        var m = new ArrayMesh();
        m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, Arrays());
        return m;
    }
}
