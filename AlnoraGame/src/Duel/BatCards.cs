/*
 * Drives the batting HUD: two side cards and a centre swing card react to the current seat's aim
 * and swing keys, and a clipped hint chip slides open on intro. _Input routes each key event for
 * the seat either to SideCard.Hold or to the _down channel, then turns per-frame processing on.
 * _Process steps every Chan, writes offsets, shadow and alpha, and turns processing off once no
 * channel reports motion. Visibility changes toggle input handling and release all cards when
 * hidden, and SetSeat swaps every key label and also releases. Each SideCard animates relative to
 * the spot captured at its first Apply, so it must be placed before then.
 */
using System;
using Godot;
using Alnora.Game.Seats;

namespace Alnora.Game.Duel;

/// Batting cards: two side cards (hold left/right to aim) around the swing card, which
/// sinks while the swing key is held, plus a pop-out tab explaining what happens
/// without a swing. SetSeat switches the shown keys to the given seat.
public partial class BatCards : Control
{
    /// <summary>
    /// Base Y for the swing card: _top + 28 equals h - 150, its construction-time top, so the
    /// per-frame offsets in _Process add to that spot.
    /// </summary>
    private readonly float _top;
    private readonly SideCard _l;
    private readonly SideCard _r;
    private readonly Control _mid = new Control { MouseFilter = MouseFilterEnum.Ignore };
    private readonly StyleBoxFlat _midBox;
    private readonly HudCap _space;
    private readonly Label _tab;
    private readonly Label _hint;
    /// <summary>
    /// Press depth of the swing card, 0 up to 1 fully down; _midTy is the intro slide offset and
    /// _midA the intro alpha.
    /// </summary>
    private readonly Chan _down = new Chan(0);
    private readonly Chan _midTy = new Chan(0);
    private readonly Chan _midA = new Chan(1);

    private const float ChipW = 186f;
    /// <summary>
    /// The clip is 40 px wider than the chip so the chip fits fully once the clip is open.
    /// </summary>
    private const float ClipW = ChipW + 40f;
    private const float ClipH = 240f;
    private readonly Control _chipClip = new Control
    {
        ClipContents = true,
        MouseFilter = MouseFilterEnum.Ignore,
    };
    private readonly SeatTab _seatTab = new SeatTab();
    /// <summary>
    /// Fraction of the clip width shown; ApplyClip turns it into a right offset.
    /// </summary>
    private readonly Chan _clip = new Chan(1);

    /// <summary>
    /// Control points of the standard CSS ease cubic-bezier curve, shared with SideCard for short
    /// press transitions.
    /// </summary>
    internal static readonly Alnora.Game.Ui.Ease CssEase = new Alnora.Game.Ui.Ease(0.25f, 0.1f, 0.25f, 1);

    private Seat _seat = Seat.Solo;

    public BatCards(float h)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _top = h - 178f;

        // Opposite rest angles (-9 and +9 degrees) tilt the two side cards in opposite directions
        // around the swing card.
        _l = new SideCard(SideKey(Seat.Solo, -1), "Izquierda", -9f);
        _r = new SideCard(SideKey(Seat.Solo, 1), "Derecha", 9f);
        AddChild(HudKit.At(_l, 16, h - 100, 78, 100));
        AddChild(HudKit.At(_r, 256, h - 100, 78, 100));

        _midBox = Alnora.Game.Ui.ThemeFactory.Box(HudKit.Red, HudKit.Ink, 3, 8, 0, 0, 0);
        _midBox.ShadowColor = HudKit.Ink;
        _midBox.ShadowOffset = new Vector2(5, 6);
        _midBox.ShadowSize = 0;
        var hit = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        hit.AddThemeStyleboxOverride("panel", _midBox);
        _mid.AddChild(HudKit.At(hit, 0, 0, 178, 150));
        var center = Alnora.Game.Ui.UiKit.VBox(8);
        center.MouseFilter = MouseFilterEnum.Ignore;
        center.Alignment = BoxContainer.AlignmentMode.Center;
        _space = new HudCap(SeatKeys.Label(Seat.Solo, SeatAction.Action), 30, 13, 90);
        _space.ShadowOn(HudKit.Card);
        _space.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        center.AddChild(_space);
        center.AddChild(HudKit.Lbl("¡SWING!", 40, Alnora.Game.Ui.Fonts.Display, HudKit.Card, HorizontalAlignment.Center));
        _hint = HudKit.Lbl(Hint(Seat.Solo), 10, Alnora.Game.Ui.Fonts.Mono, Alnora.Game.Ui.Palette.RedSoft, HorizontalAlignment.Center);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        center.AddChild(_hint);
        _mid.AddChild(HudKit.At(center, 10, 0, 158, 150));
        // Pivot at the bottom centre of the 178x150 card.
        _mid.PivotOffset = new Vector2(89f, 150f);
        AddChild(HudKit.At(_mid, 84, h - 150, 178, 150));

        AddChild(HudKit.At(_chipClip, 354, h - ClipH + 12, ClipW, ClipH));
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(ChipW, 0) };
        chip.AddThemeStyleboxOverride("panel", HudKit.CardBox(10, 8));
        var body = HudKit.Lbl("Sin swing: en la zona, ponche; fuera, boleto.", 11, Alnora.Game.Ui.Fonts.Mono, HudKit.Soft, HorizontalAlignment.Left);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        chip.AddChild(body);
        var (tabChip, tabLabel) = HudKit.Tab("PREPÁRATE");
        _tab = tabLabel;
        _chipClip.AddChild(HudKit.Pin(HudKit.Tabbed(tabChip, chip, _seatTab), 0, 1, 10, -12));
    }

    /// The swing card, for callers that animate it.
    public Control FlipTarget => _mid;

    public void SetTab(string text) => _tab.Text = text;

    private static string SideKey(Seat seat, int dir) => SeatKeys.Label(seat, dir < 0 ? SeatAction.RunLeft : SeatAction.RunRight);

    private static string Hint(Seat seat) => $"mantén {SideKey(seat, -1)} o {SideKey(seat, 1)} hasta el swing";

    public void SetSeat(Seat seat, Color teamColor = default)
    {
        _seat = seat;
        _l.SetKey(SideKey(seat, -1));
        _r.SetKey(SideKey(seat, 1));
        _space.SetKey(SeatKeys.Label(seat, SeatAction.Action));
        _hint.Text = Hint(seat);
        _seatTab.Set(SeatKeys.SeatTag(seat), teamColor);
        // Releasing here keeps a card held under the old seat's keys from staying down, since the
        // new seat's key-up would not match it.
        Release();
    }

    private bool IsSwing(InputEventKey k) => SeatKeys.ActsFor(k, _seat).Has(SeatAction.Action);

    /// <summary>
    /// Keys are read only while the control is visible in the tree.
    /// </summary>
    public override void _Ready() => SetProcessInput(IsVisibleInTree());

    public override void _Notification(int what)
    {
        if (what == NotificationVisibilityChanged)
        {
            SetProcessInput(IsVisibleInTree());
            if (!IsVisibleInTree())
            {
                // Hidden mid-hold: let every card go.
                Release();
            }
        }
    }

    private void Release()
    {
        _l.Hold(false);
        _r.Hold(false);
        // Only a card that is heading down gets a new tween, so a release while already idle
        // restarts nothing.
        if (_down.Target > 0f)
        {
            _down.Go(0f, 0.09f, CssEase);
        }

        // Turns processing on so the side cards' release tweens get stepped even if _Process had
        // stopped itself.
        SetProcess(true);
    }

    public void Intro()
    {
        _l.Enter(0);
        _r.Enter(0.07f);
        // The last argument is the delay, as SideCard.Enter passes it; the swing card slides up
        // from 40 px below and fades in just after the side cards start.
        _midTy.From(40, 0, 0.4f, HudKit.Out, 0.14f);
        _midA.From(0, 1, 0.4f, HudKit.Out, 0.14f);
        _clip.From(0, 1, 0.3f, HudKit.InOut, 0.15f);
        // Applied at once so the chip starts from the channel's opening value instead of its last
        // width.
        ApplyClip();
        SetProcess(true);
    }

    public override void _Input(InputEvent e)
    {
        // Non-key events and key echoes are dropped before any mapping.
        if (e is not InputEventKey k || k.Echo)
        {
            return;
        }

        // Aim keys are checked before the swing key, so a key that counts as both only aims.
        int aim = SeatKeys.AimOf(k, _seat);
        if (aim < 0)
        {
            _l.Hold(k.Pressed);
            SetProcess(true);
        }
        else if (aim > 0)
        {
            _r.Hold(k.Pressed);
            SetProcess(true);
        }
        else if (IsSwing(k))
        {
            // Repeats are ignored: only physical press/release transitions move the card.
            _down.Go(k.Pressed ? 1 : 0, 0.09f, CssEase);
            SetProcess(true);
        }
    }

    private void ApplyClip()
    {
        // At _clip.Value 0 only a 10 px sliver shows; at 1 the full 226 px; at 0.5 it is 10 + 216
        // * 0.5 = 118 px.
        _chipClip.OffsetRight = _chipClip.OffsetLeft + 10f + (ClipW - 10f) * _clip.Value;
    }

    public override void _Process(double delta)
    {
        // Delta is capped at 0.1 s so a long frame hitch does not skip most of an animation in one
        // step.
        float dt = (float)Math.Min(delta, 0.1);
        // Single | rather than || so every channel is stepped each frame even after one reports
        // motion.
        bool active = _l.Step(dt) | _r.Step(dt);
        bool m = _down.Step(dt) | _midTy.Step(dt) | _midA.Step(dt);
        if (m)
        {
            float d = _down.Value;
            // A full press lowers the card 4 px; mid-intro with _midTy at 20 and d at 1, the top
            // is _top + 28 + 24.
            float ty = _midTy.Value + 4f * d;
            _mid.OffsetTop = _top + 28f + ty;
            _mid.OffsetBottom = _mid.OffsetTop + 150f;
            // The shadow shrinks from (5, 6) at rest to (2, 2) at full press, so the card looks
            // pushed into the table.
            _midBox.ShadowOffset = new Vector2(5 - 3 * d, 6 - 4 * d);
            // While the fade runs, alpha reaches 1 once the channel passes 0.4; at 0.2 it is 0.5.
            _mid.Modulate = new Color(1, 1, 1, _midA.Active ? Math.Min(1f, _midA.Value / 0.4f) : _midA.Value);
        }
        if (_clip.Step(dt))
        {
            active = true;
            ApplyClip();
        }

        // Processing stops when nothing moves; input, Release, Intro and the visibility handler
        // each switch it back on.
        if (!active && !m)
        {
            SetProcess(false);
        }
    }

    /// A side card: holding lifts it upright (-10), released it rests tilted at its
    /// rest angle (+8); the drift follows the rotation. The resting spot is captured
    /// at the first Apply, after the parent has placed the card.
    private sealed partial class SideCard : Control
    {
        private readonly StyleBoxFlat _box;
        private readonly Label _word;
        private readonly HudCap _cap;
        private readonly Chan _rot;
        /// <summary>
        /// Distance along the card's rotated down axis: 8 at rest, -10 while held.
        /// </summary>
        private readonly Chan _ty = new Chan(8);
        private readonly Chan _on = new Chan(0);
        private readonly Chan _a = new Chan(1);
        private readonly float _rest;
        /// <summary>
        /// Resting offsets taken from the parent's layout; Apply moves the card relative to them.
        /// </summary>
        private float _x0, _y0;
        private bool _placed, _held;

        public SideCard(string key, string word, float rest)
        {
            MouseFilter = MouseFilterEnum.Ignore;
            _rest = rest;
            _rot = new Chan(rest);
            // Bottom-centre pivot of the 78x100 card, matching the size Apply keeps.
            PivotOffset = new Vector2(39f, 100f);
            _box = Alnora.Game.Ui.ThemeFactory.Box(HudKit.Card, HudKit.Ink, 3, 8, 0, 0, 0);
            _box.ShadowColor = HudKit.Ink;
            _box.ShadowOffset = new Vector2(4, 4);
            _box.ShadowSize = 0;
            var panel = new Panel { MouseFilter = MouseFilterEnum.Ignore };
            panel.AddThemeStyleboxOverride("panel", _box);
            AddChild(HudKit.At(panel, 0, 0, 78, 100));
            var inner = Alnora.Game.Ui.UiKit.VBox(8);
            inner.MouseFilter = MouseFilterEnum.Ignore;
            inner.Alignment = BoxContainer.AlignmentMode.Center;
            _cap = new HudCap(key, 26, 13, 30);
            _cap.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            inner.AddChild(_cap);
            _word = HudKit.Lbl(word.ToUpperInvariant(), 13, Alnora.Game.Ui.Fonts.Spaced(Alnora.Game.Ui.Fonts.Display, 1), HudKit.Ink, HorizontalAlignment.Center);
            inner.AddChild(_word);
            AddChild(HudKit.At(inner, 4, 0, 70, 100));
        }

        public void SetKey(string key) => _cap.SetKey(key);

        public void Enter(float delay)
        {
            // Targets follow _held, so a key already held during the intro ends in the upright
            // pose.
            _ty.From(40, _held ? -10 : 8, 0.4f, HudKit.Out, delay);
            _rot.From(0, _held ? 0f : _rest, 0.4f, HudKit.Out, delay);
            _a.From(0, 1, 0.4f, HudKit.Out, delay);
            Apply();
        }

        public void Hold(bool on)
        {
            // Repeated calls with the same state, such as Release on an idle card, leave running
            // tweens alone.
            if (on == _held)
            {
                return;
            }

            _held = on;
            _ty.Go(on ? -10 : 8, 0.34f, HudKit.Out);
            _rot.Go(on ? 0f : _rest, 0.34f, HudKit.Out);
            _on.Go(on ? 1 : 0, 0.22f, BatCards.CssEase);
        }

        public bool Step(float dt)
        {
            bool a = _ty.Step(dt) | _rot.Step(dt) | _on.Step(dt) | _a.Step(dt);
            if (a)
            {
                Apply();
            }

            return a;
        }

        private void Apply()
        {
            // Captured once, after HudKit.At placed the card, so later offset writes never shift
            // the base.
            if (!_placed)
            {
                _x0 = OffsetLeft;
                _y0 = OffsetTop;
                _placed = true;
            }
            float rad = Mathf.DegToRad(_rot.Value);
            float d = _ty.Value;
            // Moves along the rotated down vector: at 9 degrees and d 8, left is about x0 - 1.25
            // and top about y0 + 7.9; held at 0 degrees and -10 it sits at x0, y0 - 10.
            float left = _x0 - MathF.Sin(rad) * d;
            float top = _y0 + MathF.Cos(rad) * d;
            OffsetLeft = left;
            OffsetRight = left + 78f;
            OffsetTop = top;
            OffsetBottom = top + 100f;
            Rotation = rad;
            Modulate = new Color(1, 1, 1, _a.Active ? Math.Min(1f, _a.Value / 0.4f) : _a.Value);
        }

        /// <summary>
        /// Applies the starting pose at once so the card never shows unrotated before its first
        /// step.
        /// </summary>
        public override void _Ready() => Apply();
    }
}
