using System;
using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// Drawing helpers of the staff tree (la ceiba): rounded tiles filled, cut, outlined or dashed,
/// keycaps, the tier star and the baseline that centres a line of text on a y.
/// Everything draws through the caller's canvas item, so DrawSetTransform applies.
/// </summary>
public static class TreeDraw
{
    const int ArcSteps = 6;
    const int KeySize = 11, KeyH = 20, KeyPad = 6;
    static readonly Font KeyFont = Fonts.Spaced(Fonts.MonoSemi, 1);

    /// <summary>Baseline y that centres one line of <paramref name="font"/> at
    /// <paramref name="size"/> on <paramref name="cy"/>.</summary>
    public static float Mid(Font font, int size, float cy)
        => cy + (font.GetAscent(size) - font.GetDescent(size)) / 2f;

    /// <summary>Width of the keycap Key draws for <paramref name="key"/>: the text plus padding,
    /// never narrower than a square cap.</summary>
    public static float KeyWidth(string key)
        => MathF.Max(KeyH, MathF.Ceiling(KeyFont.GetStringSize(key, HorizontalAlignment.Left, -1, KeySize).X) + KeyPad * 2);

    /// <summary>A keycap: outlined rounded box from <paramref name="x"/>, centred on
    /// <paramref name="cy"/>, the key's text in the middle.</summary>
    public static void Key(CanvasItem ci, float x, float cy, string key, float w, Color col)
    {
        var r = new Rect2(x, cy - KeyH / 2f, w, KeyH);
        RoundLine(ci, r.Grow(-0.5f), 3, col, 1f);
        float tw = KeyFont.GetStringSize(key, HorizontalAlignment.Left, -1, KeySize).X;
        ci.DrawString(KeyFont, new Vector2(x + (w - tw) / 2f, Mid(KeyFont, KeySize, cy)), key,
            HorizontalAlignment.Left, -1, KeySize, col);
    }

    public static void RoundFill(CanvasItem ci, Rect2 r, float radius, Color col)
        => ci.DrawColoredPolygon(RoundRect(r, radius), col);

    /// <summary>
    /// Fills only part of the rounded box: <paramref name="mode"/> 0 keeps x ≥ <paramref name="at"/>
    /// (a left-lane tile filling from the spine side), 1 keeps x ≤ at (a right-lane tile), 2 keeps
    /// y ≤ at (a spine tile filling from the top).
    /// </summary>
    public static void RoundFillCut(CanvasItem ci, Rect2 r, float radius, Color col, int mode, float at)
    {
        Rect2 keep = mode switch
        {
            0 => new Rect2(at, r.Position.Y - 1, r.End.X - at + 1, r.Size.Y + 2),
            1 => new Rect2(r.Position.X - 1, r.Position.Y - 1, at - r.Position.X + 1, r.Size.Y + 2),
            _ => new Rect2(r.Position.X - 1, r.Position.Y - 1, r.Size.X + 2, at - r.Position.Y + 1),
        };
        if (keep.Size.X <= 0 || keep.Size.Y <= 0) return;
        var clip = new[] { keep.Position, new Vector2(keep.End.X, keep.Position.Y), keep.End, new Vector2(keep.Position.X, keep.End.Y) };
        foreach (var part in Geometry2D.IntersectPolygons(RoundRect(r, radius), clip))
            if (part.Length >= 3) ci.DrawColoredPolygon(part, col);
    }

    public static void RoundLine(CanvasItem ci, Rect2 r, float radius, Color col, float width)
        => ci.DrawPolyline(Closed(RoundRect(r, radius)), col, width, true);

    /// <summary>The rounded outline in dashes of <paramref name="dash"/> px with equal gaps.</summary>
    public static void RoundDashed(CanvasItem ci, Rect2 r, float radius, Color col, float width, float dash)
    {
        var pts = Closed(RoundRect(r, radius));
        bool on = true;
        float left = dash;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            Vector2 a = pts[i], b = pts[i + 1];
            float len = a.DistanceTo(b);
            float done = 0;
            while (len - done > 0.001f)
            {
                float step = MathF.Min(left, len - done);
                Vector2 p0 = a.Lerp(b, done / len), p1 = a.Lerp(b, (done + step) / len);
                if (on) ci.DrawLine(p0, p1, col, width, true);
                done += step;
                left -= step;
                if (left <= 0.001f) { on = !on; left = dash; }
            }
        }
    }

    /// <summary>A filled five-point star of outer radius <paramref name="r"/>, point up.</summary>
    public static void Star(CanvasItem ci, Vector2 c, float r, Color col)
    {
        var pts = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            float rad = i % 2 == 0 ? r : r * 0.45f;
            float a = -MathF.PI / 2 + i * MathF.PI / 5;
            pts[i] = c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * rad;
        }
        ci.DrawColoredPolygon(pts, col);
    }

    /// <summary>Outline points of a rounded rectangle, clockwise from the top-left arc; the radius
    /// is clamped to half the shorter side.</summary>
    static Vector2[] RoundRect(Rect2 r, float radius)
    {
        float rad = MathF.Max(0, MathF.Min(radius, MathF.Min(r.Size.X, r.Size.Y) / 2f));
        if (rad <= 0.01f)
            return new[] { r.Position, new Vector2(r.End.X, r.Position.Y), r.End, new Vector2(r.Position.X, r.End.Y) };
        var pts = new List<Vector2>(4 * (ArcSteps + 1));
        var centres = new[]
        {
            new Vector2(r.Position.X + rad, r.Position.Y + rad),
            new Vector2(r.End.X - rad, r.Position.Y + rad),
            new Vector2(r.End.X - rad, r.End.Y - rad),
            new Vector2(r.Position.X + rad, r.End.Y - rad),
        };
        for (int k = 0; k < 4; k++)
        {
            float a0 = MathF.PI + k * MathF.PI / 2;
            for (int s = 0; s <= ArcSteps; s++)
            {
                float a = a0 + s * (MathF.PI / 2) / ArcSteps;
                pts.Add(centres[k] + new Vector2(MathF.Cos(a), MathF.Sin(a)) * rad);
            }
        }
        return pts.ToArray();
    }

    static Vector2[] Closed(Vector2[] pts)
    {
        var c = new Vector2[pts.Length + 1];
        Array.Copy(pts, c, pts.Length);
        c[^1] = pts[0];
        return c;
    }
}
