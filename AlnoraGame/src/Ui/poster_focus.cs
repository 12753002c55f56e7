using Godot;
using System;

namespace Alnora.Game.Ui;

// Shared menu focus helpers: shader materials, easing curves, hover/click
// wiring, and a card whose face, shadow and colour follow its focus.
public static class PosterFocus {
    public const string DuotoneShader = "res://assets/shaders/menu_duotone.gdshader";
    public const string PaperShader = "res://assets/shaders/menu_paper.gdshader";
    public const double Snap = 0.20;
    public const double Hover = 0.00;
    public const double Lift = 0.20;
    public const double Colour = 0.20;
    public const double Ticket = 0.20;

    private static Shader _duo;
    /// <summary>
    /// The shader loads on first use and is then shared by every material made here.
    /// </summary>
    public static Shader Duotone => _duo ??= GD.Load<Shader>(DuotoneShader);
    private static Shader _paper;
    public static Shader Paper => _paper ??= GD.Load<Shader>(PaperShader);

    // Duotone material: ink and paper from the palette; color_mix blends
    // toward the full-colour image.
    public static ShaderMaterial NewDuotone(float colour = 0f)
    {
        var m = new ShaderMaterial { Shader = Duotone };
        m.SetShaderParameter("ink", Palette.Ink);
        m.SetShaderParameter("paper", Palette.Paper);
        m.SetShaderParameter("color_mix", colour);
        return m;
    }
    /// <summary>
    /// This StringName is reused on every colour update instead of passing a string each time.
    /// </summary>
    private static readonly StringName PMix = new("color_mix");
    public static void SetColour(ShaderMaterial m, float v) => m.SetShaderParameter(PMix, v);
    public static ShaderMaterial NewPaper(int mode)
    {
        var m = new ShaderMaterial { Shader = Paper };
        m.SetShaderParameter("mode", mode);
        return m;
    }

    public static float Slow(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // Ease-in-out cubic on t clamped to 0..1; for example, Slow(0.25) = 4 × 0.25³ = 0.0625.
        return t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;   // easeInOutCubic
    }
    public static float Crisp(float t)
    {
        // cubic-bezier(.2,.8,.2,1). Godot's ease() only does exponent styles,
        // so solve x(t)=u then evaluate y.
        return Bezier(Math.Clamp(t, 0f, 1f), 0.2f, 0.8f, 0.2f, 1f);
    }
    public static float Bezier(float x, float x1, float y1, float x2, float y2)
    {
        if (x <= 0) return 0; if (x >= 1) return 1;
        float u = x;
        // Newton's method finds the curve parameter u whose x equals the input, starting from u =
        // x. It stops after 8 steps, when the error drops under 1e-5, or when the slope is nearly
        // flat so the division cannot blow up.
        for (int i = 0; i < 8; i++)
        {
            float a = 1 - u;
            float f = 3 * a * a * u * x1 + 3 * a * u * u * x2 + u * u * u - x;
            if (MathF.Abs(f) < 1e-5f) break;
            float dx = 3 * a * a * x1 + 6 * a * u * (x2 - x1) + 3 * u * u * (1 - x2);
            if (MathF.Abs(dx) < 1e-6f) break;
            // Clamping keeps u on the curve's 0..1 span even if a Newton step overshoots.
            u = Math.Clamp(u - f / dx, 0f, 1f);
        }
        float v = 1 - u;
        return 3 * v * v * u * y1 + 3 * v * u * u * y2 + u * u * u;
    }

    // Wire a card controller to hover and click and hand back nothing — the
    // owner keeps the controller and says what "refocused" means.
    public static void Wire(Control c, Action focus, Action open = null, double hover = Hover)
    {
        // Each entry takes a new token, and exits and clicks bump it. A delayed hover timer only
        // focuses if its token is still current and the pointer is still inside, so a stale timer
        // from an earlier pass does nothing.
        int token = 0; bool inside = false;
        c.MouseEntered += () =>
        {
            inside = true; int t = ++token;
            // A hover delay of zero or less focuses at once, without a timer.
            if (hover <= 0) { if (c.IsVisibleInTree()) focus(); return; }
            c.GetTree().CreateTimer(hover).Timeout += () =>
            { if (t == token && inside && c.IsInsideTree() && c.IsVisibleInTree()) focus(); };
        };
        c.MouseExited += () => { inside = false; token++; };
        c.GuiInput += e =>
        {
            if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left)
            { token++; focus(); open?.Invoke(); c.AcceptEvent(); }
        };
        c.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
    }

    /// <summary>
    /// Sets every descendant Control of <c>n</c> to ignore the mouse.
    /// </summary>
    public static void IgnoreMouse(Node n)
    {
        // This covers descendants only; n's own filter is left as it is.
        foreach (Node c in n.GetChildren())
        {
            if (c is Control x) x.MouseFilter = Control.MouseFilterEnum.Ignore;
            IgnoreMouse(c);
        }
    }
}

/// <summary>
/// A card that answers focus by easing its face colour, its offset hard shadow
/// and a small lift from its resting place, plus the colour mix of an optional
/// duotone material.
/// </summary>
public partial class FocusCard : Control
{
    public bool IsOn { get; private set; }
    public float Focus => _focus;
    public ShaderMaterial Duotone;
    public System.Action<float> Changed;     // fires as it moves

    /// Where the card rests; the lift is measured from here.
    private Vector2 _home;
    private Tween _tw;
    private float _focus, _colour;

    public Color Face = Palette.Card;
    public Color FaceFocus = Palette.Card;
    public Color Border = Palette.Ink;
    public Color Shadow = Palette.Ink;
    public Color ShadowFocus = Palette.Ink;
    public Vector2 ShadowAt = new(5, 5);
    public Vector2 ShadowFocusAt = new(12, 14);
    public Vector2 LiftBy = new(0, -12);
    public float BorderW = 3f;
    public int Radius = 6;
    public double LiftTime = PosterFocus.Lift;
    public double ColourTime = PosterFocus.Colour;
    public System.Func<float, float> Ease = PosterFocus.Crisp;

    public FocusCard() { MouseFilter = MouseFilterEnum.Stop; FocusMode = FocusModeEnum.None; }

    /// Place it on the board and remember where it rests — no animation.
    public void Place(Vector2 pos, Vector2 size)
    {
        _home = pos; Size = size;
        // The current lift is kept, so re-placing a focused card does not drop it to rest.
        Position = _home + LiftBy * _focus;
    }

    /// Turn focus on or off, animated unless asked not to or motion is reduced.
    public void SetOn(bool on, bool animate = true)
    {
        // Asking for the state the card already has, with no tween running, does nothing unless it
        // is a non-animated request, which re-applies the end values at once.
        if (on == IsOn && (_tw == null || !_tw.IsRunning()))
        {
            if (!animate) Snap(on);
            return;
        }
        IsOn = on;
        // The old tween is killed before a new one starts, so two tweens never drive the same
        // values.
        _tw?.Kill(); _tw = null;
        if (!animate || Settings.ReducedMotion) { Snap(on); return; }
        _tw = CreateTween().SetParallel();
        // The tween starts from the current value, and its duration scales with the distance left
        // plus 0.05 s, so it is never zero. For example, with LiftTime 0.2 and focus 0.5 turning
        // on, 0.2 × 0.5 + 0.05 = 0.15 s.
        _tw.TweenMethod(Callable.From<float>(SetFocus), _focus, on ? 1f : 0f,
            LiftTime * Math.Abs((on ? 1 : 0) - _focus) + 0.05);
        if (Duotone != null)
        _tw.TweenMethod(Callable.From<float>(SetColour), _colour, on ? 1f : 0f,
            ColourTime * Math.Abs((on ? 1 : 0) - _colour) + 0.05);
    }

    private void Snap(bool on)
    {
        IsOn = on; SetFocus(on ? 1f : 0f);
        SetColour(on ? 1f : 0f);
    }
    private void SetFocus(float v)
    {
        // The raw tween value is stored, and easing is applied only when the position and drawing
        // are derived from it.
        _focus = v;
        // Lifts the card from its resting place, hands the eased focus to
        // Changed and redraws face and shadow.
        float e = Ease(v);
        Position = _home + LiftBy * e;
        Changed?.Invoke(e);
        QueueRedraw();
    }
    private void SetColour(float v)
    {
        _colour = v;
        if (Duotone != null) PosterFocus.SetColour(Duotone, Ease(v));
    }

    /// <summary>
    /// Killing the tween here stops it from calling SetFocus or SetColour after the card leaves the
    /// tree.
    /// </summary>
    public override void _ExitTree() { _tw?.Kill(); _tw = null; }

    public override void _Draw()
    {
        float e = Ease(_focus);
        var rect = new Rect2(Vector2.Zero, Size);
        // the hard shadow, drawn FIRST — behind the face, offset by a distance
        // that grows with the focus.
        _shadow.BgColor = Shadow.Lerp(ShadowFocus, e);
        _shadow.SetCornerRadiusAll(Radius);
        Vector2 sh = ShadowAt.Lerp(ShadowFocusAt, e);
        // The shadow uses the card's size at an offset, so only the part past the face's edge
        // stays visible.
        DrawStyleBox(_shadow, new Rect2(sh, Size));
        // the card's board, over its own shadow.
        _face.BgColor = Face.Lerp(FaceFocus, e);
        _face.BorderColor = Border;
        _face.SetBorderWidthAll((int)BorderW);
        _face.SetCornerRadiusAll(Radius);
        DrawStyleBox(_face, rect);
    }

    private readonly StyleBoxFlat _face = new(), _shadow = new();
}

/// The ticket: a small focus card with an upper-case label. On focus the
/// ticket fills with ink and the label turns card-coloured.
public partial class InkTicket : FocusCard
{
    private readonly Label _label;
    private readonly Color _textRest;

    public InkTicket(string text, int fontSize = 18, bool red = false)
    {
        Face = red ? Palette.Red : Palette.Card; FaceFocus = Palette.Ink;
        Shadow = Palette.Ink; ShadowFocus = Palette.Red;
        ShadowAt = new Vector2(2, 2); ShadowFocusAt = new Vector2(3, 4); LiftBy = new Vector2(-1, -2);
        BorderW = 2f; Radius = 4; LiftTime = 0.2;
        _textRest = red ? Palette.Card : Palette.Ink;
        // The label is created white and tinted through SelfModulate, so the Changed callback can
        // blend its colour.
        _label = UiKit.Label(text.ToUpperInvariant(), fontSize, Colors.White,
            Fonts.Spaced(Fonts.Display, 1), HorizontalAlignment.Center);
        _label.SelfModulate = _textRest;
        _label.SetAnchorsPreset(LayoutPreset.FullRect);
        _label.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_label);
        var m = Fonts.Display.GetStringSize(_label.Text, HorizontalAlignment.Left, -1, fontSize);
        // The width is the measured text plus 1 px per character (for the letter spacing) plus 36
        // px of padding. The height is fontSize plus 22, so 40 at the default size of 18.
        Size = new Vector2(m.X + _label.Text.Length + 36f, fontSize + 22);
        // This tint follows the same eased value as the lift, so the label and the face change
        // colour together.
        Changed = e => _label.SelfModulate = _textRest.Lerp(Palette.Card, e);
    }

}
