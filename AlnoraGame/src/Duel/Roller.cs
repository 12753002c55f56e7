/*
 * Animates a text change. To stores the outgoing string and the start time, and Draw crossfades
 * the two at that time. Set changes the text with no animation.
 */
using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// Text that rolls to a new value: the old text lifts and fades out while the new one rises in from below.
/// </summary>
public sealed class Roller
{
    private const float Dur = .42f;
    private string _old = "", _cur = "";
    private float _at = -9f;

    public string Text => _cur;

    public void Set(string s) { _cur = s; _old = ""; _at = -9f; }

    public void To(string s)
    {
        if (s == _cur) return;
        _old = _cur; _cur = s; _at = DuelArt.Now;
    }

    /// <summary>
    /// This .52s window also covers the incoming text, which starts at .0924 and finishes at about
    /// .512.
    /// </summary>
    public bool Busy(float now) => now - _at < .52f;

    public void Draw(CanvasItem ci, Font f, int size, float x, bool right, float baseline, Color col, float now)
    {
        float e = now - _at;
        // With no outgoing text, such as after Set or a first roll from "", the current text is
        // drawn plainly.
        if (e >= .52f || _old.Length == 0) { Put(ci, f, size, _cur, x, right, baseline, col, 1); return; }
        float lift = size * .4f;
        float outP = Math.Min(1f, e / .252f);
        if (outP < 1) Put(ci, f, size, _old, x, right, baseline - lift * BugArt.EIn.Y(outP), col, 1 - outP);
        float inP = Math.Clamp((e - .0924f) / Dur, 0f, 1f);
        if (inP > 0) Put(ci, f, size, _cur, x, right, baseline + lift * (1 - BugArt.EOut.Y(inP)), col, BugArt.EOut.Y(inP));
    }

    private static void Put(CanvasItem ci, Font f, int size, string s, float x, bool right, float baseline, Color col, float a)
    {
        // When right is set, x is the right edge, so the text is shifted left by its own width.
        float shift = right ? BugArt.Width(f, size, s) : 0;
        ci.DrawString(f, new(x - shift, baseline), s, fontSize: size, modulate: new Color(col, col.A * a));
    }
}
