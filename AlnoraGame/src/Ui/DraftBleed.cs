using System;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// A stake's colour laid in as a band from the left edge, crossed by faint
/// diagonal strands, with the mark's logo near the band's far end.
/// <para/>
/// <see cref="Wipe"/> grows the laid area from zero to full length left to
/// right, with the logo fading in only once the stroke has outrun it.
/// </summary>
public partial class DraftBleed : Control
{
    private Texture2D _logo;
    private Color _color = Palette.Ink;
    private float _wipe = 1f;

    /// <summary>Share of the round's width the bleed lays down to.</summary>
    public float Share = 0.42f;

    public DraftBleed()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public void Set(Color color, Texture2D logo) { _color = color; _logo = logo; QueueRedraw(); }

    public float Wipe
    {
        get => _wipe;
        set { _wipe = value; QueueRedraw(); }
    }

    public override void _Draw()
    {
        var sz = Size;
        // Wipe 0.5 at width 1000 with Share 0.42 lays 210 px.
        float w = sz.X * Share * _wipe;
        // Guarding here lets the driver animate Wipe from 0 without worrying
        // about DrawRect's size going negative on the first frame.
        if (w <= 0) return;
        DrawRect(new Rect2(0, 0, w, sz.Y), _color);
        // faint diagonal strands across the bleed
        var strand = new Color(1, 1, 1, .08f);
        for (float off = -sz.Y; off < w; off += 28)
        {
            // Each strand is clipped to [0, w] horizontally; its slope of 2.13 over 0.47 × height
            // spans almost the full height.
            float x0 = Math.Max(0, off), x1 = Math.Min(w, off + sz.Y * .47f);
            if (x1 > x0)
                DrawLine(new Vector2(x0, sz.Y - (x0 - off) * 2.13f),
                         new Vector2(x1, sz.Y - (x1 - off) * 2.13f), strand, 14);
        }
        if (_logo is null) return;
        // The logo is fitted within the bleed's full share, then shifted right.
        float logoR = sz.X * Share;
        float margin = MathF.Round(sz.Y * .08f);
        var lr = Art.FitRect(_logo, new Rect2(0, 0, logoR, sz.Y),
            margin, 0, .5f, float.MaxValue);
        // Shifting by 16 − margin puts the logo's left edge 16 px in from the left, whatever the
        // margin.
        lr.Position += new Vector2(16 - margin, 0);
        // The logo only appears once the stroke has passed its right edge,
        // then fades in as the stroke moves on.
        float vis = Math.Clamp((w - lr.End.X + 1) / (((logoR - lr.End.X) / 3) + 1), 0f, 1f);
        if (lr.End.X <= w && vis > 0)
            Art.DrawLogo(this, _logo, lr, new Color(1, 1, 1, .95f * vis));
    }
}
