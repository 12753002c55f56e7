using Godot;

namespace Alnora.Game.Ui;

/// <summary>A thin rail — the track at 13% ink, the fill in brand. Drawn, not styled, so a
/// squad plan can stack dozens without each card standing up a StyleBoxFlat.</summary>
public partial class ProgressLine : Control {
    public Color Fill = Palette.Red;
    /// <summary>
    /// No clamp: values above 1 overdraw past the right edge, and zero or negative values draw no
    /// fill.
    /// </summary>
    float _value;

    public ProgressLine(float height = 5) {
        CustomMinimumSize = new Vector2(0, height);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public float Value { get => _value; set { _value = value; QueueRedraw(); } }

    public override void _Draw() {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(Palette.Ink, .13f));
        // Width is linear in the value, e.g. 0.4 on a 200 px rail fills 80 px.
        if (_value > 0) DrawRect(new Rect2(0, 0, Size.X * _value, Size.Y), Fill);
    }
}
