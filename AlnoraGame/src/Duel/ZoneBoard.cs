using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Sim;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

using Duel = QualeNix.Sim.Duel;

public partial class ZoneBoard : Godot.Control
{
    public bool Locked;                 // while locked, taps don't pick — only Tapped fires (reveal advance)

    // Hooks (not subscribers — the scene wires these)
    public event Action<Pt>? AimPicked;
    public event Action? Tapped;

    public bool Batting = true;
    public Color BatColor = DuelArt.Navy;
    public Color PitColor = DuelArt.Red;
    public double Radius = 0.9;         // the batter's current swing, shadow radius
    public double Sigma = 0.4;          // the current pitch's scatter
    public Duel.HeatMap? Heat;
    public bool ShowHeat = true;
    public double Clarity = 0.6;

    // View-owned aim, persists between plays so the swatter rests exactly where your tap landed.
    public Pt? Aim;
    public void SetAim(Pt p) { Aim = p; _aimAt = DuelArt.Now; }
    private float _aimAt = -10;

    // Your choice waiting for the other half to settle — the pressure indicator.
    public Pt? Shadow { get; private set; }
    public void ShowShadow(Pt center, double radius) { Shadow = center; _shadowR = radius; _shadowAt = DuelArt.Now; }
    public double ShadowRadius => _shadowR;
    private double _shadowR;
    private float _shadowAt;

    // Parent-driven hover (drag-to-aim, drag-to-pitch), shared with mouse-motion hover.
    public Pt? Hover { get => _hover; set => _hover = value; }
    private Pt? _hover;

    private DuelResult? _reveal;
    private float _revealAt;
    public DuelResult? Revealed => _reveal;
    public float RevealAge => DuelArt.Now - _revealAt;
    private int _sparks;
    private readonly List<(Vector2 dir, Color c, float size)> _sparkSet = new();

    public ZoneBoard()
    {
        // The static layer draws through its owner, so Owner must be set before it can ever
        // receive _Draw.
        _static.Owner = this;
        _static.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_static);
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        CustomMinimumSize = new Vector2(300, 300);
    }

    // Scene-driven pick (e.g. a drag released over the board): behaves like a tap.
    public void PickAt(Pt p)
    {
        // Mirrors the locked branch of _GuiInput so a drag released during a reveal advances it
        // instead of changing the aim.
        if (Locked) { Tapped?.Invoke(); return; }
        SetAim(p); _hover = null;
        AimPicked?.Invoke(p);
    }

    public void Tap() => Tapped?.Invoke();

    public void ClearPlay()
    {
        Aim = null; _hover = null;
        _reveal = null;
        _sparkSet.Clear();
        Shadow = null;
    }

    // ----- geometry -----
    float K => Mathf.Min(Size.X, Size.Y) / 4.6f;
    /// <summary>
    /// The 4.6-unit square is centred in whichever axis has slack, so a wide control letterboxes
    /// horizontally and a tall one vertically.
    /// </summary>
    Vector2 Origin => new((Size.X - 4.6f * K) / 2, (Size.Y - 4.6f * K) / 2);
    /// <summary>
    /// Board units run from -0.8 to 3.8 on both axes, so -0.8 maps to Origin and the 3×3 zone
    /// starts 0.8·K in; with K = 100, unit (0,0) lands at Origin + (80,80).
    /// </summary>
    Vector2 Px(Pt p) => Origin + new Vector2((float)(p.X - -0.8), (float)(p.Y - -0.8)) * K;
    Vector2 Px(double x, double y) => Px(new Pt(x, y));
    /// <summary>
    /// Inverse of Px, then clamped through Duel.Clamp with 0.05, so a tap in the letterbox margin
    /// still yields a point on the board rather than outside it.
    /// </summary>
    Pt Units(Vector2 v) => Duel.Clamp(new Pt((v.X - Origin.X) / K + -0.8, (v.Y - Origin.Y) / K + -0.8), 0.05);
    Rect2 CellPx(int cell)
    {
        var (x, y, w, h) = Duel.CellRect(cell);
        return new Rect2(Px(x, y), new Vector2((float)w, (float)h) * K);
    }

    public override void _GuiInput(InputEvent e)
    {
        // While locked every left press is swallowed and reported as Tapped, and motion is
        // ignored, so hover never updates during a reveal.
        if (Locked) { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) { AcceptEvent(); Tapped?.Invoke(); } return; }
        // Motion only updates hover; it returns early so a press is never handled in the same
        // event.
        if (e is InputEventMouseMotion m) { _hover = Units(m.Position); return; }
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b)
        {
            var p = Units(b.Position);
            // Hover is cleared on pick so the faded hover preview does not sit on top of the
            // freshly placed aim.
            SetAim(p); _hover = null;
            AcceptEvent();
            AimPicked?.Invoke(p);
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseExit) _hover = null;
    }

    public override void _Process(double delta)
    {
        // The tuple compares by value, so the cached board is only redrawn when heat data, its
        // visibility, clarity or size changes; the dynamic layer below is redrawn every frame
        // regardless.
        var s = (Heat, ShowHeat, Clarity, Size);
        if (s != _staticSig) { _staticSig = s; _static.QueueRedraw(); }
        QueueRedraw();
    }

    // ----- batched art: board + heat + numerals cached, dynamic layer redrawn per frame -----
    (Duel.HeatMap? heat, bool show, double clarity, Vector2 size) _staticSig;

    private readonly StaticLayer _static = new();

    private sealed partial class StaticLayer : Control
    {
        public ZoneBoard Owner = null!;
        /// <summary>
        /// Ignores the mouse so taps reach the board, and sits behind the parent so the per-frame
        /// layer paints over it.
        /// </summary>
        public StaticLayer() { MouseFilter = MouseFilterEnum.Ignore; ShowBehindParent = true; }
        public override void _Draw() => Owner.DrawStatic(this);
    }

    void DrawStatic(CanvasItem ci)
    {
        float k = K;
        var fieldRect = new Rect2(Origin, new Vector2(4.6f, 4.6f) * k);
        // H2 — the PAPER. Everything else sits on the page colour; the grid's hairlines and
        // the heat tints are what create "on this side you're in trouble" (BLACK-first §1).
        ci.DrawRect(fieldRect, DuelArt.PaperDark);
        DuelArt.Hatch(ci, fieldRect, MathF.Max(5, k * 0.14f), new Color(DuelArt.Paper, 0.9f), MathF.Max(1.5f, k * 0.035f));
        // the ring (outer band only)
        if (ShowHeat && Heat != null) for (int c = 0; c < 13; c++) DrawHeat(ci, c);
        // Cells 9 to 12 are the ring bands; RingLabels is indexed from 0, hence c - 9, and cells
        // 11 and 12 are rotated a quarter turn.
        for (int c = 9; c < 13; c++)
        {
            var r = CellPx(c);
            bool left = c >= 11;
            int fs = (int)MathF.Max(11, k * 0.20f);
            ci.DrawSetTransform(r.GetCenter(), left ? -MathF.PI / 2 : 0, Vector2.One);
            DuelArt.Text(ci, Fonts.DisplayBold, fs, Duel.RingLabels[c - 9], Vector2.Zero, DuelArt.Soft);
            // Resets the transform so later drawing in this layer is not rotated or offset.
            ci.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        // the carreau (central 3×3 zone)
        var car = new Rect2(Px(0, 0), new Vector2(3, 3) * k);
        ci.DrawRect(car, DuelArt.Cream);
        // Zone tints go after the cream fill and before the grid lines, so the lines and outline
        // stay visible over them.
        if (ShowHeat && Heat != null) for (int c = 0; c < 9; c++) DrawHeat(ci, c, true);
        for (int i = 1; i <= 2; i++)
        {
            ci.DrawLine(Px(i, 0), Px(i, 3), new Color(DuelArt.Ink, 0.5f), MathF.Max(1, k * 0.018f));
            ci.DrawLine(Px(0, i), Px(3, i), new Color(DuelArt.Ink, 0.5f), MathF.Max(1, k * 0.018f));
        }
        ci.DrawRect(car, DuelArt.Ink, false, MathF.Max(2, k * 0.045f));
    }


    public override void _Draw()
    {
        float now = DuelArt.Now;
        // During a reveal nothing else is drawn: no shadow, aim or hover.
        if (_reveal != null) { DrawReveal(_reveal, now - _revealAt); return; }

        if (Shadow is Pt s)
        {
            // Fades the shadow in over 0.18 s from when it was shown.
            float sa = DuelArt.Clamp01((now - _shadowAt) / 0.18f);
            var c = Px(s); float r = (float)_shadowR * K;
            DrawCircle(c, r, new Color(DuelArt.Ink, 0.16f * sa));
            DuelArt.DashedCircle(this, c, r, new Color(DuelArt.Ink, 0.75f * sa), MathF.Max(1.5f, K * 0.03f), 32);
        }
        if (Aim is Pt a)
        {
            // Pops the aim in over 0.38 s; EaseOutBack overshoots, so scale briefly exceeds 1.
            float t = DuelArt.EaseOutBack(DuelArt.Clamp01((now - _aimAt) / 0.38f));
            DrawAim(a, t, 1f);
        }
        if (_hover is Pt h && !Locked) DrawAim(h, 1f, 0.45f);
    }

    // ----- strike-zone specifics the widget library doesn't carry -----
    void DrawHeat(CanvasItem ci, int c, bool zoneLayer = false)
    {
        if (Duel.IsZone(c) != zoneLayer) return; // batched into two draw layers — zone cells share board rects
        var r = CellPx(c);
        // Null means the cell is not known at the current clarity and is drawn hatched instead of
        // tinted.
        var a = Heat!.Known(c, Clarity);
        if (a == null)
        {
            // unknown — hatched mystery, not blank: a zone you can't see into is information too
            DuelArt.Hatch(ci, r, MathF.Max(6, K * 0.16f), new Color(DuelArt.Soft, 0.30f), 1.2f);
            if (zoneLayer) ci.DrawString(Fonts.MonoSemi, r.Position + new Vector2(K * 0.06f, K * 0.20f), "?", HorizontalAlignment.Left, -1, (int)MathF.Max(10, K * 0.16f), new Color(DuelArt.Ink, 0.65f));
            return;
        }
        // Positive values tint red, negative cold, both deeper with magnitude; zero draws no rect
        // at all.
        var tint = a.Value > 0 ? new Color(DuelArt.Red, 0.10f + a.Value * 0.13f)
                 : a.Value < 0 ? new Color(DuelArt.Cold, 0.12f - a.Value * 0.14f) : new Color(0, 0, 0, 0);
        if (a.Value != 0) ci.DrawRect(r, tint);
        if (zoneLayer)
        {
            int fs = (int)MathF.Max(10, K * 0.16f);
            ci.DrawString(Fonts.MonoSemi, r.Position + new Vector2(K * 0.06f, K * 0.20f),
                a.Value > 0 ? $"+{a.Value}" : $"{a.Value}", HorizontalAlignment.Left, -1, fs, new Color(DuelArt.Ink, 0.7f));
        }
    }

    void DrawAim(Pt p, float scale, float alpha)
    {
        var c = Px(p);
        if (Batting) DrawCircleAim(c, (float)Radius * K * scale, alpha, DuelArt.Now);
        else DrawScatter(c, (float)Sigma * K, scale, alpha);
    }
    void DrawCircleAim(Vector2 c, float r, float alpha, float now)
    {
        // Skips radii of a pixel or less, which also covers a zero or negative Radius.
        if (r <= 1) return;
        DrawCircle(c, r, new Color(BatColor, 0.20f * alpha));
        DrawArc(c, r, 0, Mathf.Tau, 64, new Color(BatColor, alpha), MathF.Max(2, K * 0.045f), true);
        DrawCircle(c, r / 3, new Color(BatColor, 0.22f * alpha));
        DuelArt.DashedCircle(this, c, r / 3, new Color(BatColor, alpha), MathF.Max(1.2f, K * 0.025f), 22);
        // The ball orbiting the shadow — it's what a shadow is a shadow OF, and it makes this
        // circle visually continuous with the thrown ball during tracking.
        DuelArt.DrawBall(this, c, MathF.Max(8, K * 0.15f), now * Mathf.Tau / 2.4f, alpha, halo: true);
    }
    void DrawScatter(Vector2 c, float sigmaPx, float scale, float alpha)
    {
        // The scatter ring is drawn at two sigma; only this ring scales with the aim pop, the
        // crosshair arms do not.
        float r = 2f * sigmaPx * scale;
        DrawCircle(c, r, new Color(PitColor, 0.08f * alpha));
        DuelArt.DashedCircle(this, c, r, new Color(PitColor, alpha), MathF.Max(1.5f, K * 0.03f), 28);
        float arm = K * 0.13f;
        DrawLine(c - new Vector2(arm, 0), c + new Vector2(arm, 0), new Color(PitColor, alpha), MathF.Max(2, K * 0.04f));
        DrawLine(c - new Vector2(0, arm), c + new Vector2(0, arm), new Color(PitColor, alpha), MathF.Max(2, K * 0.04f));
    }

    void DrawReveal(DuelResult r, float t)
    {
        // T7 — the cinematic reveal. t = seconds since this half resolved; _Process keeps this
        // view redrawing every frame, so every beat is time-driven, not tween-closed.
        var bat = Px(r.BatAim);
        var landed = Px(r.Ball);

        // 1 — the swatter settles: shadow circle and circle shadow arrive together
        DrawCircleAim(bat, (float)r.Radius * K, 1f, DuelArt.Now);
        DrawScatter(Px(r.PitchAim), (float)r.Sigma * K, 1f, 1f);

        // 2 — the struck ball carries bat → ground (0.30 → 0.75 s)
        float fly = DuelArt.Clamp01((t - 0.30f) / 0.45f);
        // The flight line starts at 0.30 s and reaches the landing point at 0.75 s.
        if (fly > 0) DrawLine(bat, bat.Lerp(landed, fly), DuelArt.Ink, MathF.Max(1.5f, K * 0.022f), true);

        // 3 — the gap measurement: "d 0.42" on a paper plate between landed and intended
        if (t > 0.70f)
        {
            // The label sits just up and right of the midpoint between the bat aim and the landing
            // point.
            var mid = bat.Lerp(landed, 0.5f) + new Vector2(K * 0.10f, -K * 0.10f);
            float ga = DuelArt.Clamp01((t - 0.70f) / 0.30f);
            int fs = (int)MathF.Max(11, K * 0.16f);
            var sz = Fonts.MonoSemi.GetStringSize($"d {r.Distance:0.00}", HorizontalAlignment.Left, -1, fs);
            DrawRect(new Rect2(mid - new Vector2(3, fs), sz + new Vector2(6, 6)), new Color(DuelArt.Cream, 0.85f * ga));
            DrawString(Fonts.MonoSemi, mid, $"d {r.Distance:0.00}", HorizontalAlignment.Left, -1, fs, new Color(DuelArt.Ink, ga));
        }

        // 4 — the ground-down artillery ping: backspin tick (red), topspin tock (ink)
        for (int k = 0; k < 2; k++)
        {
            // Two expanding rings, the second starting 0.15 s later; each lives 0.8 s and is
            // skipped outside that window.
            float pa = DuelArt.Clamp01((t - k * 0.15f) / 0.8f);
            if (pa <= 0 || pa >= 1) continue;
            DrawArc(landed, K * 0.11f * (1 + pa * 5f), 0, Mathf.Tau, 48,
                new Color(k == 0 ? PitColor : DuelArt.Ink, 0.9f * (1f - pa)),
                k == 0 ? K * 0.05f : K * 0.025f, true);
        }

        // 5 — bounce + neat:hit
        float pop = DuelArt.Clamp01(t / 0.35f);
        // The landing dot starts at 2.6 times its size and settles to normal over 0.35 s.
        float dotR = K * 0.11f * Mathf.Lerp(2.6f, 1f, DuelArt.EaseOut(pop));
        DrawCircle(landed, dotR + 2, new Color(DuelArt.Ink, pop));
        DrawCircle(landed, dotR, new Color(PitColor, pop));

        // 6 — verdict sparkles, timed so the banner word lands with the first (0.5 s)
        if (_sparkSet.Count > 0)
        {
            // Sparks fly out over one second, shrinking to a fifth and fading fully.
            float st = DuelArt.Clamp01(t / 1.0f);
            foreach (var (dir, c, size) in _sparkSet)
            {
                var q = landed + dir * K * DuelArt.EaseOut(st);
                DrawCircle(q, size * K * (1f - st * 0.8f) + 1, new Color(DuelArt.Ink, 1f - st));
                DrawCircle(q, size * K * (1f - st * 0.8f), new Color(c, 1f - st));
            }
        }
    }

    /// <summary>Starts the verdict's spark burst. Tails is empty; bases stretch the story.</summary>
    public void Reveal(DuelResult r, int sparks)
    {
        _reveal = r; _revealAt = DuelArt.Now; _sparks = sparks;
        // Clearing first keeps sparks from a previous reveal out of this one.
        _sparkSet.Clear();
        var rng = new Random();
        // A value of 2 gives a larger, farther burst of 26 sparks; any other positive value gives
        // 12; zero or less gives none.
        int n = sparks == 2 ? 26 : 12;
        var cols = new[] { BatColor, DuelArt.Gold, DuelArt.Cream };
        for (int i = 0; i < n && sparks > 0; i++)
        {
            // Sparks are spread evenly round the circle with up to 0.4 rad of random jitter each.
            float a = Mathf.Tau * i / n + (float)rng.NextDouble() * 0.4f;
            float dist = (sparks == 2 ? 1.3f : 0.65f) * (0.55f + (float)rng.NextDouble() * 0.6f);
            _sparkSet.Add((new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * dist, cols[i % 3], sparks == 2 ? 0.07f : 0.05f));
        }
    }
}
