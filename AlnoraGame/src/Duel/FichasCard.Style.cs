using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>The card's style: its fonts, inks, the fixed outlines of the frame and the bake into its SubViewport.</summary>
public partial class FichasCard : Control
{
    private static readonly Font Mono = Fonts.Mono, MonoSemi = Fonts.MonoSemi, Disp = Fonts.Display;
    private static readonly Font MonoSp = Fonts.Spaced(Fonts.Mono, 1), DispSp = Fonts.Spaced(Fonts.Display, 1);
    /// <summary>Outline of an empty day box, of a finished one, and the gold that reads on the card.</summary>
    private static readonly Color Faint = new(Palette.Ink, 0.22f), Past = new(Palette.Ink, 0.6f),
                                  GoldText = Palette.Gold.Darkened(0.3f);
    private static readonly Ease CssEase = new(0.25f, 0.1f, 0.25f, 1f);
    /// <summary>Attribute labels and their help keys: the batter's contact, power and speed; the pitcher's
    /// control, velocity and movement.</summary>
    internal static readonly string[] BatL = { "CON", "POD", "VEL" }, PitL = { "CTL", "VEL", "MOV" };
    private static readonly string[] BatH = { "contacto", "poder", "velocidad" },
                                     PitH = { "control", "velocidad_lanz", "movimiento" };
    /// <summary>The whole card with its drop shadow.</summary>
    private static readonly Rect2 Area = new(0f, 0f, W + Shadow, H + Shadow);

    // Scratch outlines for the day boxes: the diamond and its fill, and the runner's path for 1 to 4 bases.
    private static readonly Vector2[] Dia = new Vector2[5], Dia4 = new Vector2[4];
    private static readonly Vector2[][] Paths = { new Vector2[2], new Vector2[3], new Vector2[4], new Vector2[5] };

    /// <summary>The card's border ring, the head band, the red label under "CARA A CARA" and the paper of the
    /// bottom strip.</summary>
    private static readonly Vector2[] CardRing = Closed(RoundRect(B / 2, B / 2, W - B, H - B, 5f, 5f, 5f, 5f));
    private static readonly Vector2[] Head = RoundRect(B, B, W - 2 * B, HeadH, 3.5f, 3.5f, 0f, 0f);
    private static readonly Vector2[] Lab = LabShape();
    private static readonly Vector2[] StripBg = RoundRect(B, StripY + 2f, W - 2 * B, H - B - StripY - 2f, 0f, 0f, 3.5f, 3.5f);

    private static Vector2[] LabShape()
    {
        // The label runs under the title and ends in a slant.
        float x1 = 12.5f + BugArt.Width(DispSp, 13, "CARA A CARA") + 12f;
        var top = RoundRect(B, B, x1 - B, HeadH, 3.5f, 0f, 0f, 0f);
        var pts = new Vector2[top.Length];
        for (int i = 0; i < top.Length; i++)
        {
            var p = top[i];
            // The right edge leans back 8 px toward the bottom.
            if (p.X > x1 - 0.01f && p.Y > B + HeadH / 2) p.X -= 8f;
            pts[i] = p;
        }
        return pts;
    }

    /// <summary>Renders the card once into its SubViewport, at the screen's pixel density.</summary>
    private void Bake()
    {
        float k = 1f;
        if (IsInsideTree())
        {
            var t = GetGlobalTransformWithCanvas();
            k = Math.Clamp(t.X.Length(), 1f, 4f);
        }
        if (k != _bakeK)
        {
            _bakeK = k;
            _vp.Size2DOverride = new Vector2I((int)Area.Size.X, (int)Area.Size.Y);
            _vp.Size = new Vector2I((int)MathF.Ceiling(Area.Size.X * k), (int)MathF.Ceiling(Area.Size.Y * k));
        }
        _frame.QueueRedraw();
        _bat.Redraw(); _pit.Redraw();
        _vs.QueueRedraw();
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
    }

    private sealed partial class Frame : Control
    {
        public Frame(FichasCard card)
        {
            _card = card;
            MouseFilter = MouseFilterEnum.Ignore;
            Size = Area.Size;
        }
    }
}
