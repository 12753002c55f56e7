/*
 * Builds one save-slot card for the load screen: a team band, a phase tab poking above the top
 * edge, a record box, name, phase and last-played lines, and a delete ticket that starts
 * invisible. The Changed callback ties the focus amount to the ticket's opacity and to the side
 * tab's slide-in. The constructor runs it once with 0 so the card starts unfocused. Glide and
 * Vanish share one tween field, and each kills the running tween before starting its own.
 */
using System;
using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class LoadGameScreen
{
    // Una tarjeta: cabecera del propietario con la temporada, HUD de estado
    // y un ticket de borrar que entra al enfocar.
    private sealed partial class SaveCard : FocusCard
    {
        /// <summary>
        /// The screen finds a card by this summary when deleting.
        /// </summary>
        public readonly SaveSummary Save;
        private readonly Label _name;
        private readonly PanelContainer _stab;
        private readonly InkTicket _del;
        private Tween? _glide;

        public event Action? DeleteAsked;

        /// <summary>
        /// ZIndex 2 draws the pill above the card's other children, and it ignores the mouse so
        /// clicks reach the card.
        /// </summary>
        private static PanelContainer Tab(string text, int size)
        {
            var pill = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 2 };
            pill.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 3, 10, 0, 0));
            pill.AddChild(UiKit.Label(text.ToUpperInvariant(), size, Palette.Card, Fonts.Spaced(Fonts.Display, 1)));
            return pill;
        }

        public SaveCard(SaveSummary s)
        {
            Save = s;
            Duotone = PosterFocus.NewDuotone(0f);
            Size = new Vector2(LoadGameScreen.CardW, LoadGameScreen.CardH);
            var bleed = new TeamBleed(s.Abbr ?? "", 120)
            {
                Position = new Vector2(3, 3), Size = new Vector2(CardW - 6, 165), Material = Duotone
            };
            AddChild(bleed);
            // A 3 px ink line whose top is at CardH - 9 = 279, just under the delete ticket's
            // bottom at 278.
            AddChild(new Rule(new Rect2(3, CardH - 6 - 3, CardW - 6, 3)));
            PanelContainer tab = Tab(s.Readable ? SaveIndex.PhaseTab(s) : "Versión anterior", 15);
            // A negative y lifts the tab 17 px above the card's top edge.
            tab.Position = new Vector2(18, -17);
            AddChild(tab);
            _stab = Tab("Enter › cargar", 16);
            AddChild(_stab);

            var rec = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            rec.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 5, 14, 3, 4));
            var col = UiKit.VBox(-2,
                UiKit.Label(s.Readable ? SaveIndex.Record(s) : "—", 34, Palette.Ink, Fonts.Display),
                UiKit.Label(s.Readable ? SaveIndex.PlaceLine(s) : "", 11, Palette.Red, Fonts.MonoSemi));
            rec.AddChild(col);
            AddChild(rec);
            Vector2 rsz = rec.GetCombinedMinimumSize();
            rec.Size = rsz;
            rec.Position = new Vector2(CardW - 18 - rsz.X, 140); // borde inferior a y=276

            _name = UiKit.Label(s.Name.ToUpperInvariant(), 30, Colors.White, Fonts.Display);
            _name.SelfModulate = Palette.Ink;
            _name.ClipText = true;
            _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _name.Position = new Vector2(20, 176);
            // The width stops 2 px short of the record box at CardW - 18 - its width, so a long
            // name ends in an ellipsis instead of running under it.
            _name.Size = new Vector2(CardW - 40 - rsz.X, 34);
            AddChild(_name);
            Label meta = UiKit.Label(s.Readable ? $"{s.Season} Serie Nacional · {SaveIndex.PhaseLine(s)}" : "Partida de una versión anterior del juego", 12, Palette.InkSoft, Fonts.Mono);
            meta.Position = new Vector2(20, 212);
            AddChild(meta);
            Label when = UiKit.Label("Jugada " + SaveIndex.When(s.Info.Modified), 11, Palette.Muted, Fonts.Mono);
            when.Position = new Vector2(20, 246);
            AddChild(when);

            PosterFocus.IgnoreMouse(this);
            _del = new InkTicket("Borrar", 14, false);
            _del.Place(new Vector2(CardW - 18 - _del.Size.X, 280 - 2 - _del.Size.Y), _del.Size);
            _del.Modulate = new Color(1, 1, 1, 0);
            // Activating the ticket only raises DeleteAsked, and the screen decides what happens
            // next.
            PosterFocus.Wire(_del, () => { }, () => DeleteAsked?.Invoke());
            AddChild(_del);

            // The side tab reads Focus through Ease. At 0 it sits at x = -120, left of the card.
            // At 1 it sits at the band's right edge plus 10 (3 + 406 + 10 = 419), past the 412 px
            // card, scaled up 20% and centred vertically.
            Changed = f =>
            {
                _del.Modulate = new Color(1, 1, 1, f);
                _stab.Scale = Vector2.One * (1 + 0.2f * Ease(Focus));
                _stab.Position = new Vector2((bleed.Position.X + bleed.Size.X + 10) * Ease(Focus) - 120 * (1 - Ease(Focus)), 0.5f * CardH - 0.5f * _stab.Size.Y);
            };
            // The tab is sized before Changed(0) because its vertical centring uses _stab.Size.Y.
            _stab.Size = _stab.GetCombinedMinimumSize();
            Changed(0);
        }

        public void Glide(Vector2 to)
        {
            _glide?.Kill();
            // Subtracting the current focus lift compares and tweens from the resting slot, not
            // the raised spot.
            Vector2 from = Position - LiftBy * Ease(Focus);
            if (from.IsEqualApprox(to)) return;
            _glide = CreateTween();
            _glide.TweenMethod(Callable.From((Vector2 p) => Place(p, Size)), from, to, 0.5)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        }

        public void Vanish()
        {
            _glide?.Kill();
            MouseFilter = MouseFilterEnum.Ignore;
            if (Settings.ReducedMotion) { QueueFree(); return; }
            // A fade to zero alpha and a 30 px slide right run together over 0.45 s. Chain makes
            // the free wait for both.
            _glide = CreateTween().SetParallel();
            _glide.TweenProperty(this, "modulate:a", 0f, 0.45);
            _glide.TweenProperty(this, "position", Position + new Vector2(30, 0), 0.45)
                .SetTrans(Tween.TransitionType.Quart).SetEase(Tween.EaseType.In);
            _glide.Chain().TweenCallback(Callable.From(QueueFree));
        }

        public override void _ExitTree()
        {
            // Killing the tween here stops any slide or queued free after the card leaves the
            // tree.
            _glide?.Kill();
            _glide = null;
            base._ExitTree();
        }
    }

    private sealed partial class Rule : Control
    {
        private readonly Rect2 _r;
        public Rule(Rect2 r) { _r = r; MouseFilter = MouseFilterEnum.Ignore; }
        public override void _Draw() => DrawRect(_r, Palette.Ink);
    }
}
