using Godot;

namespace Alnora.Game.Ui;

/// <summary>Paper ground, drawn: the Base tone with a hatching line every 9 px at 45°.
/// Mouse-transparent and full-rect so it sits cleanly behind every scene.</summary>
public partial class PaperBackground : Control {

    public Color Base = Palette.Paper;

    public PaperBackground() {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public override void _Draw() {
        Vector2 size = Size;
        DrawRect(new Rect2(Vector2.Zero, size), Base);
        // Each line rises by the full height across the same width, giving 45°; starting at
        // −height fills the left corner.
        for (float x = -size.Y; x < size.X; x += 9)
            DrawLine(new Vector2(x, size.Y), new Vector2(x + size.Y, 0), Palette.Hatch, 1);
    }
}
