/*
 * Draws a round grade coin: an offset ink shadow, then a full disc or two half-discs, an ink rim,
 * and the grade text over a faint shadow copy. Set stores the grade and queues a redraw, and _Draw
 * reads it each time. The half arrays are static, so all coins share them and refill them on each
 * split draw.
 */
using Godot;
using QualeNix.Util;

namespace Alnora.Game.Ui;

/// <summary>
/// The pot coin. A single-letter grade fills the coin in that grade's colour;
/// a longer grade splits the coin into two halves, coloured by its first and
/// last letters, and both letters are written on it.
/// </summary>
public partial class PotCoin : Control
{
    private string _g = "B";

    public PotCoin(float size = 98)
    {
        CustomMinimumSize = new Vector2(size + 4, size + 4);
        PivotOffset = new Vector2(size / 2, size / 2);
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public void Set(string grade) { _g = grade; QueueRedraw(); }

    /// <summary>Coin colour per grade index.</summary>
    private static readonly Godot.Color[] Colors =
    {
        Godot.Color.FromHtml("#1F7A45"), Godot.Color.FromHtml("#6F9A26"),
        Godot.Color.FromHtml("#A88512"), Godot.Color.FromHtml("#C9611F"),
    };

    private static readonly Vector2[] HalfA = new Vector2[26];
    private static readonly Vector2[] HalfB = new Vector2[26];

    public override void _Draw()
    {
        // If Size.X is 102 (the default minimum), r is 47 and the centre is at 49,49, leaving room
        // for the shadow offset by 3.
        float r = (Size.X - 4) / 2 - 2;
        var c = new Vector2(r + 2, r + 2);
        DrawCircle(c + Vector2.One * 3, r + 2, Palette.Ink);
        bool plus = _g.Length > 1;
        // The result indexes Colors, which has four entries.
        int t = PlayerText.GradeIndex(_g[..1]);
        int t2 = plus ? PlayerText.GradeIndex(_g[^1..]) : t;
        if (!plus) DrawCircle(c, r, Colors[t]);
        else
        {
            const int n = 25;
            // k runs from 0 to 25, filling all 26 slots. Each array spans half a turn, so the two
            // halves split the coin along a diagonal.
            for (int k = 0; k <= n; k++)
            {
                float a = Mathf.Pi * k / n;
                HalfA[k] = c + new Vector2(Mathf.Cos(a + 3 * Mathf.Pi / 4), Mathf.Sin(a + 3 * Mathf.Pi / 4)) * r;
                HalfB[k] = c + new Vector2(Mathf.Cos(a - Mathf.Pi / 4), Mathf.Sin(a - Mathf.Pi / 4)) * r;
            }
            DrawColoredPolygon(HalfA, Colors[t]);
            DrawColoredPolygon(HalfB, Colors[t2]);
        }
        DrawArc(c, r, 0, Mathf.Tau, 64, Palette.Ink, 4, true);
        var f = Fonts.Display; int fs = plus ? (int)(r * .72f) : (int)(r * 1.18f);
        // A grade such as "ABC" shows as "A–C"; middle letters are dropped.
        string s = plus ? _g[..1] + "–" + _g[^1..] : _g;
        var sz = f.GetStringSize(s, HorizontalAlignment.Left, -1, fs);
        var p = new Vector2(c.X - sz.X / 2, c.Y + f.GetAscent(fs) * .5f - f.GetDescent(fs) * .3f);
        DrawString(f, p + new Vector2(0, 2), s, HorizontalAlignment.Left, -1, fs, new Color(Palette.Ink, .35f));
        DrawString(f, p, s, HorizontalAlignment.Left, -1, fs, Godot.Colors.White);
    }
}
