using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// The duel HUD's kit: its palette, its three ease curves and the small builders every card and strip uses
/// (a placed or pinned control, a tinted label, the card box, the red tab over a card).
/// </summary>
public static class HudKit
{
    public static readonly Color Ink = Palette.Ink, Card = Palette.Card, Red = Palette.Red,
                                 Soft = Palette.InkSoft, Muted = Palette.Muted;

    public static readonly Ease Out = Ease.Out;
    public static readonly Ease In = new(.55f, 0f, 1f, .45f);
    public static readonly Ease InOut = Ease.Cubic;

    /// <summary>Card text or ink, whichever reads on a background of colour c.</summary>
    public static Color OnColor(Color c) => c.Luminance > 0.55f ? Ink : Card;

    /// <summary>Places c at (x, y) with size (w, h) inside a plain (non-container) parent.</summary>
    public static T At<T>(T c, float x, float y, float w, float h) where T : Control
    {
        c.Position = new Vector2(x, y);
        c.Size = new Vector2(w, h);
        return c;
    }

    /// <summary>Pins c to the parent's point (ax, ay) in anchor units, offset by (ox, oy) px. It grows away from
    /// the edge it is pinned to, so a control pinned at (1, 1) extends up and to the left of the corner.</summary>
    public static T Pin<T>(T c, float ax, float ay, float ox = 0f, float oy = 0f) where T : Control
    {
        c.AnchorLeft = c.AnchorRight = ax;
        c.AnchorTop = c.AnchorBottom = ay;
        c.OffsetLeft = c.OffsetRight = ox;
        c.OffsetTop = c.OffsetBottom = oy;
        c.GrowHorizontal = Grow(ax);
        c.GrowVertical = Grow(ay);
        return c;
    }

    static Control.GrowDirection Grow(float a) =>
        a >= 1f ? Control.GrowDirection.Begin : a <= 0f ? Control.GrowDirection.End : Control.GrowDirection.Both;

    /// <summary>A label in font f at size px, tinted col through SelfModulate so a caller can retint it later.</summary>
    public static Label Lbl(string text, int size, Font f, Color col, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var l = new Label { Text = text, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center,
                            MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", f);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", Colors.White);
        l.SelfModulate = col;
        return l;
    }

    /// <summary>The HUD card: card paper, an ink border and rounded corners, padded (padH, padV).</summary>
    public static StyleBoxFlat CardBox(int padH = 12, int padV = 10) => ThemeFactory.Box(Card, Ink, 2, 6, padH, padV);

    /// <summary>The red tab that sits on a card's top edge, open at the bottom; returns the panel and its label.</summary>
    public static (PanelContainer tab, Label text) Tab(string text)
    {
        var pc = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        var s = ThemeFactory.Box(Red, Ink, 2, 5, 8, 1, 0);
        s.BorderWidthBottom = 0;
        s.CornerRadiusBottomLeft = s.CornerRadiusBottomRight = 0;
        pc.AddThemeStyleboxOverride("panel", s);
        var l = Lbl(text, 12, Fonts.Spaced(Fonts.Display, 1), Card);
        pc.AddChild(l);
        return (pc, l);
    }

    /// <summary>The tab and, beside it, the seat's tab: one row sitting on a card's top edge.</summary>
    public static HBoxContainer TabRow(PanelContainer tab, Control seat)
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);
        seat.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        tab.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        row.AddChild(tab);
        row.AddChild(seat);
        return row;
    }

    /// <summary>A card under its tab row: the tab stack the chips use.</summary>
    public static VBoxContainer Tabbed(PanelContainer tab, Control body, Control seat)
    {
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 0);
        var row = TabRow(tab, seat);
        row.AddThemeConstantOverride("separation", 4);
        var inset = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        inset.AddThemeConstantOverride("margin_left", 10);
        inset.AddChild(row);
        col.AddChild(inset);
        col.AddChild(body);
        return col;
    }
}
