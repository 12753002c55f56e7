/*
 * Builds and animates the bottom HUD strip of a duel: three base cards fanned out by rotation, a
 * home plate with its key cap, and a clipped chip of key hints. The constructor lays everything
 * out with the Solo seat's keys. SetSeat later relabels every cap, SetOffense swaps which hint
 * rows are shown, and SetHint briefly replaces the note with red text. Intro starts the entry
 * animations, and _Process steps every channel each frame, applies its value, and turns processing
 * off once nothing is moving. Key presses only flash the matching base card, and input is handled
 * only while the control is visible in the tree.
 */
using System;
using Godot;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>La cinta inferior: tres cartas de base en abanico, el plato de home y el chip
/// con las teclas del asiento. Los renglones del chip cambian entre bateo y defensa, y
/// un aviso breve puede ocupar la nota en rojo.</summary>
public partial class PlayCards : Control
{
    /// <summary>
    /// Resting top offset of the home plate (h - 46); ApplyHome adds the vertical channel's value
    /// to it.
    /// </summary>
    readonly float _homeY;
    readonly Label _tab;                     // seat tab inside chip (banner model)
    readonly KeyHint _rowSend, _rowHold, _rowRun, _rowCut, _rowSwitch;  // hint rows
    readonly HudCap _homeCap;                // home key cap — must track the player's seat
    Seat _seat;
    // Caja del chip: se despliega de izquierda a derecha en la entrada.
    const float ClipW = 246, ClipH = 260;
    const string NoteText = "Bateas: mandas al corredor. Defiendes: tiras a esa base.";
    readonly Label _note;
    /// <summary>
    /// Seconds the red hint has left; while above zero it keeps _Process running, and reaching zero
    /// restores the note.
    /// </summary>
    float _hintLeft;
    // Segundos que el aviso queda en rojo antes de volver a la nota.
    const float HintHold = 2.8f;
    /// <summary>
    /// When set, SetOffense always shows the fielding rows and also prints the chip's minimum size.
    /// </summary>
    internal bool QaFielding;
    /// <summary>
    /// Index order matters: 0 is third base, 1 is first, 2 is second. _Input maps key bases to
    /// these indices, and FlipTarget returns index 0.
    /// </summary>
    readonly BaseCard[] _bt = new BaseCard[3];
    readonly Control _home = new Control { MouseFilter = MouseFilterEnum.Ignore };
    readonly Chan _homeTy = new Chan(0f);
    readonly Chan _homeA = new Chan(1f);
    /// <summary>
    /// Chip reveal fraction from 0 to 1; ApplyClip turns it into the clip box's right edge.
    /// </summary>
    readonly Chan _clip = new Chan(1f);
    readonly Control _chipClip = new Control { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
    readonly PanelContainer _chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(206, 0) };
    readonly SeatTab _seatTab = new SeatTab();

    public PlayCards(float h)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // The strip fills the bottom 178 pixels of the height h; for example, h = 720 gives top =
        // 542.
        float top = h - 178;
        AddChild(HudKit.At(new Paths(), 0, top, 320, 178));
        // Resting angles are in degrees: third tilts -30, first +30, and second stays upright,
        // matching the left, right and centre dashed paths.
        _bt[0] = new BaseCard(BaseKey(Seat.Solo, 3), "3RA", -30);
        _bt[1] = new BaseCard(BaseKey(Seat.Solo, 1), "1RA", 30);
        _bt[2] = new BaseCard(BaseKey(Seat.Solo, 2), "2DA", 0);
        // Las tres cartas comparten sitio; el giro alrededor del pivote las abre en abanico.
        foreach (BaseCard card in _bt) AddChild(HudKit.At(card, 122, top + 6, 76, 94));

        var homeBack = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        StyleBoxFlat homeBox = ThemeFactory.Box(HudKit.Ink, HudKit.Ink, 3, 6, 0, 0, 0);
        homeBox.ShadowColor = HudKit.Red;
        homeBox.ShadowOffset = new Vector2(4, 4);
        homeBox.ShadowSize = 0;
        homeBack.AddThemeStyleboxOverride("panel", homeBox);
        _home.AddChild(HudKit.At(homeBack, 0, 0, 80, 46));
        HBoxContainer homeRow = UiKit.HBox(7);
        homeRow.MouseFilter = MouseFilterEnum.Ignore;
        homeRow.Alignment = BoxContainer.AlignmentMode.Center;
        // Home uses base slot 4 of the seat's keys.
        _homeCap = new HudCap(BaseKey(Seat.Solo, 4), 26, 13, 30, null, true);
        homeRow.AddChild(_homeCap);
        homeRow.AddChild(HudKit.Lbl("HOME", 15, Fonts.Spaced(Fonts.Display, 1), HudKit.Card, HorizontalAlignment.Left));
        _home.AddChild(HudKit.At(homeRow, 0, 0, 80, 46));
        _homeY = h - 46;
        AddChild(HudKit.At(_home, 120, _homeY, 80, 46));

        // With ClipH = 260, the clip box spans from h - 248 down to h + 12.
        AddChild(HudKit.At(_chipClip, 328, h - ClipH + 12, ClipW, ClipH));
        _chip.AddThemeStyleboxOverride("panel", HudKit.CardBox(12, 10));
        VBoxContainer rows = UiKit.VBox(9);
        rows.MouseFilter = MouseFilterEnum.Ignore;
        _rowSend = new KeyHint(SeatKeys.Label(Seat.Solo, SeatAction.SendAll), "¡Manda!", "a todos");
        _rowHold = new KeyHint(SeatKeys.Label(Seat.Solo, SeatAction.Brake), "Frena", "a todos");
        _rowRun = new KeyHint(SeatKeys.RunLabel(Seat.Solo), "Corre", "tu fildeador");
        _rowCut = new KeyHint(SeatKeys.Label(Seat.Solo, SeatAction.Cutoff), "Relevo", "al cortador");
        _rowSwitch = new KeyHint(SeatKeys.Label(Seat.Solo, SeatAction.Switch), "Cambia", "de fildeador");
        foreach (KeyHint row in new[] { _rowSend, _rowHold, _rowRun, _rowCut, _rowSwitch }) rows.AddChild(row);
        // Arranca en bateo: los renglones de defensa quedan ocultos.
        _rowRun.Visible = _rowCut.Visible = _rowSwitch.Visible = false;
        Label note = HudKit.Lbl(NoteText, 11, Fonts.Mono, HudKit.Muted, HorizontalAlignment.Left);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _note = note;
        rows.AddChild(note);
        _chip.AddChild(rows);
        (PanelContainer tabBox, Label tabLabel) = HudKit.Tab("● EN JUEGO");
        _tab = tabLabel;
        _chipClip.AddChild(HudKit.Pin(HudKit.Tabbed(tabBox, _chip, _seatTab), 0, 1, 10, -12));
    }

    static string BaseKey(Seat seat, int b)
    {
        // Relies on Base1 through Base4 being consecutive enum values; for example, b = 3 gives
        // Base1 + 2.
        return SeatKeys.Label(seat, SeatAction.Base1 + (b - 1));
    }

    /// <summary>Reetiqueta las teclas para el asiento: bases, home, renglones del chip y su pestaña.</summary>
    public void SetSeat(Seat seat, Color teamColor = default)
    {
        // Stored so that _Input reads base keys for this seat rather than Solo.
        _seat = seat;
        _bt[0].SetKey(BaseKey(seat, 3));   // caps follow the seat's own keys
        _bt[1].SetKey(BaseKey(seat, 1));
        _bt[2].SetKey(BaseKey(seat, 2));
        _homeCap.SetKey(BaseKey(seat, 4), null);
        _rowSend.Cap.SetKey(SeatKeys.Label(seat, SeatAction.SendAll), null);
        _rowHold.Cap.SetKey(SeatKeys.Label(seat, SeatAction.Brake), null);
        _rowRun.Cap.SetKey(SeatKeys.RunLabel(seat), null);
        _rowCut.Cap.SetKey(SeatKeys.Label(seat, SeatAction.Cutoff), null);
        _rowSwitch.Cap.SetKey(SeatKeys.Label(seat, SeatAction.Switch), null);
        _seatTab.Set(SeatKeys.SeatTag(seat), teamColor);
    }

    /// <summary>
    /// The third-base card, index 0 in the card array.
    /// </summary>
    public Control FlipTarget => _bt[0];

    public void SetTab(string text)
    {
        _tab.Text = text;
    }

    /// <summary>Muestra un aviso en rojo en lugar de la nota durante unos segundos.</summary>
    public void SetHint(string text)
    {
        // Identical text is not reassigned, but the colour and timer are still reset, so repeating
        // a hint gives it a fresh 2.8 seconds.
        if (_note.Text != text) _note.Text = text;
        _note.SelfModulate = HudKit.Red;
        _hintLeft = HintHold;
        // Processing is switched back on so the countdown runs even after every animation has
        // stopped.
        SetProcess(true);
    }

    /// <summary>
    /// Called from _Process when the timer runs out; it puts back the default note and the muted
    /// colour.
    /// </summary>
    void EndHint()
    {
        _hintLeft = 0f;
        _note.Text = NoteText;
        _note.SelfModulate = HudKit.Muted;
    }

    public void SetOffense(bool offense)
    {
        if (QaFielding)
        {
            offense = false;
            // The print is deferred so that it runs at idle time, after the row visibility below
            // has changed.
            Callable report = Callable.From(() =>
            {
                GD.Print($"QA seat hud: chip {_chip.GetCombinedMinimumSize()} (clip {236f})");
            });
            report.CallDeferred();
        }
        // Offense shows only the send and brake rows, and defense shows only run, cutoff and
        // switch, so the two sets never appear together.
        _rowSend.Visible = _rowHold.Visible = offense;
        _rowRun.Visible = _rowCut.Visible = _rowSwitch.Visible = !offense;
    }

    public override void _Ready()
    {
        // Input is handled only while visible in the tree; _Notification keeps this in sync when
        // visibility changes.
        SetProcessInput(IsVisibleInTree());
    }

    public override void _Notification(int what)
    {
        if (what == NotificationVisibilityChanged) SetProcessInput(IsVisibleInTree());
    }

    public void Intro()
    {
        // The cards are staggered 0.07 seconds apart, with delays of 0, 0.07 and 0.14.
        for (int i = 0; i < 3; i++) _bt[i].Enter(i * 0.07f);
        // Home rises 40 pixels and fades in starting at 0.21 seconds, after the last card's delay.
        _homeTy.From(40f, 0f, 0.4f, HudKit.Out, 0.21f);
        _homeA.From(0f, 1f, 0.4f, HudKit.Out, 0.21f);
        _clip.From(0f, 1f, 0.3f, HudKit.InOut, 0.15f);
        // Applying at once puts the controls at their start values before the first processed
        // frame.
        ApplyClip();
        ApplyHome();
        SetProcess(true);
    }

    public override void _Input(InputEvent e)
    {
        // Only fresh key-down events count; echoes from held keys are ignored.
        if (e is not InputEventKey key || !key.Pressed || key.Echo) return;
        // BaseOf resolves the key against this seat's bindings. Results other than 1, 2 or 3,
        // including home, map to -1 and are dropped.
        int index = SeatKeys.BaseOf(key, _seat) switch
        {
            3 => 0,
            1 => 1,
            2 => 2,
            _ => -1,
        };
        if (index < 0) return;
        _bt[index].Flash();
        // Processing is restarted so the cards are stepped again after the flash.
        SetProcess(true);
    }

    void ApplyClip()
    {
        // Width is 10 + 236 × value: 10 pixels when closed and 246 (ClipW) when fully open; a
        // value of 0.5 gives 128.
        _chipClip.OffsetRight = _chipClip.OffsetLeft + 10f + 236f * _clip.Value;
    }

    void ApplyHome()
    {
        _home.OffsetTop = _homeY + _homeTy.Value;
        _home.OffsetBottom = _home.OffsetTop + 46f;
        // During the fade, alpha saturates once the value reaches 0.4, so 0.2 gives 0.5 and
        // anything from 0.4 up is opaque. After the fade, the raw value is used.
        _home.Modulate = new Color(1, 1, 1, _homeA.Active ? Math.Min(1f, _homeA.Value / 0.4f) : _homeA.Value);
    }

    public override void _Process(double delta)
    {
        // Delta is capped at 0.1 seconds so a long frame hitch cannot jump the animations or the
        // hint timer far ahead.
        float dt = (float)Math.Min(delta, 0.1);
        bool busy = false;
        for (int i = 0; i < 3; i++) busy |= _bt[i].Step(dt);
        // The non-short-circuit | makes both home channels step every frame, even when the first
        // reports activity.
        if (_homeTy.Step(dt) | _homeA.Step(dt))
        {
            busy = true;
            ApplyHome();
        }
        if (_clip.Step(dt))
        {
            busy = true;
            ApplyClip();
        }
        if (_hintLeft > 0f)
        {
            _hintLeft -= dt;
            if (_hintLeft <= 0f) EndHint();
            else busy = true;
        }
        // Processing stops only when no card, channel or hint timer is active; SetHint, Intro and
        // _Input turn it back on.
        if (!busy) SetProcess(false);
    }

    /// <summary>Renglón del chip: la tecla, la orden en mayúsculas y a quién va.</summary>
    sealed partial class KeyHint : HBoxContainer
    {
        public readonly HudCap Cap;

        public KeyHint(string key, string word, string note)
        {
            MouseFilter = MouseFilterEnum.Ignore;
            AddThemeConstantOverride("separation", 8);
            // Smaller than the base-card caps (21 against 26).
            Cap = new HudCap(key, 21, 11, 0, null, false);
            AddChild(Cap);
            AddChild(HudKit.Lbl(word.ToUpperInvariant(), 18, Fonts.Display, HudKit.Ink, HorizontalAlignment.Left));
            AddChild(HudKit.Lbl(note, 11, Fonts.Mono, HudKit.Soft, HorizontalAlignment.Left));
        }
    }

    /// <summary>Carta de una base: su tecla y su letra, girada en reposo y con entrada animada.</summary>
    sealed partial class BaseCard : Control
    {
        readonly StyleBoxFlat _box;
        readonly float _rest;
        readonly Chan _rot;
        /// <summary>
        /// Resting offsets, captured from the layout on the first Apply.
        /// </summary>
        float _x0;
        float _y0;
        bool _placed;
        readonly HudCap _cap;
        readonly Chan _ty = new Chan(0f);
        readonly Chan _a = new Chan(1f);
        /// <summary>
        /// -1 means no flash is running; Flash resets it to 0.
        /// </summary>
        float _flashT = -1f;

        public BaseCard(string key, string word, float rest)
        {
            MouseFilter = MouseFilterEnum.Ignore;
            _rest = rest;
            _rot = new Chan(rest);
            // The pivot sits 186 pixels down, below the 94-pixel-tall card, so the three cards
            // swing on arcs around a shared point beneath them, which spreads them into a fan.
            PivotOffset = new Vector2(38, 186);
            _box = ThemeFactory.Box(HudKit.Card, HudKit.Ink, 3, 8, 0, 0, 0);
            _box.ShadowColor = HudKit.Ink;
            _box.ShadowOffset = new Vector2(4, 4);
            _box.ShadowSize = 0;
            var back = new Panel { MouseFilter = MouseFilterEnum.Ignore };
            back.AddThemeStyleboxOverride("panel", _box);
            AddChild(HudKit.At(back, 0, 0, 76, 94));
            VBoxContainer column = UiKit.VBox(8);
            column.MouseFilter = MouseFilterEnum.Ignore;
            column.Alignment = BoxContainer.AlignmentMode.Center;
            _cap = new HudCap(key, 26, 13, 30, null, false);
            _cap.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            column.AddChild(_cap);
            column.AddChild(HudKit.Lbl(word, 17, Fonts.Spaced(Fonts.Display, 1), HudKit.Ink, HorizontalAlignment.Center));
            AddChild(HudKit.At(column, 4, 0, 68, 94));
        }

        public void SetKey(string key)
        {
            _cap.SetKey(key, null);
        }

        /// <summary>
        /// Applying on ready shows the resting rotation even if Intro is never called.
        /// </summary>
        public override void _Ready()
        {
            Apply();
        }

        public void Enter(float delay)
        {
            _ty.From(40f, 0f, 0.4f, HudKit.Out, delay);
            // Rotates from upright to the card's resting angle while it slides and fades in.
            _rot.From(0f, _rest, 0.4f, HudKit.Out, delay);
            _a.From(0f, 1f, 0.4f, HudKit.Out, delay);
            Apply();
        }

        public void Flash()
        {
            _flashT = 0f;
        }

        void Apply()
        {
            // The first call records the layout offsets; every later call only adds the vertical
            // slide to them, so the card never drifts.
            if (!_placed)
            {
                _x0 = OffsetLeft;
                _y0 = OffsetTop;
                _placed = true;
            }
            float y = _y0 + _ty.Value;
            OffsetLeft = _x0;
            OffsetRight = _x0 + 76f;
            OffsetTop = y;
            OffsetBottom = y + 94f;
            Rotation = Mathf.DegToRad(_rot.Value);
            // Same fade curve as the home plate: full alpha once the value reaches 0.4 while the
            // fade is running.
            Modulate = new Color(1, 1, 1, _a.Active ? Math.Min(1f, _a.Value / 0.4f) : _a.Value);
        }
    }

    /// <summary>Las tres líneas discontinuas que salen de home hacia las bases.</summary>
    sealed partial class Paths : Control
    {
        /// <summary>
        /// Card colour at 90% alpha.
        /// </summary>
        static readonly Color C = new Color(Palette.Card, 0.9f);

        public Paths()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            // Each line starts near the home plate and runs toward the left, centre or right card;
            // the coordinates are local to the Paths control placed at (0, top).
            DrawDashedLine(new Vector2(150, 132), new Vector2(116, 110), C, 2f, 4.5f, false, true);
            DrawDashedLine(new Vector2(160, 132), new Vector2(160, 100), C, 2f, 4.5f, false, true);
            DrawDashedLine(new Vector2(170, 132), new Vector2(204, 110), C, 2f, 4.5f, false, true);
        }
    }
}
