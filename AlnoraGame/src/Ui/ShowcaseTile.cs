using Godot;

namespace Alnora.Game.Ui;

/// <summary>Partner tile for the club's own showcase — no ticker data to feed the scene,
/// just the club colour under concentric rings and a diagonal hatch.</summary>
public partial class ShowcaseTile : Control {
    /// <summary>
    /// Set only when Set received a club colour; picks a white ring band instead of a paper-tinted
    /// one.
    /// </summary>
    bool _team;
    Color _base = Palette.Ink;

    public ShowcaseTile() {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public void Set(Color? teamColor) {
        _team = teamColor is not null;
        _base = teamColor ?? Color.FromHtml("#232C4A");
        QueueRedraw();
    }

    public override void _Draw() {
        Vector2 size = Size;
        DrawRect(new Rect2(Vector2.Zero, size), _base);
        Vector2 c = new(size.X / 2, size.Y * .55f);
        Color band = _team ? new Color(1, 1, 1, .05f) : new Color(Palette.Paper, .05f);
        // Largest ring first so smaller rings stack on top; with radius 0.14 × width × k, k = 5
        // spans 70% of the width.
        for (int k = 5; k >= 1; k--) DrawCircle(c, size.X * .14f * k, band);
        Color hatch = new(1, 1, 1, .05f);
        // Starting at −height lets slanted strokes entering from the left still cover the
        // bottom-left corner.
        for (float x = -size.Y; x < size.X; x += 32)
            DrawLine(new Vector2(x, size.Y), new Vector2(x + size.Y * .47f, 0), hatch, 16);
    }
}
