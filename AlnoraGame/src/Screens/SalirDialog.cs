/*
 * Builds a full-screen quit confirmation: the constructor lays out a fixed-width card once, with a
 * navy header painted by DialogFace, an optional saved-game row and two tickets for staying or
 * quitting. Open shows the dialog, fading it in while the card slides up into the centre. Stay
 * closes it, fades it out and calls the stay callback. Quitting only calls the quit callback, so
 * IsOpen stays true and closing is left to that callback. Keys arrive only through Key, which the
 * owner forwards, and _sel records which ticket is lit for hover, arrows and Enter alike.
 */
using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Confirmación de salida (Esc). Diálogo de afiche: cabeza navy de
/// la Serie con el logo girando tras las siglas y, si hay una partida
/// abierta, el resumen que quedará guardado; dos opciones, quedarse y
/// salir.</summary>
public partial class SalirDialog : Control
{
    public bool IsOpen { get; private set; }

    private readonly InkTicket _stay, _quit;
    private readonly Control _card = new() { MouseFilter = MouseFilterEnum.Stop };
    private readonly Action _onQuit, _onStay;
    private Tween? _tw;
    /// <summary>
    /// 0 is the stay ticket and 1 the quit ticket; Open resets this to 1, so Enter quits by
    /// default.
    /// </summary>
    private int _sel = 1;

    public SalirDialog(SaveSummary save, Action onQuit, Action onStay)
    {
        _onQuit = onQuit;
        _onStay = onStay;
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        ZIndex = 20;

        float W = 600f;
        float head = 150f;                                /// Bajo las siglas: logo girando sobre borde que cede.
        float row = save != null ? 120f : 0f;             /// El resumen de la partida guardada, cuando hay.
        float hint = 84f;
        // The extra 3 px hold the ink rule DialogFace draws under the save row: with a save the
        // card is 150+120+3+84 = 357 px tall, without one 150+0+0+84 = 234.
        _card.Size = new Vector2(W, head + row + (row > 0 ? 3 : 0) + hint);
        AddChild(_card);

        var face = new DialogFace(head, row) { Size = _card.Size };
        _card.AddChild(face);

        /// Resto de cabeza bajo las siglas: logo girando, apagado,
        /// recortado por la cabeza del afiche.
        var logoHead = new Control { ClipContents = true, Size = new Vector2(W, head - 6), MouseFilter = MouseFilterEnum.Ignore };
        // The logo overhangs the top and right edges and is clipped by logoHead, whose height of
        // head-6 stops it above the red stripe.
        var logo = new SpinLogo(300, 12, 0.16f) { Position = new Vector2(W - 300 + 70, -100) };
        logoHead.AddChild(logo);
        _card.AddChild(logoHead);

        /// Siglas pegadas al borde izquierdo, pisando la acera roja.
        var ask = UiKit.Label("¿SALIR DE\nALNORA MANAGER?", 52, Palette.OnInk, Fonts.Display);
        ask.AddThemeConstantOverride("line_spacing", -12);
        ask.Position = new Vector2(26, 16);
        _card.AddChild(ask);

        /// El resumen de la partida, franjado con las siglas de su equipo.
        if (save != null)
        {
            // The strip starts inside the 3 px border and is 200 wide, so it ends at x=203, where
            // DialogFace draws the vertical divider.
            var bleed = new TeamBleed(save.Abbr, 190) { Position = new Vector2(3, head), Size = new Vector2(200, row) };
            _card.AddChild(bleed);
            var info = UiKit.VBox(4,
                UiKit.Label(save.Name.ToUpperInvariant(), 34, Palette.Ink, Fonts.Display),
                UiKit.Label(SaveIndex.PhaseLine(save).ToUpperInvariant() + " · " + SaveIndex.Record(save) + " · GUARDADA",
                    13, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1)));
            info.Alignment = BoxContainer.AlignmentMode.Center;
            info.Position = new Vector2(226, head);
            info.Size = new Vector2(W - 240, row);
            ((Label)info.GetChild(0)).TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            ((Label)info.GetChild(0)).ClipText = true;
            _card.AddChild(info);
        }

        /// Volver queda a la izquierda, salir a la derecha.
        _stay = new InkTicket("Quedarme · Esc", 24);
        _quit = new InkTicket("Salir · Enter", 24, red: true);
        float ay = _card.Size.Y - hint + 20;
        // Quit is right-aligned with a 26 px margin, and stay sits 14 px to its left; both share
        // the row 20 px below the hint band's top.
        _quit.Place(new Vector2(W - 26 - _quit.Size.X, ay), _quit.Size);
        _stay.Place(new Vector2(W - 26 - _quit.Size.X - 14 - _stay.Size.X, ay), _stay.Size);
        _card.AddChild(_stay);
        _card.AddChild(_quit);

        PosterFocus.Wire(_stay, () => Select(0), Stay);
        PosterFocus.Wire(_quit, () => Select(1), () => _onQuit());

        // Floor keeps the card on whole pixels; Open recomputes the same resting point for its
        // slide.
        Resized += () => _card.Position = ((Size - _card.Size) / 2).Floor();
        GuiInput += e =>
        {
            // The card stops the mouse, so only clicks on the dimmed backdrop get here and count
            // as staying.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left && IsOpen) Stay();
        };
    }

    public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), new Color(MenuParts.Navy, .55f), true);

    public void Open()
    {
        if (IsOpen) return;
        IsOpen = true;
        Visible = true;
        Select(1, animate: false);
        _tw?.Kill();
        // With reduced motion the dialog appears at once, with the card wherever Resized last put
        // it.
        if (Settings.ReducedMotion) { Modulate = Colors.White; return; }
        Modulate = new Color(1, 1, 1, 0);
        var rest = ((base.Size - _card.Size) / 2).Floor();
        // The card starts 30 px below its resting point and rises while the alpha tween runs in
        // parallel.
        _card.Position = rest + new Vector2(0, 30);
        _tw = CreateTween().SetParallel();
        _tw.TweenProperty(this, "modulate:a", 1.0f, .24).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tw.TweenProperty(_card, "position", rest, .32).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    private void Stay()
    {
        if (!IsOpen) return;
        IsOpen = false;
        _tw?.Kill();
        // The stay callback fires immediately in both branches; only hiding waits for the 0.18 s
        // fade, during which IsOpen is already false, so clicks and keys no longer trigger Stay.
        if (Settings.ReducedMotion) { Visible = false; _onStay(); return; }
        _tw = CreateTween();
        _tw.TweenProperty(this, "modulate:a", 0.0f, .18);
        _tw.TweenCallback(Callable.From(() => Visible = false));
        _onStay();
    }

    private void Select(int i, bool animate = true)
    {
        _sel = i;
        _stay.SetOn(i == 0, animate);
        _quit.SetOn(i == 1, animate);
    }

    public bool Key(InputEventKey k)
    {
        // Auto-repeat of Escape or Enter is swallowed so a held key cannot close or quit twice;
        // every path returns true, so the dialog consumes all forwarded keys.
        if (k.Echo && k.Keycode is Godot.Key.Escape or Godot.Key.Enter or Godot.Key.KpEnter) return true;
        switch (k.Keycode)
        {
            case Godot.Key.Left: case Godot.Key.Right: case Godot.Key.Tab:
                // With only two options, 1 - _sel flips between 0 and 1.
                Select(1 - _sel); break;
            case Godot.Key.Enter: case Godot.Key.KpEnter: case Godot.Key.Space:
                if (_sel == 1) _onQuit(); else Stay(); break;
            case Godot.Key.Escape:
                Stay(); break;
        }
        return true;
    }

    /// <summary>
    /// Killing the tween here stops it touching the node after it leaves the tree.
    /// </summary>
    public override void _ExitTree() { _tw?.Kill(); _tw = null; }

    /// <summary>Cabeza navy del afiche y sombra dura.</summary>
    private sealed partial class DialogFace : Control
    {
        private readonly float _head, _row;
        private readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 8, 6, 0);
        private readonly StyleBoxFlat _shadow = ThemeFactory.Box(new Color(.03f, .04f, .09f, .9f), null, 0, 6, 8, 6, 0);
        private readonly StyleBoxFlat _navy = ThemeFactory.Box(MenuParts.Navy, null, 0, 0, 8, 6, 0);

        public DialogFace(float head, float row)
        {
            _head = head;
            _row = row;
            MouseFilter = MouseFilterEnum.Ignore;
            _navy.CornerRadiusTopLeft = _navy.CornerRadiusTopRight = 5;
        }

        public override void _Draw()
        {
            // A hard shadow: the same size as the card, offset 10 px down and right, drawn first
            // so the card covers it.
            DrawStyleBox(_shadow, new Rect2(new Vector2(10, 10), Size));
            DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));
            // For head=150 the navy band spans y 3 to 144, and the red stripe below fills 144 to
            // 150.
            DrawStyleBox(_navy, new Rect2(3, 3, Size.X - 6, _head - 9));
            DrawRect(new Rect2(3, _head - 6, Size.X - 6, 6), Palette.Red, true);
            if (_row > 0)
            {
                // With row=120 this rule sits at y 270 to 273, inside the 3 px the card height
                // reserves.
                DrawRect(new Rect2(3, _head + _row, Size.X - 6, 3), Palette.Ink, true);
                DrawRect(new Rect2(203, _head, 3, _row), Palette.Ink, true);
            }
        }
    }
}
