using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// Draws a posed <see cref="FigActor"/> as a flat figurine into a <see cref="FigBatch"/>: every body part is an
/// ink-edged capsule in its kit colour with a lit highlight, painted back to front from the camera, plus the glove,
/// the cap or helmet and the bat. It also draws the figure's ground shadow and the loose bat left at the plate.
/// The caller flushes the batch.
/// </summary>
public sealed class FigPainter
{
    public static readonly Color Ink = Palette.Ink;
    /// <summary>The default screen direction toward the light: up and to the left.</summary>
    public static readonly Vector2 LDir = new Vector2(-0.5f, -0.86f).Normalized();
    /// <summary>Screen direction toward the light for the highlights (set by the park from its sun).</summary>
    public static Vector2 Light = LDir;

    /// <summary>Only figures whose box meets this rectangle are drawn; an empty rectangle draws everything.</summary>
    public Rect2 Cull;

    /// <summary>A deeper, more saturated version of c (the shaded side of a bright colour).</summary>
    public static Color VividDeep(Color c)
    {
        c.ToHsv(out float h, out float s, out float v);
        return Color.FromHsv(h, Math.Clamp(s * 1.25f + 0.05f, 0f, 1f), v * 0.8f, c.A);
    }

    // One queued part: a capsule a→b (or a disc when a == b) with its radii in pixels, colour and depth.
    struct Part { public Vector2 A, B; public float R1, R2, Depth; public Color C; public byte Kind; }
    const byte Cap = 0, Disc = 1, Dome = 2;
    readonly Part[] _parts = new Part[32];
    readonly int[] _ord = new int[32];
    int _n;
    readonly Vector2[] _s = new Vector2[FigAnimClip.MaxJ];
    readonly float[] _d = new float[FigAnimClip.MaxJ];
    readonly Vector3[] _w = new Vector3[FigAnimClip.MaxJ];

    static Vector2 Screen(in FigCam cam, Vector3 w) =>
        cam.Persp ? cam.P2(w) : cam.ToS(w.X, w.Y) - new Vector2(0f, w.Z * cam.Z * 0.9f);

    /// <summary>Depth from the camera: larger is farther, so it is drawn first.</summary>
    static float DepthOf(in FigCam cam, Vector3 w) => cam.Persp ? cam.Depth(w) : w.Y - w.Z * 0.35f;

    /// <summary>Pixels per figure unit at w.</summary>
    static float Px(in FigCam cam, Vector3 w) => cam.Persp ? cam.Ppm(w) * cam.S : cam.S * cam.Z;

    void Add(byte kind, int ja, int jb, float r1, float r2, Color c, float depthBias = 0f)
    {
        if (_n >= _parts.Length) return;
        _parts[_n++] = new Part { Kind = kind, A = _s[ja], B = _s[jb], R1 = r1, R2 = r2, C = c, Depth = (_d[ja] + _d[jb]) * 0.5f + depthBias };
    }

    void AddAt(byte kind, Vector2 a, Vector2 b, float r1, float r2, Color c, float depth)
    {
        if (_n >= _parts.Length) return;
        _parts[_n++] = new Part { Kind = kind, A = a, B = b, R1 = r1, R2 = r2, C = c, Depth = depth };
    }

    /// <summary>Queues and paints the figure into b; ci sets the batch's pixel scale for its curve detail.</summary>
    public void Draw(CanvasItem ci, FigBatch b, FigActor a, in FigCam cam)
    {
        var kit = a.Kit;
        if (kit == null) return;
        FigBatch.UpdateScale(ci);
        for (int i = 0; i < FigAnimClip.HeadF; i++)
        {
            _w[i] = a.WorldOf(a.J[i], cam.S);
            _s[i] = Screen(cam, _w[i]);
            _d[i] = DepthOf(cam, _w[i]);
        }
        float px = Px(cam, _w[FigJoints.Pelvis]);
        if (px < 0.4f) return;
        if (Cull.Size.X > 0f)
        {
            var box = new Rect2(_s[FigJoints.Pelvis], Vector2.Zero);
            for (int i = 0; i < FigAnimClip.HeadF; i++) box = box.Expand(_s[i]);
            if (!box.Grow(px * 0.3f).Intersects(Cull)) return;
        }
        var team = kit.Team;
        Color skin = FigKit.Skins[Math.Clamp(kit.Skin, 0, FigKit.Skins.Length - 1)];
        Color body = team?.Body ?? Colors.White, sleeve = team?.Sleeve ?? Colors.Gray, pants = team?.Pants ?? FigTeam.HomePants,
              cap = team?.Cap ?? Ink;
        _n = 0;
        bool gloveL = !a.NoGlove && !kit.ThrowsL, gloveR = !a.NoGlove && kit.ThrowsL;
        for (int side = 0; side < 2; side++)
        {
            bool left = side == 0;
            int hip = left ? FigJoints.HipL : FigJoints.HipR, knee = left ? FigJoints.KneeL : FigJoints.KneeR,
                ankle = left ? FigJoints.AnkleL : FigJoints.AnkleR, toe = left ? FigJoints.FootL : FigJoints.FootR,
                sh = left ? FigJoints.ShoulderL : FigJoints.ShoulderR, el = left ? FigJoints.ElbowL : FigJoints.ElbowR,
                wr = left ? FigJoints.WristL : FigJoints.WristR;
            Add(Cap, hip, knee, 0.115f * px, 0.085f * px, pants);
            Add(Cap, knee, ankle, 0.075f * px, 0.062f * px, sleeve);
            // The baggy pants run over the top of the sock.
            var mid = _s[knee].Lerp(_s[ankle], FigMeshes.BlouseK);
            AddAt(Cap, _s[knee], mid, 0.085f * px, 0.078f * px, pants, (_d[knee] * 0.7f + _d[ankle] * 0.3f) - 0.001f);
            Add(Cap, ankle, toe, 0.058f * px, 0.048f * px, FigMats.Shoe, -0.002f);
            var elbowAt = _s[sh].Lerp(_s[el], FigMeshes.SleeveK);
            AddAt(Cap, _s[sh], elbowAt, 0.075f * px, 0.068f * px, sleeve, _d[sh] * 0.6f + _d[el] * 0.4f);
            AddAt(Cap, elbowAt, _s[el], 0.058f * px, 0.052f * px, skin, _d[sh] * 0.3f + _d[el] * 0.7f + 0.001f);
            Add(Cap, el, wr, 0.052f * px, 0.042f * px, skin);
            bool glove = left ? gloveL : gloveR;
            var handAt = _s[wr] + (_s[wr] - _s[el]).Normalized() * 0.05f * px;
            float hd = _d[wr] - 0.01f;
            if (glove)
            {
                float gr = (a.Role == FigRole.FirstBase || a.Role == FigRole.Catcher ? 0.14f : 0.12f) * px;
                AddAt(Disc, handAt, handAt, gr, gr * 0.85f, FigMats.Leather, hd);
            }
            else AddAt(Disc, handAt, handAt, 0.058f * px, 0.058f * px, skin, hd);
        }
        // Hips and belt, then the jersey over them.
        var pel = _s[FigJoints.Pelvis];
        var chest = _s[FigJoints.ShoulderC];
        AddAt(Cap, pel, pel.Lerp(chest, 0.3f), 0.17f * px, 0.165f * px, pants, _d[FigJoints.Pelvis]);
        AddAt(Cap, pel.Lerp(chest, 0.22f), chest.Lerp(pel, 0.12f), 0.17f * px, 0.2f * px, body,
              (_d[FigJoints.Pelvis] + _d[FigJoints.ShoulderC]) * 0.5f);
        // Neck and head; the cap or helmet sits on the head, its bill toward the facing.
        var head = _s[FigJoints.Head];
        float hdD = _d[FigJoints.Head] - 0.02f;
        AddAt(Cap, chest, chest.Lerp(head, 0.55f), 0.065f * px, 0.06f * px, skin.Darkened(0.08f), hdD + 0.01f);
        AddAt(Disc, head, head, 0.188f * px, 0.188f * px * 1.05f, skin, hdD);
        var fwdW = a.WorldOf(a.J[FigJoints.Head] + a.Fwd * 0.2f, cam.S);
        var billDir = Screen(cam, fwdW) - head;
        if (a.Helmet)
        {
            AddAt(Dome, head, head + billDir * 0.35f, 0.215f * px, 0.2f * px, cap, hdD - 0.002f);
        }
        else
        {
            AddAt(Dome, head, head + billDir * 0.2f, 0.2f * px, 0.18f * px, cap, hdD - 0.002f);
            AddAt(Cap, head - new Vector2(0f, 0.1f * px), head - new Vector2(0f, 0.1f * px) + billDir * 0.9f,
                  0.05f * px, 0.07f * px, cap.Darkened(0.2f), hdD - 0.003f);
        }
        // The bat: the clip's own, or the procedural swing from the hands.
        if (a.Role == FigRole.Batter && a.SwingK < 1f)
        {
            Vector3 knob, tip;
            if (a.BatBaked) { knob = a.BatK; tip = a.BatT; }
            else
            {
                knob = (a.J[FigJoints.WristL] + a.J[FigJoints.WristR]) * 0.5f;
                tip = knob + FigParts.BatDir(a) * FigMeshes.BatLen;
            }
            var kw = a.WorldOf(knob, cam.S); var tw = a.WorldOf(tip, cam.S);
            AddAt(Cap, Screen(cam, kw), Screen(cam, tw), 0.026f * px, 0.045f * px, FigMats.BatC,
                  MathF.Min(DepthOf(cam, kw), DepthOf(cam, tw)) - 0.005f);
        }
        Paint(b, px);
    }

    void Paint(FigBatch b, float px)
    {
        for (int i = 0; i < _n; i++) _ord[i] = i;
        // Farthest first; insertion sort, the list is short.
        for (int i = 1; i < _n; i++)
        {
            int k = _ord[i]; float key = _parts[k].Depth; int j = i - 1;
            for (; j >= 0 && _parts[_ord[j]].Depth < key; j--) _ord[j + 1] = _ord[j];
            _ord[j + 1] = k;
        }
        float e = MathF.Max(0.8f, 0.02f * px);
        var lit = Light.LengthSquared() > 0.01f ? Light.Normalized() : LDir;
        for (int i = 0; i < _n; i++)
        {
            ref var p = ref _parts[_ord[i]];
            switch (p.Kind)
            {
                case Disc:
                    b.Ellipse(p.A, p.R1 + e, p.R2 + e, 0f, Ink);
                    b.Ellipse(p.A, p.R1, p.R2, 0f, p.C);
                    if (p.R1 > 2f) b.Ellipse(p.A + lit * p.R1 * 0.3f, p.R1 * 0.45f, p.R2 * 0.4f, 0f, p.C.Lightened(0.14f));
                    break;
                case Dome:
                {
                    // The crown: an upper half-ellipse over the head, turned with the bill.
                    var dir = p.B - p.A;
                    float rot = dir.LengthSquared() > 1e-4f ? Math.Clamp(dir.X / MathF.Max(1f, p.R1), -1f, 1f) * 0.35f : 0f;
                    b.HalfEllipse(p.A, p.R1 + e, p.R2 + e, rot, Ink, p.R2 * 0.2f);
                    b.HalfEllipse(p.A, p.R1, p.R2, rot, p.C, p.R2 * 0.15f);
                    break;
                }
                default:
                    b.Capsule(p.A, p.B, p.R1 + e, p.R2 + e, Ink);
                    b.Capsule(p.A, p.B, p.R1, p.R2, p.C);
                    if (p.R1 > 2.5f)
                    {
                        var o = lit * MathF.Min(p.R1, p.R2) * 0.35f;
                        b.Capsule(p.A + o, p.B + o, p.R1 * 0.4f, p.R2 * 0.4f, p.C.Lightened(0.12f));
                    }
                    break;
            }
        }
    }

    // Shadow segments: joint pairs and their half-widths in figure units (a pair of equal joints is a blob).
    static readonly (int a, int b, float r)[] ShadowSegs =
    {
        (0, 1, 0.15f), (3, 4, 0.08f), (5, 6, 0.1f), (2, 2, 0.13f), (5, 11, 0.085f), (6, 12, 0.085f),
        (11, 13, 0.06f), (12, 14, 0.06f), (13, 15, 0.055f), (14, 16, 0.055f), (3, 7, 0.055f), (4, 8, 0.055f),
        (7, 9, 0.05f), (8, 10, 0.05f),
    };

    /// <summary>The figure's shadow on the ground in colour col: each joint dropped along off (world metres of
    /// shadow per metre of height) onto the ground.</summary>
    public void Shadow(FigBatch b, FigActor a, in FigCam cam, Vector2 off, Color col)
    {
        if (a.Kit == null) return;
        for (int i = 0; i < FigAnimClip.HeadF; i++)
        {
            var w = a.WorldOf(a.J[i], cam.S);
            float h = w.Z - a.Z0;
            _s[i] = Screen(cam, new Vector3(w.X + off.X * h, w.Y + off.Y * h, a.Z0));
        }
        float px = Px(cam, a.WorldOf(a.J[0], cam.S));
        if (px < 0.4f) return;
        foreach (var (ja, jb, r) in ShadowSegs)
        {
            if (ja == jb) b.Ellipse(_s[ja], r * px * 1.2f, r * px, 0f, col);
            else b.Capsule(_s[ja], _s[jb], r * px, r * px, col);
        }
    }

    /// <summary>The bat lying loose: its knob at ground point tip, h above the ground, turned ang radians on screen.</summary>
    public void LooseBat(FigBatch b, in FigCam cam, Vector2 tip, float h, float ang)
    {
        var knob = Screen(cam, new Vector3(tip.X, tip.Y, h));
        float px = Px(cam, new Vector3(tip.X, tip.Y, h));
        if (px < 0.4f) return;
        float len = FigMeshes.BatLen * px;
        var end = knob + new Vector2(MathF.Cos(ang), MathF.Sin(ang)) * len;
        float e = MathF.Max(0.8f, 0.02f * px);
        // Its shadow on the ground below.
        var g = Screen(cam, new Vector3(tip.X, tip.Y, 0f));
        b.Capsule(g, g + (end - knob), 0.03f * px, 0.05f * px, new Color(Ink, 0.22f));
        b.Capsule(knob, end, 0.026f * px + e, 0.045f * px + e, Ink);
        b.Capsule(knob, end, 0.026f * px, 0.045f * px, FigMats.BatC);
    }
}
