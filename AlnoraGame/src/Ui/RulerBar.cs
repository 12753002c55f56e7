using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// Twenty cells, one per display point. Cells below the band are filled in the
/// band's tone and the band itself is hatched and outlined. As the bar collapses,
/// cells fill from the left: those up to the answer take the answer's tone and the
/// rest fall back to the track.
/// </summary>
public partial class RulerBar : Control
{
    /// <summary>
    /// Band bounds and the answer are display points, 1 to 20, matching the cell index i in _Draw.
    /// </summary>
    private int _lo = 1, _hi = 1, _v = 1;
    private Color _c = Palette.Ink, _cx = Palette.Ink;
    private static readonly Color Track = new(Palette.Ink, 0.08f);
    private float _collapse = 1f;

    public RulerBar(float width = 180, float height = 13)
    {
        CustomMinimumSize = new Vector2(width, height);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Set(int lo, int hi, int v)
    {
        _lo = lo; _hi = hi; _v = v;
        // The band's tone comes from its midpoint with integer division, so lo 3, hi 6 gives
        // Tone(4).
        _c = Tone((lo + hi) / 2);
        _cx = Tone(v);
        // A solved band (lo == hi) reads as fully collapsed from the start;
        // only a still-open band waits on the animation to close it.
        _collapse = lo == hi ? 1f : 0f;
        QueueRedraw();
    }

    public float Collapse
    {
        get => _collapse;
        set { _collapse = value; QueueRedraw(); }
    }

    // The display→colour rule lives in DataTable.
    public static Color Tone(int display) => DataTable.BandColor(display);

    public override void _Draw()
    {
        // Twenty cells share the width with nineteen 1.5-pixel gaps; at width 180, cw = (180 -
        // 28.5) / 20 = 7.575.
        float cw = (Size.X - 19 * 1.5f) / 20f, ch = Size.Y;
        for (int i = 1; i <= 20; i++)
        {
            var r = new Rect2((i - 1) * (cw + 1.5f), 0, cw, ch);
            // Scaling by 21 means Collapse 1 passes every cell (21 >= 20), and Collapse 0 passes
            // none, since i starts at 1.
            if (_collapse * 21f >= i)
                DrawRect(r, i <= _v ? _cx : Track);
            else if (i < _lo)
                DrawRect(r, new Color(_c, 0.38f));
            else if (i <= _hi)
            {
                DrawRect(r, new Color(_c, 0.16f));
                // Strokes start one cell-height left of the cell so the 45° lines also cover its
                // lower-left corner; 4 px spacing.
                for (float off = -ch; off < cw; off += 4)
                    Diag(r, off, _c);
                // The outline is drawn last so hatching never covers it.
                DrawRect(r, _c, false, 1.5f);
            }
            else
                DrawRect(r, Track);
        }
    }

    private void Diag(Rect2 r, float off, Color c)
    {
        float x0 = r.Position.X + off, y0 = r.End.Y;
        float x1 = x0 + r.Size.Y, y1 = r.Position.Y;
        // clip to the cell
        if (x0 < r.Position.X) { y0 -= (r.Position.X - x0); x0 = r.Position.X; }
        if (x1 > r.End.X) { y1 += (x1 - r.End.X); x1 = r.End.X; }
        // Fully clipped strokes have x1 <= x0 and are skipped.
        if (x1 > x0) DrawLine(new Vector2(x0, y0), new Vector2(x1, y1), c, 1.3f);
    }
}
