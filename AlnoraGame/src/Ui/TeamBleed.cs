using System;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// The flagship team art: a solid bleed in the team color, overlaid with faint
/// diagonal bands and, for a three-letter team code, the team's big logo.
/// </summary>
public partial class TeamBleed : Control
{
    private Texture2D? _logo;
    private Color _colour;
    private float _logoH; // explicit logo height
    private float _logoY; // explicit vertical offset (NaN = centered)
    private bool _shadow;

    public TeamBleed(string abbr, float logoHeight, float logoY = float.NaN,
        bool dropShadow = false)
    {
        // The bleed backdrops dashboard columns and labels full of controls;
        // letting the pointer pass through keeps hover tooltips working there.
        MouseFilter = MouseFilterEnum.Ignore;
        Set(abbr, logoHeight, logoY, dropShadow);
    }

    /// <summary>Switches the team color and logo and redraws.</summary>
    public void Set(string abbr, float logoHeight, float logoY = float.NaN,
        bool dropShadow = false)
    {
        // Unknown codes fall back to the ink colour instead of failing.
        _colour = Art.Teams.TryGetValue(abbr, out var t)
            ? Color.FromHtml(t.Bleed) : Palette.Ink;
        // Only three-letter codes have a big logo; any other code draws the bleed and bands
        // without one.
        _logo = abbr.Length == 3 ? Art.LogoBig(abbr) : null;
        _logoH = logoHeight;
        _logoY = logoY;
        _shadow = dropShadow;
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // The bands and logo depend on Size, so a resize must redraw them.
        if (what == NotificationResized) QueueRedraw();
    }

    public override void _Draw()
    {
        var s = Size;
        DrawRect(new Rect2(Vector2.Zero, s), _colour);

        // Diagonal wallpaper: faint translucent bands at a fixed angle,
        // clipped to the banner by hand (CanvasItem has no stencil to lean on).
        var hatch = new Color(1f, 1f, 1f, 0.08f);
        float slope = Mathf.Tan(Mathf.DegToRad(25f));
        // Offsets start left of zero by the band's horizontal run so the top end of the first band
        // still reaches the left edge; at 25 degrees and 100px tall that run is about 47px.
        for (float offset = -s.Y * slope; offset < s.X + s.Y * slope; offset += 32f)
        {
            var bottom = new Vector2(offset, s.Y);
            var top = new Vector2(offset + s.Y * slope, 0f);
            DrawClippedBand(bottom, top, 16f, s, hatch);
        }

        if (_logo is null) return;
        float pad = MathF.Max(5f, MathF.Round(s.Y * 0.07f));
        // Shrink the fit area for the drop shadow so it stays in bounds.
        float shadow = _shadow ? 4f : 0f;
        // Width and height both lose the 4px offset, so the shadow drawn at dst+4 stays inside the
        // banner.
        var fit = new Rect2(0, 0, s.X - shadow, s.Y - shadow);
        var dst = Art.FitRect(_logo, fit, pad, 0.5f, 0.5f, _logoH);
        if (!float.IsNaN(_logoY))
            dst.Position = new Vector2(dst.Position.X,
                Math.Clamp(_logoY, pad, Math.Max(pad, s.Y - shadow - pad - dst.Size.Y)));
        if (_shadow)
            Art.DrawLogo(this, _logo, new Rect2(dst.Position + new Vector2(4f, 4f), dst.Size),
                new Color(0.08f, 0.1f, 0.19f, 0.45f));
        Art.DrawLogo(this, _logo, dst);

    }

    private void DrawClippedBand(Vector2 bottom, Vector2 top, float width,
        Vector2 s, Color c)
    {
        Span<Vector2> pts = stackalloc Vector2[4];
        pts[0] = bottom;
        pts[1] = bottom + new Vector2(width, 0);
        pts[2] = top + new Vector2(width, 0);
        pts[3] = top;
        for (int i = 0; i < 4; i++)
            pts[i] = new Vector2(Math.Clamp(pts[i].X, 0, s.X), pts[i].Y);
        // Both edges clamped to under half a pixel wide means the band lies wholly outside the
        // banner, so no polygon is drawn.
        if (pts[1].X - pts[0].X < 0.5f && pts[2].X - pts[3].X < 0.5f) return;
        DrawColoredPolygon(new[] { pts[0], pts[1], pts[2], pts[3] }, c);
    }
}
