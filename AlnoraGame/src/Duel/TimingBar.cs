using Godot;
using System;

namespace Alnora.Game.Duel;

/// One-shot timing strip for one beat. A needle sweeps 0→1 over `seconds`. The player's mark is
/// shown once set. If an AI swing point is given, the needle locks there and `AiSwung` fires;
/// otherwise the needle runs to the end and `Ended` fires.
/// Window = the zone fill with its border lines (+ a barrel strip in the middle that flashes
/// when a barrel hit is marked).
public partial class TimingBar : Control
{
    public Color BatColor { get => _batColor; set { _batColor = value; QueueRedraw(); } }
    public Color PitColor { get => _pitColor; set { _pitColor = value; QueueRedraw(); } }
    Color _batColor = DuelArt.Navy, _pitColor = DuelArt.Red;

    public event Action Ended;             // the needle reached the end of the strip
    public event Action<float> AiSwung;    // the opponent's swing landed at this point (0..1)

    float _t0;
    bool _running; public bool Running => _running;
    float _needle; public float Needle => _needle;
    float _window = 0.13f, _barrel = 0.045f, _dur = 1f;
    float? _aiPoint;
    float? _mark; bool _markGood; float _markAt;
    /// <summary>
    /// Starts far in the past so no barrel flash shows and processing can stop before any mark.
    /// </summary>
    float _flashAt = -10f;

    public TimingBar()
    {
        CustomMinimumSize = new Vector2(0, 30);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Half-widths around the centre: window 0.13 gives a zone from 0.37 to 0.63 of the width, and
    /// a barrel of 0.0455 spans about 0.4545 to 0.5455.
    /// </summary>
    public void Setup(double window) { _window = (float)window; _barrel = (float)(window * 0.35); _running = false; _needle = 0; _mark = null; _aiPoint = null; _flashAt = -10f; Wake(); }
    void Wake() { SetProcess(true); QueueRedraw(); }

    /// `seconds` to sweep (at least 0.35). `aiSwingPoint` (0..1) is when the opponent's swing is
    /// locked for; when the needle reaches it, the needle stops there and AiSwung fires.
    public void Start(float seconds, float? aiSwingPoint = null)
    {
        // The 0.35 s floor keeps the sweep visible and the division by the duration away from
        // zero.
        _dur = Mathf.Max(0.35f, seconds); _t0 = DuelArt.Now; _running = true; _needle = 0; _aiPoint = aiSwingPoint; _mark = null; Wake();
    }
    public float Stop() { _running = false; QueueRedraw(); return _needle; }
    public void Mark(float p, bool good, bool barrel) { _mark = p; _markGood = good; _markAt = DuelArt.Now; if (barrel) _flashAt = DuelArt.Now; Wake(); }

    public override void _Process(double delta)
    {
        if (_running)
        {
            _needle = Mathf.Min(1f, (DuelArt.Now - _t0) / _dur);
            // The AI check comes before the end check, so a swing point at or below 1 fires
            // AiSwung instead of Ended, and the needle snaps back to the exact point even if a
            // long frame overshot it.
            if (_aiPoint is float ap && _needle >= ap) { _running = false; _needle = ap; AiSwung?.Invoke(ap); }
            else if (_needle >= 1f) { _running = false; Ended?.Invoke(); }
        }
        QueueRedraw();
        float now = DuelArt.Now;
        // Processing stops only after the needle halts, 0.75 s have passed since the last mark and
        // 0.8 s since the last barrel flash, so the mark pulse (0.7 s) and flash (0.75 s) finish
        // drawing first.
        if (!_running && now - _markAt > 0.75f && now - _flashAt > 0.8f) SetProcess(false);
    }

    public override void _Draw()
    {
        var whole = new Rect2(Vector2.Zero, Size);
        DrawRect(whole, DuelArt.Paper);                                       // clean board
        float w = Size.X;
        var zone = new Rect2((0.5f - _window) * w, 2, _window * 2 * w, Size.Y - 4);
        DrawRect(zone, new Color(BatColor, 0.26f));                           // colour fill
        DrawLine(new Vector2(zone.Position.X, 2), new Vector2(zone.Position.X, Size.Y - 2), BatColor, 2f);
        DrawLine(new Vector2(zone.End.X, 2), new Vector2(zone.End.X, Size.Y - 2), BatColor, 2f);
        // barrel = small strip at the exact middle of the zone, flashes after a barrel mark
        bool barrelFlash = DuelArt.Now - _flashAt < 0.75f && ((int)((DuelArt.Now - _flashAt) / 0.125f) % 2 == 0);    // 3 visible flashes
        DrawRect(new Rect2((0.5f - _barrel) * w, 2, _barrel * 2 * w, Size.Y - 4), barrelFlash ? DuelArt.Cream : new Color(BatColor, 0.85f));
        // needle + short fading trail behind it
        float nx = _needle * w;
        for (int i = 0; i < 10; i++)
        {
            // Each trail block sits 7 px further back with lower alpha; the trail stops at the
            // left edge.
            float x = nx - (i + 1) * 7f;
            if (x < 0) break;
            DrawRect(new Rect2(x, 5, 7f, Size.Y - 10), new Color(PitColor, 0.45f * (1 - i / 10f)));
        }
        // your mark
        if (_mark is float m)
        {
            float age = DuelArt.Now - _markAt;
            var c = _markGood ? DuelArt.Gold : DuelArt.Ink;
            // The gold pulse shrinks from 30 px to 6 px wide and fades out over 0.7 s.
            if (age < 0.7f) DrawRect(new Rect2(m * w - 3 - 12 * (1 - age / 0.7f), 0, 6 + 24 * (1 - age / 0.7f), Size.Y), new Color(DuelArt.Gold, 0.5f * (1 - age / 0.7f)));
            DrawRect(new Rect2(m * w - 3, -2, 6, Size.Y + 4), c);
        }
        DrawRect(new Rect2(nx - 2, -2, 4, Size.Y + 4), PitColor);
        DrawRect(new Rect2(nx - 3, -2, 6, Size.Y + 4), DuelArt.Ink, false, 1.5f);
        DrawRect(whole, DuelArt.Ink, false, 2.5f);
    }
}
