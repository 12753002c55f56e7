/*
 * Stacks two square images of the given size and rotates only the lower disc on a looping tween.
 * The lettering, added after the disc, stays upright. Opacity fades both layers together.
 */
using Godot;

namespace Alnora.Game.Ui;

/// The league ball: its disc spins beneath lettering that stays upright.
public partial class SpinLogo : Control
{
    private readonly TextureRect _disc, _letters;
    private Tween? _tw;
    private readonly float _turn;

    public SpinLogo(float size, float secondsPerTurn = 8f, float opacity = 1f)
    {
        _turn = secondsPerTurn;
        CustomMinimumSize = Size = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Ignore;
        Modulate = new Color(1, 1, 1, opacity);
        _disc = Layer("res://assets/league/ALNORA_Manager_disc.png", size);
        // Rotation turns about the pivot, so centring it keeps the disc spinning in place.
        _disc.PivotOffset = new Vector2(size, size) / 2;
        _letters = Layer("res://assets/league/ALNORA_Manager_letters.png", size);
        AddChild(_disc);
        AddChild(_letters);
    }

    private static TextureRect Layer(string res, float size) => new()
    {
        Texture = Art.Tex(res), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.Scale, Size = new Vector2(size, size),
        MouseFilter = MouseFilterEnum.Ignore,
    };

    public override void _Ready()
    {
        if (Settings.ReducedMotion)
        {
            return;
        }
        // SetLoops() with no count repeats forever. Each loop restarts at 0, which matches the Tau
        // it ended on, so the turn is seamless. With reduced motion on, no tween exists and the
        // disc stays still.
        _tw = CreateTween().SetLoops();
        _tw.TweenProperty(_disc, "rotation", Mathf.Tau, _turn).From(0f);
    }

    public override void _ExitTree()
    {
        _tw?.Kill();
        _tw = null;
    }
}
