using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

public partial class RunnerInset : Control
{
    public override void _Ready()
    {
        _vp.Size = new Vector2I((int)Pic.Size.X, (int)Pic.Size.Y);
        // The inset's SubViewport shows the park's own canvas, culled to the inset layer and framed by the park's
        // inset camera.
        _vp.World2D = _park.GetViewport().World2D;
        GetViewport().SizeChanged += Resize;
        _park.ParkReady += Warm;
        _park.InsetWake += Wake;
        _park.AttachInset(Pic.Size);
        if (_park.IsParkReady) Warm();
    }

    /// <summary>The window moved to a new size: the box goes back to its corner.</summary>
    void Resize()
    {
        Place();
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        float now = DuelArt.Now, dt = Math.Clamp(now - _lastNow, 0f, 0.1f);
        _lastNow = now;
        if (_warm > 0) _warm--;
        bool want = _park.InsetShow && _warm <= 0;
        if (_park.InsetVersion != _ver)
        {
            _ver = _park.InsetVersion;
            SetLabel(_park.InsetLabel, _park.InsetPair);
            // The box takes the corner away from the ball; a box already showing only moves when the ball comes
            // to it.
            _wantRight = !BallNear(true) || (BallNear(false) && _right);
            if (_a <= 0f) { _right = _wantRight; Place(); }
        }
        // A box on its way out switches corners once it is gone.
        if (_right != _wantRight && _a <= 0f) { _right = _wantRight; Place(); }
        float target = want && _right == _wantRight ? 1f : 0f;
        _a = target > _a ? MathF.Min(1f, _a + dt / InDur) : MathF.Max(0f, _a - dt / OutDur);
        Visible = _a > 0f;
        Modulate = new Color(1, 1, 1, _a);
        Position = Home() + new Vector2(0f, Rise * (1f - DuelArt.EaseOut(_a)));
        if (Visible)
        {
            _vp.CanvasTransform = _park.InsetCanvas(Pic.Size);
            _park.InsetCull = _park.InsetView(Pic.Size);
        }
        else _park.InsetCull = default;
        if (QaLogDir != null) QaLog(want);
        if (!want && _a <= 0f && _right == _wantRight) SetProcess(false);
    }

    public override void _Draw()
    {
        var box = new Rect2(Vector2.Zero, new Vector2(W, H));
        DrawRect(new Rect2(box.Position + new Vector2(Shadow, Shadow), box.Size), Ink);
        DrawRect(box, Card);
        DrawRect(new Rect2(0, 0, W, HeadH), Ink);
        // The red tab with the kind of view, then the runner's line beside it.
        float tw = _tabW + 16f;
        DrawRect(new Rect2(6, 3, tw, HeadH - 6), Red);
        DrawString(DispSp, new Vector2(14, Mid(DispSp, 13, HeadH / 2f)), _tab, HorizontalAlignment.Left, -1, 13, Card);
        float lx = 6 + tw + 10;
        if (_label.Length > 0 && lx + _labelW < W - 8)
            DrawString(DispSp, new Vector2(lx, Mid(DispSp, 13, HeadH / 2f)), _label, HorizontalAlignment.Left, -1, 13, Card);
        DrawTextureRect(_vp.GetTexture(), Pic, false);
        DrawRect(Pic, Ink, false, 2f);
        DrawRect(box, Ink, false, 2f);
    }
}
