using System;
using Gd = Godot;

namespace Alnora.Game.Duel;

public static partial class BallLook
{
    static readonly Gd.Vector2[] _run = new Gd.Vector2[SeamN + 1];

    // 原色: the ball as a lit sphere. The leather is shaded away from the light, and the 3D seam loop, turned by
    // the ball's integrated orientation, is drawn where it faces the viewer.
    static void Sphere(Gd.CanvasItem ci, Gd.Vector2 c, float r, float a, int k)
    {
        float rim = r < 3f ? 0.75f : Math.Clamp(r * 0.3f, 0.9f, 1.6f);
        var L = LightDir;
        ci.DrawCircle(c, r, new Gd.Color(Ink, a), true, -1f, true);
        float ri = r - rim;
        ci.DrawCircle(c, ri, new Gd.Color(LeatherShade, a), true, -1f, true);
        Lit(ci, c, ri, L, ri * 0.35f, new Gd.Color(Leather, a));
        if (ri < 2.2f) return;
        var q = _q[k];
        var col = new Gd.Color(Seam, a);
        float w = SeamW(r);
        int n = 0;
        for (int j = 0; j <= SeamN; j++)
        {
            var p = q * Seam3[j];
            // The part of the loop on the far side is hidden: each visible run is drawn as it ends.
            if (p.Z >= 0f) { _run[n++] = c + new Gd.Vector2(p.X, p.Y) * ri * 0.98f; continue; }
            if (n >= 2) ci.DrawPolyline(_run[..n], col, w, true);
            n = 0;
        }
        if (n >= 2) ci.DrawPolyline(_run[..n], col, w, true);
    }
}
