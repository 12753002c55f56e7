using System;
using Godot;
using QualeNix.Sim.Field;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>The dynamic layer over the park: marks on the ground, the play's ball and its trail, the figures, the
/// contact mark, the event tags and the name tags; and the mid hi-res layer.</summary>
public partial class Ballpark : Control
{
    const float TagLife = 1.6f;
    static readonly string[] BaseKey = { "H", "1", "2", "3", "H" };

    void PaintDyn(Layer l)
    {
        if (!_shown || _geo == null) return;
        if (_sheet) { PaintSheet(l); return; }
        WarmFigures(l);
        ReachInset(l);
        float now = Now;
        float t = _fp != null ? now - _t0 : 0f;
        if (_fp != null)
        {
            PaintSplat(l, t);
            PaintBounces(l, t);
            _landMark.Draw(l, _toS, _camZ);
            PaintChoices(l);
            PaintTrail(l);
        }
        PaintFigures(l);
        if (_fp != null) PaintPlayBall(l, t, now);
        PaintContactMark(l);
        if (!_tagsHidden)
        {
            if (_fp != null) PaintTags(l, t);
            PaintNameTags(l);
        }
    }

    /// <summary>The mid hi-res layer: the mid bake drawn over its world rectangle.</summary>
    void PaintMid(Layer l)
    {
        if (!_midOn || !_shown) return;
        Rect2 r = MidRect;
        l.DrawTextureRect(_vpMid.GetTexture(), new Rect2(B(r.Position.X, r.End.Y), r.Size * _s), false);
    }

    /// <summary>The play's ball: where the figures hand it on, its shadow on the ground and its height over it.</summary>
    void PaintPlayBall(Layer l, float t, float now)
    {
        var fp = _fp;
        if (!fp.BallVisible) return;
        var g = new Vector2((float)fp.BX, (float)fp.BY);
        float h = MathF.Max(0f, (float)fp.BZ);
        var ground = ToS(g);
        var sim = ground - new Vector2(0f, h * _camZ * 0.9f);
        Vector2? at = PlayBallAt(fp, t, now, sim);
        if (at is not { } p) return;
        float r = MathF.Max(2.2f, 0.09f * _camZ * (1f + MathF.Min(h, 30f) * 0.012f));
        // The shadow shrinks and fades as the ball climbs.
        float sa = Math.Clamp(0.45f - h * 0.012f, 0.12f, 0.45f);
        l.DrawCircle(ground, r * Math.Clamp(1f - h * 0.015f, 0.5f, 1f), new Color(FigPainter.Ink, sa), true, -1f, true);
        DuelArt.DrawBall(l, p, r, now * 18f);
    }

    /// <summary>The ball's recent path: a line thickening and brightening from the oldest sample to the newest,
    /// with a dot at each sample.</summary>
    void PaintTrail(Layer l)
    {
        if (_trailN < 2 || !_fp.BallVisible || _fp.Ball == BallState.Held) return;
        int n = Math.Min(_trailN, Trail.Length);
        for (int i = 0; i < n; i++)
        {
            var w = _trail[i];
            Trail[i] = ToS(new Vector2(w.X, w.Y)) - new Vector2(0f, MathF.Max(0f, w.Z) * _camZ * 0.9f);
        }
        for (int i = 1; i < n; i++)
        {
            float k = (float)i / (n - 1);
            l.DrawLine(Trail[i - 1], Trail[i], new Color(DuelArt.Cream, 0.45f * k * k), MathF.Max(1f, 0.05f * _camZ * k), true);
        }
        for (int i = 0; i < n; i++)
        {
            float k = (i + 1f) / n;
            l.DrawCircle(Trail[i], MathF.Max(0.8f, 0.04f * _camZ * k), new Color(DuelArt.Cream, 0.5f * k * k), true, -1f, true);
        }
    }

    /// <summary>The landing splat: ink and colour drops around the spot the ball first came down.</summary>
    void PaintSplat(Layer l, float t)
    {
        if (_splatAt < 0f || t < _splatAt || _splat.Count == 0) return;
        float k = Math.Clamp((t - _splatAt) / 0.15f, 0f, 1f);
        float spread = _hrAt >= 0f ? 2.4f : 1.1f;
        foreach (var (c, size, col) in _splat)
        {
            var p = ToS(_spot + c * spread * k);
            l.DrawCircle(p, MathF.Max(1f, size * _camZ * k), col, true, -1f, true);
        }
        if (_hrAt >= 0f && _feetTxt != null && _hrFeet > 0 && _hrFeet < _feetTxt.Length)
        {
            // The home run's distance under its landing.
            var at = ToS(_spot) + new Vector2(0f, 14f + 0.6f * _camZ);
            DuelArt.Tag(l, at, _feetTxt[_hrFeet] + " PIES", DuelArt.Gold, DuelArt.Ink, 16, k);
        }
    }

    /// <summary>The bases the user can choose now: a keyed square off each bag, and a ring on the bags a runner may
    /// go back to.</summary>
    void PaintChoices(Layer l)
    {
        if (_fp.Done) return;
        for (int b = 1; b <= 4; b++)
        {
            var cp = ToS(W(FieldGeometry.Bases[b]));
            if ((ReturnMask & (1 << b)) != 0)
                l.DrawArc(cp, MathF.Max(8f, 1.1f * _camZ), 0f, Mathf.Tau, 24, new Color(DuelArt.Red, 0.8f), 2f, true);
            if ((ChoiceMask & (1 << b)) == 0) continue;
            var slab = b switch { 1 => cp + new Vector2(BallGrowCap, 0), 2 => cp + new Vector2(0, -32), 3 => cp + new Vector2(-32, 0), _ => cp + new Vector2(0, DuelBottomPx) };
            l.DrawLine(cp, slab, new Color(DuelArt.Ink, 0.5f), 1.5f, true);
            var box = new Rect2(slab - new Vector2(13, 13), new Vector2(26, 26));
            l.DrawRect(new Rect2(box.Position + new Vector2(2, 2), box.Size), new Color(0, 0, 0, 0.3f));
            l.DrawRect(box, DuelArt.Ink);
            l.DrawRect(box.Grow(-2f), DuelArt.Red, false, 1.5f);
            DuelArt.Text(l, Fonts.DisplayBold, 15, BaseKey[b], box.GetCenter(), DuelArt.Cream);
        }
    }

    /// <summary>The play's event tags (catch, out, safe, home run...): ink boxes that rise and fade.</summary>
    void PaintTags(Layer l, float t)
    {
        int n = Math.Min(_tagN, _tags.Length);
        var f = Fonts.DisplayBold;
        for (int i = 0; i < n; i++)
        {
            var (at, text, bg, fg, fs, born) = _tags[i];
            float age = t - born;
            if (age < 0f || age > TagLife) continue;
            float a = Math.Min(1f, age / 0.12f) * (1f - ParkGeometry.SmoothStep(TagLife - 0.4f, TagLife, age));
            var p = ToS(at) - new Vector2(0f, 18f + 10f * DuelArt.EaseOut(Math.Min(1f, age / 0.4f)));
            var sz = f.GetStringSize(text, HorizontalAlignment.Left, -1, fs);
            var box = new Rect2(p - new Vector2(sz.X / 2 + 7, fs * 0.5f + 4), new Vector2(sz.X + 14, fs + 8));
            l.DrawRect(new Rect2(box.Position + new Vector2(3, 3), box.Size), new Color(0, 0, 0, 0.3f * a));
            l.DrawRect(box, new Color(bg, a));
            l.DrawRect(box, new Color(FigPainter.Ink, a), false, 1.5f);
            DuelArt.Text(l, f, fs, text, box.GetCenter() - new Vector2(0f, 1f), new Color(fg, a));
        }
    }

    /// <summary>Dust off a ground ball: one puff every metre and a half it rolls or skips low.</summary>
    void RollDust()
    {
        var fp = _fp;
        if (fp.Ball != BallState.Batted || fp.BZ > 0.25) { _rollPrev = Vector2.Zero; _rollAcc = 0f; return; }
        var p = new Vector2((float)fp.BX, (float)fp.BY);
        if (_rollPrev != Vector2.Zero) _rollAcc += p.DistanceTo(_rollPrev);
        _rollPrev = p;
        if (_rollAcc < 1.5f) return;
        _rollAcc = 0f;
        // Dirt kicks up more than grass.
        bool dirt = p.Length() < 29f || p.DistanceTo(ParkGeometry.Mound) < 3f;
        _dust.Puff(p, dirt ? 3 : 1, dirt ? 0.45f : 0.25f);
    }
}
