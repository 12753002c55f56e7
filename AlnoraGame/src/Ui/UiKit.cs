using System;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// The papercraft kit, in code: labels, buttons, cards, boxes, tabs and layout helpers.
/// </summary>
public static class UiKit
{
    public static Label Label(string text, int size = 15, Color? color = null, Font? font = null,
                              HorizontalAlignment align = HorizontalAlignment.Left)
    {
        // Labels are centred vertically so they line up with buttons in a row; Paragraph overrides
        // this to top.
        var l = new Label { Text = text, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center };
        l.AddThemeFontSizeOverride("font_size", size);
        // With no colour given, the theme font colour applies.
        if (color.HasValue) l.AddThemeColorOverride("font_color", color.Value);
        if (font != null) l.AddThemeFontOverride("font", font);
        return l;
    }

    /// <summary>Display line (the nav head).</summary>
    public static Label Title(string text, int size = 30)
        => Label(text.ToUpperInvariant(), size, Palette.Ink, Fonts.Display);

    /// <summary>Section heading (bold display, ink, caps).</summary>
    public static Label Heading(string text, int size = 20)
        => Label(text.ToUpperInvariant(), size, Palette.Ink, Fonts.DisplayBold);

    /// <summary>
    /// Mono text falls back to the soft ink colour, not the theme colour.
    /// </summary>
    public static Label Mono(string text, int size = 14, Color? color = null)
        => Label(text, size, color ?? Palette.InkSoft, Fonts.Mono);

    /// <summary>Body copy: word-wrapped, top-aligned, expanding horizontally.</summary>
    public static Label Paragraph(string text, int size = 15)
    {
        var l = Label(text, size);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.VerticalAlignment = VerticalAlignment.Top;
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return l;
    }

    /// <summary>
    /// Buttons get a fixed 34 px height; a width of zero lets the text decide.
    /// </summary>
    public static Button Button(string text, Action onPressed, int minWidth = 0)
    {
        var b = new Button { Text = text.ToUpperInvariant() };
        b.CustomMinimumSize = new Vector2(minWidth, 34);
        // The handler is attached once and never detached, so it lives as long as the button.
        b.Pressed += onPressed;
        return b;
    }

    /// <summary>The screen's main action: red fill, card-coloured text.</summary>
    public static Button PrimaryButton(string text, Action onPressed, int minWidth = 0)
        => Styled(Button(text, onPressed, minWidth), Palette.Red, Palette.Card, Palette.Ink);

    /// <summary>A highlighted action (play now, accept): gold fill, ink text.</summary>
    public static Button GoldButton(string text, Action onPressed, int minWidth = 0)
        => Styled(Button(text, onPressed, minWidth), Palette.Gold, Palette.Ink, Palette.Ink);

    /// <summary>A quiet action: no fill, only the ink border.</summary>
    public static Button GhostButton(string text, Action onPressed, int minWidth = 0)
        => Styled(Button(text, onPressed, minWidth), new Color(0, 0, 0, 0), Palette.Ink, Palette.Highlight);

    /// <summary>
    /// Overrides the theme's button boxes with one fill; hover keeps the fill and adds the hard
    /// shadow, pressed goes to the ink (or highlight) colour.
    /// </summary>
    static Button Styled(Button b, Color bg, Color fg, Color down)
    {
        b.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(bg, Palette.Ink, 2, 4, 12, 6));
        b.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(bg, Palette.Ink, 2, 4, 12, 6, 2));
        b.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(down, Palette.Ink, 2, 4, 12, 6));
        var pressedFg = down == Palette.Ink ? Palette.Card : Palette.Ink;
        foreach (var c in new[] { "font_color", "font_hover_color", "font_focus_color" }) b.AddThemeColorOverride(c, fg);
        b.AddThemeColorOverride("font_pressed_color", pressedFg);
        b.AddThemeColorOverride("font_hover_pressed_color", pressedFg);
        return b;
    }

    /// <summary>
    /// Separation comes first because params must be last, so children need an explicit spacing,
    /// e.g. HBox(8, a, b).
    /// </summary>
    public static HBoxContainer HBox(int sep = 8, params Control[] children)
    {
        var h = new HBoxContainer();
        h.AddThemeConstantOverride("separation", sep);
        foreach (var c in children) h.AddChild(c);
        return h;
    }

    public static VBoxContainer VBox(int sep = 8, params Control[] children)
    {
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", sep);
        foreach (var c in children) v.AddChild(c);
        return v;
    }

    /// <summary>A raised paper card (ink border) wrapping content.</summary>
    public static PanelContainer Card(Control content, int pad = 12, int cutBR = 0)
    {
        var panel = new PanelContainer();
        // The stylebox is cached; each distinct pad is built once.
        panel.AddThemeStyleboxOverride("panel", cutBR > 0 ? CutBox(pad, cutBR) : ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, pad, pad - 2, 3));
        panel.AddChild(content);
        return panel;
    }

    /// <summary>
    /// The card box with its bottom-right corner cut off on a diagonal (a one-step corner, so the
    /// radius draws as a straight cut).
    /// </summary>
    static StyleBoxFlat CutBox(int pad, int cut)
    {
        var s = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 0, pad, pad - 2, 3);
        s.CornerRadiusBottomRight = cut;
        s.CornerDetail = 1;
        return s;
    }

    public static Control Spacer(bool expandH = true, bool expandV = false, float min = 0)
    {
        // The minimum applies to both axes, so a spacer with min 10 is at least 10 by 10.
        var s = new Control { CustomMinimumSize = new Vector2(min, min) };
        if (expandH) s.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (expandV) s.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        return s;
    }

    /// <summary>An ink rule, the cut line.</summary>
    public static ColorRect Rule(int thickness = 3) => new()
    {
        Color = Palette.Ink,
        CustomMinimumSize = new Vector2(0, thickness),
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    /// <summary>
    /// Returns the same control so it can be chained in a constructor call, e.g.
    /// Label("x").Expand(). With keepMin false the control gives up its own minimum width, so a
    /// long label trims instead of widening the row.
    /// </summary>
    public static T Expand<T>(this T c, bool h = true, bool vertical = false, bool keepMin = true) where T : Control
    {
        if (h) c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (vertical) c.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        if (!keepMin)
        {
            c.CustomMinimumSize = new Vector2(0, c.CustomMinimumSize.Y);
            c.ClipContents = true;
            if (c is Label l) l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        }
        return c;
    }

    /// <summary>Places a control at a fixed position (and size) inside a plain Control parent.</summary>
    public static T Put<T>(this T c, Vector2 position, Vector2? size = null) where T : Control
    {
        c.Position = position;
        if (size is Vector2 s) c.Size = s;
        return c;
    }

    public static ScrollContainer Scroll(Control content)
    {
        var s = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // The content fills the width because horizontal scrolling is disabled; without it the
        // content would keep its minimum width.
        content.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        s.AddChild(content);
        return s;
    }

    /// <summary>
    /// Detaches children immediately before QueueFree: QueueFree alone defers removal, so fresh rows
    /// added next would stack after the not-yet-freed ones. Eager removal keeps the box in sync.
    /// </summary>
    public static void ClearChildren(Node n)
    {
        foreach (Node c in n.GetChildren())
        {
            n.RemoveChild(c);
            c.QueueFree();
        }
    }

    /// <summary>A small paper tab piece, open at the bottom.</summary>
    public static PanelContainer Tab(string text, Color? bg = null, int size = 15)
    {
        var pc = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var s = ThemeFactory.Box(bg ?? Palette.Red, Palette.Ink, 2, 4, 10, 2, 0);
        // Dropping the bottom border and corners lets the tab sit flush on the card under it.
        s.BorderWidthBottom = 0;
        s.CornerRadiusBottomLeft = 0;
        s.CornerRadiusBottomRight = 0;
        pc.AddThemeStyleboxOverride("panel", s);
        pc.AddChild(Label(text.ToUpperInvariant(), size, Palette.Card, Fonts.DisplayBold, HorizontalAlignment.Center));
        return pc;
    }
}

/// <summary>The UiKit helpers that screens call on the node itself (box.ClearChildren()).</summary>
public static class NodeKit
{
    public static void ClearChildren(this Node n) => UiKit.ClearChildren(n);
}
