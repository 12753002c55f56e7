using System;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

public partial class Scorecard : Control
{
    /// <summary>One player's row of the full card, beside his portrait: his role, his number in the team's colour
    /// and his name, and his three dials with their labels. Records the dial geometry for the tooltips.</summary>
    private void Row(float y, Team t, Portrait pic, string num, string role, string name, int[] dials, string[] labels)
    {
        if (t == null) return;
        int row = y == RowB ? 0 : 1;
        var tc = DuelArt.Readable(DuelArt.TeamColor(t));
        float colW = pic != null ? Math.Max(60f, pic.CustomMinimumSize.X + 6f) : 60f;
        float x = Pad + colW + 10f;
        DrawString(Fonts.MonoSemi, new Vector2(x, y + 14f), role, fontSize: 10, modulate: DuelArt.Soft);
        DrawString(Fonts.Display, new Vector2(x, y + 40f), num, fontSize: 24, modulate: tc);
        float nw = Fonts.Display.GetStringSize(num, HorizontalAlignment.Left, -1, 24).X + 8f;
        DrawString(Fonts.Display, new Vector2(x + nw, y + 40f), name, HorizontalAlignment.Left, W - Pad - x - nw, 22, DuelArt.Ink);
        float x0 = x + 18f, cy = y + 66f;
        _dialX[row] = x0; _dialCy[row] = cy; _dialStep = 54f;
        for (int i = 0; i < 3; i++)
        {
            var c = new Vector2(x0 + i * 54f, cy);
            DrawArc(c, 16f, 0, Mathf.Tau, 36, DuelArt.PaperDark, 5f);
            // The same 0–20 scale as the compact card's dials, a turn from twelve o'clock.
            var f = Math.Clamp(dials[i], 0, 20) / 20f;
            if (f > 0) DrawArc(c, 16f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + Mathf.Tau * f, 36, tc, 5f);
            DrawString(Fonts.Display, new Vector2(c.X - 18, c.Y + 6), dials[i].ToString(),
                       HorizontalAlignment.Center, 36, 16, DuelArt.Ink);
            DrawString(Fonts.MonoSemi, new Vector2(c.X - 22, c.Y + 30), labels[i],
                       HorizontalAlignment.Center, 44, 9, DuelArt.Soft);
        }
    }
}
