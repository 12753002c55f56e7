/*
 * Shows a radial two-press release meter for a pitch and reports the result. Open resets the state
 * and fades the control in. _Process moves the needle up (St.Up), then down (St.Down), and an
 * optional auto mode presses at preset needle values. Press, or the needle running out, moves
 * through SetEffort to Finish. Finish fires Released with effort and accuracy, then fades the
 * meter out. _Draw renders the arc, the bands, the markers and two text labels from the shared
 * fields.
 */
using System;
using Godot;
using QualeNix.Sim;
using static QualeNix.Sim.ArcadeDuel;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

// Pitch release meter: radial sweep from VMin to 1.0, two presses:
// (1) strength: the needle rises and the first press fixes the effort (it is fixed at the top if nobody presses),
// (2) accuracy: the needle falls back past zero; the second press fixes the accuracy, missing it hangs the pitch.
public partial class ReleaseMeter : Godot.Control
{
    /// <summary>
    /// UpDur and DownDur are the seconds for the needle to cover one unit of value. The needle
    /// rises from 0 to 1 in 0.75 s, then falls 1 unit per 0.6 s until it reaches VMin.
    /// </summary>
    public const float UpDur = 0.75f, DownDur = 0.6f, VMin = -0.2f;
    private const float StartDeg = 150f, SpanDeg = 240f, Track = 7f;

    /// <summary>Committed release. The accuracy is null when the needle ran out without a second press.</summary>
    public event Action<PitchRelease> Released;
    /// <summary>
    /// Raised once the first press, or the automatic stop at the top, fixes the effort.
    /// </summary>
    public event Action EffortSet;
    /// <summary>
    /// Hold is how long the result stays visible after Finish, and Fade is how long it then takes
    /// to fade out, both in seconds.
    /// </summary>
    public float Radius = 46f, Hold = 0.42f, Fade = 0.18f;

    public bool Running { get { var s = _st; return s == St.Up || s == St.Down; } }
    public bool EffortDone => _st == St.Down || _st == St.Done;

    /// <summary>
    /// _v is the current needle value and _t0 is when the current phase started. _from is the value
    /// the falling phase starts from, which equals the effort.
    /// </summary>
    private St _st; private float _t0, _from, _v;
    private double _band = 0.08, _effort = 1.0, _strStart = 0.8, _freshStr = 0.8, _freshAcc = 0.08;
    private Godot.Color _bandColor = DuelArt.Red;
    private Func<double, double> _accFor;             // effort → accuracy band
    private double? _acc;
    private Godot.Tween _tw;
    private string _effTxt = "", _accTxt = "";
    private Godot.Color _accCol = DuelArt.Ink;
    public double? AutoEffort, AutoAccuracy;          // Auto mode: press automatically when the needle reaches these values
    private bool _auto;
    /// <summary>
    /// The needle triangle's three points are written into this same array on each draw.
    /// </summary>
    private readonly Godot.Vector2[] _tri = new[] { Vector2.Zero, Vector2.Zero, Vector2.Zero };

    public ReleaseMeter() { MouseFilter = MouseFilterEnum.Ignore; Visible = false; Size = new Vector2(2, 2); }

    public override void _Ready() => SetProcess(false);
    public override void _ExitTree() { _tw?.Kill(); _tw = null; }

    /// <param name="accFor">Optional. Without it the meter keeps `bands.AccuracyHalf`.</param>
    public void Open(Godot.Vector2 at, MeterBands bands, MeterBands fresh, Func<double, double> accFor, Godot.Color bandColor,
        bool auto = false)
    {
        _tw?.Kill();
        Position = at;
        // The accuracy half-width is held to 0.01–0.5 so the band drawn around zero stays within
        // the arc.
        _band = Math.Clamp(bands.AccuracyHalf, 0.01, 0.5);
        _strStart = Math.Clamp(bands.StrengthStart, 0, 1);
        _freshStr = Math.Clamp(fresh.StrengthStart, 0, 1);
        _freshAcc = Math.Clamp(fresh.AccuracyHalf, 0.01, 0.5);
        _accFor = accFor;
        _bandColor = bandColor;
        _st = St.Up; _t0 = DuelArt.Now; _from = 0; _v = 0;
        _effort = 1; _acc = null;
        _effTxt = "ESFUERZO"; _accTxt = "PRECISIÓN"; _accCol = DuelArt.Ink;
        _auto = auto;
        Visible = true; Modulate = new Color(1, 1, 1, 0);
        // Kills any previous tween first, so a fade-out left over from an earlier Finish cannot
        // hide the newly opened meter.
        _tw = CreateTween(); _tw.TweenProperty(this, "modulate:a", 1d, 0.12);
        SetProcess(true); QueueRedraw();
    }

    public void Press()
    {
        // In the falling phase the accuracy is the negated needle value. A press before zero gives
        // a negative (early) value, and a press after zero gives a positive (late) one.
        if (_st == St.Up) SetEffort(Math.Clamp(_v, 0f, 1f));
        else if (_st == St.Down) Finish(-_v);
        QueueRedraw();
    }

    private void SetEffort(double e)
    {
        _effort = e;
        // Effort at 0.999 or more counts as the top. Anything from the strength band start up
        // counts as inside the band. Anything below that counts as weak.
        _effTxt = e >= 0.999 ? "ESFUERZO · TOPE"
            : e >= _strStart ? $"ESFUERZO {Math.Round(_effort * 100)}% · EN LA FRANJA"
            : $"ESFUERZO {Math.Round(_effort * 100)}% · FLOJO";
        // The accuracy band can depend on the effort just set. Example: an accFor returning 0.6 is
        // clamped to 0.5.
        if (_accFor != null) _band = Math.Clamp(_accFor(e), 0.01, 0.5);
        // The fall starts from the effort value. With effort 0.9 the needle crosses zero after
        // 0.54 s and runs out at VMin after 0.66 s.
        _st = St.Down; _t0 = DuelArt.Now; _from = (float)e;
        EffortSet?.Invoke();
    }

    public void Cancel()
    {
        _tw?.Kill();
        _st = St.Idle; Visible = false; SetProcess(false);
    }

    private void Finish(double? acc)
    {
        _acc = acc;
        // A null accuracy means no second press was made; the outcome text is chosen from the sign
        // and size of the value. Example: band 0.08 and a=0.02 is within 0.028, so it reads as
        // exact. a=-0.1 is early and hangs.
        if (acc is double a)
        {
            bool inBand = Math.Abs(a) <= _band;
            _accTxt = inBand ? (Math.Abs(a) <= _band * 0.35 ? "PRECISIÓN · ¡JUSTA!" : "PRECISIÓN · EN LA FRANJA")
                : a < 0 ? "ADELANTADA · COLGADA" : "TARDE · COLGADA";
            _accCol = inBand ? DuelArt.Ink : DuelArt.Red;
        }
        else { _accTxt = "SIN SOLTAR · COLGADA"; _accCol = DuelArt.Red; }
        _st = St.Done;
        _tw?.Kill();
        _tw = CreateTween();
        _tw.TweenInterval(Hold);
        _tw.TweenProperty(this, "modulate:a", 0d, Fade);
        // When the fade ends the meter goes back to Idle, hides itself and stops processing.
        // Released below fires immediately, before this runs.
        _tw.TweenCallback(Callable.From(() => { _st = St.Idle; Visible = false; SetProcess(false); }));
        Released?.Invoke(new PitchRelease(_effort, acc));
    }

    public override void _Process(double delta)
    {
        float now = DuelArt.Now;
        if (_st == St.Up)
        {
            _v = Math.Min(1f, (now - _t0) / UpDur);
            // In auto mode, reaching AutoEffort triggers a press at the current needle value.
            // Without it, the effort is fixed at 1 when the needle reaches the top.
            if (_auto && AutoEffort is double ae && _v >= ae) Press();
            else if (_v >= 1f) SetEffort(1);
        }
        else if (_st == St.Down)
        {
            _v = _from - (now - _t0) / DownDur;
            // AutoAccuracy is compared against the needle value, not the accuracy. A target of
            // -0.03 therefore yields an accuracy of about +0.03.
            if (_auto && AutoAccuracy is double aa && _v <= aa) Press();
            else if (_v <= VMin) { _v = VMin; Finish(null); }
        }
        QueueRedraw();
    }

    /// <summary>
    /// Maps VMin…1 linearly onto 150°…390°. Example: v=0 gives (0.2/1.2)·240+150 = 190°.
    /// </summary>
    private static float Ang(double v) => Mathf.DegToRad(StartDeg + (float)((v - VMin) / (1 + -VMin)) * SpanDeg);
    private static Vector2 Dir(double v) { float a = Ang(v); return new Vector2(MathF.Cos(a), MathF.Sin(a)); }

    // Radial tick at value v.
    private void Tick(double v, float inR, float outR, Color c, float w) =>
        DrawLine(Dir(v) * inR, Dir(v) * outR, c, w, true);

    public override void _Draw()
    {
        if (_st == St.Idle) return;
        float R = Radius;
        float a0 = Ang(VMin), a1 = Ang(1);
        // Track + strength band.
        DrawArc(Vector2.Zero, R, a0 - 0.03f, a1 + 0.03f, 56, DuelArt.Ink, Track + 3, true);
        DrawArc(Vector2.Zero, R, a0, a1, 56, DuelArt.Cream, Track, true);
        DrawArc(Vector2.Zero, R, Ang(_strStart), a1, 12, _bandColor, Track, true);
        DrawArc(Vector2.Zero, R, a1, a1 + 0.05f, 3, DuelArt.Ink, Track + 3, true);   // top stop
        // Accuracy band (±band around zero).
        DrawArc(Vector2.Zero, R, Ang(-_band), Ang(_band), 10, _bandColor, Track, true);
        // Fresh values (rest) in ghost: only the parts that would ADD range.
        float rg = R + Track / 2 + 1.5f;
        var ghost = new Color(DuelArt.Ink, 0.55f);
        // Ghost arcs appear only where the fresh values are wider than the current ones: a lower
        // strength start, or a wider accuracy half-band.
        if (_freshStr < _strStart - 0.005) { DrawArc(Vector2.Zero, rg, Ang(_freshStr), Ang(_strStart), 8, ghost, 1.5f, true); Tick(_freshStr, R - Track / 2, rg + 3, ghost, 1.5f); }
        if (_freshAcc > _band + 0.003)
        { DrawArc(Vector2.Zero, rg, Ang(-_freshAcc), Ang(-_band), 6, ghost, 1.5f, true); DrawArc(Vector2.Zero, rg, Ang(_band), Ang(_freshAcc), 6, ghost, 1.5f, true); Tick(-_freshAcc, R - Track / 2, rg + 3, ghost, 1.5f); Tick(_freshAcc, R - Track / 2, rg + 3, ghost, 1.5f); }
        Tick(0, R - Track / 2 - 3, R + Track / 2 + 3, DuelArt.Ink, 2.5f);
        // The translucent fill trails the rising needle and is drawn only during the rise.
        if (_st == St.Up && _v > VMin + 0.01f)
            DrawArc(Vector2.Zero, R, a0, Ang(_v), 40, new Color(DuelArt.Ink, 0.45f), Track - 3, true);
        // Strength fix (once the effort is set).
        if (_st != St.Up) Tick(_effort, R - Track / 2 - 1, R + Track / 2 + 5, DuelArt.Red, 2.5f);
        // Accuracy fix.
        if (_st == St.Done && _acc is double acc) Tick(-acc, R - Track / 2 - 5, R + Track / 2 + 5, _accCol, 2.5f);
        // Needle.
        if (!(_st == St.Done && _acc != null))
        {
            // perp is d rotated 90°. It spreads the arrowhead base 4.5 px to each side of the
            // needle's direction.
            var d = Dir(_v); var perp = new Vector2(-d.Y, d.X);
            DrawLine(d * (R - Track / 2 - 3), d * (R + Track / 2 + 2), DuelArt.Ink, 3f, true);
            _tri[0] = d * (R + Track / 2 + 2); _tri[1] = d * (R + Track / 2 + 11) + perp * 4.5f; _tri[2] = d * (R + Track / 2 + 11) - perp * 4.5f;
            DrawColoredPolygon(_tri, DuelArt.Ink);
        }
        // The effort label sits near the top end of the arc and the accuracy label near the VMin
        // end.
        var fnt = Fonts.MonoSemi;
        Label(_effTxt, Dir(1) * R + new Vector2(10, 16), fnt, DuelArt.Ink, left: true);
        Label(_accTxt, Dir(VMin) * R + new Vector2(-10, 16), fnt, _st == St.Done ? _accCol : DuelArt.Ink, left: false);
    }

    private void Label(string text, Godot.Vector2 at, Godot.Font f, Godot.Color fg, bool left)
    {
        var sz = f.GetStringSize(text, HorizontalAlignment.Left, -1, 10);
        // With left true the text starts at at.X−4; otherwise it ends there. A 15 px framed box is
        // drawn behind it, reaching 11 px above the baseline.
        float x = left ? at.X - 4 : at.X - sz.X - 4;
        var r = new Rect2(x - 4, at.Y - 11, sz.X + 8, 15);
        DrawRect(r, DuelArt.Ink, true); DrawRect(r.Grow(-1.2f), DuelArt.Cream, true);
        DrawString(f, new Vector2(x, at.Y), text, HorizontalAlignment.Left, -1, 10, fg);
    }

    private enum St { Idle, Up, Down, Done }
}
