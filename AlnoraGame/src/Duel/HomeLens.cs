using System;
using Godot;
using QualeNix.Sim;

namespace Alnora.Game.Duel;

/// <summary>
/// The lens over home plate: the plate, the strike stick and the last metres of a pitch are drawn magnified so the
/// duel reads at the field's scale. In front of the plate's front edge (y = <see cref="H"/>.Y) only x is widened,
/// by <see cref="Kx"/>, which falls from <see cref="M"/> at the plate to 1 at <see cref="Reach"/>; behind it the
/// plate area is scaled by M about H in both axes. <see cref="Style"/> picks how the batter's boxes are chalked
/// (--home-style B1|B2|B3) and <see cref="Redraw"/> repaints the home area at the lens scale over the baked field.
/// </summary>
public static class HomeLens
{
    /// <summary>The chalk styles of the home area: uniform lens boxes, corner marks only, or a round stage.</summary>
    public enum Kind { B1, B2, B3 }

    /// <summary>Magnification at the plate.</summary>
    public const float M = 2.2f;
    /// <summary>Depth (metres toward the mound) where the lens has worn off.</summary>
    public const float Reach = 6f;
    /// <summary>The lens centre: the middle of the plate's front edge.</summary>
    public static readonly Vector2 H = new(0f, (float)(ArcadeDuel.PlateHalf * 2.0));
    /// <summary>How far back the catcher squats so the magnified plate stays clear.</summary>
    public static readonly float CatcherBack = H.Y * (M - 1f);
    /// <summary>Half the strike stick's width at the plate, in lens metres.</summary>
    public static readonly float StickHalf = (float)ArcadeDuel.PlateHalf * M;

    public static readonly Kind Style = ReadStyle();
    public static bool Redraw = true;

    static Kind ReadStyle()
    {
        var a = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(a, "--home-style");
        return i >= 0 && i + 1 < a.Length && Enum.TryParse(a[i + 1], true, out Kind k) ? k : Kind.B1;
    }

    /// <summary>Horizontal magnification at depth y.</summary>
    public static float Kx(float y) => 1f + (M - 1f) * (1f - ParkGeometry.SmoothStep(H.Y, Reach, y));

    /// <summary>A field point through the lens.</summary>
    public static Vector2 Map(double x, double y)
    {
        float fx = (float)x, fy = (float)y;
        return fy >= H.Y ? new Vector2(fx * Kx(fy), fy) : MapHome(new Vector2(fx, fy));
    }

    /// <summary>A pitch point through the lens: the plate crossing endX is placed where the lens puts it and the
    /// path keeps its own shape around it (x shifted, not scaled).</summary>
    public static Vector2 MapPitch(double x, double y, double endX)
    {
        float fx = (float)x, fy = (float)y, ex = (float)endX;
        if (fy >= H.Y) return new Vector2(fx + ex * (Kx(fy) - 1f), fy);
        var h = MapHome(new Vector2(ex, fy));
        return new Vector2(h.X + (fx - ex), h.Y);
    }

    /// <summary>A point of the home area (plate, boxes) scaled by M about the plate's front edge.</summary>
    public static Vector2 MapHome(Vector2 v) => H + (v - H) * M;

    /// <summary>The drawn ball radius (metres) at a field point.</summary>
    public static float BallR(Vector2 v) => (float)(ArcadeDuel.BallRadius * ArcadeDuel.BallVisualScale) * Kx(v.Y);
}
