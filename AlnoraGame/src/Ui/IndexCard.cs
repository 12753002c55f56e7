using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// A ruled index card drawn in code behind its content: a drop shadow, paper,
/// blue rules, a red margin line and two strips of tape, the whole card
/// slightly tilted.
/// </summary>
public partial class IndexCard : MarginContainer
{
    public IndexCard()
    {
        // The wide left margin keeps content clear of the red margin line at x = 22.
        AddThemeConstantOverride("margin_left", 32);
        AddThemeConstantOverride("margin_right", 14);
        AddThemeConstantOverride("margin_top", 14);
        AddThemeConstantOverride("margin_bottom", 10);
        RotationDegrees = -0.8f;
    }

    private static readonly Color PaperC = Color.FromHtml("#FFFDF6");
    private static readonly Color Rule = new(.12f, .25f, .63f, .14f);
    private static readonly Color Margin = new(.66f, .20f, .25f, .45f);
    private static readonly Color Tape = new(.91f, .87f, .72f, .85f);

    public override void _Draw()
    {
        var sz = Size;
        // Shadow offset by (2, 3) is drawn first so the paper covers all but its lower-right edge.
        DrawRect(new Rect2(2, 3, sz.X, sz.Y), new Color(Palette.Ink, .12f));
        DrawRect(new Rect2(Vector2.Zero, sz), PaperC);
        DrawRect(new Rect2(Vector2.Zero, sz), new Color(Palette.Ink, .20f), false, 1.5f);
        // Rules start 30 px down, leaving a header band, and stop 4 px above the bottom edge.
        for (float y = 30; y < sz.Y - 4; y += 22)
            DrawLine(new Vector2(4, y), new Vector2(sz.X - 4, y), Rule, 1);
        DrawLine(new Vector2(22, 0), new Vector2(22, sz.Y), Margin, 1.5f);
        // Each tape strip gets its own transform, placed slightly above the top edge and tilted in
        // opposite directions.
        DrawSetTransform(new Vector2(16, -8), Mathf.DegToRad(-6), Vector2.One);
        DrawRect(new Rect2(0, 0, 56, 17), Tape);
        DrawSetTransform(new Vector2(sz.X - 72, -9), Mathf.DegToRad(5), Vector2.One);
        DrawRect(new Rect2(0, 0, 56, 17), Tape);
        // The transform is reset so later drawing on this item is not rotated.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
