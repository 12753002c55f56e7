/*
 * Holds the head's and printed face's tunable settings with their defaults, and validates them.
 * HeadP.Check tests ring shape and order, bump, ear and hairline sizes, the exponent and
 * resolution ranges and the hair colour, then runs FaceP.Check. Each failure throws
 * FormatException naming the field. LabHead.Build and LabFace.Apply index these arrays by position
 * and divide by the face spans, so Check should pass before either runs.
 */
using System;
using Godot;

namespace Alnora.Lab;

/// The head's parameters: rings of [z, front, back, half-width], the profile
/// exponent, face bumps, the ear, resolution, hair and the printed face.
public sealed class HeadP
{
    public void Check()
    {
        if (Rings == null || Rings.Length < 3) throw new FormatException("head.rings needs at least 3 rings");
        for (var i = 0; i < Rings.Length; i++)
        {
            if (Rings[i] == null || Rings[i].Length < 4) throw new FormatException($"head.rings[{i}] needs [z, front, back, half-width]");
            // z must rise strictly because Interp finds the segment by z and divides by the gap
            // between neighbouring rings, so equal z would divide by zero.
            if (i > 0 && Rings[i][0] <= Rings[i - 1][0]) throw new FormatException($"head.rings: z must rise (rings[{i}])");
        }
        // A null Bumps passes, since Build skips bumps when the array is null.
        foreach (var b in Bumps ?? Array.Empty<float[]>())
            if (b == null || b.Length < 7) throw new FormatException("head.bumps: each needs 7 numbers");
        if (Ear == null || Ear.Length < 7) throw new FormatException("head.ear needs 7 numbers");
        // Apply always reads 8 hairline points and repeats the last one when fewer are given. With
        // 2 points, indices 2 to 7 all reuse the second point.
        if (Hairline == null || Hairline.Length < 2) throw new FormatException("head.hairline needs at least 2 points");
        // Build uses pow = 2 / Exp, so 2 gives an elliptic section and larger values square it
        // off.
        if (Exp is < 1.2f or > 6f) throw new FormatException("head.exp must be 1.2–6");
        // Build multiplies these by its resolution scale and raises each result to at least 8.
        if (RingsN is < 8 or > 160 || Cols is < 8 or > 200) throw new FormatException("head.ringsN 8–160, head.cols 8–200");
        if (!Color.HtmlIsValid(Hair)) throw new FormatException("head.hair: bad colour");
        Face.Check();
    }

    public bool On { get; set; } = true;

    public float[][] Rings { get; set; } =
    {
        new[] { -1.1f, 0.3f, -0.22f, 0f },
        new[] { -1.07f, 0.6f, 0.1f, 0.12f },
        new[] { -1f, 0.74f, 0.28f, 0.26f },
        new[] { -0.9f, 0.8f, 0.44f, 0.38f },
        new[] { -0.75f, 0.86f, 0.62f, 0.52f },
        new[] { -0.6f, 0.9f, 0.8f, 0.57f },
        new[] { -0.35f, 0.92f, 0.92f, 0.6f },
        new[] { -0.1f, 0.94f, 0.98f, 0.63f },
        new[] { 0.1f, 0.95f, 1.02f, 0.74f },
        new[] { 0.3f, 0.93f, 1.04f, 0.83f },
        new[] { 0.5f, 0.89f, 1f, 0.84f },
        new[] { 0.75f, 0.76f, 0.86f, 0.68f },
        new[] { 0.95f, 0.48f, 0.58f, 0.42f },
        new[] { 1.08f, -0.05f, 0.05f, 0f },
    };

    public float Exp { get; set; } = 2.2f;

    /// Each bump: [y, z, width, up, down, amp, sym].
    public float[][] Bumps { get; set; } =
    {
        new[] { 0f, -0.2f, 0.085f, 0.15f, 0.14f, 0.07f, 0f },
        new[] { 0f, -0.33f, 0.13f, 0.08f, 0.05f, 0.15f, 0f },
        new[] { 0f, 0.08f, 0.42f, 0.07f, 0.07f, 0.045f, 0f },
        new[] { 0.25f, -0.02f, 0.11f, 0.07f, 0.07f, -0.04f, 1f },
        new[] { 0.4f, -0.25f, 0.13f, 0.12f, 0.12f, 0.025f, 1f },
        new[] { 0f, -0.62f, 0.2f, 0.07f, 0.07f, 0.03f, 0f },
        new[] { 0f, -0.95f, 0.17f, 0.1f, 0.1f, 0.05f, 0f },
    };

    /// [x, y, z, rx, ry, rz, yaw in degrees].
    public float[] Ear { get; set; } = { -0.06f, 0.65f, -0.25f, 0.17f, 0.09f, 0.27f, 22f };

    public float CapLift { get; set; } = 0.14f;
    public int RingsN { get; set; } = 44;
    public int Cols { get; set; } = 56;
    public FaceP Face { get; set; } = new FaceP();
    public string Hair { get; set; } = "#1E1712";

    public float[][] Hairline { get; set; } =
    {
        new[] { 0f, 0.42f },
        new[] { 55f, 0.42f },
        new[] { 64f, -0.22f },
        new[] { 77f, -0.22f },
        new[] { 83f, 0.1f },
        new[] { 110f, 0.1f },
        new[] { 121f, -0.42f },
        new[] { 180f, -0.52f },
    };
}

/// The printed face's parameters: which portrait, and where it sits on the head.
public sealed class FaceP
{
    /// <summary>
    /// Selects the raw photo texture, and falls back to the key when no photo loads.
    /// </summary>
    public bool Raw { get; set; }

    public void Check()
    {
        // With the defaults the span is 254 px over a z span of 1.46, so Apply's px_per_unit is
        // about 174 / R.
        if (ChinPx <= BrimPx + 10f) throw new FormatException("head.face: chinPx must be below brimPx");
        if (BrimZ <= ChinZ) throw new FormatException("head.face: brimZ must be above chinZ");
        if (Fade1 <= Fade0) throw new FormatException("head.face: fade1 must be above fade0");
        // An empty ForceFace means the player's portrait is used.
        if (!string.IsNullOrEmpty(ForceFace) && !Godot.FileAccess.FileExists("res://assets/players/faces/" + ForceFace + ".json"))
            throw new FormatException("head.face.forceFace: no " + ForceFace);
    }

    public int Player { get; set; } = 7581;
    public string ForceFace { get; set; } = "";
    public float BrimPx { get; set; } = 188f;
    public float ChinPx { get; set; } = 442f;
    public float CenterPx { get; set; } = 502f;
    public float BrimZ { get; set; } = 0.42f;
    public float ChinZ { get; set; } = -1.04f;
    public float Fade0 { get; set; } = 0.35f;
    public float Fade1 { get; set; } = 0.65f;
    /// <summary>
    /// Apply clamps this to 0..1. At 0 the grade stays white, and at 1 it maps the key's median
    /// skin fully onto the figure's skin.
    /// </summary>
    public float Grade { get; set; } = 0.4f;
    public float ShadeK { get; set; } = 1f;
}
