/*
 * Shows one number as a drum. A one-row clipped control holds a ten-row strip: rows 0–8 are filler
 * digits and row 9 is the final value. Set must fill and size the strip first, and Roll then
 * slides it up; 9 × 50 = 450 px brings the final row into view.
 */
using System;
using Godot;
using Alnora.Game.Ui;
namespace Alnora.Game.Duel;

/** Columna de número en tambor: la tira pasa por dígitos de relleno y termina en el número final. */
public sealed partial class NumRollCol : Control
{
    const int Fs = 50;
    const float RowH = 50f;
    /// <summary>
    /// Filler order, rotated by the value's last digit so different numbers get different filler.
    /// </summary>
    static readonly int[] Seq = { 3, 7, 1, 8, 4, 9, 2, 6, 5 };

    readonly Strip _s = new();

    sealed partial class Strip : Control
    {
        public readonly string[] Txt = new string[10];

        public Strip() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            var f = Ui.Fonts.Display;
            for (int i = 0; i < Txt.Length; i++)
            {
                var s = Txt[i];
                if (s != null)
                    DrawString(f, new Vector2(0, BugArt.Mid(f, Fs, i * RowH + RowH / 2)),
                        s, HorizontalAlignment.Left, -1, Fs, BugArt.Ink);
            }
        }
    }

    float _roll = -1;

    public NumRollCol()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        Size = new Vector2(26, RowH);
        AddChild(_s);
    }

    public void Set(int v)
    {
        // Negative values show as 0 in the final row.
        var last = SideChangeTicket.Num(Math.Max(0, v));
        // For v = 12, start is 2, so row 0 shows (3 + 2) % 10 = 5.
        int start = Math.Abs(v) % 10;
        float w = 0;
        for (int i = 0; i < 9; i++)
        {
            _s.Txt[i] = SideChangeTicket.Num((Seq[i] + start) % 10);
            w = Math.Max(w, BugArt.Width(Ui.Fonts.Display, Fs, _s.Txt[i]));
        }
        _s.Txt[9] = last;
        w = Math.Max(w, BugArt.Width(Ui.Fonts.Display, Fs, last));
        // The column widens to the widest row so no glyph is cut, but never below 26 px.
        Size = new Vector2(Math.Max(26, Mathf.Ceil(w)), RowH);
        _s.Size = new Vector2(Size.X, 10 * RowH);
        _s.QueueRedraw();
    }

    /** Desplazamiento vertical de la tira en píxeles; animable con un Tween. */
    public float Roll
    {
        // Changes under 0.01 px are skipped; _roll starts at -1 so a first value of 0 still moves
        // the strip.
        set { if (Math.Abs(value - _roll) < 0.01f) return; _roll = value; _s.Position = new Vector2(0, -value); }
    }
}
