/*
 * Draws a skewed, bordered text banner that slides in, holds, then slides out and fades over 1.6
 * seconds of DuelArt.Now. Play sets the text, colour and start time and turns processing on.
 * _Process redraws every frame until progress passes 1. _Draw derives the offset and alpha from
 * that progress.
 */
using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// The slanted banner at the end of a PA: lasts 1.6s and sweeps the
/// screen from left to right.
/// </summary>
public partial class WipeBanner : Control
{
    private string _text = "";
    private Color _bg = DuelArt.Ink;
    /// <summary>
    /// Starts far in the past so progress stays above 1 and nothing draws before the first Play.
    /// </summary>
    private float _at = -10f;

    public WipeBanner()
    {
        // Lets clicks pass through to the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Play(string text, Color bg)
    {
        _text = text.ToUpperInvariant();
        _bg = bg;
        _at = DuelArt.Now;
        SetProcess(true);
    }

    public override void _Ready() => SetProcess(false);

    public override void _Process(double delta)
    {
        QueueRedraw();
        // The redraw queued on this final frame finds progress above 1, so _Draw returns and the
        // banner disappears.
        if ((DuelArt.Now - _at) / 1.6f > 1f)
        {
            SetProcess(false);
        }
    }

    public override void _Draw()
    {
        var a = (DuelArt.Now - _at) / 1.6f;
        if (a < 0f || a > 1f || _text.Length == 0)
        {
            return;
        }

        // Eases in from 1.2 widths left over the first 16%, holds until 72%, then slides right
        // linearly. At a = 0.86, x = 0.6 and alpha = 0.5.
        var x = a < 0.16f
            ? Mathf.Lerp(-1.2f, 0f, DuelArt.EaseOut(a / 0.16f))
            : a < 0.72f ? 0f : Mathf.Lerp(0f, 1.2f, (a - 0.72f) / 0.28f);
        var alpha = a > 0.72f ? 1f - ((a - 0.72f) / 0.28f) : 1f;
        // Scales with width (7.5%) within 22–54; a 400px width gives 30.
        var size = (int)Math.Clamp(Size.X * 0.075f, 22f, 54f);
        var display = Fonts.Display;

        var m = display.GetStringSize(_text, HorizontalAlignment.Left, -1, size);
        var center = new Vector2((Size.X / 2f) + (x * Size.X), Size.Y * 0.44f);
        var box = new Rect2(center.X - (m.X / 2f) - 22f, center.Y - (size * 0.62f), m.X + 44f, size * 1.25f);

        DrawSetTransform(center, 0f, Vector2.One);
        var skew = new Transform2D(new Vector2(1f, 0f), new Vector2(-0.21f, 1f), center);
        DrawSetTransformMatrix(skew);

        // Coordinates are made relative to the centre because the shear matrix uses the centre as
        // its origin.
        var local = new Rect2(box.Position - center, box.Size);
        // The shadow is drawn first, offset 5px, then the ink border, then the fill inset by 3px.
        DrawRect(new Rect2(local.Position + new Vector2(5f, 5f), local.Size), new Color(DuelArt.Ink, alpha));
        DrawRect(local, new Color(DuelArt.Ink, alpha));
        DrawRect(local.Grow(-3f), new Color(_bg, alpha));
        // The transform is reset so the text is drawn without the skew.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        DuelArt.Text(this, display, size, _text, center, DuelArt.Cream, alpha);
    }
}
