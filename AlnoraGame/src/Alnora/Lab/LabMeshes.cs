using System;
using Godot;

namespace Alnora.Lab;

/// <summary>The figure's 22 pieces as procedural geometry (m). Each mesh has its design scales
/// baked into the vertices; the caller places each piece.</summary>
public static class LabMeshes
{
    private static LabMeshData[] _hi, _lo;

    /// <summary>
    /// Compiled mesh cache: one ArrayMesh per LabMesh piece, built from <see cref="Hi"/>.
    /// </summary>
    private static ArrayMesh[] _hiMesh;

    /// <summary>Bat length (m).</summary>
    public const float BatLen = 0.86f;
    /// <summary>
    /// Built lazily and kept until Invalidate; the arguments are ring segments, hemisphere rings,
    /// ellipsoid rings and loft segments.
    /// </summary>
    public static LabMeshData[] Hi => _hi ??= Build(18, 4, 10, 22);
    public static LabMeshData[] Lo => _lo ??= Build(8, 2, 5, 10);

    public static ArrayMesh Mesh(LabMesh m)
    {
        // Only the Hi set is compiled to ArrayMesh; 22 must match the number of pieces Build
        // makes.
        _hiMesh ??= new ArrayMesh[22];
        return _hiMesh[(int)m] ??= Hi[(int)m].ToMesh();
    }

    /// <summary>
    /// Call after LabParams.P changes; the next access rebuilds from the new sizes.
    /// </summary>
    public static void Invalidate()
    {
        _hi = _lo = null;
        _hiMesh = null;
    }
    private static LabParams.BodyP B => LabParams.P.Body;
    public static float SleeveK => B.SleeveK;

    /// <summary>Neck length (m), scaled by NeckK.</summary>
    public static float NeckLen => B.NeckK * 0.213f;

    /// <summary><c>Limb</c> scales the limb and garment radii; <c>Head</c> scales the head and cap pieces.</summary>
    private static LabMeshData[] Build(int seg, int hr, int er, int lseg)
    {
        // B reads the static LabParams.P on every access, so one copy is taken to keep the whole
        // build on one set of values.
        var b = B;                 // read params once at build
        float limb = b.Limb;
        // Head radius: 0.188 m times the head scale, used by the head, cap and ear pieces.
        float neck = 0.188f * b.Head;
        var I = Transform3D.Identity;
        var a = new LabMeshData[22];
        for (int k = 0; k < a.Length; k++) a[k] = new LabMeshData();
        // feet
        a[0].Capsule(in I, 0.4f * b.ToeK, b.Shoe[0], b.Shoe[1], seg, hr);
        a[1].Capsule(in I, 0.4f, b.Sock[0] * limb, b.Sock[1] * limb, seg, hr);
        a[2].Capsule(in I, 0.4f * b.BlouseK, b.Blouse[0] * limb, b.Blouse[1] * limb, seg, hr);
        a[3].Capsule(in I, 0.4f, b.Thigh[0] * limb, b.Thigh[1] * limb, seg, hr);
        // sleeve: own radii
        a[4].Sleeve(in I, 0.27f * b.SleeveK, b.Sleeve[0] * limb, b.Sleeve[1] * limb, b.Sleeve[2] * limb, seg, hr);
        // bare upper arm below the sleeve
        a[5].Capsule(in I, 0.27f * (1 - b.SleeveK), b.Upper[0] * limb, b.Upper[1] * limb, seg, hr);
        a[6].Capsule(in I, 0.245f, b.Fore[0] * limb, b.Fore[1] * limb, seg, hr);
        a[7].Ellipsoid(in I, Vector3.Zero, Vector3.One * b.Hand, seg, er);
        // glove and its outer shell, rotated and shifted along their length
        var yh = new Transform3D(new Basis(new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0)), Vector3.Zero);
        float gl = b.Glove[0], gw = b.Glove[1], gd = b.Glove[2];
        a[8].Ellipsoid(in yh, new Vector3(0, 0, gl * 0.45f), new Vector3(gw, gd, gl), seg, er);
        // The shell is the same ellipsoid scaled by 1.15 about the origin, centre included, so it
        // encloses the glove evenly.
        a[9].Ellipsoid(in yh, new Vector3(0, 0, gl * 0.45f * 1.15f), new Vector3(gw, gd, gl) * 1.15f, seg, er);
        var L = LabParams.Rings;
        a[10].Loft(in I, L(b.Hips), lseg);
        a[11].Loft(in I, L(b.Belt), lseg);
        a[12].Loft(in I, L(b.Chest), lseg);
        // neck
        a[13].Capsule(in I, NeckLen, b.Neck[0] * limb, b.Neck[1] * limb, seg, hr);
        var head = LabParams.P.Head;
        // The detailed head gets full detail only at 12 or more segments (the Hi set), and half
        // otherwise.
        if (head.On) a[14] = LabHead.Build(head, neck, seg >= 12 ? 1f : 0.5f);
        else a[14].Ellipsoid(in I, Vector3.Zero, new Vector3(neck, neck, neck * 1.08f), seg, er);
        // Cap parts rise by CapLift head radii only over the detailed head.
        float lift = head.On ? head.CapLift * neck : 0f;
        // cap parts
        var side = new Transform3D(new Basis(Vector3.Up, -MathF.PI / 2), new Vector3(-0.006f, 0, 0.004f));
        a[15].Ellipsoid(in side, Vector3.Zero, new Vector3(neck * 1.1f, neck * 1.03f, neck * 1.03f), seg, er, true, -0.25f); // panel
        float cr = neck * 1.04f * b.Cap;
        float br = neck * 1.04f * 1.1f;
        a[16].Ellipsoid(in I, new Vector3(-0.004f, 0, neck * 0.28f + lift), new Vector3(cr, cr, cr * 0.82f), seg, er, true);   // crown
        // bill
        a[17].Ellipsoid(in I, new Vector3(cr * 0.86f, 0, neck * 0.28f + lift), new Vector3(b.Bill[0], b.Bill[1], b.Bill[2]) * b.Head, seg, Math.Max(3, er / 2));
        // back dome
        var rot = new Transform3D(new Basis(Vector3.Up, -0.38f), new Vector3(-0.012f, 0, neck * 0.1f + lift));
        a[18].Ellipsoid(in rot, Vector3.Zero, new Vector3(br, br, br * 0.98f), seg, er, true, -0.5f);
        // ears
        a[19].Ellipsoid(in I, new Vector3(0.02f, neck * 1.0f, -neck * 0.2f), new Vector3(neck * 0.42f, neck * 0.3f, neck * 0.5f), seg, er);
        a[20].Ellipsoid(in I, new Vector3(0.02f, -neck * 1.0f, -neck * 0.2f), new Vector3(neck * 0.42f, neck * 0.3f, neck * 0.5f), seg, er);
        a[21].Capsule(in I, BatLen, 0.024f, 0.042f, seg, hr); // bat
        return a;
    }

}
