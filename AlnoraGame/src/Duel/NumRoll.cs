/*
 * Shows a number as digit columns that roll like an odometer. Setup builds each column as nine
 * seeded random digits followed by the real character, and sizes the control. Step, called with a
 * time in milliseconds, sets each column's scroll offset. Inner draws the cells visible at those
 * offsets, and the outer control clips them to one cell height. Setup has to run before Step,
 * because until then the offset array is empty and Step does nothing.
 */
using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// Odometer-style number: each digit column rolls through nine random digits down to the real one,
/// each column starting 60ms after the one before, overshooting by 5px and then easing back.
/// </summary>
public sealed partial class NumRoll : Control
{
    private float _h;

    public void Setup(int value, float cellH, int fontSize, int seed)
    {
        // Scrambles, then the number — the strip stops at the end and eases back the last 5.
        string ss = value.ToString(); var cols = new string[ss.Length][]; var r = new Random(seed);
        for (int i = 0; i < ss.Length; i++)
        {
            var c = new string[10];
            for (int j = 0; j < 9; j++) c[j] = ((char)('0' + r.Next(10))).ToString();
            c[9] = ss[i].ToString(); cols[i] = c;
        }
        _h = cellH;
        _in.Cols = cols; _in.Off = new float[ss.Length]; _in.Fs = fontSize; _in.H = cellH;
        // Column width comes from "0" plus 1px, and each cell is centred within it.
        _in.CW = BugArt.Width(Ui.Fonts.Display, fontSize, "0") + 1;
        Size = new(_in.CW * ss.Length, cellH);
        _in.Size = Size;
        _in.QueueRedraw();
    }

    public void Step(float ms, float t0, float dur)
    {
        var o = _in.Off;
        for (int i = 0; i < o.Length; i++)
        {
            // Column i starts i·60ms after t0. With H = 20, it rolls to 185 over dur, eases back
            // to 180 over 90ms, and then rests on cell 9, the real character.
            float c = t0 + i * 60;
            o[i] = ms < c ? 0
                : ms < c + dur ? (9 * _h + 5) * BugArt.Roll.Y((ms - c) / dur)
                : ms < c + dur + 90 ? 9 * _h + 5 - 5 * BugArt.CssIO.Y((ms - c - dur) / 90)
                : 9 * _h;
        }
        _in.QueueRedraw();
    }

    private readonly Inner _in = new();

    public NumRoll()
    {
        ClipContents = true; MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_in);
    }

    private sealed partial class Inner : Control
    {
        public string[][] Cols = [];
        public float[] Off = [];
        public int Fs;
        public float H, CW;
        public Inner() => MouseFilter = MouseFilterEnum.Ignore;
        public override void _Draw()
        {
            var f = Ui.Fonts.Display;
            for (int c = 0; c < Cols.Length; c++)
            {
                // Only up to three cells near the offset are drawn. At Off = 185 and H = 20, first
                // is 8, so cells 8 and 9 are drawn.
                int first = Math.Max(0, (int)(Off[c] / H) - 1);
                for (int i = first; i < Math.Min(10, first + 3); i++)
                {
                    // This places cell i's centre at its own position minus the scroll offset.
                    float cy = i * H - Off[c] + H / 2, x0 = c * CW, ty = BugArt.Mid(f, Fs, cy);
                    DrawString(f, new(x0 + (CW - BugArt.Width(f, Fs, Cols[c][i])) / 2, ty), Cols[c][i],
                        fontSize: Fs, modulate: BugArt.Ink);
                }
            }
        }
    }
}
