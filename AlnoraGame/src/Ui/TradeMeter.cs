using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// The pulse's "calm; hot" gauge: a half-dial with color in bands
/// (calm, warm, hot) and a needle at the measure. A half dial stays
/// legible from far away (a hue scale does not). Animates by easing
/// OUT toward the new value.
/// </summary>
public partial class TradeMeter : Control {
    private const float Scale = 1.4f;
    /// <summary>
    /// Band boundaries are fractions of the 0-1 dial, already divided by Scale.
    /// </summary>
    private const float WarmAt = 0.5714286f;
    private const float HotAt = 0.71428573f;

    public static readonly Color Cold = Color.FromHtml("#3F6A9E");
    public static readonly Color Warm = Color.FromHtml("#C9922A");
    public static readonly Color Hot = Palette.Red;

    private Tween? _tw;
    /// <summary>
    /// Normalised needle position, 0 at the left end of the dial and 1 at the right.
    /// </summary>
    private float _f;

    public float F {
        get => _f;
        // Every write redraws, so the tween animates the needle through this setter.
        set {
            _f = value;
            QueueRedraw();
        }
    }

    // The needle's triangle, reused on every draw and drawn via one
    // DrawColoredPolygon call.
    private readonly Vector2[] _needle = new Vector2[3];

    public TradeMeter(float width = 200f, float height = 112f) {
        CustomMinimumSize = new Vector2(width, height);
        // Ignores the mouse, so the gauge never blocks input to controls beneath it.
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Set(double? ratio, bool animate = true) {
        // Ratio is divided by Scale and clamped: 0.7 gives 0.5; 1.4 and above give 1; null parks
        // the needle at 0.
        var backs = ratio is null ? 0f : Mathf.Clamp((float)ratio.Value / Scale, 0f, 1f);
        // Any running tween is stopped first so two animations never fight over F.
        _tw?.Kill();
        // Outside the tree CreateTween cannot run, so the value is set directly.
        if (!animate || !IsInsideTree()) {
            F = backs;
            return;
        }

        _tw = CreateTween();
        _tw.TweenProperty(this, "F", backs, 0.6)
            .SetTrans(Tween.TransitionType.Back)
            .SetEase(Tween.EaseType.Out); // 600ms OUT
    }

    /// <summary>
    /// Stops the tween when leaving the tree so it does not keep driving a detached control.
    /// </summary>
    public override void _ExitTree() => _tw?.Kill();

    public override void _Draw() {
        // Pivot sits 10px above the bottom edge; radius takes the tighter of half-width and height
        // so the arc fits.
        var c = new Vector2(Size.X / 2, Size.Y - 10);
        var r = Mathf.Min(Size.X / 2 - 14, Size.Y - 22);

        // PI -> 2*PI, drawn in three band arcs (cold/warm/hot) + an
        // ink edge line.
        DrawArc(c, r, Mathf.Pi, Mathf.Pi * (1f + WarmAt), 24, Cold, 14f, antialiased: true);
        DrawArc(
            c,
            r,
            Mathf.Pi * (1f + WarmAt),
            Mathf.Pi * (1f + HotAt),
            12,
            Warm,
            14f,
            antialiased: true);
        DrawArc(
            c,
            r,
            Mathf.Pi * (1f + HotAt),
            Mathf.Pi * 2f,
            18,
            Hot,
            14f,
            antialiased: true);
        // The ink rim sits 11px outside the band radius, just beyond the 14px-wide band stroke.
        DrawArc(c, r + 11f, Mathf.Pi, Mathf.Pi * 2f, 48, Palette.Ink, 2f, antialiased: true);

        // Clamping to 1.08 lets the Back overshoot show slightly past the hot end without swinging
        // the needle off the dial.
        var a = Mathf.Pi * (1f + Mathf.Clamp(_f, 0f, 1.08f));
        var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        // 5px half-width for the needle base, perpendicular to its direction.
        var perp = new Vector2(-dir.Y, dir.X) * 5f;
        _needle[0] = c + dir * (r - 2);
        _needle[1] = c + perp;
        _needle[2] = c - perp;
        DrawColoredPolygon(_needle, Palette.Ink);
        DrawCircle(c, 9, Palette.Ink);
        DrawCircle(c, 4, Palette.Gold);
    }
}
