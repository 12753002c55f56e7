/*
 * Draws a stub panel with a run-count word whose letters appear one by one beside a rolling total
 * in a number box. Letters stores each character's x offset, and Print turns elapsed milliseconds
 * into each letter's alpha and vertical offset. StubBase caches the stub outline and draws the
 * shared paper, frame, number box and wordmark. RunStub.Setup sizes and fills the panel, then each
 * Step call stores the time, passes it to the NumRoll child and requests a redraw.
 */
using Godot;
using Alnora.Game.Ui;
using System;

namespace Alnora.Game.Duel;

public sealed class Letters
{
    public string[] Ch = Array.Empty<string>();
    public float[] X = Array.Empty<float>();
    public float Total;
    public void Set(string text, Font f, int size)
    {
        var c = new System.Collections.Generic.List<string>(); var x = new System.Collections.Generic.List<float>(); float t = 0;
        // Each character is measured on its own, so X[i] is the sum of the widths before it; for
        // "AB" with widths 10 and 12, X = [0, 10] and Total = 22.
        foreach (char ch in text) { string s = ch.ToString(); c.Add(s); x.Add(t); t += f.GetStringSize(s, HorizontalAlignment.Left, -1, size).X; }
        Ch = c.ToArray(); X = x.ToArray(); Total = t;
    }
    // staggered reveal: each letter fades in over 120 ms while rising past its baseline and settling back, then fades out over 160 ms from t1
    public static (float A, float Y) Print(float ms, int i, float t0, float t1, float step)
    {
        float s0 = t0 + i * step;
        if (ms < s0) return (0, 4);
        float fly = ms < s0 + 120 ? BugArt.EOut.Y((ms - s0) / 120) : 1;
        // Over the first 120 ms y eases from 4 to -2, a lift above the baseline, then returns
        // linearly to 0 over 60 ms; 30 ms into that return, y = -2 + 2·30/60 = -1.
        float y = ms < s0 + 120 ? 4 - 6 * BugArt.EOut.Y((ms - s0) / 120) : (ms < s0 + 180 ? -2 + 2 * (ms - s0 - 120) / 60 : 0);
        // Min caps the eased value at 1, so alpha never drops below zero once the fade-out is
        // done.
        if (ms >= t1) fly *= 1 - Math.Min(1, BugArt.EIn.Y((ms - t1) / 160));
        return (fly, y);
    }
}

// base for the draw-only UI: holds the stub shape and the shared card/number-box/wordmark so each stub only draws its own content.
public abstract partial class StubBase : Control
{
    protected Color Flood;
    private BugArt.ShapeBuf? _shape;
    private static readonly Godot.StyleBoxFlat NBox = ThemeFactory.Box(BugArt.Card, BugArt.Ink, 2, 5);
    protected StubBase() { MouseFilter = MouseFilterEnum.Ignore; Visible = false; }
    /// <summary>
    /// The outline is rebuilt only on the first call or when the requested size differs from the
    /// current Size, which is compared before Size is reassigned.
    /// </summary>
    protected void Shape(float w, float h) { if (_shape == null || Size.X != w || Size.Y != h) _shape = new BugArt.ShapeBuf(BugArt.StubShape(w, h)); Size = new Vector2(w, h); }
    protected void DrawPaper(bool frame = true)
    {
        _shape?.Draw(this, Flood, 4, 1);
        DrawDashedLine(new Vector2(3, 10), new Vector2(3, Size.Y - 10), new Color(BugArt.Card, 0.8f), 2, 3);
        if (!frame) return;
        // Insets are 14 on the left, where the dashed edge runs, and 7 on the other three sides.
        var inner = new Rect2(14, 7, Size.X - 21, Size.Y - 14);
        var a = new Color(BugArt.Card, 0.7f);
        DrawDashedLine(inner.Position, new Vector2(inner.End.X, inner.Position.Y), a, 2, 5);
        DrawDashedLine(new Vector2(inner.End.X, inner.Position.Y), inner.End, a, 2, 5);
        DrawDashedLine(inner.End, new Vector2(inner.Position.X, inner.End.Y), a, 2, 5);
        DrawDashedLine(new Vector2(inner.Position.X, inner.End.Y), inner.Position, a, 2, 5);
    }
    protected void DrawNumBox(Rect2 r, string? label = null)
    {
        DrawStyleBox(NBox, r);
        DrawRect(r.Grow(-3.75f), new Color(BugArt.Ink, 0.25f), false, 1.5f);
        if (label != null) { var f = Fonts.Spaced(Fonts.MonoSemi, 1); DrawString(f, new Vector2(r.GetCenter().X - BugArt.Width(f, 7, label) / 2, BugArt.Base(f, 7, r.Position.Y + 4)), label, HorizontalAlignment.Left, -1, 7, BugArt.Muted); }
    }
    protected void DrawWordmark(Texture2D? wm, Vector2 at, float h)
    { if (wm == null) return; Vector2 s = wm.GetSize(); DrawTextureRect(wm, new Rect2(at, new Vector2(s.X / Math.Max(1, s.Y) * h, h)), false); }
}

// RunStub: Total number box + staggered run-count word.
public sealed partial class RunStub : StubBase
{
    private Texture2D? _wm;   // wordmark in the top-left corner
    private float _ms, _e;
    private const int Fs = 26;
    private readonly NumRoll _roll = new();
    private readonly Letters _word = new();
    private Rect2 _nbox;
    public RunStub() { AddChild(_roll); }
    /// <summary>
    /// The box is right-aligned at x = 306; it is 92 wide for totals of 10 or more and 70
    /// otherwise. The roll is centred in it, 14 below its top.
    /// </summary>
    public void Setup(int n, int total, Color flood, Texture2D? wm, bool open) { Flood = flood; _wm = wm; Shape(320, 112); _word.Set(n == 1 ? "CARRERA" : $"{n} CARRERAS", Fonts.Spaced(Fonts.Display, 1), Fs); float w = total >= 10 ? 92 : 70; _nbox = new Rect2(306 - w, 19, w, 74); _roll.Setup(total, 52, 46, 5 + total); _roll.Position = _nbox.Position + new Vector2((w - _roll.Size.X) / 2, 14); _ms = 0; _e = 1800; PivotOffset = Vector2.Zero; }
    public void Step(float ms, float e) { _ms = ms; _e = e; _roll.Step(ms, 600, 520); QueueRedraw(); }
    public override void _Draw()
    {
        DrawPaper();
        float wh = MathF.Round(28 * 1.6f);
        // 28 × 1.6 rounds to 45 and its 0.3 share rounds to 13, so the word's baseline is derived
        // from 13 + 45 + 10 = 68.
        DrawWordmark(_wm, new Vector2(24, MathF.Round(28 * 1.6f * 0.3f)), wh);
        var lf = Fonts.Spaced(Fonts.Display, 1); float base0 = BugArt.Base(lf, Fs, MathF.Round(28 * 1.6f * 0.3f) + wh + 10);
        // Letters start at 560 ms, 40 ms apart, and fade 60 ms before the end time. Nearly
        // transparent letters are skipped.
        for (int i = 0; i < _word.Ch.Length; i++) { var (a, y) = Letters.Print(_ms, i, 560, _e - 60, 40); if (a <= .01f) continue; BugArt.Txt(this, lf, Fs, _word.Ch[i], new Vector2(25 + _word.X[i], base0 + y), new Color(BugArt.Card, a), 5, new Color(BugArt.Ink, a)); }
        DrawNumBox(_nbox, "TOTAL");
    }
}
