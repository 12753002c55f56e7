using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// The duel's drawing toolbox.
/// Comic house colours come from the Palette constants.
/// Animation runs on its own clock, which holds while the game is paused.
/// </summary>
public static class DuelArt
{
    public static readonly Color Ink = Palette.Ink;
    public static readonly Color Cream = Palette.Card;
    public static readonly Color Paper = Palette.Paper;
    public static readonly Color PaperDark = Palette.PaperDark;
    public static readonly Color Red = Palette.Red;
    public static readonly Color Gold = Palette.Gold;
    public static readonly Color Navy = Color.FromHtml("#1F3FA0");
    public static readonly Color Cold = Color.FromHtml("#3E6A9E");
    public static readonly Color Soft = Palette.InkSoft;

    public static Color TeamColor(Team t) => Art.Bleed(t);

    /// Team colour for small or one-colour UI: near-black colours are lightened
    /// so they stay readable.
    public static Color Readable(Color c) => c.Luminance < 0.18f ? c.Lightened(0.35f) : c;

    // ---------- movie clock ----------

    /// When set, animation reads this clock instead of the engine's tick clock.
    public static ulong? MovieMs;

    // pause: hold animations for as long as the clock is frozen.
    private static ulong _heldMs;
    private static ulong _frozenAt;
    private static bool _frozen;
    /// <summary>
    /// MovieMs takes over the tick source, so recorded or scripted playback gets the same animation
    /// times on every run.
    /// </summary>
    private static ulong Ticks => MovieMs ?? Time.GetTicksMsec();
    public static bool Frozen => _frozen;

    public static void Freeze(bool on)
    {
        // Repeated Freeze(true) calls return here, so _frozenAt keeps the first freeze moment and
        // the pause is never undercounted.
        if (on == _frozen) return;
        if (on) _frozenAt = Ticks;
        else _heldMs += Ticks - _frozenAt;
        _frozen = on;
    }

    /// Seconds of animation time, minus whatever time was spent frozen.
    public static float Now => (float)((_frozen ? _frozenAt : Ticks) - _heldMs) / 1000f;

    /// Ease-out-quad: decelerates. t in 0..1
    public static float EaseOut(float t) => 1f - (1f - t) * (1f - t);

    /// Ease-out with an overshoot before settling.
    public static float EaseOutBack(float t)
    {
        t -= 1f;
        return 1f + 2.70158f * t * t * t + 1.70158f * t * t;
    }

    public static float Clamp01(float t) => Mathf.Clamp(t, 0f, 1f);

    // ---------- BALL ----------
    // Seam and stitch paths in unit space, built once and then rotated,
    // scaled and moved to the ball on every draw.

    static Vector2[][] _seams;
    static Vector2[][] _stitches;

    static void BuildSeams()
    {
        var seams = new List<Vector2[]>();
        var stitches = new List<Vector2[]>();
        foreach (int side in new[] { -1, 1 })   // two mirrored seam arcs
        {
            var P = new[]
            {
                new Vector2(side * 0.62f, -0.78f),
                new Vector2(side * 0.32f, -0.3f),
                new Vector2(side * 0.32f, 0.3f),
                new Vector2(side * 0.62f, 0.78f),
            };
            Vector2 Bez(float t) =>
                (1 - t) * (1 - t) * (1 - t) * P[0] + 3 * (1 - t) * (1 - t) * t * P[1]
                + 3 * (1 - t) * t * t * P[2] + t * t * t * P[3];
            Vector2 Tan(float t) =>
                3 * (1 - t) * (1 - t) * (P[1] - P[0]) + 6 * (1 - t) * t * (P[2] - P[1])
                + 3 * t * t * (P[3] - P[2]);

            var seam = new List<Vector2>();
            // Samples the cubic Bezier at 17 evenly spaced t values, from 0 to 1 inclusive.
            for (int i = 0; i <= 16; i++) seam.Add(Bez(i / 16f));
            seams.Add(seam.ToArray());

            // t = 0.1 .. 0.9 gives 9 stitches per arc. The 0.95 bound leaves room for float drift,
            // so the last step is still taken.
            for (float t = 0.1f; t < 0.95f; t += 0.1f)
            {
                var c = Bez(t);
                var n = Tan(t).Normalized();
                // nn is perpendicular to the seam. Each stitch is a V whose arms reach 0.13 to
                // each side and lean 0.05 back along the tangent.
                var nn = new Vector2(-n.Y, n.X);
                stitches.Add(new[]
                {
                    c - nn * 0.13f - n * 0.05f,
                    c,
                    c + nn * 0.13f - n * 0.05f,
                });
            }
        }
        _seams = seams.ToArray();
        _stitches = stitches.ToArray();
    }

    static Vector2 Rot(Vector2 v, float a) => v.Rotated(a);
    static Vector2[] _seamBuf = Array.Empty<Vector2>();
    static Vector2[] _stitchBuf = Array.Empty<Vector2>();
    // reusable outline buffer for the ball's shine
    readonly static Vector2[] _shineBuf = new Vector2[14];

    /// <summary>
    /// Returns the shared buffer itself, so the caller must draw with it before the next call on
    /// the same buffer. The buffer is only reallocated when the point count changes. Seams have 17
    /// points and stitches have 3, which is why each gets its own buffer.
    /// </summary>
    static Vector2[] Transformed(Vector2[] src, ref Vector2[] buf, Vector2 c, float angle, float r)
    {
        if (buf.Length != src.Length) buf = new Vector2[src.Length];
        for (int i = 0; i < src.Length; i++)
            buf[i] = c + src[i].Rotated(angle) * r;
        return buf;
    }

    // measured width of the ball stamp, per font size

    static readonly Dictionary<int, float> _stampW = new();

    /// The 'ALNORA' stamp in the Bangers face, at a rasterised size with a little
    /// stretch left over so an odd radius still comes out true
    public static int SnapFont(float want, out float scale)
    {
        // Small sizes are drawn directly at their integer size with no stretch. Larger ones snap
        // up to the next rasterised size, and scale shrinks it back. For example, want 20 gives 24
        // with scale 0.833.
        if (want <= 12f) { scale = 1; return Math.Max(1, (int)want); }
        int snapped = want <= 16 ? 16 : want <= 24 ? 24 : want <= 32 ? 32
                    : want <= 48 ? 48 : want <= 64 ? 64 : 96;
        scale = want / snapped;
        return snapped;
    }

    /// `angle` rotates the seams, the shine and the stamp.
    /// `alpha` fades the whole ball.
    /// `stamp=false` keeps the ring, seams and shine but drops the ALNORA stamp.
    /// `halo` rings the ball in cream so it reads over a busy background.
    public static void DrawBall(CanvasItem ci, Vector2 c, float r, float angle,
                                float alpha = 1f, bool stamp = true, bool halo = false)
    {
        // The halo: a cream ring with an ink edge that lifts the ball off whatever is under it.
        if (halo)
        {
            ci.DrawCircle(c, r * 1.065f + 2.6f, new Color(Cream, 0.9f * alpha));
            ci.DrawArc(c, r * 1.065f + 2.6f, 0f, Mathf.Tau, 32, new Color(Ink, 0.9f * alpha), 1.3f, true);
        }
        // Seams are built lazily on the first draw and then reused for every ball.
        if (_seams == null) BuildSeams();
        var ink = new Color(Ink, alpha);
        var cream = new Color(Cream, alpha);
        var red = new Color(Red, alpha);
        // An ink disk under a smaller cream disk leaves an ink ring about 0.13 r wide.
        ci.DrawCircle(c, r * 1.065f, ink);
        ci.DrawCircle(c, r * 0.935f, cream);
        ci.DrawColoredPolygon(EllipseInto(_shineBuf,
            c + Rot(new Vector2(-0.38f, -0.44f), angle) * r,
            r * 0.28f, r * 0.15f, angle - 0.6f), new Color(1f, 1f, 1f, 0.7f * alpha));
        // Seam width has a floor of 1 px so tiny balls still show seams.
        float w = Math.Max(1f, r * 0.08f);
        foreach (var s in _seams)
            ci.DrawPolyline(Transformed(s, ref _seamBuf, c, angle - 0.38f, r), red, w, true);
        foreach (var s in _stitches)
            ci.DrawPolyline(Transformed(s, ref _stitchBuf, c, angle - 0.38f, r), red, w * 0.8f, true);
        // Below a 7 px radius the stamp would be unreadable, so it is skipped.
        if (stamp && r >= 7f)
        {
            int size = SnapFont(Math.Max(6, r * 0.46f), out float scale);
            var f = Fonts.Display;
            // The text width is measured once per font size and cached, because the centring
            // offset depends only on size.
            if (!_stampW.TryGetValue(size, out float tw))
                _stampW[size] = tw = f.GetStringSize("ALNORA", HorizontalAlignment.Left,
                    -1, size, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
            // The stamp is drawn in ball-local space, rotated and scaled about the centre.
            ci.DrawSetTransform(c, angle, new Vector2(scale, scale));
            ci.DrawString(f, new Vector2(-tw / 2f, size * 0.36f), "ALNORA",
                          HorizontalAlignment.Left, -1, size, ink);
            // The canvas transform must be reset here, or every later draw on this item would
            // inherit the rotation and scale.
            ci.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }

    // ---------- SHAPES ----------

    /// Ellipse points into a caller-owned buffer, so nothing is allocated per frame.
    public static Vector2[] EllipseInto(Vector2[] buf, Vector2 c, float rx, float ry, float rot = 0f)
    {
        // The point count comes from the buffer length. The shine uses 14 points.
        int n = buf.Length;
        float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);
        for (int i = 0; i < n; i++)
        {
            float a = Mathf.Tau * i / n;
            float x = Mathf.Cos(a) * rx, y = Mathf.Sin(a) * ry;
            buf[i] = c + new Vector2(x * cr - y * sr, x * sr + y * cr);
        }
        return buf;
    }

    /// Ellipse points for DrawColoredPolygon.
    public static Vector2[] Ellipse(Vector2 c, float rx, float ry, float rot = 0f, int n = 28)
    {
        var pts = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float a = Mathf.Tau * i / n;
            var p = new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry).Rotated(rot);
            pts[i] = c + p;
        }
        return pts;
    }

    public static Vector2[] Circle(Vector2 c, float r, int n = 40) =>
        Ellipse(c, r, r, 0f, n);

    /// Dashed circle: n arc sweeps, each ~58% of its slot, with a gap between,
    /// 6 points per arc.
    public static void DashedCircle(CanvasItem ci, Vector2 c, float r, Color col,
                                    float width, int dashes = 22)
    {
        for (int i = 0; i < dashes; i++)
        {
            float a0 = Mathf.Tau * i / dashes;
            // Each dash covers 58% of its angular slot. With 22 dashes a slot is about 16.4° and a
            // dash about 9.5°.
            float a1 = a0 + Mathf.Tau / dashes * 0.58f;
            ci.DrawArc(c, r, a0, a1, 6, col, width, true);
        }
    }

    /// Diagonal hatch: lines at `spacing` px apart clipped to `r`.
    public static void Hatch(CanvasItem ci, Rect2 r, float spacing, Color col, float width)
    {
        float w = r.Size.X, h = r.Size.Y;
        // t sweeps the sum of width and height, so the diagonals cover the whole rect, starting
        // half a spacing in.
        for (float t = spacing * 0.5f; t < w + h; t += spacing)
        {
            // Point a runs along the top edge and then down the right edge. Point b runs down the
            // left edge and then along the bottom. The clamps keep both ends on the rect's border.
            var a = new Vector2(r.Position.X + Math.Min(t, w), r.Position.Y + Math.Max(0, t - w));
            var b = new Vector2(r.Position.X + Math.Max(0, t - h), r.Position.Y + Math.Min(t, h));
            ci.DrawLine(a, b, col, width, true);
        }
    }

    /// Comic ticket: brutal shadow, ink border, flat fill.
    public static void Ticket(CanvasItem ci, Rect2 r, Color fill, float border = 3f, float shadow = 4f)
    {
        // Draw order matters. Shadow first, then the ink block, then the fill inset by the border,
        // which leaves the ink visible as the outline.
        ci.DrawRect(new Rect2(r.Position + new Vector2(shadow, shadow), r.Size), Ink);
        ci.DrawRect(r, Ink);
        ci.DrawRect(r.Grow(-border), fill);
    }

    /// Jittery wobble along a polyline — the marker's hand, not the printer's.
    public static Vector2[] Wobble(IReadOnlyList<Vector2> poly, float amp, int seed,
                                   float step = 1.6f, bool closed = true)
    {
        // The noise is seeded, so the same seed and polyline always give the same wobble.
        var noise = new FastNoiseLite { Seed = seed, Frequency = 0.18f,
                                        NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin };
        var outp = new List<Vector2>();
        int segs = closed ? poly.Count : poly.Count - 1;
        for (int s = 0; s < segs; s++)
        {
            var a = poly[s];
            var b = poly[(s + 1) % poly.Count];
            // Each segment gets at least one sample. Its end point is left out because it starts
            // the next segment.
            int n = Math.Max(1, (int)(a.DistanceTo(b) / step));
            // A zero-length segment normalises to a zero vector, so its sample gets no offset.
            var dir = (b - a).Orthogonal().Normalized();
            for (int i = 0; i < n; i++)
            {
                var p = a.Lerp(b, (float)i / n);
                outp.Add(p + dir * noise.GetNoise2D(p.X * 3, p.Y * 3) * amp);
            }
        }
        // Open lines would otherwise miss their final vertex.
        if (!closed && poly.Count > 0) outp.Add(poly[poly.Count - 1]);
        return outp.ToArray();
    }

    /// Centered text at a baseline given by center.Y + size*0.36.
    public static void Text(CanvasItem ci, Font font, int size, string text,
                            Vector2 center, Color col, float alpha = 1f)
    {
        var S = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        ci.DrawString(font, new Vector2(center.X - S.X / 2f, center.Y + size * 0.36f),
                      text, HorizontalAlignment.Left, -1, size,
                      new Color(col, col.A * alpha));
    }

    /// Small comic label: ink block, colored fill, ink text.
    public static void Tag(CanvasItem ci, Vector2 center, string text,
                           Color bg, Color fg, int fontSize, float alpha = 1f)
    {
        var f = Fonts.Display;
        var S = f.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize);
        // Pads the text 8 px on each side. Height is 1.25 × font size, placed around the 0.36
        // baseline used by Text.
        var r = new Rect2(center.X - S.X / 2f - 8, center.Y - fontSize * 0.62f,
                          S.X + 16, fontSize * 1.25f);
        // The 3 px drop shadow and the 2 px ink border match the Ticket style at a smaller scale.
        ci.DrawRect(new Rect2(r.Position + new Vector2(3, 3), r.Size),
                    new Color(Ink, alpha));
        ci.DrawRect(r, new Color(Ink, alpha));
        ci.DrawRect(r.Grow(-2), new Color(bg, alpha));
        Text(ci, f, fontSize, text, center, fg, alpha);
    }
}
