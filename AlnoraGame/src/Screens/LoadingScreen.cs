using Godot;
using Alnora.Game.Audio;
using Alnora.Game.Duel.Plate3D;
using Alnora.Game.Render;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Startup loading screen: navy face with a spinning ALNORA logo and progress bar, shown while the
/// splash-era caches warm.
///
/// The sprite batch is collected in slices alongside the animation, the glyph sweep runs beside it, and the
/// menu-shader family compiles once here (`ShaderWarmup`). We only advance when the collection has nothing
/// left to do and the glyphs, shaders and sounds are ready; the progress bar shows the real collection
/// progress, never a faked climb.
/// </summary>
public partial class LoadingScreen : Control
{
    const double SliceMs = 24;
    private static readonly Color Navy = Color.FromHtml("#141A31");
    private static readonly Color Gold = Color.FromHtml("#E2B54A");
    private readonly System.Action _done;
    /// <summary>Sprite handles the collection starts with — the progress bar's denominator.</summary>
    private readonly int _total;
    private readonly NewCareerScreen.GlyphWarm _glyphs;
    private readonly ShaderWarmup _shaders = new();
    private readonly Face _face = new();
    private readonly LogoSpin _logo = new();
    private bool _finished;
    private bool _started;

    public LoadingScreen(System.Action done)
    {
        _done = done;
        // The 3D board's disc mesh + border materials warm on THIS screen's beat. No-op without
        // the 3D picture, so the loading wall stays untouched.
        if (ShaderWarmup.With3D) Plate3DAssets.Request();
        // Floored at 1 so the progress division never divides by zero when nothing is pending;
        // with nothing pending the bar starts full.
        _total = System.Math.Max(1, Art.PendingCount);
        MouseFilter = MouseFilterEnum.Stop;
        _glyphs = NewCareerScreen.GlyphWarmer();
        _glyphs.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_glyphs);
        AddChild(_shaders);

        _face.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_face);
        var loading = UiKit.Label("CARGANDO LAS 16 PROVINCIAS", 14, Gold, Fonts.Spaced(Fonts.DisplayBold, 2), HorizontalAlignment.Center);
        var stack = UiKit.VBox(14, _logo, loading);
        stack.Alignment = BoxContainer.AlignmentMode.Center;
        _logo.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        stack.SetAnchorsPreset(LayoutPreset.Center, keepOffsets: false);
        stack.GrowHorizontal = GrowDirection.Both; stack.GrowVertical = GrowDirection.Both;
        stack.Position -= new Vector2(0, 40); // reads optically centred above the bar
        _face.AddChild(stack);
    }

    /// <summary>Leaving mid-load (never in the shipping flow) must still hand the warmed textures to Art's
    /// own release accounting; the loaded result wasn't promoted, so one ref each.</summary>
    public override void _ExitTree() { if (!_finished) Art.Release("res://assets/illustrations/teams/"); }

    public override void _Process(double delta)
    {
        if (_finished) return;
        if (!_started)
        {
            // Pending loads are started on the first frame rather than in the constructor, once
            // the screen is in the tree.
            _started = true;
            Art.StartPending();
        }
        // Each frame collects for at most SliceMs (24 ms) so the logo keeps spinning; the count
        // limit is effectively unbounded, leaving time as the only cap.
        bool more = Art.CollectStarted(SliceMs, int.MaxValue);
        // Example: 40 handles at start and 10 still pending gives 1 - 10/40 = 0.75 of the bar.
        _face.Progress = 1f - (float)Art.PendingCount / _total;
        _face.QueueRedraw();
        // All four conditions must hold together; any one still busy keeps the screen up for
        // another frame.
        if (more || !_glyphs.Done || !_shaders.Done || !Sfx.Loaded) return;
        // Set before Settle so later frames return early and the hand-off is scheduled only once,
        // and so _ExitTree skips the release.
        _finished = true;
        _face.Progress = 1f;
        _face.QueueRedraw();
        _logo.Settle(_done);
    }

    private sealed partial class LogoSpin : Control
    {
        const float Turn = 3.2f;               // seconds per full revolution
        float _angle;
        public float Angle
        {
            get => _angle;
            set { _angle = value; QueueRedraw(); }
        }
        private readonly Texture2D _disc = Art.Tex("res://assets/league/PelviVik_disc.png");
        private readonly Texture2D _letters = Art.Tex("res://assets/league/PelviVik_letters.png");
        private bool _spinning = true;
        private Tween _tw;

        public LogoSpin()
        {
            CustomMinimumSize = new Vector2(340, 340);
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Process(double delta)
        {
            if (_spinning) Angle = _angle + (float)delta * Mathf.Tau / Turn;
        }

        /// <summary>Settle onto a whole revolution so the unmasked disc lands upright, then hand off.</summary>
        public void Settle(System.Action then)
        {
            _spinning = false;
            // Stops this node's _Process so the tween alone drives Angle from here on.
            SetProcess(false);
            // Rounds up to the next whole turn. Example: at 7.0 rad the next multiple of Tau is
            // 12.566, so 5.57 rad remain.
            float landing = Mathf.Ceil(_angle / Mathf.Tau) * Mathf.Tau;
            // With under 2 rad left the landing moves one more turn out, so the 0.55 s ease always
            // sweeps a visible arc.
            if (landing - _angle < 2f) landing += Mathf.Tau; // a brisk arrival still reads as a finish
            _tw?.Kill();
            _tw = CreateTween();
            // Tweens the Angle property, whose setter queues a redraw on every step.
            _tw.TweenProperty(this, "Angle", landing, 0.55).SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.Out);
            _tw.TweenInterval(0.1);
            // The callback runs only after the eased landing and the 0.1 s pause, so the hand-off
            // happens with the disc upright.
            _tw.TweenCallback(Callable.From(then));
        }

        public override void _ExitTree() => _tw?.Kill();

        public override void _Draw()
        {
            float r = Size.X / 2;
            var center = Size / 2;
            if (_disc != null)
            {
                // Only the disc is rotated about the centre; the transform is reset afterwards so
                // the letters are drawn upright over it.
                DrawSetTransform(center, _angle, Vector2.One);
                DrawTextureRect(_disc, new Rect2(-r, -r, r * 2, r * 2), false);
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
            if (_letters != null) DrawTextureRect(_letters, new Rect2(Vector2.Zero, Size), false);
        }
    }

    /// <summary>The whole screen, drawn: navy field + diagonal stripes + a progress track.</summary>
    private sealed partial class Face : Control
    {
        public float Progress;
        public Face() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Navy);
            var stripe = new Color(1, 1, 1, 0.05f);
            // Starting at -Size.Y makes the 45-degree stripes cover the left edge as well.
            for (float x = -Size.Y; x < Size.X; x += 19.8f)
                DrawLine(new Vector2(x, Size.Y), new Vector2(x + Size.Y, 0), stripe, 2f);
            var center = Size / 2 + new Vector2(0, 170);
            var track = new Rect2(center.X - 180, center.Y, 360, 6);
            DrawRect(track, new Color(Palette.Card, 0.15f));
            // Progress is clamped so the fill never overruns or inverts the 360 px track.
            DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * Mathf.Clamp(Progress, 0, 1), track.Size.Y)), Palette.Red);
        }
    }
}
