/*
 * Builds the figure's body-part meshes procedurally and caches them together with their shader
 * materials. FigMeshData collects positions, normals and triangle indices. Capsule, Ellipsoid and
 * Loft lay vertices out ring by ring and stitch neighbouring rings with Band, and Cap closes open
 * ends with flat fans. Tri picks each triangle's winding from the vertex normals. FigMeshes.Build
 * fills one FigMeshData per LabMesh slot at a given tessellation; Hi and Lo build on first access,
 * and Mesh turns high-detail parts into ArrayMeshes on demand. FigMats hands out one toon material
 * per colour and one shared ink material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using FigMesh = Alnora.Lab.LabMesh;

namespace Alnora.Game.Duel;

/// <summary>
/// Plain triangle mesh (positions, normals, indices) fed straight into <see cref="ArrayMesh.AddSurfaceFromArrays"/>.
/// Vertex normals are computed per part in its local frame, then carried through <see cref="Vert"/>'s transform
/// together with the positions. Triangles are wound so their face normal points against the summed vertex normals.
/// </summary>
public sealed class FigMeshData
{
    public readonly List<Vector3> V = [], N = [];
    public readonly List<int> I = [];
    public int Count => V.Count;

    const bool FrontCcw = false;   // after +Y→−Z

    /// <summary>
    /// The position gets the full transform but the normal only the basis, renormalised because a
    /// scaled basis changes its length; the returned index lets builders address rings.
    /// </summary>
    int Vert(in Transform3D xf, Vector3 p, Vector3 n)
        { V.Add(xf * p); N.Add((xf.Basis * n).Normalized()); return V.Count - 1; }

    void Tri(int a, int b, int c)
    {
        var g = (V[b] - V[a]).Cross(V[c] - V[a]);
        // Near-zero-area triangles are dropped, which removes the collapsed quads at ellipsoid and
        // capsule poles, where a whole row of seg + 1 vertices coincides.
        if (g.LengthSquared() < 1e-16f) return;
        // Keeps a,b,c when the cross product of the edges does not point along the summed vertex
        // normals and otherwise swaps b and c, so each stored triangle's cross product faces away
        // from its normals whatever order the builder used; a NaN dot product takes the first
        // branch.
        if (!(g.Dot(N[a] + N[b] + N[c]) > 0f)) { I.Add(a); I.Add(b); I.Add(c); }
        else { I.Add(a); I.Add(c); I.Add(b); }
    }

    /// <summary>
    /// Expects rings stored contiguously from first, each with cols + 1 vertices because the seam
    /// vertex is repeated at 2π; fewer than two rings give no triangles.
    /// </summary>
    void Band(int first, int rings, int cols)
    {
        for (int i = 0; i < rings - 1; i++)
            for (int k = 0; k < cols; k++)
            {
                int a = first + i * (cols + 1) + k, b = a + 1, c = a + cols + 1, d = c + 1;
                Tri(a, c, d); Tri(a, d, b);
            }
    }

    /// <summary>Rounded cylinder along local +Y, origin at base. r0/r1 radii at ends; half-sphere caps fold into the same band.</summary>
    public void Capsule(in Transform3D xf, float len, float r0, float r1, int seg, int hr)
    {
        // ct is the sine of the latitude where a cone touches both end spheres: for the thigh
        // (0.118 − 0.08024) / 0.4 ≈ 0.094, so tan ≈ 0.095 rad; equal radii give 0 and the caps
        // meet at the equator. The clamp limits the angle to about ±64°.
        float ct = Mathf.Clamp((r0 - r1) / len, -0.9f, 0.9f), tan = Mathf.Asin(ct);
        int first = V.Count, rows = 0;
        for (int end = 0; end < 2; end++)
            for (int hs = 0; hs <= hr; hs++)
            {
                // The base sphere sweeps latitude −π/2 to tan and the top sphere tan to π/2, hr +
                // 1 rows each; the last base row and first top row share one normal direction, so
                // the band between them is the tapered side with smooth shading.
                float phi = end == 0 ? -Mathf.Pi / 2 + (tan + Mathf.Pi / 2) * hs / hr : tan + (Mathf.Pi / 2 - tan) * hs / hr;
                float rr = end == 0 ? r0 : r1;
                var cen = new Vector3(0, end == 0 ? 0f : len, 0);
                for (int j = 0; j <= seg; j++)
                {
                    float th = Mathf.Tau * j / seg;
                    var n = new Vector3(Mathf.Cos(phi) * Mathf.Cos(th), Mathf.Sin(phi), Mathf.Cos(phi) * Mathf.Sin(th));
                    Vert(xf, cen + n * rr, n);
                }
                rows++;
            }
        // rows is always 2·(hr + 1).
        Band(first, rows, seg);
    }

    /// <summary>Ellipsoid centred at <paramref name="c"/>, semi-axes <paramref name="r"/> (local XYZ). Optional dome keeps only the latitudes from <paramref name="cut"/> up to the +Z pole, closed by a flat cap.</summary>
    public void Ellipsoid(in Transform3D xf, Vector3 c, Vector3 r, int seg, int rings, bool dome = false, float cut = 0f)
    {
        int first = V.Count;
        float a0 = dome ? cut : -Mathf.Pi / 2;
        for (int i = 0; i <= rings; i++)
        {
            // Latitude runs from a0 to the +Z pole over rings + 1 rows; a full ellipsoid starts at
            // the −Z pole.
            float a = a0 + (Mathf.Pi / 2 - a0) * i / rings;
            for (int j = 0; j <= seg; j++)
            {
                float b = Mathf.Tau * j / seg;
                var n = new Vector3(Mathf.Cos(a) * Mathf.Cos(b), Mathf.Cos(a) * Mathf.Sin(b), Mathf.Sin(a));
                // Dividing the unit direction by the semi-axes gives the surface gradient rather
                // than the radial direction, so stretched axes shade correctly.
                Vert(xf, c + new Vector3(n.X * r.X, n.Y * r.Y, n.Z * r.Z), new Vector3(n.X / r.X, n.Y / r.Y, n.Z / r.Z).Normalized());
            }
        }
        Band(first, rings + 1, seg);
        // Closes a dome at its lowest latitude with a flat ellipse of semi-axes r.X·cos(a0),
        // r.Y·cos(a0) at height r.Z·sin(a0), facing −Z; with cut 0 this lies in the plane through
        // c.
        if (dome) Cap(xf, c + new Vector3(0, 0, r.Z * Mathf.Sin(a0)), r.X * Mathf.Cos(a0), r.Y * Mathf.Cos(a0), seg, -1);
    }

    void Cap(in Transform3D xf, Vector3 c, float a, float b, int seg, int dir)
    {
        var n0 = new Vector3(0, 0, dir);
        // The centre vertex is added before first is read, so rim indices follow it; rim vertices
        // are not shared with any band, giving the cap a hard edge.
        int centre = Vert(xf, c, n0), first = V.Count;
        for (int i = 0; i <= seg; i++)
        {
            float t = Mathf.Tau * i / seg;
            Vert(xf, c + new Vector3(a * Mathf.Cos(t), b * Mathf.Sin(t), 0), n0);
        }
        // Tri sets the winding, so dir only chooses which way the flat normal faces.
        for (int i = 0; i < seg; i++) Tri(centre, first + i, first + i + 1);
    }

    /// <summary>Ring loft along local +Z: each of <paramref name="rings"/> is (z, a, b) — a the Y semi-axis, b the X semi-axis. Both ends are capped.</summary>
    public void Loft(in Transform3D xf, ReadOnlySpan<Vector3> rings, int seg)
    {
        int first = V.Count, n = rings.Length;
        for (int ri = 0; ri < n; ri++)
        {
            float z = rings[ri].X, a = rings[ri].Y, b = rings[ri].Z;
            var p0 = rings[Math.Max(0, ri - 1)];
            var p1 = rings[Math.Min(n - 1, ri + 1)];
            // Slope of the mean semi-axis (a + b)/2 along z, central difference inside and
            // one-sided at the ends; for the hips' second ring it is (0.205 + 0.125 − 0.13 − 0.1)
            // · 0.5 / 0.12 ≈ 0.42. If z does not increase between neighbours the slope is 0.
            float dzdy = p1.X - p0.X > 1e-5f ? (p1.Y + p1.Z - p0.Y - p0.Z) * 0.5f / (p1.X - p0.X) : 0f;
            for (int j = 0; j <= seg; j++)
            {
                float t = Mathf.Tau * j / seg, cs = Mathf.Cos(t), sn = Mathf.Sin(t);
                // For x = b·cos t, y = a·sin t the outward normal is proportional to (a·cos t,
                // b·sin t); −dzdy tilts it toward −Z where the section widens with z.
                var nx = new Vector2(a * cs, b * sn).Normalized();
                Vert(xf, new Vector3(b * cs, a * sn, z), new Vector3(nx.X, nx.Y, -dzdy).Normalized());
            }
        }
        Band(first, n, seg);
        // The first ring is capped facing −Z and the last facing +Z; rings[0] is read, so an empty
        // span throws.
        Cap(xf, new Vector3(0, 0, rings[0].X), rings[0].Z, rings[0].Y, seg, -1);
        Cap(xf, new Vector3(0, 0, rings[n - 1].X), rings[n - 1].Z, rings[n - 1].Y, seg, 1);
    }

    public void Append(FigMeshData src, in Transform3D xf)
    {
        // Indices are offset by the vertex count taken before copying so they point at the new
        // copies.
        int o = V.Count;
        for (int i = 0; i < src.V.Count; i++) { V.Add(xf * src.V[i]); N.Add((xf.Basis * src.N[i]).Normalized()); }
        for (int i = 0; i < src.I.Count; i++) I.Add(src.I[i] + o);
    }

    public global::Godot.Collections.Array Arrays()
    {
        var a = new global::Godot.Collections.Array();
        // Godot's surface array needs one slot per Mesh.ArrayType; slots not set here stay null.
        a.Resize((int)Mesh.ArrayType.Max);
        a[(int)Mesh.ArrayType.Vertex] = V.ToArray();
        a[(int)Mesh.ArrayType.Normal] = N.ToArray();
        a[(int)Mesh.ArrayType.Index] = I.ToArray();
        return a;
    }

    public ArrayMesh ToMesh()
    {
        // Each call creates a new ArrayMesh; FigMeshes.Mesh keeps cached ones.
        var m = new ArrayMesh();
        m.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, Arrays());
        return m;
    }
}

/// <summary>
/// Shared part meshes, built once per detail level in figure-local space (Z up); <see cref="FigParts.G"/> maps that
/// space to Godot. <see cref="Mesh"/> caches the high-detail parts as <see cref="ArrayMesh"/>es.
/// </summary>
public static class FigMeshes
{
    static FigMeshData[] _hi, _lo;
    static ArrayMesh[] _hiMesh;

    /// <summary>
    /// Built on first access and reused; arguments are segments, hemisphere rows, ellipsoid rings
    /// and loft segments.
    /// </summary>
    public static FigMeshData[] Hi => _hi ??= Build(18, 4, 10, 22);   // seg / hemisphere rings / ellipsoid rings / loft seg
    public static FigMeshData[] Lo => _lo ??= Build(8, 2, 5, 10);

    public static ArrayMesh Mesh(FigMesh m)
    {
        // One ArrayMesh per LabMesh value, built lazily from Hi data; the length 22 matches
        // Build's part array.
        _hiMesh ??= new ArrayMesh[22];
        return _hiMesh[(int)m] ??= Hi[(int)m].ToMesh();
    }

    public const float SleeveK = 0.55f;
    public const float BlouseK = 0.32f;
    public const float NeckLen = 0.1278f;
    public const float BatLen = 0.86f;
    public const float ToeLen = 0.152f;
    public const float BackDepth = 0.118f;
    public const float FrontDepth = 0.122f;

    /// <summary>
    /// Capsules run along +Y from the origin, so parts placed with the identity transform e keep
    /// that as their bone axis.
    /// </summary>
    static FigMeshData[] Build(int seg, int hr, int er, int lseg)
    {
        const float a = 1.18f,               // THICK_MULT — +18% girth on limb radii
                    skull = 0.188f;
        var e = Transform3D.Identity;
        var parts = new FigMeshData[22];
        for (int i = 0; i < parts.Length; i++) parts[i] = new();

        parts[(int)FigMesh.Shoe].Capsule(e, ToeLen, 0.050f, 0.042f, seg, hr);
        parts[(int)FigMesh.Sock].Capsule(e, 0.400f, 0.045f * a, 0.060f * a, seg, hr);
        parts[(int)FigMesh.Blouse].Capsule(e, 0.128f, 0.066f * a, 0.060f * a, seg, hr);
        parts[(int)FigMesh.Thigh].Capsule(e, 0.400f, 0.100f * a, 0.068f * a, seg, hr);
        parts[(int)FigMesh.Sleeve].Capsule(e, 0.135f * 1.1f, 0.068f * a, 0.060f * a, seg, hr);
        parts[(int)FigMesh.Upper].Capsule(e, 0.1215f, 0.050f * a, 0.044f * a, seg, hr);
        parts[(int)FigMesh.Fore].Capsule(e, 0.245f, 0.044f * a, 0.034f * a, seg, hr);
        parts[(int)FigMesh.Hand].Ellipsoid(e, Vector3.Zero, Vector3.One * 0.058f, seg, er);
        // The basis columns send local X to Z, Y to X and Z to Y, turning the ellipsoid's Z pole
        // onto +Y like the capsules; the glove's centre offset then lies along +Y and its 0.130
        // radius runs along Y.
        var cap = new Transform3D(new Basis(new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0)), Vector3.Zero);
        parts[(int)FigMesh.Glove].Ellipsoid(cap, new Vector3(0, 0, 0.0585f), new Vector3(0.105f, 0.055f, 0.130f), seg, er);
        // The first baseman's mitt is the glove geometry scaled 1.15× in both centre offset and radii.
        parts[(int)FigMesh.Glove1B].Ellipsoid(cap, new Vector3(0, 0, 0.0585f * 1.15f), new Vector3(0.105f, 0.055f, 0.130f) * 1.15f, seg, er);
        // Rings as (z, Y semi-axis, X semi-axis) with z increasing, as Loft's slope estimate
        // needs.
        var sk = new Vector3[]
        {
            new(-0.090f, 0.130f, 0.100f),
            new(-0.030f, 0.190f, 0.120f),
            new( 0.030f, 0.205f, 0.125f),
            new( 0.075f, 0.195f, 0.120f)
        };
        parts[(int)FigMesh.Hips].Loft(e, sk, lseg);
        var sl = new Vector3[]
        {
            new(0.022f, 0.209f, 0.129f),
            new(0.068f, 0.200f, 0.125f)
        };
        parts[(int)FigMesh.Belt].Loft(e, sl, lseg);
        const float tl = 0.46f, hw = 0.21f;                       // torso length, torso half-width
        // The section reaches full half-width at 0.87 of the torso length, then narrows sharply to
        // close at the top.
        var ch = new Vector3[]
        {
            new(0.06f, 0.168f, 0.112f),
            new(tl * 0.30f, hw * 0.74f, 0.110f),
            new(tl * 0.52f, hw * 0.84f, 0.116f),
            new(tl * 0.70f, hw * 0.93f, FrontDepth),
            new(tl * 0.87f, hw * 1.00f, 0.120f),
            new(tl * 0.97f, hw * 0.97f, 0.112f),
            new(tl * 1.04f, hw * 0.74f, 0.090f),
            new(tl * 1.09f, hw * 0.40f, 0.060f),
        };
        parts[(int)FigMesh.Chest].Loft(e, ch, lseg);

        parts[(int)FigMesh.Neck].Capsule(e, NeckLen, 0.05f * a, 0.055f * a, seg, hr);
        parts[(int)FigMesh.Head].Ellipsoid(e, Vector3.Zero, new Vector3(skull, skull, skull * 1.08f), seg, er);
        // Rotating −π/2 about Y sends the ellipsoid's +Z pole to −X, away from the bill's +X
        // offset; the dome keeps latitudes above −0.25 rad.
        var bk = new Transform3D(new Basis(Vector3.Up, -Mathf.Pi / 2), new Vector3(-0.006f, 0, 0.004f));
        parts[(int)FigMesh.Hair].Ellipsoid(bk, Vector3.Zero, new Vector3(skull * 1.1f, skull * 1.03f, skull * 1.03f), seg, er, true, -0.25f);
        float ss = skull * 1.04f, cs = ss * 1.02f, ba = ss * 1.10f;
        parts[(int)FigMesh.Crown].Ellipsoid(e, new Vector3(-0.004f, 0, skull * 0.28f), new Vector3(cs, cs, cs * 0.82f), seg, er, true, 0f);
        // The bill centre is 0.86·cs ahead of the head centre.
        parts[(int)FigMesh.Bill].Ellipsoid(e, new Vector3(cs * 0.86f, 0, skull * 0.28f), new Vector3(0.090f, 0.100f, 0.013f), seg, Math.Max(3, er / 2));
        // The helmet's pole is tipped 0.38 rad from +Z toward −X and its dome reaches down to
        // latitude −0.5, lower than the crown's cut of 0.
        var vis = new Transform3D(new Basis(Vector3.Up, -0.38f), new Vector3(-0.012f, 0, skull * 0.1f));
        parts[(int)FigMesh.Helmet].Ellipsoid(vis, Vector3.Zero, new Vector3(ba, ba, ba * 0.98f), seg, er, true, -0.5f);
        // Ear flaps sit one skull radius out on ±Y and 0.2·skull below centre; Used shows at most
        // one.
        parts[(int)FigMesh.FlapL].Ellipsoid(e, new Vector3(0.02f, +skull * 1.00f, -skull * 0.20f), new Vector3(skull * 0.42f, skull * 0.30f, skull * 0.5f), seg, er);
        parts[(int)FigMesh.FlapR].Ellipsoid(e, new Vector3(0.02f, -skull * 1.00f, -skull * 0.20f), new Vector3(skull * 0.42f, skull * 0.30f, skull * 0.5f), seg, er);
        // The bat is thin at its origin (0.024) and thickest at the far end (0.042).
        parts[(int)FigMesh.Bat].Capsule(e, BatLen, 0.024f, 0.042f, seg, hr);
        return parts;
    }
}

/// <summary>
/// Shared materials: one toon fill material per colour, plus a single ink material. Shaders load on first use.
/// </summary>
public static class FigMats
{
    static Shader _toon, _inkS;
    static ShaderMaterial _ink;
    /// <summary>
    /// Keyed by colour value, so equal colours share one material.
    /// </summary>
    static readonly Dictionary<Color, ShaderMaterial> Fills = [];

    public static readonly Color Shoe = Color.FromHtml("#141414"), Leather = Color.FromHtml("#8A5426"),
                                 BatC = Color.FromHtml("#CFA56A"), Hair = Color.FromHtml("#1E1712");

    public static ShaderMaterial Ink
    {
        get
        {
            // Created once, then returned as is; parameters are set only at creation, apart from
            // the two setters below.
            if (_ink != null) return _ink;
            _inkS ??= GD.Load<Shader>("res://assets/shaders/fig_ink.gdshader");
            _ink = new ShaderMaterial { Shader = _inkS };
            _ink.SetShaderParameter("ink", FigPainter.Ink);
            _ink.SetShaderParameter("fig_h", 1.9671849f);
            return _ink;
        }
    }

    public static ShaderMaterial Fill(Color c)
    {
        if (Fills.TryGetValue(c, out var m)) return m;
        _toon ??= GD.Load<Shader>("res://assets/shaders/fig_toon.gdshader");
        m = new ShaderMaterial { Shader = _toon };
        m.SetShaderParameter("albedo", c);
        Fills[c] = m;
        return m;
    }

    /// <summary>
    /// Both setters go through Ink and so create it if needed.
    /// </summary>
    public static void SetPxScale(float k) => Ink.SetShaderParameter("px_scale", k);
    public static void SetFocal(float px) => Ink.SetShaderParameter("focal_px", px);
}
