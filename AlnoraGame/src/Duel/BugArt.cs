using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// HUD / card chrome helpers. Not a base class; each component draws through
/// this toolbox so the drawing style, the ease curves and the palette stay in one place.
/// </summary>
public static class BugArt
{
    #region Palette
    public static readonly Color Ink      = Palette.Ink;
    public static readonly Color Card     = Palette.Card;
    public static readonly Color Red      = Palette.Red;
    public static readonly Color Soft     = Palette.InkSoft;
    public static readonly Color Muted    = Palette.Muted;
    public static readonly Color PaperDark = Palette.PaperDark;
    public static readonly Color Highlight = Palette.Highlight;
    #endregion

    #region Named easings
    public static readonly Ease EOut  = HudKit.Out;
    public static readonly Ease EIn   = HudKit.In;
    public static readonly Ease EIO   = Ease.Cubic;
    public static readonly Ease Lin   = Ease.Linear;
    public static readonly Ease CssIn  = new(0.42f, 0f, 1f,   1f);
    public static readonly Ease CssOut = new(0f,    0f, 0.58f, 1f);
    public static readonly Ease CssIO  = new(0.42f, 0f, 0.58f, 1f);
    public static readonly Ease Snap   = new(0.2f,  0.9f, 0.3f, 1f);
    public static readonly Ease Back   = new(0.6f,  0f,  0.4f, 1f);
    public static readonly Ease Roll   = new(0.2f,  0.75f, 0.25f, 1f);
    public static readonly Ease Arch   = new(0.3f,  1.4f, 0.5f, 1f);
    #endregion

    #region Keyframes — {time -> { value, ease }, interpolate the span
    public readonly record struct K(float T, float V, Ease? E = null);

    /// <summary>Sample a keyframe list; before the first / after the last value it clamps.</summary>
    public static float Kf(float ms, K[] k)
    {
        if (ms <= k[0].T) return k[0].V;
        for (int i = 0; i < k.Length - 1; i++)
        {
            if (ms < k[i + 1].T)
            {
                float span = k[i + 1].T - k[i].T;
                // Two keys with the same T make a zero span. The value then jumps straight to the
                // later key instead of dividing by zero.
                float u = span <= 0 ? 1 : (ms - k[i].T) / span;
                float e = k[i].E?.Y(u) ?? u;
                return k[i].V + (k[i + 1].V - k[i].V) * e;
            }
        }
        return k[k.Length - 1].V;
    }
    #endregion

    #region One-shot player
    /// <summary>0..1 progress of a one-shot starting at t0 lasting dur ms with ease e;
    /// 0 before it starts, 1 after it ends.</summary>
    public static float P(float ms, float t0, float dur, Ease e) =>
        ms <= t0 ? 0f : (ms >= t0 + dur ? 1f : e.Y((ms - t0) / dur));

    #region Ticket polygon — one plane, punched edges are rounded INTO it
    /// <summary>Polygon points for a w×h ticket plane. A punched edge is a quarter circle
    /// cut into the corner; other corners are rounded.</summary>
    public static Vector2[] TicketShape(float w, float h, bool punchLeft, bool punchRight)
    {
        const int SEG = 6;
        var pts = new List<Vector2>(64);
        // top-left
        if (punchLeft) Arc(pts, new Vector2(0, 0), 7, 90, 0, SEG);
        else           Arc(pts, new Vector2(6, 6), 6, 180, 270, SEG);
        // top-right
        if (punchRight) Arc(pts, new Vector2(w, 0), 7, 180, 90, SEG);
        else            Arc(pts, new Vector2(w - 6, 6), 6, 270, 360, SEG);
        // bottom-right
        if (punchRight) Arc(pts, new Vector2(w, h), 7, 270, 180, SEG);
        else            Arc(pts, new Vector2(w - 6, h - 6), 6, 0, 90, SEG);
        // bottom-left
        if (punchLeft)  Arc(pts, new Vector2(0, h), 7, 360, 270, SEG);
        else            Arc(pts, new Vector2(6, h - 6), 6, 90, 180, SEG);
        return pts.ToArray();
    }

    /// <summary>Deck-card chrome shape: punched left corners, rounded right corners and a notch on the left edge.</summary>
    public static Vector2[] StubShape(float w, float h)
    {
        var pts = new List<Vector2>(72);
        Arc(pts, new Vector2(0, 0), 8, 90, 0, 6);                       // TL
        Arc(pts, new Vector2(w - 6, 6), 6, 270, 360, 6);                // TR
        Arc(pts, new Vector2(w - 6, h - 6), 6, 0, 90, 6);               // BR
        Arc(pts, new Vector2(0, h), 8, 360, 270, 6);                    // BL
        // left notch
        float r = h * 0.12f;
        // The notch is appended after the bottom-left arc. It runs from angle 90 to -90 around the
        // left-edge midpoint, bulging toward +x, so the outline steps into the card and closes
        // back toward the top-left arc.
        Arc(pts, new Vector2(0, h / 2), r, 90, -90, 10);
        return pts.ToArray();
    }

    private static void Arc(List<Vector2> pts, Vector2 c, float r, float a0, float a1, int n)
    {
        // The loop adds n+1 points, both end angles included. Passing a1 < a0 sweeps in the
        // opposite direction, which is how the punched corners curve into the plane.
        for (int i = 0; i <= n; i++)
        {
            float a = Mathf.DegToRad(a0 + (a1 - a0) * i / n);
            pts.Add(c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * r);
        }
    }

    /// <summary>Fill a polygon as a fragment: hard ink shadow copy + fill + ink outline.
    /// All CanvasItem surfaces in Godot 4 can draw: Control AND Node2D.</summary>
    public static void Shape(CanvasItem ci, Vector2[] pts, Vector2[] shadow, Vector2[] ring, Color fill, float shadowOff = 4, float alpha = 1f)
    {
        // The shadow and ring buffers are reused across calls. Shadow must be exactly pts.Length
        // long, and ring one longer, because its extra last point repeats pts[0] to close the
        // outline.
        for (int i = 0; i < pts.Length; i++) shadow[i] = pts[i] + new Vector2(shadowOff, shadowOff);
        // The shadow is drawn first so the fill covers all of it except the offset edge.
        ci.DrawColoredPolygon(shadow, new Color(Ink, alpha), null);
        ci.DrawColoredPolygon(pts, new Color(fill, alpha), null);
        // The ring is refilled from pts on every draw, so changes to pts show up in the outline.
        System.Array.Copy(pts, ring, pts.Length);
        ring[ring.Length - 1] = pts[0];
        ci.DrawPolyline(ring, new Color(Ink, alpha), 2.5f, true);
    }
    #endregion

    /// <summary>Returns the baseline y that centers the font's ascent/descent box
    /// inside a box of height <paramref name="size"/> starting at <paramref name="top"/>.</summary>
    public static float Base(Font f, int size, float top) =>
        top + (size - (f.GetAscent(size) + f.GetDescent(size))) / 2f + f.GetAscent(size);

    /// <summary>Baseline y for text centered on <paramref name="cy"/>, offset by half the
    /// difference between ascent and descent.</summary>
    public static float Mid(Font f, int size, float cy) => cy + (f.GetAscent(size) - f.GetDescent(size)) / 2f;

    #region Text
    public static float Width(Font f, int size, string s) =>
        f.GetStringSize(s, HorizontalAlignment.Left, -1, size).X;

    /// <summary>Draws an optional outline of width <paramref name="outline"/> in
    /// <paramref name="outCol"/> (ink by default), then the text fill.</summary>
    public static void Txt(CanvasItem ci, Font f, int size, string s, Vector2 at, Color col, int outline = 0, Color? outCol = null)
    {
        // The outline is drawn before the fill so the glyph fill sits on top of it.
        if (outline > 0) ci.DrawStringOutline(f, at, s, HorizontalAlignment.Left, -1, size, outline, outCol ?? Ink);
        ci.DrawString(f, at, s, HorizontalAlignment.Left, -1, size, col);
    }
    #endregion

    /// <summary>Ringed dot: the fill shrinks and fades with `on`, so a dot that isn't
    /// in use stays visible as an empty outline.</summary>
    public static void Pip(CanvasItem ci, Vector2 c, float r, float border, Color line, Color bg, Color fill, float on)
    {
        ci.DrawCircle(c, r, line);
        if (bg.A > 0) ci.DrawCircle(c, r - border, bg);
        // The dot radius scales with on. Its alpha is clamped so that on values above 1 cannot
        // exceed the fill's own alpha.
        if (on > 0.01f) ci.DrawCircle(c, (r - border - 1.2f) * on, new Color(fill, fill.A * Math.Min(1, on)));
    }
    #endregion

    #region Team flood + extrude
    public static Color Flood(Team t)
    {
        var a = Art.For(t);
        var bleed = Color.FromHtml(a.Bleed);
        if (bleed.Luminance < 0.1f)
        {
            // Near-black bleed: take the first mid-luminance colour from the kit art instead.
            foreach (var art in new[] { a.Body, a.Cap, a.Sleeves })
            {
                var c = Color.FromHtml(art); float lum = c.Luminance;
                if (lum >= 0.1f && lum <= 0.6f) return c;
            }
        }
        // This is reached only when the bleed is near-black and no body, cap or sleeve colour fell
        // between 0.1 and 0.6 luminance.
        if (bleed.Luminance < 0.1f) return bleed.Lightened(0.25f);
        // Very light floods are darkened so ink drawn on them stays readable.
        if (bleed.Luminance > 0.55f) return bleed.Darkened(0.30f);
        return bleed;
    }

    // Accent colour for the title dots: the first team or art colour that is far enough
    // from the flood and not too light, else ink.
    public static Color Extrude(Team t, Color flood)
    {
        var a = Art.For(t);
        foreach (var argb in new[] { t.SecondaryColor, a.Bleed, t.PrimaryColor, a.Cap, a.Sleeves, a.Body })
        {
            // Empty team or art entries are skipped rather than parsed.
            if (string.IsNullOrEmpty(argb)) continue;
            var c = Color.FromHtml(argb);
            // Too close to the flood: the dot would vanish.
            if (Math.Abs(c.R-flood.R)+Math.Abs(c.G-flood.G)+Math.Abs(c.B-flood.B) <= 0.35f) continue;
            if (c.Luminance >= 0.62f) continue;      // light colours read as highlight, not ink
            return c;
        }
        return Ink;
    }
    #endregion

    #region Reusable shape fragment — cached point buffers
    /// <summary>The point arrays are built ONCE and only drawn thereafter, so the caller
    /// can hold one per shape instead of rebuilding the polygon in _Draw every frame.</summary>
    public sealed class ShapeBuf
    {
        public readonly Vector2[] Pts, Shadow, Ring;
        /// <summary>
        /// Pts is kept by reference, not copied. Shadow and Ring are overwritten on every Draw, so
        /// one buffer must not be drawn from two places at once.
        /// </summary>
        public ShapeBuf(Vector2[] pts) { Pts = pts; Shadow = new Vector2[pts.Length]; Ring = new Vector2[pts.Length + 1]; }
        public void Draw(CanvasItem ci, Color fill, float shadowOff = 4, float alpha = 1f)
            => Shape(ci, Pts, Shadow, Ring, fill, shadowOff, alpha);
    }
    #endregion
}
