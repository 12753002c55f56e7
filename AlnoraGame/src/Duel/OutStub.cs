using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// Full-play topper for an out: the word in cream on a red stub, the out count in mono to its right.
/// </summary>
public sealed partial class OutStub : StubBase
{
    string _count = "", _word = "OUT";
    const int Fs = 40;
    public float Pop = 1;   // scale of the action word around its centre
    public void Setup(int outs, bool open, string word = null)
    {
        Flood = BugArt.Red;
        // An open stub is narrowed to 150, which falls below the 200 threshold in _Draw and picks
        // the smaller count.
        Shape(open ? 150 : 270, 52);
        _count = outs == 1 ? "1 OUT" : $"{outs} OUTS";
        _word = word ?? "OUT";
        // Resets any pop scale left from a previous use.
        Pop = 1;
    }

    public override void _Draw()
    {
        DrawPaper(false);
        Font f = Fonts.Spaced(Fonts.Display, 2);
        float tw = BugArt.Width(f, Fs, _word);
        float mid = Size.Y / 2;
        // The pivot sits on the word's centre so Pop scales it in place; the text is drawn at a
        // negative half-width for that reason.
        var pivot = new Vector2(22 + tw / 2, mid);
        DrawSetTransform(pivot, 0, new Vector2(Pop, Pop));
        BugArt.Txt(this, f, Fs, _word, new Vector2(-tw / 2, BugArt.Mid(f, Fs, 0) + 1), BugArt.Card, 5);
        DrawSetTransform(Vector2.Zero);
        if (Size.X > 200)
        {
            Font m = Fonts.Spaced(Fonts.MonoSemi, 1);
            DrawString(m, new Vector2(Size.X - 14 - BugArt.Width(m, 9, _count), BugArt.Mid(m, 9, mid)), _count, HorizontalAlignment.Left, -1, 9, BugArt.Card);
        }
        else
        {
            Font m = Fonts.Spaced(Fonts.MonoSemi, 1);   // narrow bar: smaller count
            DrawString(m, new Vector2(Size.X - 10 - BugArt.Width(m, 8, _count), BugArt.Mid(m, 8, mid)), _count, HorizontalAlignment.Left, -1, 8, BugArt.Card);
        }
    }
}
