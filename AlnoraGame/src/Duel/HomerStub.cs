/*
 * Animates a home-run banner against elapsed milliseconds. Setup must run first: it sizes the
 * stub, places the portrait inside a clipping control, lays out the letters, chooses the run-count
 * line and sizes the number box. Each frame, Step stores the current time `_ms` and the exit time
 * `_e`, moves and fades the portrait, advances the roll and queues a redraw. _Draw then reads the
 * same `_ms` and `_e` to time the word, the name and the run-count line. Prewarm can build the
 * portrait earlier, so Setup only re-applies it.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// Full-play topper for a home run: the batter's portrait rises into a 470-wide stub, "¡JONRÓN!" drops in letter by letter, and the batter's name, run count and a rolling total follow.
/// </summary>
public sealed partial class HomerStub : StubBase
{
    readonly Control _clip = new Control { ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
    Portrait _pic; Texture2D _wm; Color _ext;
    string _sub = "";
    /// <summary>
    /// `_ms` is the current time and `_e` is when the exit starts; every exit fade is timed back
    /// from `_e`. `_e` stays 2600 until Step first runs.
    /// </summary>
    float _ms, _e = 2600;
    readonly NumRoll _roll = new();
    const float Ph = 172, Hh = 150;
    float _x, _rw;
    Rect2 _nbox;
    readonly Letters _word = new();
    readonly Letters _name = new();
    const int WordFs = 54, NameFs = 17;

    /// <summary>
    /// `_roll` is added after `_clip`, so it draws over the portrait's clip area.
    /// </summary>
    public HomerStub() { AddChild(_clip); AddChild(_roll); }

    /// <summary>Creates the portrait ahead of time so that <see cref="Setup"/> only has to apply the batter.</summary>
    public void Prewarm(QualeNix.Models.Team t, int playerId)
    {
        // A second call does nothing; Setup then calls Apply on this portrait instead of building
        // a new one.
        if (_pic == null) { _pic = new Portrait(t, playerId, true, Ph); _clip.AddChild(_pic); }
    }

    public void Setup(QualeNix.Models.Player batter, QualeNix.Models.Team team, int n, int total,
        Color flood, Color extrude, Texture2D wm, bool open)
    {
        Flood = flood; _ext = extrude; _wm = wm;
        Shape(470, Hh);
        if (_pic == null) { _pic = new Portrait(team, batter.Id, true, Ph); _clip.AddChild(_pic); }
        else _pic.Apply(team, batter.Id);
        float pw = _pic.CustomMinimumSize.X;
        _pic.Size = new Vector2(pw, Ph);
        // The clip starts 60 above the stub, so the portrait can rise past the top edge and still
        // be cut off cleanly. Its height is 267 - 60 = 207.
        _clip.Position = new Vector2(18, -60); _clip.Size = new Vector2(pw, 267 - 60);
        // Example: a portrait 120 wide gives `_x` = 148 and `_rw` = 470 - 148 - 12 = 310.
        _x = 18 + pw + 10; _rw = 470 - _x - 12;
        _word.Set("¡JONRÓN!", Fonts.Display, WordFs);
        string num = batter.JerseyNumber > 0 ? $" #{batter.JerseyNumber}" : "";
        _name.Set(batter.LastName.ToUpperInvariant() + num, Fonts.Spaced(Fonts.Display, 1), NameFs);
        // A run count of 4 and of 1 each get a fixed phrase; any other count is printed, e.g. 2
        // gives "2 CARRERAS".
        _sub = n == 4 ? "CON BASES LLENAS" : n == 1 ? "SOLITARIO" : $"{n} CARRERAS";
        float nw = total >= 10 ? 72 : 56;                    // wider box for two-digit totals
        // The box's right edge is fixed at 458. A total of 9 gives a 56-wide box starting at x =
        // 402.
        _nbox = new Rect2(458 - nw, 10, nw, 34);
        _roll.Setup(total, 26, 26, 3 + total);
        _roll.Position = _nbox.Position + new Vector2((nw - _roll.Size.X) / 2, 4);   // centred horizontally in the box, 4 from its top
        PivotOffset = Vector2.Zero;
    }

    public void Step(float ms, float e)
    {
        _ms = ms; _e = e; _roll.Step(ms, 700, 480);
        // Portrait rises from 40 below, overshoots by 8, settles, then drops and fades on exit
        if (_pic != null)
        {
            // The portrait is held 40 below until 451 ms. It eases up over 309 ms, settles from -8
            // over 120 ms, and sinks to 30 over the last 160 ms before `e`.
            float dy = ms < 451 ? 40
                : ms < 760 ? 40 - 48 * BugArt.Snap.Y((ms - 451) / 309f)
                : ms < 880 ? -8 + 8 * BugArt.CssIO.Y((ms - 760) / 120f)
                : ms < e - 160 ? 0 : ms < e ? 30 * BugArt.EIn.Y((ms - e + 160) / 160) : 30;
            // Alpha is 0 until 450 ms, so the portrait stays hidden while it is held low.
            float al = ms < 450 ? 0 : ms < e - 160 ? 1 : ms < e ? 1 - BugArt.EIn.Y((ms - e + 160) / 160) : 0;
            // Position is measured from the clip's bottom: the clip is 207 tall and the portrait
            // 172, so a dy of 0 puts it at y = 35.
            _pic.Position = new Vector2(0, _clip.Size.Y - Ph + dy);
            _pic.Modulate = new Color(1, 1, 1, al);
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawPaper(true);
        DrawWordmark(_wm, new Vector2(_x, 12), 30);
        DrawNumBox(_nbox);
        DrawWord();

        // Batter name and number letter by letter, then the run-count line; both fade out before the exit
        Font nm = Fonts.Spaced(Fonts.Display, 1);
        float nz = BugArt.Base(nm, NameFs, 115);
        for (int i = 0; i < _name.Ch.Length; i++)
        {
            var (a, d) = Letters.Print(_ms, i, 1150, _e - 120, 30);
            // Letters that are nearly transparent are skipped.
            if (a <= 0.01f) continue;
            BugArt.Txt(this, nm, NameFs, _name.Ch[i], new Vector2(_x + _name.X[i], nz + d), new Color(BugArt.Card, a), 4, new Color(BugArt.Ink, a));
        }
        // The line fades in from 1350 to 1500 ms (at 1425 the alpha is 0.5). It holds until `_e` -
        // 120, then fades over 160 ms.
        float subA = _ms < 1350 ? 0 : _ms < 1500 ? (_ms - 1350) / 150f : _ms < _e - 120 ? 1 : Mathf.Max(0, 1 - (_ms - _e + 120) / 160);
        if (subA > 0.01f)
        {
            Font sf = Fonts.Spaced(Fonts.MonoSemi, 1);
            DrawString(sf, new Vector2(_x + 1, BugArt.Base(sf, 10, 136)), _sub, HorizontalAlignment.Left, -1, 10, new Color(BugArt.Card, subA));
        }
    }

    /// <summary>"¡JONRÓN!" — squash-and-stretch entry, an arched settle per letter and an extruded shadow; shrinks and fades on exit.</summary>
    void DrawWord()
    {
        float ms = _ms, e = _e;
        // The word is not drawn before 800 ms.
        if (ms < 800) return;
        float grow, gy, prismA;
        // Each phase starts where the last one ends when its curve reaches 1: x goes 1.7 → 1.1 →
        // 0.96 → 1 and y goes 1.7 → 0.82 → 1.05 → 1.
        if (ms < 930) { float k = BugArt.CssIn.Y((ms - 800) / 130f); grow = 1.7f - 0.6f * k; gy = 1.7f - 0.88f * k; }
        else if (ms < 1030) { float k = BugArt.CssOut.Y((ms - 930) / 100f); grow = 1.1f - 0.14f * k; gy = 0.82f + 0.23f * k; }
        else if (ms < 1150) { float k = BugArt.CssIO.Y((ms - 1030) / 120f); grow = 0.96f + 0.04f * k; gy = 1.05f - 0.05f * k; }
        else { grow = gy = 1; }
        prismA = 1;
        // Over the last 140 ms the word shrinks to 0.6 and its alpha falls to 0. Min holds k at
        // its final value once `ms` passes `e`.
        if (ms >= e - 140) { float k = BugArt.EIn.Y(Mathf.Min(1, (ms - e + 140) / 140f)); grow = gy = 1 - 0.4f * k; prismA = 1 - k; }
        if (prismA <= 0.01f) return;
        Font f = Fonts.Display;
        float ox = _x - 4, oy = 46, W = _word.Total;
        var sc = new Vector2(ox + _rw / 2, oy + 37.8f);                            // scale pivot on the settled word
        // `arch` follows the curve for inputs from 0 to 1 between 1050 and 1300 ms, and is held at
        // the clamped ends outside that span.
        float sx = ox + (_rw - W) / 2, bz = BugArt.Base(f, WordFs, oy), arch = BugArt.Arch.Y(Mathf.Clamp((ms - 1050) / 250f, 0, 1));
        int n = _word.Ch.Length; float mid = (n - 1) / 2f;
        var ext = new Color(_ext, prismA); var ink = new Color(BugArt.Ink, prismA); var pre = new Color(BugArt.Card, prismA);
        for (int i = 0; i < n; i++)
        {
            string c = _word.Ch[i]; float cw_ = f.GetStringSize(c, HorizontalAlignment.Left, -1, WordFs).X;
            // `dcx` is the letter's offset from the middle letter. With eight letters, `mid` is
            // 3.5 and `dcx` runs from -3.5 to 3.5.
            float dcx = i - mid; var center = new Vector2(sx + _word.X[i] + cw_ / 2, bz - WordFs * 0.35f);
            // Letter centres are scaled about `sc`, so the whole word grows from one pivot rather
            // than each letter from its own centre.
            Vector2 at = sc + (center - sc) * new Vector2(grow, gy);
            // At full arch, the outermost letter (`dcx` 3.5) tilts 9.1° and sits 23.275 lower.
            var xf = new Transform2D(Mathf.DegToRad(dcx * 2.6f * arch), new Vector2(grow, gy), 0, at + new Vector2(0, dcx * dcx * 1.9f * arch));
            DrawSetTransformMatrix(xf);
            var wOff = new Vector2(-cw_ / 2, WordFs * 0.35f);
            // Layers are drawn back to front: the ink shadow at (6, 6), extrusion layers from 5
            // down to 1, then the face at the origin. Each later layer covers the one before.
            DrawStringOutline(f, wOff + new Vector2(6, 6), c, HorizontalAlignment.Left, -1, WordFs, 6, ink);
            DrawString(f, wOff + new Vector2(6, 6), c, HorizontalAlignment.Left, -1, WordFs, ink);
            for (int k = 5; k >= 1; k--) { DrawStringOutline(f, wOff + new Vector2(k, k), c, HorizontalAlignment.Left, -1, WordFs, 6, ext); DrawString(f, wOff + new Vector2(k, k), c, HorizontalAlignment.Left, -1, WordFs, ext); }
            DrawStringOutline(f, wOff, c, HorizontalAlignment.Left, -1, WordFs, 6, ink);
            DrawString(f, wOff, c, HorizontalAlignment.Left, -1, WordFs, pre);
        }
        // Without this reset, the name and run-count line drawn later in _Draw would take on the
        // last letter's transform.
        DrawSetTransform(Vector2.Zero);
    }
}
