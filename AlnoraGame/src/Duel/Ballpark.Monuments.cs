/*
 * Draws two top-down statue props, a bust and an elephant, onto a Layer with Godot canvas calls.
 * When pp.Shadows is set, each method first passes stacked shapes to ShadowAdd, each with a lower
 * and an upper height turned into offsets by pp.Sh, and then calls ShadowEnd once. It then paints
 * from back to front, so each later shape covers the ones before it. All footprint sizes scale
 * with u.
 */
using System;
using Godot;

namespace Alnora.Game.Duel;

public partial class Ballpark
{
    /// <summary>
    /// lift scales every shadow height, and u scales every size; the plinth is a 0.72u square
    /// centred on the origin.
    /// </summary>
    private void PropBust(in PropPen pp, Color br, Color hi, Color lo,
        Color stone, float u, float lift)
    {
        Layer L = pp.L;
        // Shapes go from bottom to top: the plinth from the ground to 2.2·lift, the shoulders up
        // to 2.75·lift, and the head from 2.6 to 3.5·lift.
        if (pp.Shadows)
        {
            ShadowAdd(RectPts(new Rect2(-0.36f * u, -0.36f * u, 0.72f * u, 0.72f * u)),
                Vector2.Zero, pp.Sh(2.2f * lift));
            ShadowAdd(Ellipse(Vector2.Zero, 0.34f * u, 0.16f * u),
                pp.Sh(2.2f * lift), pp.Sh(2.75f * lift));
            ShadowAdd(Ellipse(Vector2.Zero, 0.13f * u, 0.13f * u),
                pp.Sh(2.6f * lift), pp.Sh(3.5f * lift));
            ShadowEnd(L, PropShadow);
        }

        Rect2 plinth = new Rect2(-0.36f * u, -0.36f * u, 0.72f * u, 0.72f * u);
        // A darker copy shifted down by 0.07u shows as the plinth's front face; Grow(-0.06u) then
        // insets each edge, so 0.72u becomes 0.60u.
        L.DrawRect(new Rect2(plinth.Position + new Vector2(0, 0.07f * u), plinth.Size),
            stone.Darkened(0.32f), true);
        L.DrawRect(plinth, stone, true);
        L.DrawRect(plinth.Grow(-0.06f * u), stone.Lightened(0.1f), true);

        // Only the direction of pp.Sh is kept, so this contact shadow always sits 0.12u from the
        // centre whatever lift is.
        if (pp.Shadows)
            L.DrawColoredPolygon(Ellipse(pp.Sh(0.3f * lift).Normalized() * 0.12f * u,
                0.36f * u, 0.17f * u), new Color(PropShadow, 0.20f));

        L.DrawColoredPolygon(Ellipse(new Vector2(0, 0.05f * u), 0.33f * u, 0.15f * u), br);
        L.DrawColoredPolygon(Ellipse(new Vector2(-0.08f * u, -0.01f * u),
            0.16f * u, 0.15f * u), new Color(hi, 0.6f));
        // The lo circle sits 0.02u lower and 0.005u wider than the br head, leaving a dark rim
        // along its bottom.
        L.DrawCircle(new Vector2(0, 0.02f * u), 0.125f * u, lo);
        L.DrawCircle(Vector2.Zero, 0.12f * u, br);
        L.DrawCircle(new Vector2(-0.035f * u, -0.035f * u), 0.1f * u, hi);
    }

    private void PropElephant(in PropPen pp, ParkData.Prop p, float sc, Color stone)
    {
        Layer L = pp.L;
        float u = sc * FigScale * pp.K;       // pixels per model unit
        float hy = sc * FigScale;             // height units are perspective-free
        // With _wear of 1 the body colour moves a quarter of the way to PropWorn.
        Color body = PCol(p.Col, PropConcrete)
            .Lerp(PropWorn, 0.25f * _wear);
        Color dark = body.Darkened(0.28f);
        Color hi = body.Lightened(0.12f);
        bool hasPlinth = string.Equals(p.Base, "plinth", StringComparison.OrdinalIgnoreCase);
        // A plinth adds 0.5 height units to every shadow height, so the body's shadow spans 1.5·hy
        // to 3.1·hy.
        float px = hasPlinth ? 0.5f : 0f;
        if (pp.Shadows)
        {
            if (hasPlinth)
                ShadowAdd(RectPts(new Rect2(-1.9f * u, -1.05f * u, 4.3f * u, 2.1f * u)),
                    Vector2.Zero, pp.Sh(px * hy));
            ShadowAdd(RectPts(new Rect2(-0.95f * u, -0.6f * u, 1.9f * u, 1.2f * u)),
                pp.Sh(px * hy), pp.Sh((px + 1.2f) * hy));
            ShadowAdd(Ellipse(Vector2.Zero, 1.3f * u, 0.68f * u),
                pp.Sh((px + 1f) * hy), pp.Sh((px + 2.6f) * hy));
            ShadowAdd(Ellipse(new Vector2(1.45f * u, 0f), 0.5f * u, 0.5f * u),
                pp.Sh((px + 1.6f) * hy), pp.Sh((px + 3.0f) * hy));
            ShadowAdd(Ellipse(new Vector2(2.0f * u, 0f), 0.14f * u, 0.14f * u),
                pp.Sh((px + 2.6f) * hy), pp.Sh((px + 3.7f) * hy));
            ShadowEnd(L, PropShadow);
        }

        if (hasPlinth)
        {
            // The plinth runs from -1.9u to 2.4u, so it still covers the trunk tip near 2.2u.
            Rect2 plinth = new Rect2(-1.9f * u, -1.05f * u, 4.3f * u, 2.1f * u);
            L.DrawRect(new Rect2(plinth.Position + new Vector2(0, 0.08f * u), plinth.Size),
                stone.Darkened(0.30f), true);
            L.DrawRect(plinth, stone, true);
            L.DrawRect(plinth.Grow(-0.08f * u), stone.Lightened(0.07f), true);
        }

        // The legs sit at (±0.78u, ±0.50u) and are drawn before the body, which hides their tops;
        // line widths never drop below 1 pixel.
        for (int lx = -1; lx <= 1; lx += 2)
            for (int ly = -1; ly <= 1; ly += 2)
                L.DrawCircle(new Vector2(lx * 0.78f * u, ly * 0.50f * u), 0.20f * u, dark);
        L.DrawLine(new Vector2(-1.25f * u, 0f), new Vector2(-1.60f * u, 0.12f * u),
            dark, Math.Max(1f, 0.06f * u));
        L.DrawColoredPolygon(Ellipse(Vector2.Zero, 1.3f * u, 0.68f * u), body);
        L.DrawColoredPolygon(
            Ellipse(new Vector2(-0.12f * u, -0.14f * u), 0.9f * u, 0.26f * u),
            new Color(hi, 0.7f));
        // The ears are drawn before the head circle at 1.45u, so only their outer halves show.
        for (int side = -1; side <= 1; side += 2)
            L.DrawColoredPolygon(Ellipse(new Vector2(1.12f * u, side * 0.52f * u),
                0.30f * u, 0.42f * u), body.Darkened(0.10f));
        L.DrawCircle(new Vector2(1.45f * u, 0f), 0.45f * u, body.Lightened(0.04f));
        for (int side = -1; side <= 1; side += 2)
            L.DrawLine(new Vector2(1.78f * u, side * 0.15f * u),
                new Vector2(2.08f * u, side * 0.22f * u),
                Color.FromHtml("#EDE6D2"), Math.Max(1f, 0.07f * u));
        L.DrawLine(new Vector2(1.8f * u, 0f), new Vector2(2.12f * u, 0f),
            body, 0.24f * u);
        // The arc starts at -π/2 and ends at 0.9π, curling the trunk tip.
        L.DrawArc(new Vector2(2.12f * u, -0.10f * u), 0.10f * u, -Mathf.Pi / 2f,
            0.9f * Mathf.Pi, 10, dark, Math.Max(1f, 0.08f * u));
        L.DrawCircle(new Vector2(1.58f * u, -0.24f * u), 0.045f * u, dark);
        L.DrawCircle(new Vector2(1.58f * u, 0.24f * u), 0.045f * u, dark);
    }
}
