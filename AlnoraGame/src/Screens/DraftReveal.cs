/*
 * Plays a full-screen reveal of a drafted player over the draft screen. The constructor builds the
 * card once. Show fills it from the player, the pick and the prior attribute ranges, then runs a
 * single parallel tween that fades in the card, uncovers the portrait, collapses every attribute
 * range to its real value, flips the grade coin and drops the stamp. Close can be reached by a
 * click, the cancel action or the tween's final callback. It stops the animation, hides the
 * overlay and hands control back to the screen through Resume. The stripe layer reads the team
 * colour through TeamColor, so Show sets the colour before asking it to redraw.
 */
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens
{
    /// <summary>El reveal del elegido: sello, franjas en diagonal con el color del equipo,
    /// retrato y la moneda del grado, con las cifras de los atributos achicándose desde el
    /// rango previo hasta el valor real.</summary>
    public partial class DraftReveal : Control
    {
        private readonly DraftScreen _screen;
        private readonly Control _stripes;
        private readonly PanelContainer _card;
        private readonly Portrait _port;
        private readonly Label _tab, _name, _line, _hint;
        private readonly PotCoin _coin = new(84);
        /// <summary>
        /// Keyed as "group title|attribute name", so the same attribute name in two groups gets
        /// separate rows. Filled by Column during construction and read by Show, which throws if a
        /// shown group was never built here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, (Label v, RulerBar bar)> _attr = new();
        private readonly VBoxContainer _hitCol, _pitCol;
        private readonly PanelContainer _stamp;
        /// <summary>
        /// The single running animation, killed before each new Show, in Close and on leaving the
        /// tree, so its delayed callbacks never touch a hidden or freed overlay.
        /// </summary>
        private Tween? _tw;
        private Color _teamColor = Palette.Ink;
        public Color TeamColor => _teamColor;

        public DraftReveal(DraftScreen screen)
        {
            _screen = screen;
            Visible = false;
            Theme = ThemeFactory.Shared;
            SetAnchorsPreset(LayoutPreset.FullRect);
            // Stop lets clicks reach _GuiInput instead of the screen underneath. The children set
            // Ignore so that presses fall through to this control.
            MouseFilter = MouseFilterEnum.Stop;

            AddChild(new ColorRect { Color = new Color(Palette.Ink, 0.86f), MouseFilter = MouseFilterEnum.Ignore }.Full());

            // Added before the centred card so the stripes draw beneath it.
            _stripes = new StripeLayer(this).Full();
            AddChild(_stripes);
            var pad = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore }.Full();
            AddChild(pad);

            _card = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            _card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 5, 6, 0, 0, 10));
            pad.AddChild(_card);
            var per = UiKit.HBox();
            _card.AddChild(per);

            var note = new PanelContainer { CustomMinimumSize = new Vector2(380, 360), ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
            note.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Paper));
            _port = new Portrait(screen.Career.UserTeam, 0, false, 348f);
            note.AddChild(UiKit.VBox(0, UiKit.Spacer(false), _port));
            per.AddChild(note);
            per.AddChild(new ColorRect { Color = Palette.Ink, CustomMinimumSize = new Vector2(4, 0), MouseFilter = MouseFilterEnum.Ignore });

            var col = UiKit.VBox(8);
            var copy = new MarginContainer { CustomMinimumSize = new Vector2(640, 0), MouseFilter = MouseFilterEnum.Ignore };
            foreach (var (sid, v) in new[] { ("left", 22), ("right", 22), ("top", 20), ("bottom", 18) }) copy.AddThemeConstantOverride("margin_" + sid, v);
            copy.AddChild(col);
            per.AddChild(copy);

            _tab  = UiKit.Label("", 15, Palette.Card, Fonts.Spaced(Fonts.DisplayBold, 2));
            var chip = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            chip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 2, 10, 1));
            chip.AddChild(_tab);
            col.AddChild(chip);

            _name = UiKit.Label("", 44, Palette.Ink, Fonts.Display);
            _name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            col.AddChild(UiKit.HBox(14, UiKit.Expand(_name, keepMin: false), _coin));
            _line = UiKit.Label("", 13, Palette.Red, Fonts.Mono);
            col.AddChild(_line);

            var cols = UiKit.HBox(18);
            _hitCol = Column(DraftAttrs.Hitter);
            _pitCol = Column(DraftAttrs.Pitcher);
            cols.AddChild(UiKit.Expand(UiKit.VBox(0, _hitCol, _pitCol), keepMin: false));
            cols.AddChild(UiKit.Expand(Column(DraftAttrs.Mental), keepMin: false));
            col.AddChild(cols);

            var stamp = UiKit.Label("ELEGIDO", 30, Palette.Red, Fonts.Spaced(Fonts.Display, 3));
            _stamp = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            _stamp.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Red, 4, 4, 12, 0));
            _stamp.AddChild(stamp);
            _hint = UiKit.Mono("Clic para seguir");
            col.AddChild(UiKit.HBox(14, _stamp, _hint));
        }

        /// <summary>
        /// Builds one column: a header and rule per group, then a name, value and bar row per
        /// attribute. Each row is registered in _attr for Show to fill later.
        /// </summary>
        private VBoxContainer Column(DraftAttrs.Group[] groups)
        {
            var col = UiKit.VBox(2);
            foreach (var group in groups)
            {
                col.AddChild(UiKit.Label(group.Title.ToUpperInvariant(), 12, Palette.Red, Fonts.Spaced(Fonts.Display, 2)));
                col.AddChild(UiKit.Rule(2));
                foreach (var attr in group.Rows)
                {
                    var label = UiKit.Label(attr.Name, 13, Palette.Ink, Fonts.DisplayBold);
                    label.CustomMinimumSize = new Vector2(128, 0);
                    var val = UiKit.Label("", 16, Palette.Ink, Fonts.Display, HorizontalAlignment.Right);
                    val.CustomMinimumSize = new Vector2(42, 0);
                    var bar = UiKit.Expand(new RulerBar(120, 10));
                    col.AddChild(UiKit.HBox(8, label, val, bar));
                    _attr[group.Title + "|" + attr.Name] = (val, bar);
                }
                col.AddChild(UiKit.Spacer(false, false, 4));   // aire entre categorias
            }
            return col;
        }

        /// <summary>before es el rango (desde, hasta) de cada atributo antes de revelarse;
        /// gradeBefore el grado que muestra la moneda hasta que se da vuelta.</summary>
        public void Show(Player p, DraftPick pick, System.Collections.Generic.Dictionary<string, (int before, int after)> before, string gradeBefore)
        {
            var c = _screen.Career;
            var t = c.UserTeam;
            _teamColor = Art.Bleed(t);
            _stripes.QueueRedraw();
            _port.Apply(t, p.Id);
            _port.StreetClothes(p.Id);            // al drafteo va de civil
            _port.SetSeam(_teamColor.Lightened(0.35f));
            _tab.Text = $"R{pick.Round} · PICK {pick.Number}";
            _name.Text = p.FullName.ToUpperInvariant();
            _line.Text = $"{DraftAttrs.Role(p).ToUpperInvariant()} · {p.Age(c.State.Year)} AÑOS · DE {p.BirthPlace.ToUpperInvariant()}";
            _coin.Set(gradeBefore);
            // Only the hitter or the pitcher block is shown; the mental column stays visible for
            // both.
            _hitCol.Visible = !p.IsPitcher; _pitCol.Visible = p.IsPitcher;

            // Arranca con el rango previo: el sello y los números llegan después.
            var toRoll = new System.Collections.Generic.List<(Label v, RulerBar bar, int after)>();
            foreach (var group in (p.IsPitcher ? DraftAttrs.Pitcher : DraftAttrs.Hitter).Concat(DraftAttrs.Mental))
                foreach (var attr in group.Rows)
                {
                    var after = RatingMath.Display(attr.Get(p));
                    // The prior range is looked up by attribute name alone. With no entry, from
                    // and to both equal the real value, so that row starts already collapsed.
                    var (from, to) = before.TryGetValue(attr.Name, out var b) ? b : (after, after);
                    var (v, bar)   = _attr[group.Title + "|" + attr.Name];
                    v.Text = DraftAttrs.Text(from, to);
                    // Colour comes from the integer midpoint of the range, for example 45–50 gives
                    // Tone(47).
                    v.AddThemeColorOverride("font_color", RulerBar.Tone((from + to) / 2));
                    bar.Set(from, to, after);
                    toRoll.Add((v, bar, after));
                }

            // The overlay is reused between picks, so the stamp and card are reset to transparent,
            // tilted and shrunk each time. Centring the pivots makes rotation and scale act around
            // their middles.
            _stamp.Modulate = new Color(1, 1, 1, 0);
            _stamp.PivotOffset = _stamp.Size / 2; _stamp.RotationDegrees = -7f;
            _card.Modulate = new Color(1, 1, 1, 0);
            _card.PivotOffset = _card.Size / 2; _card.Scale = new Vector2(0.94f, 0.94f);
            Visible = true;

            _tw?.Kill();
            // SetParallel starts every tweener together, so each SetDelay is an absolute offset
            // from Show. The timeline runs as follows: card by 0.45s, portrait 0.5–1.5s, bars
            // 1.65–2.10s, numbers at 1.88s, coin flip 2.25–2.55s, stamp from 2.90s, and auto-close
            // at 5.2s.
            _tw = CreateTween().SetParallel();
            _tw.TweenProperty(_card, "modulate:a", 1f, 0.30f);
            _tw.TweenProperty(_card, "scale", Vector2.One, 0.45f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            _tw.TweenMethod(Callable.From<float>(x => _port.Reveal = x), 0f, 1f, 1.0f).SetDelay(0.5f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);

            // Todas las cifras se achican a la vez y después muestran el valor real.
            foreach (var (v, bar, after) in toRoll)
            {
                // Mathf.Max means the tween only ever raises the bar's Collapse value and never
                // pulls it back down.
                _tw.TweenMethod(Callable.From<float>(x => bar.Collapse = Mathf.Max(bar.Collapse, x)), 0f, 1f, 0.45f).SetDelay(1.65f);
                // The text switches to the real value at 1.88s, partway through the 1.65–2.10s
                // collapse. Each lambda captures its own row's label and value.
                _tw.TweenCallback(Callable.From(() => { v.Text = after.ToString(); v.AddThemeColorOverride("font_color", RulerBar.Tone(after)); })).SetDelay(1.88f);
            }

            // La moneda gira y se da vuelta al grado potencial; después cae el sello.
            _tw.TweenProperty(_coin, "scale:x", 0f, 0.15f).SetDelay(2.25f);
            // The coin is squashed to zero width from 2.25s to 2.40s. The grade is swapped while
            // it is flat, and it widens again by 2.55s, which reads as a flip.
            _tw.TweenCallback(Callable.From(() => _coin.Set(p.PotentialGrade))).SetDelay(2.40f);
            _tw.TweenProperty(_coin, "scale:x", 1f, 0.15f).SetDelay(2.40f);
            _tw.TweenProperty(_stamp, "modulate:a", 1f, 0.12f).SetDelay(2.90f);
            // The stamp shrinks from 2.2× to full size with overshoot and keeps the −7° tilt set
            // earlier.
            _tw.TweenProperty(_stamp, "scale", Vector2.One, 0.40f).From(new Vector2(2.2f, 2.2f)).SetDelay(2.90f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            // Closes on its own unless the user clicks or cancels first.
            _tw.TweenCallback(Callable.From(Close)).SetDelay(5.2f);
        }

        public void Close()
        {
            // Guards against a second Resume when a click arrives after the overlay is already
            // hidden.
            if (!Visible) return;
            _tw?.Kill();
            // A killed tween may stop mid-reveal, so the portrait is forced fully uncovered.
            _port.Reveal = 1f;
            Visible = false;
            _screen.Resume();
        }

        /// <summary>
        /// Any mouse press on the overlay closes it. AcceptEvent keeps the press from reaching
        /// other controls.
        /// </summary>
        public override void _GuiInput(InputEvent e) { if (e is InputEventMouseButton { Pressed: true }) { Close(); AcceptEvent(); } }
        /// <summary>
        /// Cancel is caught as unhandled input and only acts while the overlay is shown.
        /// </summary>
        public override void _UnhandledInput(InputEvent e) { if (Visible && e.IsActionPressed("ui_cancel")) { Close(); GetViewport().SetInputAsHandled(); } }
        public override void _ExitTree() => _tw?.Kill();

        private partial class StripeLayer : Control
        {
            private readonly DraftReveal _owner;
            public StripeLayer(DraftReveal owner) { _owner = owner; MouseFilter = MouseFilterEnum.Ignore; }
            public override void _Draw()
            {
                var s = Size; var band = new Color(_owner.TeamColor, 0.16f);
                // Each stroke runs from the bottom edge at x to the top edge at x + 0.47·height,
                // every 92 px. Starting at −height lets the leftmost strokes still cover the
                // top-left corner, for example at 1080 px height the first runs from (−1080, 1080)
                // to (−572.4, 0).
                for (var x = -s.Y; x < s.X; x += 92f) DrawLine(new Vector2(x, s.Y), new Vector2(x + s.Y * 0.47f, 0), band, 46, false);
            }
        }
    }
}
