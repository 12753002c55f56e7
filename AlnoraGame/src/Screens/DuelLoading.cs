using System;
using Godot;
using Alnora.Game.Duel;
using Alnora.Game.Ui;
using QualeNix.Models;
using static Alnora.Game.Ui.Fonts;

namespace Alnora.Game.Screens;

/// <summary>
/// Pantalla de carga del duelo: fondo azul con rayas diagonales, el logo de la liga, el
/// cruce de equipos, el estadio y la hora. Debajo gira la pelota y la barra de progreso
/// avanza con la carga del estadio; al estar listo, la pantalla se desvanece.
/// </summary>
public partial class DuelLoading : Control
{
    private static readonly Color Navy  = Color.FromHtml("#141A31");
    private static readonly Color GoldL = Color.FromHtml("#E2B54A");

    readonly Ballpark _park;
    readonly PlateView _plate;
    double _readyFor;
    readonly Face _face;
    bool _leaving;
    Tween _tw;

    public DuelLoading(Ballpark park, string kind, Team away, Team home, string stadium, Hour hour, PlateView plate = null)
    {
        _park = park; _plate = plate;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsPreset(LayoutPreset.FullRect);

        _face = new Face(this) { MouseFilter = MouseFilterEnum.Ignore };
        _face.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_face);

        var logo = Art.Picture(Art.LeagueLogo, 96f);
        logo.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        var col = UiKit.VBox(8,
            new Control[] {
                logo,
                UiKit.Label(kind.ToUpperInvariant(), 14, GoldL, Spaced(DisplayBold, 2)),
                UiKit.Label((away.Province + " vs " + home.Province).ToUpperInvariant(), 44, Palette.Card, Display),
                UiKit.Label(("Estadio " + stadium + " · " + (hour == Hour.Noche ? "de noche" : hour == Hour.Tarde ? "en la tarde" : "de día")).ToUpperInvariant(), 14, new Color(Palette.Card, 0.75f), Spaced(Mono, 1), HorizontalAlignment.Center),
            });
        col.Alignment = BoxContainer.AlignmentMode.Center;
        col.SetAnchorsPreset(LayoutPreset.Center);
        col.GrowHorizontal = GrowDirection.Both;
        col.GrowVertical = GrowDirection.Both;
        col.Position -= new Vector2(0, 50);
        AddChild(col);
    }

    public override void _Process(double delta)
    {
        // Redraw every frame, even while fading, so the ball keeps spinning and the bar follows
        // LoadProgress.
        _face.QueueRedraw();
        if (_leaving || !_park.IsParkReady) return;
        _readyFor += delta;
        // Once the park is ready, an unready plate holds the fade for at most 2 s of accumulated
        // time; with no plate the fade starts on the first ready frame.
        if (_plate != null && !_plate.IsWarm && _readyFor < 2) return;   // espera hasta 2 s a que la placa esté lista
        // Set before the tween starts so later frames return early and never build a second fade.
        _leaving = true;
        // Stop swallowing input while fading, so the screen underneath responds before this node
        // is freed.
        MouseFilter = MouseFilterEnum.Ignore;
        _tw?.Kill();
        _tw = CreateTween();
        // Total exit is 0.6 s: a 0.25 s pause, then 0.35 s fading alpha to zero, then the node
        // frees itself.
        _tw.TweenInterval(0.25);
        _tw.TweenProperty(this, "modulate:a", 0.0, 0.35);
        _tw.TweenCallback(Callable.From(() => { SetProcess(false); QueueFree(); }));
    }

    /// <summary>
    /// Killing the tween on exit stops the callback from running on a node already leaving the
    /// tree.
    /// </summary>
    public override void _ExitTree() { _tw?.Kill(); _tw = null; }

    sealed partial class Face : Control
    {
        readonly DuelLoading _owner;
        public Face(DuelLoading owner) { _owner = owner; }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Navy);

            var stripe = new Color(1f, 1f, 1f, 0.05f);
            // Starting at -Size.Y makes the 45° stripes cover the bottom-left corner too.
            for (float x = -Size.Y; x < Size.X; x += 19.8f)
                DrawLine(new Vector2(x, Size.Y), new Vector2(x + Size.Y, 0), stripe, 2f);

            // La pelota gira sobre la lona.
            var home = Size / 2 + new Vector2(0, 120);
            // One full turn every 2.4 s of DuelArt.Now.
            DuelArt.DrawBall(this, home, 18f, DuelArt.Now * Mathf.Tau / 2.4f, 1f, true);
            // Debajo, la barra de progreso de la carga.
            var bar = new Rect2(home.X - 180, home.Y + 40, 360, 6);
            DrawRect(bar, new Color(Palette.Card, 0.15f));
            // Progress is clamped to 0–1, so the red fill never spills past the 360 px track.
            DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * Mathf.Clamp(_owner._park.LoadProgress, 0, 1), bar.Size.Y)), Palette.Red);
        }
    }
}
