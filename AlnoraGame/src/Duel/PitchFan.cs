/*
 * Draws a hand of up to three pitch cards fanned along the bottom edge, with a drawer above them
 * that describes the selected pitch. The drawer holds a header band, a body sketching the ball's
 * path, and a footer of key caps. A downward notch under the drawer points at the selected card,
 * and a short hint bubble can appear above the drawer. Setters only change state or start channels
 * and then call SetProcess(true). _Process steps every channel, applies the results, and turns
 * processing off once no step reports motion. Card clicks are reported through Picked with the
 * card index.
 */
using System;
using Godot;
using QualeNix.Sim;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// <para>
/// La mano en abanico y su cajón. Cada lanzamiento es una carta en vertical; la
/// elegida se eleva, se endereza y se desliza; el cajón abre hacia arriba con
/// el camino de la pelota y los mandos con su tesla al pie (docs/hud-pass-1).
/// </para>
/// </summary>
public partial class PitchFan : Control {
    /// <summary>
    /// The card index is always kept inside 0..Max-1. SetCount clamps the visible count to 1..Max.
    /// </summary>
    public const int Max = 3;
    /// <summary>
    /// Cards are 104 wide but start 94 apart, so neighbours overlap by 10 px. CardLeft(i) gives 22,
    /// 116 and 210.
    /// </summary>
    public const float CardW = 104, CardH = 140, CardStep = 94, CardX0 = 22;
    public const float Aside = 14, Rise = 18;
    /// <summary>
    /// The drawer's top sits DrawerLift + DrawerH above the fan's bottom edge. With a height of 400
    /// that is 400 − 180 − 152 = 68.
    /// </summary>
    public const float DrawerW = 400, DrawerH = 152, DrawerLift = 180;
    private const float BodyH = 84;

    // Cajón: margen del recorte alrededor del bastidor.
    private const float ClipPadL = 10;
    private const float ClipPadT = 30;
    private const float ClipPadB = 18;

    /// <summary>
    /// Cubic ease used only for the selection tint when Pose animates between selected and
    /// unselected.
    /// </summary>
    private static readonly Ease CssEase = new(.25f, .1f, .25f, 1);

    private readonly float _h;
    /// <summary>
    /// Slot i holds card i for its whole life. Cards are hidden rather than removed when the count
    /// drops.
    /// </summary>
    private readonly PitchCard[] _cards = new PitchCard[Max];
    /// <summary>
    /// _n is the number of visible cards and _sel the selected index. Both change only through
    /// SetCount and Select, which keep _sel below _n.
    /// </summary>
    private int _n = Max, _sel;

    private readonly Control _drawerClip, _drawer = new();
    private readonly Label _hdBig, _hdSmall, _ftAction;
    private readonly Control _ftAim;
    private readonly KeyRow _meterKeys, _aimKeys;
    private readonly SeatTab _seatTab;
    private readonly Label _tab;
    private readonly Tri _notch = new();
    private readonly Control _bx = new();
    /// <summary>
    /// Two body lanes take turns. _cur is the one being written and shown, and the other is the one
    /// being wiped away.
    /// </summary>
    private readonly DrawerBody[] _body = new DrawerBody[2];
    private int _cur;
    /// <summary>
    /// _wipe runs the body swap from 0 to 1, _notchX holds the notch's left edge, and _clip scales
    /// the drawer clip's width during Intro.
    /// </summary>
    private readonly Chan _wipe = new(1), _notchX = new(0), _clip = new(1);
    private float _clipW = DrawerW + 20;

    // La pista corta que sale del cajón. El panel se añade después del cajón,
    // de modo que pinta encima de él.
    private string _hintSrc = "";
    private const int HintFont = 11;
    private const float HintMaxW = 378;  // (ancho − 2 × Burbuja.Inset) / (11 / 13)
    /// <summary>
    /// In seconds. The hint fades after HintHold of visible time or HintLife of any time, whichever
    /// runs out first.
    /// </summary>
    private const float HintHold = 2.8f, HintLife = 9;
    private readonly PanelContainer _hint = new() { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
    private readonly Label _hintText = HudKit.Lbl("", HintFont, Fonts.MonoSemi, HudKit.Card);
    private readonly Chan _hintA = new(0);
    private float _hintHold, _hintLife;
    /// <summary>
    /// The y of the hint's bottom edge. The bubble grows upward from here, so multi-line text never
    /// reaches into the tab row.
    /// </summary>
    private readonly float _hintBottom;

    public event System.Action<int> Picked;

    /// <summary>
    /// The order matters: drawer, tab, band, body, footer and notch come first, then the cards,
    /// then the hint. A final non-animated Layout latches each card's resting offsets.
    /// </summary>
    public PitchFan(float height) {
        _h = height;
        MouseFilter = MouseFilterEnum.Ignore;

        // The clip sits at x −10 and places the drawer ClipPadL = 10 inside it. The drawer's x
        // therefore equals the fan's x, which lets NotchX use card positions directly.
        var drawerTop = _h - DrawerLift - DrawerH;
        _clipW = DrawerW + 20;
        // The 200 px height equals ClipPadT + DrawerH + ClipPadB (30 + 152 + 18). This leaves room
        // above for the tab and below for the notch.
        AddChild(HudKit.At(_drawerClip = new Control {
            ClipContents = true, MouseFilter = MouseFilterEnum.Ignore
        }, -10, drawerTop - ClipPadT, _clipW, 200));

        _drawer.MouseFilter = MouseFilterEnum.Ignore;
        // The drawer is offset inside the clip, so content poking above or below the frame stays
        // visible while the clip's width is animated.
        _drawerClip.AddChild(HudKit.At(_drawer, ClipPadL, ClipPadT, DrawerW, DrawerH));
        var drawerFrame = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        drawerFrame.AddThemeStyleboxOverride("panel", HudKit.CardBox());
        _drawer.AddChild(HudKit.At(drawerFrame, 0, 0, DrawerW, DrawerH));

        // La pestaña de seat: la placa del asiento.
        var (tab, tabText) = HudKit.Tab("¿QUÉ LE TIRAS?");
        _tab = tabText;
        _seatTab = new SeatTab();
        // The tab row is pinned above the drawer frame through the negative offset.
        _drawer.AddChild(HudKit.Pin(HudKit.TabRow(tab, _seatTab), 0, 0, ClipPadL, -19));

        // Banda negra: cabecera del lance en curso.
        var band = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        var bandBox = ThemeFactory.Box(HudKit.Ink, HudKit.Ink);
        bandBox.CornerRadiusTopLeft = bandBox.CornerRadiusTopRight = 3;
        band.AddThemeStyleboxOverride("panel",
            bandBox);
        // The drawer's interior stacks as follows: band from y 3 to 29, body from 29 to 113,
        // footer from 113 to 149. That leaves the 3 px border at both sides and at the bottom.
        _drawer.AddChild(HudKit.At(band, 3, 3, DrawerW - 6, 26));
        var head = UiKit.HBox(8);
        head.MouseFilter = MouseFilterEnum.Ignore;
        _hdBig = HudKit.Lbl("DISPERSIÓN", 13, Fonts.Spaced(Fonts.Display, 1), HudKit.Card);
        _hdSmall = HudKit.Lbl("", 10, Fonts.Mono, Palette.PaperDark);
        head.AddChild(_hdBig);
        head.AddChild(_hdSmall);
        band.AddChild(HudKit.At(head, ClipPadL, 0, DrawerW - 6 - 2 * ClipPadL, 26));

        _bx.ClipContents = true;
        _bx.MouseFilter = MouseFilterEnum.Ignore;
        // Both lanes live in one clipping box, so a lane moved or narrowed by the wipe is cut at
        // the body's edges.
        _drawer.AddChild(HudKit.At(_bx, 3, 29, DrawerW - 6, BodyH));
        for (int i = 0; i < 2; i++) {
            _body[i] = new DrawerBody(DrawerW - 6, BodyH);
            _bx.AddChild(_body[i].Lane);
        }
        // Only lane 0 starts visible. SwapBody shows the other one when a swap begins.
        _body[1].Lane.Visible = false;

        var foot = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        var footBox = ThemeFactory.Box(Palette.Paper, HudKit.Ink);
        footBox.BorderWidthTop = 2;
        footBox.CornerRadiusBottomLeft = footBox.CornerRadiusBottomRight = 4;
        foot.AddThemeStyleboxOverride("panel",
            footBox);
        // The footer's left side shows the meter keys and an action label. Its right side holds
        // the aim keys and can be hidden by SetFooter.
        _drawer.AddChild(HudKit.At(foot, 3, 29 + BodyH, DrawerW - 6, 36));
        var row = UiKit.HBox(9);
        row.MouseFilter = MouseFilterEnum.Ignore;
        var left = UiKit.HBox(5);
        left.MouseFilter = MouseFilterEnum.Ignore;
        _meterKeys = new KeyRow(19, 10, SeatKeys.MeterCaps(Seat.Solo));
        left.AddChild(_meterKeys);
        _ftAction = HudKit.Lbl("abre el medidor", 10, Fonts.Mono, HudKit.Soft);
        left.AddChild(_ftAction);
        row.AddChild(left);
        row.AddChild(UiKit.Spacer());
        var right = UiKit.HBox(5);
        right.MouseFilter = MouseFilterEnum.Ignore;
        _aimKeys = new KeyRow(19, 10, SeatKeys.AimCaps(Seat.Solo));
        right.AddChild(_aimKeys);
        right.AddChild(HudKit.Lbl("punto · toca: fino", 10, Fonts.Mono, HudKit.Soft));
        _ftAim = right;
        row.AddChild(right);
        foot.AddChild(HudKit.At(row, ClipPadL, 9, DrawerW - 6 - 2 * ClipPadL, 19));

        // Placed at y = DrawerH, so the 16×11 triangle hangs just below the frame. Its x is set
        // later by PlaceNotch.
        _drawer.AddChild(HudKit.At(_notch, 0, DrawerH, 16, 11));

        for (var i = 0; i < Max; i++) {
            // Copying the loop index gives each click handler its own value. The lambda reads k,
            // so each card reports its own slot and not the loop's final value.
            var k = i;
            _cards[i] = new PitchCard(SeatKeys.Label(Seat.Solo, SeatAction.Pitch1 + i));
            // Only a left-button press counts. AcceptEvent keeps the click from reaching controls
            // underneath.
            _cards[i].GuiInput += e => {
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) {
                    Picked?.Invoke(k);
                    AcceptEvent();
                }
            };
            // Cards are bottom-aligned in the fan. Pose later latches these offsets as the card's
            // resting base.
            AddChild(HudKit.At(_cards[i], CardLeft(i), _h - CardH, CardW, CardH));
        }
        // With _n starting at Max this hides nothing. Later count changes go through SetCount,
        // which sets every slot's visibility itself.
        for (var i = _n; i < Max; i++) _cards[i].Visible = false;

        var hintBox = ThemeFactory.Box(HudKit.Ink, HudKit.Red, 0, 3, 9, 4, 0);
        hintBox.BorderWidthLeft = 4;
        _hint.AddThemeStyleboxOverride("panel",
            hintBox);
        _hint.AddChild(_hintText);
        AddChild(_hint);
        // The hint is a zero-size box anchored top-left. Its growth directions make it extend
        // right and upward from (0, _hintBottom).
        _hint.AnchorLeft = _hint.AnchorRight = _hint.AnchorTop = _hint.AnchorBottom = 0;
        // 25 px above the drawer's top, clearing the tab row pinned above the frame.
        _hintBottom = drawerTop - 19 - 6f;
        _hint.OffsetLeft = _hint.OffsetRight = 0;
        _hint.OffsetTop = _hint.OffsetBottom = _hintBottom;
        _hint.GrowHorizontal = GrowDirection.End;
        // The hint starts transparent. Only SetHint fades it in through _hintA.
        _hint.GrowVertical = GrowDirection.Begin;
        _hint.Modulate = new Color(1, 1, 1, 0);

        // The notch is set to card 0 without animation, and Layout(false) snaps every card to its
        // pose.
        _notchX.Set(NotchX(0));
        PlaceNotch();
        Layout(false);
    }

    /// <summary>
    /// Example: card 2 starts at 22 + 2 × 94 = 210.
    /// </summary>
    private static float CardLeft(int i) => CardX0 + i * CardStep;

    /// <summary>
    /// Centres the 16 px notch under the card and nudges it right by 3. For card 1 that is 116 + 52
    /// − 8 + 3 = 163. Negative indices are treated as card 0.
    /// </summary>
    private static float NotchX(int i) => CardLeft(Math.Max(0, i)) + CardW / 2f - 16 / 2f + 3;

    public int Count => _n;
    public int Selected => _sel;

    /// <summary>
    /// Asking for the current count does nothing. Otherwise selection is pulled into range, extra
    /// slots are hidden, and the visible cards snap to their new fan without animation.
    /// </summary>
    public void SetCount(int n) {
        n = Math.Clamp(n, 1, Max);
        if (n == _n) return;
        _n = n;
        _sel = Math.Min(_sel, n - 1);
        for (var i = 0; i < Max; i++) _cards[i].Visible = i < n;
        Layout(false);
    }

    public void SetCard(int i, string name, string nick, string mph, string hoy1, string hoy2) =>
        _cards[i].Set(name, nick, mph, hoy1, hoy2);

    /// <summary>La pestaña del asiento que lanza: «TU TURNO · …».</summary>
    public void SetTab(string text) => _tab.Text = text;

    /// <summary>El que acaba de tirar dos seguidas queda fuera: veto y etiqueta.</summary>
    public void SetBlocked(int i, bool blocked) {
        if (i < 0 || i >= Max) return;
        _cards[i].SetBlocked(blocked);
    }

    /// <summary>
    /// Null or empty text removes the bubble at once, with no fade, and stops both timers.
    /// </summary>
    public void SetHint(string text) {
        if (string.IsNullOrEmpty(text)) {
            _hintHold = _hintLife = 0;
            _hintA.Set(0);
            _hint.Modulate = new Color(1, 1, 1, 0);
            _hint.Visible = false;
            return;
        }
        if (text != _hintSrc) {
            _hintSrc = text;
            // Lo que no encaja en una línea a 11 px dentro de 378 va en dos
            // renglones, cortado en el último espacio que cabe.
            var shown = text;
            // Only one line break is ever inserted, at the last space whose prefix fits in
            // HintMaxW. If no such space exists, the text stays on one line.
            if (Fonts.MonoSemi.GetStringSize(text, HorizontalAlignment.Left, -1, HintFont).X > HintMaxW) {
                for (var j = text.Length - 1; j > 0; j--)
                    if (text[j] == ' ' && Fonts.MonoSemi.GetStringSize(text[..j], HorizontalAlignment.Left, -1, HintFont).X <= HintMaxW) {
                        shown = text[..j] + "\n" + text[(j + 1)..];
                        break;
                    }
            }
            _hintText.Text = shown;
            // After the text changes, the bubble is resized to its minimum size, keeping its
            // bottom at _hintBottom so extra lines push the top up.
            var fit = _hint.GetCombinedMinimumSize();
            _hint.OffsetLeft = 0;
            _hint.OffsetRight = fit.X;
            _hint.OffsetBottom = _hintBottom;
            _hint.OffsetTop = _hintBottom - fit.Y;
        }
        // The same text again skips the layout work but still restarts both timers and the
        // fade-in.
        _hint.Visible = true;
        _hintHold = HintHold;
        _hintLife = HintLife;
        _hintA.Go(1, .14f, HudKit.Out);
        SetProcess(true);
    }

    /// <summary>
    /// Returns null while the bubble is hidden, not the last text given.
    /// </summary>
    public string Hint => _hint.Visible ? _hintSrc : null;

    /// <summary>De quién son ahora la mano, la tesla y los títulos: cada cajón
    /// lleva la gramática del suyo. El color va por separado: el del equipo del
    /// asiento, y eso no se adivina del nombre del pitcher.</summary>
    public void SetSeat(Seat seat, Color teamColor = default) {
        // Each card's key label follows the seat's binding for Pitch1 + i, so the cards' order
        // matches the action order.
        for (var i = 0; i < Max; i++)
            _cards[i].SetKey(SeatKeys.Label(seat, SeatAction.Pitch1 + i));
        _meterKeys.Set(SeatKeys.MeterCaps(seat));
        _aimKeys.Set(SeatKeys.AimCaps(seat));
        _seatTab.Set(SeatKeys.SeatTag(seat), teamColor);
    }

    public void SetHeader(string big, string small) {
        _hdBig.Text = big;
        _hdSmall.Text = small;
    }

    public void SetFooter(string action, bool aimKeys) {
        _ftAction.Text = action;
        _ftAim.Visible = aimKeys;
    }

    /// <summary>
    /// Writes to the lane in _cur. After an animated Select swaps lanes, calls made afterwards fill
    /// the incoming lane, not the one being wiped away.
    /// </summary>
    public void SetBody(string name, string brk) => _body[_cur].SetText(name, brk);

    public void SetAim(PitchFlight plan, string readout, bool inZone, bool showRead) =>
        _body[_cur].SetAim(plan, readout, inZone, showRead);

    /// <summary>
    /// The index is clamped to the visible cards. A non-animated call always snaps the cards and
    /// notch, even if the index is unchanged.
    /// </summary>
    public void Select(int i, bool animate) {
        i = Math.Clamp(i, 0, _n - 1);
        // An animated request for the current card is a no-op, so repeated calls don't restart the
        // motion or the body swap.
        if (i == _sel && animate) return;
        var newSeat = i != _sel;
        _sel = i;
        if (!animate) {
            Layout(false);
            _notchX.Set(NotchX(i));
            PlaceNotch();
            return;
        }
        Layout(true);
        _notchX.Go(NotchX(i), .3f, HudKit.InOut);
        // The body wipe runs only when the index actually changed.
        if (newSeat) SwapBody();
        SetProcess(true);
    }

    /// <summary>Apertura (app.js startSel).</summary>
    public void Intro() {
        // Each card is staggered 0.07 s after the previous one. Enter parks the card 40 px down
        // and transparent, and the following Layout(true, true) sends it to its pose after that
        // delay.
        for (var i = 0; i < _n; i++) _cards[i].Enter(i * .07f);
        Layout(true, true);
        _clip.From(0, 1, .30f, HudKit.InOut, .15f);
        _body[_cur].Draw(.45f);
        SetProcess(true);
    }

    /// <summary>Donde el vuelo nace de la elegida (flipFly<c>_const(S.sel)</c>).</summary>
    public Control FlipTarget => _cards[_sel];

    /// <summary>El cambio de cuerpo: el nuevo barre por encima del viejo
    /// (app.js, startSel swap).</summary>
    private void SwapBody() {
        // The lane being shown is flipped first, so ApplyWipe and later SetBody and SetAim calls
        // target the new lane.
        var next = 1 - _cur;
        _body[next].Lane.Visible = true;
        _cur = next;
        _wipe.From(0, 1, .28f, HudKit.InOut);
        _body[next].Draw(.45f);
        ApplyWipe();
    }

    private void ApplyWipe() {
        // Before the first layout pass _bx can still report zero width, so the nominal body width
        // is used instead.
        var w = _bx.Size.X > 0 ? _bx.Size.X : DrawerW - 6;
        var t = _wipe.Value;
        // The new lane's window grows from the left edge. With w = 394 and t = 0.25 it covers
        // 0..98.5.
        _body[_cur].Clip(0, w * t, 0);
        var old = _body[1 - _cur];
        if (t >= 1) {
            old.Lane.Visible = false;
            return;
        }
        // The old lane's window keeps the remaining 98.5..394. Its inner content is shifted by
        // −98.5 so the content stays in place while the window's left edge moves across it.
        old.Clip(w * t, w * (1 - t), -w * t);
    }

    /// <summary>
    /// The notch's width is fixed at 16. Only its left edge comes from the channel.
    /// </summary>
    private void PlaceNotch() {
        _notch.OffsetLeft = _notchX.Value;
        _notch.OffsetRight = _notchX.Value + 16;
    }

    // ─────── Reposo y postura (css .pc .sel) ──────────────────────────────────

    private void Layout(bool animate, bool entering = false) {
        // Only the visible cards get a pose.
        for (var i = 0; i < _n; i++) {
            var c = _cards[i];
            float dx, ty, rot;
            // The selected card lies flat, stays in its slot and rises by Rise; positive ty moves
            // a card down.
            if (i == _sel) { dx = 0; ty = -Rise; rot = 0; }
            else {
                // t is the card's distance from the fan's centre. With three cards t is −1, 0 and
                // 1. With at most three cards the factor is 7°, giving −7°, 0°, 7° and ty of 6, 2,
                // 6.
                var t = i - (_n - 1) / 2f;
                rot = t * (_n == 4 ? 6 : 7);
                ty = 2 + Mathf.Abs(t) * 4;
                // Cards right of the selected one step aside by 14 px to make room for the raised
                // card.
                dx = i > _sel ? Aside : 0;
            }
            c.Pose(dx, ty, rot, i == _sel, animate, entering);
        }
        // Abanico pintado detrás de la elegida, que queda encima.
        for (var i = 0; i < _n; i++) MoveChild(_cards[i], -1);
        MoveChild(_cards[_sel], -1);
    }

    public override void _Process(double delta) {
        // Capping a step at 0.1 s keeps a long frame stall from jumping animations in a single
        // step.
        var dt = (float)Math.Min(delta, .1);
        var live = false;
        for (var i = 0; i < _n; i++) live |= _cards[i].Step(dt);
        if (_notchX.Step(dt)) { live = true; PlaceNotch(); }
        if (_wipe.Step(dt)) { live = true; ApplyWipe(); }
        // The clip's width scales from 0 to _clipW, so Intro reveals the drawer left to right.
        if (_clip.Step(dt)) { live = true; _drawerClip.OffsetRight = _drawerClip.OffsetLeft + _clipW * _clip.Value; }
        for (var i = 0; i < 2; i++) live |= _body[i].Step(dt);
        // La espera solo corre mientras sea visible; la vida siempre corre: si no,
        // el siguiente aviso nacería con 9 s para irse.
        if (_hintHold > 0 || _hintLife > 0) {
            live = true;
            _hintLife -= dt;
            // Example: while the fan is hidden the hold stays at 2.8 s, but the 9 s life still
            // runs out and starts the fade.
            if (IsVisibleInTree()) _hintHold -= dt;
            if (_hintHold <= 0 || _hintLife <= 0) {
                _hintHold = _hintLife = 0;
                _hintA.Go(0, .3f, Ease.Linear);
            }
        }
        if (_hintA.Step(dt)) {
            live = true;
            _hint.Modulate = new Color(1, 1, 1, _hintA.Value);
            // The bubble is hidden only once the fade-out has stopped at zero.
            if (!_hintA.Active && _hintA.Value <= 0) _hint.Visible = false;
        }
        // Processing stays on while any card, channel, body sketch or hint timer still reports
        // activity.
        if (!live) SetProcess(false);
    }

    /// <summary>Una carta del abanico: nombre, apodo, velocidad y el botón en
    /// la esquina (css .pc .etk, .k, .tsla).</summary>
    private sealed partial class PitchCard : Control {
        /// <summary>
        /// The card's own style box, kept so its appearance can be changed after construction.
        /// </summary>
        private readonly StyleBoxFlat _box;
        private readonly HudCap _key;
        private readonly Label _name, _nick, _mph, _unit, _hoyEm, _hoy1, _hoy2;
        private string _nameText = "";
        /// <summary>
        /// Resting offsets, captured on the first Pose. Apply adds the animated displacement to
        /// them every step.
        /// </summary>
        private float _baseX, _baseY;
        private bool _placed;
        private bool _blocked;
        private readonly Dash _dash = new();
        private readonly Chan _dx = new(0), _ty = new(0), _rot = new(0), _alpha = new(1), _sel = new(0);
        private readonly Panel _veil = new() { MouseFilter = MouseFilterEnum.Ignore };
        private readonly PanelContainer _tag = new() { MouseFilter = MouseFilterEnum.Ignore };
        /// <summary>
        /// −1 means no pending entrance. Enter sets a delay, and the next entering Pose consumes it
        /// once.
        /// </summary>
        private float _enterDelay = -1;

        public PitchCard(string key) {
            MouseFilter = MouseFilterEnum.Stop;
            // Sobre la carta el cursor dice que se puede tirar; el veto se
            // explica donde se ve.
            MouseDefaultCursorShape = CursorShape.PointingHand;
            TooltipText = Help.Tip("tipo_lanzamiento");
            // The pivot at the bottom centre makes Rotation swing the card around its foot, as a
            // fanned hand does.
            PivotOffset = new Vector2(CardW / 2f, CardH);

            var body = new Panel { MouseFilter = MouseFilterEnum.Ignore };
            _box = ThemeFactory.Box(HudKit.Card, HudKit.Ink, 3, 8, 0, 0, 0);
            _box.ShadowColor = HudKit.Ink;
            _box.ShadowOffset = new Vector2(4, 4);
            _box.ShadowSize = 0;
            body.AddThemeStyleboxOverride("panel", _box);
            AddChild(HudKit.At(body, 0, 0, CardW, CardH));

            // El botón del mando en la esquina. El apodo le cede
            // el sitio: se corre a la derecha cuanto haga falta.
            _key = new HudCap(key, 20, HintFont);
            AddChild(HudKit.Pin(_key, 0, 0, 11, 10));

            _nick = HudKit.Lbl("", 8, Fonts.MonoSemi, HudKit.Ink, HorizontalAlignment.Right);
            _nick.AutowrapMode = TextServer.AutowrapMode.Word;
            AddChild(HudKit.At(_nick, 34, 8, 61, 24));
            FitNick();

            _name = HudKit.Lbl("", 20, Fonts.Display, HudKit.Ink);
            var nameRow = Line(_name, 11, 38, 20);
            AddChild(nameRow);

            var numRow = UiKit.HBox(2);
            numRow.MouseFilter = MouseFilterEnum.Ignore;
            _mph = HudKit.Lbl("", 32, Fonts.Display, HudKit.Ink);
            _unit = HudKit.Lbl("mph", 10, Fonts.Mono, HudKit.Ink);
            _unit.SizeFlagsVertical = SizeFlags.ShrinkEnd;
            var unit = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ShrinkEnd };
            unit.AddThemeConstantOverride("margin_bottom", 5);
            unit.AddChild(_unit);
            numRow.AddChild(_mph);
            numRow.AddChild(unit);
            AddChild(Line(numRow, 11, 61, 32));

            AddChild(HudKit.At(_dash, 11, 93, 82, 2));

            _hoyEm = HudKit.Lbl("HOY", 8, Fonts.Spaced(Fonts.MonoSemi, 1), HudKit.Ink);
            AddChild(Line(_hoyEm, 11, 99, 9));
            _hoy1 = HudKit.Lbl("", 10, Fonts.MonoSemi, HudKit.Ink);
            _hoy2 = HudKit.Lbl("", 10, Fonts.MonoSemi, HudKit.Ink);
            AddChild(Line(_hoy1, 11, 110, 12));
            AddChild(Line(_hoy2, 11, 122, 12));

            _veil.AddThemeStyleboxOverride("panel",
                ThemeFactory.Box(new Color(HudKit.Card, .64f), default, 0, 5, 0, 0, 0));
            // The veil covers the card inside its 3 px border at 64 % card colour, so blocked
            // cards look faded.
            AddChild(HudKit.At(_veil, 3, 3, 98, 134));

            _tag.AddThemeStyleboxOverride("panel",
                ThemeFactory.Box(HudKit.Ink, HudKit.Ink, 0, 2, 4, 2, 0));
            _tag.AddChild(HudKit.Lbl("2 SEGUIDAS", 9,
                Fonts.Spaced(Fonts.MonoSemi, 1), HudKit.Card, HorizontalAlignment.Center));
            AddChild(HudKit.At(_tag, 11, 66, 82, 18));

            _veil.Visible = _tag.Visible = false;
            Tint();
        }

        // El veto visible: la carta se apaga y una etiqueta dice por qué.
        public void SetBlocked(bool blocked) {
            // Repeated calls with the same state change nothing, including the tooltip text.
            if (blocked == _blocked) return;
            _blocked = blocked;
            _veil.Visible = _tag.Visible = blocked;
            MouseDefaultCursorShape = blocked ? CursorShape.Forbidden : CursorShape.PointingHand;
            TooltipText = blocked
                ? "Ya va dos seguidas: no se puede tirar tres veces seguidas el mismo lanzamiento."
                : Help.Tip("tipo_lanzamiento");
        }

        public void SetKey(string key) {
            _key.SetKey(key);
            FitNick();
        }

        /// <summary>
        /// The nickname's left edge clears the key cap plus 4 px, but never goes left of 34. A 30
        /// px cap gives max(34, 45) = 45.
        /// </summary>
        private void FitNick() => _nick.OffsetLeft = Math.Max(
            34,
            11 + _key.GetCombinedMinimumSize().X + 4);

        public void Set(string name, string nick, string mph, string hoy1, string hoy2) {
            var upper = name.ToUpperInvariant();
            if (upper != _nameText) {
                _nameText = upper;
                _name.Text = upper;
                // El nombre entero, sin puntos suspensivos. Donde no
                // cupiera, menos cuerpo de letra.
                var size = 20;
                // Steps the size down from 20 until the name fits 82 px. It stops at 14 even if
                // the name is still wider.
                while (size > 14 && Fonts.Display.GetStringSize(upper, HorizontalAlignment.Left, -1, size).X > 82)
                    size--;
                _name.AddThemeFontSizeOverride("font_size", size);
            }
            _nick.Text = nick;
            _mph.Text = mph;
            _hoy1.Text = hoy1;
            _hoy2.Text = hoy2;
        }

        public void Enter(float delay) {
            _dx.Set(0);
            _ty.Set(40);
            _rot.Set(0);
            _alpha.Set(0);
            _enterDelay = delay;
        }

        public void Pose(float dx, float ty, float rot, bool sel, bool animate, bool entering) {
            // The base is latched only once, so any later move of the card's slot must happen
            // before its first Pose.
            if (!_placed) {
                _baseX = OffsetLeft;
                _baseY = OffsetTop;
                _placed = true;
            }
            var selTarget = sel ? 1 : 0;
            // The entrance path runs only after Enter. It fades alpha in and sets the selection
            // tint at once, without animating it.
            if (entering && _enterDelay >= 0) {
                var delay = _enterDelay;
                _enterDelay = -1;
                _dx.Go(dx, .4f, HudKit.Out, delay);
                _ty.Go(ty, .4f, HudKit.Out, delay);
                _rot.Go(rot, .4f, HudKit.Out, delay);
                _alpha.Go(1, .4f, HudKit.Out, delay);
                _sel.Set(selTarget);
            } else if (animate) {
                _dx.Go(dx, .34f, HudKit.Out);
                _ty.Go(ty, .34f, HudKit.Out);
                _rot.Go(rot, .34f, HudKit.Out);
                // The tint animates only when its target changes. Alpha is left untouched here, so
                // a card caught mid-entrance keeps fading in.
                if (_sel.Target != selTarget) _sel.Go(selTarget, .22f, CssEase);
            } else {
                _dx.Set(dx);
                _ty.Set(ty);
                _rot.Set(rot);
                _sel.Set(selTarget);
                _alpha.Set(1);
            }
            Apply();
            Tint();
        }

        public bool Step(float dt) {
            // Non-short-circuit | makes every channel advance each frame, even after one reports
            // motion.
            var moved = _dx.Step(dt) | _ty.Step(dt) | _rot.Step(dt) | _alpha.Step(dt);
            var tinted = _sel.Step(dt);
            if (moved) Apply();
            if (tinted) Tint();
            return moved | tinted;
        }

        // La elevación va a lo largo del eje girado de la carta.
        private void Apply() {
            var rad = Mathf.DegToRad(_rot.Value);
            var ty = _ty.Value;
            // The card moves along its own rotated axis. At 7° with ty 6 it shifts about −0.73 in
            // x and +5.96 in y.
            var x = _baseX + _dx.Value - MathF.Sin(rad) * ty;
            var y = _baseY + MathF.Cos(rad) * ty;
            OffsetLeft = x;
            OffsetRight = x + CardW;
            OffsetTop = y;
            OffsetBottom = y + CardH;
            Rotation = rad;
            // While the alpha channel moves, opacity reaches 1 at 40 % of its value, so a value of
            // 0.2 shows at 0.5.
            var alpha = _alpha.Active ? Math.Min(1f, _alpha.Value / .4f) : _alpha.Value;
            Modulate = new Color(1, 1, 1, alpha);
        }

        /// <summary>
        /// Makes a zero-size box at (x, top) that grows right and equally up and down. This keeps
        /// the content centred in the top..top + lineH band whatever its height.
        /// </summary>
        private static Control Line(Control c, float x, float top, float lineH) {
            c.AnchorLeft = c.AnchorTop = c.AnchorRight = c.AnchorBottom = 0;
            c.OffsetLeft = x;
            c.OffsetRight = x;
            c.OffsetTop = top;
            c.OffsetBottom = top + lineH;
            c.GrowHorizontal = GrowDirection.End;
            c.GrowVertical = GrowDirection.Both;
            return c;
        }
    }

    /// <summary>El cuerpo del cajón: nombre + ficha, y el boceto del
    /// camino a su izquierda.</summary>
    private sealed class DrawerBody {
        private readonly Label _name, _brk, _ro, _small, _chipText;
        private readonly StyleBoxFlat _chipBox;
        private readonly Control _readRow;
        private readonly float _w;
        /// <summary>
        /// The lane is the clipping window that ApplyWipe moves and narrows. _inner holds the
        /// content and is shifted against it.
        /// </summary>
        public readonly Control Lane = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        private readonly Control _inner = new() { MouseFilter = MouseFilterEnum.Ignore };
        private readonly PathSketch _sketch = new();
        private readonly PanelContainer _chip = new() { MouseFilter = MouseFilterEnum.Ignore };
        /// <summary>
        /// Starts true to match the chip's initial green "EN LA ZONA" style. The chip is restyled
        /// only when this changes.
        /// </summary>
        private bool _inZone = true;

        public DrawerBody(float w, float h) {
            _w = w;
            HudKit.At(Lane, 0, 0, w, h);
            Lane.AddChild(HudKit.At(_inner, 0, 0, w, h));
            // The sketch sits 10 px in and is centred vertically: (84 − 56) / 2 = 14.
            _inner.AddChild(HudKit.At(_sketch, 10, (h - PathSketch.H) / 2, PathSketch.W, PathSketch.H));
            var col = UiKit.VBox(4);
            col.MouseFilter = MouseFilterEnum.Ignore;
            _name = HudKit.Lbl("", 19, Fonts.Display, HudKit.Red);
            _brk = HudKit.Lbl("", 10, Fonts.Mono, HudKit.Soft);
            var readRow = UiKit.HBox(6);
            readRow.MouseFilter = MouseFilterEnum.Ignore;
            _small = HudKit.Lbl("PUNTO FINAL", 8,
                Fonts.Spaced(Fonts.MonoSemi, 1), HudKit.Muted);
            // El semáforo: verde en la zona, rojo fuera.
            _chipBox = ThemeFactory.Box(Palette.Green, Palette.Green, 0, 3, 5, 1, 0);
            _chip.AddThemeStyleboxOverride("panel", _chipBox);
            _chipText = HudKit.Lbl("EN LA ZONA", 9, Fonts.Spaced(Fonts.MonoSemi, 1), HudKit.Card);
            _chip.AddChild(_chipText);
            readRow.AddChild(_small);
            readRow.AddChild(_chip);
            _ro = HudKit.Lbl("", HintFont, Fonts.MonoSemi, HudKit.Ink);
            _readRow = readRow;
            col.AddChild(_name);
            col.AddChild(_brk);
            col.AddChild(readRow);
            col.AddChild(_ro);
            col.AnchorLeft = col.AnchorRight = 0;
            col.AnchorTop = col.AnchorBottom = .5f;
            // The column is zero-size at x 154 with vertical anchors at the middle. Growing both
            // ways keeps its stacked labels centred on the body's height.
            col.OffsetLeft = col.OffsetRight = 154;
            col.OffsetTop = col.OffsetBottom = 0;
            col.GrowVertical = GrowDirection.Both;
            _inner.AddChild(col);
        }

        public void SetText(string name, string brk) {
            _name.Text = name.ToUpperInvariant();
            _brk.Text = brk;
        }

        // El boceto se pone al lado de la ficha. El chip «EN LA ZONA» y la
        // lectura chica solo se muestran cuando se piden.
        public void SetAim(PitchFlight plan, string readout, bool inZone, bool showRead) {
            // A null plan hides the sketch and keeps its last path.
            _sketch.Visible = plan != null;
            if (plan != null) _sketch.SetPath(plan);
            _ro.Text = readout;
            _readRow.Visible = showRead;
            _ro.Visible = showRead;
            if (inZone != _inZone) {
                _inZone = inZone;
                _chipBox.BgColor = _chipBox.BorderColor = inZone ? Palette.Green : HudKit.Red;
                _chipText.Text = inZone ? "EN LA ZONA" : "FUERA";
            }
        }

        public void Draw(float dur) => _sketch.DrawOn(dur);
        public bool Step(float dt) => _sketch.Step(dt);

        /// <summary>
        /// x and w set the visible window inside the body. innerX moves the content the opposite
        /// way, so the content can stay still while the window slides.
        /// </summary>
        public void Clip(float x, float w, float innerX) {
            Lane.OffsetLeft = x;
            Lane.OffsetRight = x + Math.Max(0, w);
            _inner.OffsetLeft = innerX;
            _inner.OffsetRight = innerX + _w;
        }
    }

    /// <summary>El trazo del camino: puntadas negras que llegan con el reveal,
    /// la marca del quiebre y el punto final (css .pathsvg .trace; prefilamento.txt).</summary>
    private sealed partial class PathSketch : Control {
        /// <summary>
        /// The sketch's size in px. Samples span x 6..120, and the vertical mapping V stays within
        /// 1..55.
        /// </summary>
        public const float W = 132, H = 56;
        private const int N = 72;
        private const int MaxDots = 180;
        private const int SampleSeed = 7;
        /// <summary>
        /// _src is the last seed-0 flight received. _shown is its fixed-seed copy, reused as long
        /// as the same instance comes back.
        /// </summary>
        private PitchFlight _src, _shown;
        private const float Gap = 4.6f;
        private readonly float[] _cum = new float[N + 1];
        private readonly Vector2[] _pts = new Vector2[N + 1];
        private readonly Vector2[] _dots = new Vector2[MaxDots];
        private readonly float[] _dotS = new float[MaxDots];
        private int _nDots;
        private float _len;
        private float _breakS = -1;
        private Vector2 _start, _end, _break;
        private float _stickA, _stickB;
        private readonly Chan _reveal = new(1);

        public PathSketch() {
            MouseFilter = MouseFilterEnum.Ignore;
            _stickA = V(-.2604);
            _stickB = V(.2604);
        }

        /// <summary>
        /// Squashes any value into the sketch's height: 28 + 27 × x / (0.6 + |x|). x = 0.6 gives
        /// 41.5, and ±0.2604 gives about 19.8 and 36.2, the stick's ends.
        /// </summary>
        private static float V(double x) => 28 + 27 * (float)(x / (.6 + Math.Abs(x)));

        public void SetPath(PitchFlight f) {
            // El tipo abstracto (seed 0) depende de la muestra de ruido. Se fija una
            // copia con seed 7 para no mover la muestra con la que se lance después
            // (prefilamento.txt, concern 6.6).
            if (f.Type == PitchType.Nudillo && f.Seed == 0) {
                // ReferenceEquals means a new copy is made only for a different flight instance,
                // not for equal-valued ones.
                if (!ReferenceEquals(f, _src)) { _src = f; _shown = f with { Seed = SampleSeed }; }
                f = _shown;
            }
            // 73 samples run u from 0 to 1 left to right. Each y is the flight's X at that u,
            // passed through V.
            for (var i = 0; i <= N; i++) {
                var u = i / (double)N;
                _pts[i] = new Vector2(6 + (float)u * 114, V(ArcadeDuel.At(f, u).X));
            }
            _start = _pts[0];
            _end = _pts[N];
            // Las puntadas avanzan a lo largo del trazo a espacio constante.
            _nDots = 0;
            _len = 0;
            var dEnd = 0f;
            _cum[0] = 0;
            for (var i = 1; i <= N; i++) {
                var a = _pts[i - 1];
                var b = _pts[i];
                var segLen = a.DistanceTo(b);
                // dEnd carries across segments, so dots land every 4.6 px of arc length whatever
                // the sample spacing. A 120 px path gives 27 dots from 0 to 119.6, and the count
                // never exceeds 180.
                for (; dEnd <= _len + segLen && _nDots < MaxDots; dEnd += Gap) {
                    // A zero-length segment gets t = 0 so no division by zero occurs.
                    var t = segLen > 0 ? (dEnd - _len) / segLen : 0f;
                    _dots[_nDots] = a.Lerp(b, t);
                    _dotS[_nDots] = dEnd;
                    _nDots++;
                }
                _len += segLen;
                _cum[i] = _len;
            }
            // No break mark unless BreakMarkU lies strictly between 0 and 1.
            _breakS = -1;
            var ua = PitchArsenal.BreakMarkU(f);
            if (ua > 0 && ua < 1) {
                _break = new Vector2(6 + (float)ua * 114, V(ArcadeDuel.At(f, ua).X));
                // The break's reveal distance is taken from the nearest sample's cumulative
                // length. For u = 0.5 that is sample 36.
                _breakS = _cum[Math.Clamp((int)Math.Round(ua * N), 0, N)];
            }
            QueueRedraw();
        }

        public void DrawOn(float dur) {
            _reveal.From(0, 1, dur, HudKit.Out);
            QueueRedraw();
        }

        public bool Step(float dt) {
            var live = _reveal.Step(dt);
            if (live) QueueRedraw();
            return live;
        }

        public override void _Draw() {
            // El stick de fondo y el arranque al pie.
            DrawLine(new Vector2(120, _stickA), new Vector2(120, _stickB),
                HudKit.Red, 2.4f, true);
            DrawArc(new Vector2(6, _start.Y), 2.6f, 0, Mathf.Tau, 20, HudKit.Muted, 1.2f, true);
            // Dots and the break mark appear once the reveal's arc length passes them. The stick,
            // start ring and end point are always drawn.
            var revealed = _reveal.Value * _len;
            for (var i = 0; i < _nDots; i++) {
                // Dot distances increase along the array, so the first one past the reveal ends
                // the loop.
                if (_dotS[i] > revealed) break;
                DrawCircle(_dots[i], 1.15f, HudKit.Ink, true, -1, true);
            }
            if (_breakS >= 0 && _breakS <= revealed) {
                DrawCircle(_break, 2.6f, HudKit.Red, true, -1, true);
                DrawArc(_break, 2.6f, 0, Mathf.Tau, 20, HudKit.Card, 1, true);
            }
            // Punto final con halo crema.
            DrawCircle(_end, 3.6f, HudKit.Ink, true, -1, true);
            DrawArc(_end, 3.6f, 0, Mathf.Tau, 24, HudKit.Card, 1.2f, true);
        }
    }

    private sealed partial class Tri : Control {
        /// <summary>
        /// A 16×11 triangle pointing down, the same size as the notch's box in the drawer.
        /// </summary>
        private static readonly Vector2[] Pts = { new(0, 0), new(16, 0), new(8, 11) };
        private static readonly Color[] Col = { HudKit.Ink };

        public Tri() => MouseFilter = MouseFilterEnum.Ignore;
        public override void _Draw() => DrawPolygon(Pts, Col);
    }

    /// <summary>El filete bajo la ficha (css .name .dash): 1.5px, 3.5 de trazo.</summary>
    private sealed partial class Dash : Control {
        public Dash() => MouseFilter = MouseFilterEnum.Ignore;

        /// <summary>
        /// Drawn at y 0.75, the middle of the 1.5 px stroke, with 3.5 px dashes across the
        /// control's current width.
        /// </summary>
        public override void _Draw() =>
            DrawDashedLine(new Vector2(0, .75f), new Vector2(Size.X, .75f),
                Colors.White, 1.5f, 3.5f, false);
    }
}
