using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// A slim pay track from the minimum to the cap. The filled span is the lower of the two values,
/// the coloured span the change after this choice (red for a raise, green for a cut) and the red
/// tick at the right edge is the ceiling.
/// </summary>
public partial class PayTrack : Control
{
    /// <summary>
    /// Both values are fractions of the track, from 0 at the minimum to 1 at the cap.
    /// </summary>
    private float _now;
    private float _after;
    private static readonly Color Back = Palette.Paper;
    public PayTrack()
    {
        CustomMinimumSize = new Vector2(80, 12);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
    }
    /// <summary>
    /// Values need not be ordered or in range; drawing sorts and clamps them, so a pay above the
    /// cap fills to the edge.
    /// </summary>
    public void Set(float now, float after) { _now = now; _after = after; QueueRedraw(); }

    public override void _Draw()
    {
        Vector2 s = Size;
        DrawRect(new Rect2(Vector2.Zero, s), Back);
        float a = Mathf.Clamp(Mathf.Min(_now, _after), 0f, 1f), b = Mathf.Clamp(Mathf.Max(_now, _after), 0f, 1f);
        DrawRect(new Rect2(0, 0, a * s.X, s.Y), new Color(Palette.Ink, 0.75f));
        // Equal values draw no change span, only the fill.
        if (b > a)
            DrawRect(new Rect2(a * s.X, 0, (b - a) * s.X, s.Y), _after > _now ? Palette.Red : Palette.Green);
        // The ceiling tick is drawn after the spans so a full bar never hides it.
        DrawRect(new Rect2(s.X - 2, 0, 2, s.Y), Palette.Red);
        DrawRect(new Rect2(Vector2.Zero, s), Palette.Ink, false, 2);
    }
}
