using Godot;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

// El panel de control abajo a la derecha: franja de teclas
// (Tab box · F1 ayuda · Esc pausa) con la pestaña de la banca, o
// "Siguiente ›" + "Simular resto" en la repetición de jugadas. La banca
// despliega hasta ocho platos en abanico por encima de la franja; arriba y
// abajo mueven la preselección y la acción dispara el plato marcado.
// Encima queda la terminal con las dos últimas líneas. Emite Pressed con la
// acción elegida.
public partial class ControlStrip : Control
{
    /// <summary>
    /// The panel is a fixed 760×320 box; the offsets below keep it Margin pixels in from the
    /// bottom-right corner.
    /// </summary>
    public const float W = 760, H = 320;
    public const float Margin = 24f, FanW = 168f, FanH = 30f, FanBottom = 46f;
    public const float LogRight = 196f, LogBottom = 48f;
    const int Pool = 8;

    readonly PanelContainer _strip;
    readonly Control _sys;        // teclas fijas: Tab box · F1 ayuda · Esc pausa
    readonly Control _sep;        // separador ante la pestaña de la banca
    readonly PanelContainer _btab; readonly HudCap _own, _nextCap;
    readonly SeatTab _seatChip = new SeatTab(), _seatChip2 = new SeatTab(); readonly HudCap _own2;
    Seats.Seat _seat;
    bool _pair; int _focus = -1;   // plato preseleccionado del abanico, -1 sin ninguno
    readonly Chevron _chev; readonly StripButton _next, _sim;
    readonly FanButton[] _fan = new FanButton[Pool];
    readonly BenchAct[] _act = new BenchAct[Pool];
    int _n; bool _open;
    readonly PanelContainer _logBox;
    readonly Label _logOld, _logNew;
    Kind _kind;

    public event System.Action<BenchAct>? Pressed;

    public ControlStrip()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // anclado a la esquina inferior derecha
        AnchorLeft = AnchorRight = 1; AnchorTop = AnchorBottom = 1;
        OffsetLeft = -W - Margin; OffsetRight = -Margin;
        OffsetTop = -H - Margin; OffsetBottom = -Margin;

        // La terminal: dos líneas sobre la franja, sin borde inferior.
        var log = ThemeFactory.Box(HudKit.Card, HudKit.Ink, 2, 5, 10);
        log.ContentMarginTop = 5; log.ContentMarginBottom = 4;
        log.BorderWidthBottom = 0;
        log.CornerRadiusBottomRight = log.CornerRadiusBottomLeft = 0;
        _logBox = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        _logBox.AddThemeStyleboxOverride("panel", log);
        var lv = UiKit.VBox(1);
        lv.MouseFilter = MouseFilterEnum.Ignore;
        // La línea vieja arriba, la nueva debajo.
        _logOld = LogLabel(Fonts.Mono, HudKit.Soft);
        _logNew = LogLabel(Fonts.MonoSemi, HudKit.Ink);
        lv.AddChild(_logOld); lv.AddChild(_logNew);
        _logBox.AddChild(lv);
        AddChild(HudKit.Pin(_logBox, 1, 1, -ControlStrip.LogRight,
                            -ControlStrip.LogBottom));

        // Los platos del abanico, ocultos hasta que EndBench los coloca.
        for (int k = 0; k < Pool; k++)
        {
            // Copy the loop variable so each plato's handler fires OnFan with its own index, not
            // the final value of k.
            int i = k;
            _fan[k] = new FanButton();
            _fan[k].Pressed += () => OnFan(i);
            // Every plato shares one base rectangle; Pose moves each one up from there with its
            // own offset.
            AddChild(HudKit.At(_fan[k], 592f, 244f, FanW, FanH));
        }

        // La franja de abajo.
        _strip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        _strip.AddThemeStyleboxOverride("panel", HudKit.CardBox(12, 0));
        _strip.CustomMinimumSize = new Vector2(0f, 38f);
        var v = UiKit.HBox(11);
        v.MouseFilter = MouseFilterEnum.Ignore;

        // Las teclas fijas.
        var sys = UiKit.HBox(11);
        sys.MouseFilter = MouseFilterEnum.Ignore;
        foreach (var (key, da) in new[] { ("Tab", "box"), ("F1", "ayuda"),
                                           ("Esc", "pausa") })
        {
            var item = UiKit.HBox(5);
            item.MouseFilter = MouseFilterEnum.Ignore;
            item.AddChild(new HudCap(key, 21, 11, 0));
            item.AddChild(HudKit.Lbl(da, 11, Fonts.Mono, HudKit.Soft));
            sys.AddChild(item);
        }
        _sys = sys;
        v.AddChild(sys);

        // Separador y pestaña de la banca; un clic en cualquier punto de la
        // pestaña la abre o la cierra.
        _sep = new ColorRect { Color = new Color(HudKit.Ink.R, HudKit.Ink.G, HudKit.Ink.B, 0.25f),
                               CustomMinimumSize = new Vector2(2f, 20f),
                               MouseFilter = MouseFilterEnum.Ignore,
                               SizeFlagsVertical = SizeFlags.ShrinkCenter };
        v.AddChild(_sep);
        var tabSb = ThemeFactory.BoxCached(HudKit.Ink, HudKit.Ink, 0, 4, 6);
        _btab = new PanelContainer { MouseFilter = MouseFilterEnum.Stop,
                                     MouseDefaultCursorShape = CursorShape.PointingHand };
        _btab.AddThemeStyleboxOverride("panel", tabSb);
        _btab.CustomMinimumSize = new Vector2(0f, 26f);
        _btab.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _btab.TooltipText = $"La banca ({SeatKeys.Label(Seats.Seat.Solo, Seats.SeatAction.Bench)}): cambios, lanzador y jugadas especiales.";
        var tabRow = UiKit.HBox(5);
        tabRow.MouseFilter = MouseFilterEnum.Ignore;
        _own = new HudCap(SeatKeys.Label(Seats.Seat.Solo, Seats.SeatAction.Bench), 18, 10, 0);
        _own.ShadowOn(HudKit.Card);
        _seatChip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        tabRow.AddChild(_seatChip);
        tabRow.AddChild(_own);
        _own2 = new HudCap(SeatKeys.Label(Seats.Seat.P2, Seats.SeatAction.Bench), 18, 10, 0) { Visible = false };
        _own2.ShadowOn(HudKit.Card);
        _seatChip2.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        tabRow.AddChild(_seatChip2);
        tabRow.AddChild(_own2);
        tabRow.AddChild(HudKit.Lbl("BANCA", 12, Fonts.Spaced(Fonts.Display, 1), HudKit.Card));
        _chev = new Chevron { CustomMinimumSize = new Vector2(9f, 6f),
                              SizeFlagsVertical = SizeFlags.ShrinkCenter,
                              PivotOffset = new Vector2(4.5f, 3f) };
        tabRow.AddChild(_chev);
        _btab.AddChild(tabRow);
        _btab.GuiInput += e =>
        {
            // Only a left-button press toggles, so release and other buttons do nothing here.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                // Accepting the event keeps the same click from reaching the controls behind the
                // tab.
                Toggle(); _btab.AcceptEvent();
            }
        };
        v.AddChild(_btab);

        // Los botones de la repetición de jugadas.
        _next = new StripButton("Siguiente ›", "Enter", keyLit: true);
        _nextCap = _next.Cap;
        // Close the fan before raising Pressed, so a handler that reads BenchOpen sees it closed.
        _next.Pressed += () => { Close(); Pressed?.Invoke(BenchAct.Next); };
        _sim = new StripButton("Simular resto");
        _sim.TooltipText = Alnora.Game.Ui.Help.Tip("jugar_simular");
        _sim.Pressed += () => { Close(); Pressed?.Invoke(BenchAct.SimRest); };
        v.AddChild(_next);
        v.AddChild(_sim);

        _strip.AddChild(v);
        AddChild(HudKit.Pin(_strip, 1, 1));
        SetKind(Kind.Keys);
    }

    // Etiqueta de la terminal: recorta con puntos suspensivos.
    static Label LogLabel(Font f, Color c)
    {
        var l = HudKit.Lbl("", 11, f, c);
        l.ClipText = true;
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        return l;
    }

    public void SetKind(Kind k, string next = "Siguiente ›")
    {
        _kind = k;
        // Hidden hides the whole control, log included; Play shows only Next and Simulate Rest.
        Visible = k != Kind.Hidden;
        bool keys = k == Kind.Keys;
        bool both = keys;
        _sys.Visible = _sep.Visible = _btab.Visible = both;
        _next.Visible = _sim.Visible = k == Kind.Play;
        _next.SetText(next);
        // Leaving Keys collapses an open fan, since its tab is about to be hidden.
        if (!keys) Close();
        // Sin la pestaña ni las teclas, la terminal se pega a la esquina.
        _logBox.OffsetLeft = _logBox.OffsetRight = keys ? -ControlStrip.LogRight : 0;
        _logBox.OffsetTop = _logBox.OffsetBottom = -ControlStrip.LogBottom;
    }

    /// <summary>
    /// This only resets the count. Plates past the new count are hidden later by EndBench.
    /// </summary>
    public void BeginBench() { _n = 0; }

    public void AddBench(BenchAct act, string label, bool enabled = true,
                         string tip = "")
    {
        // Actions past the eighth are dropped without a message.
        if (_n >= Pool) return;
        _act[_n] = act;
        _fan[_n].Set(label, enabled, tip);
        _n++;
    }

    public void EndBench()
    {
        // Move the focus if it points past the new list or at a plato that is now disabled. An
        // open fan gets the first eligible plato; a closed one gets none.
        if (_focus >= _n || (_focus >= 0 && !_fan[_focus].Enabled))
            Focus(_open ? FirstEnabled() : -1);
        for (int k = 0; k < Pool; k++)
            if (k >= _n) _fan[k].Visible = false;
        // This places the plates without animation, so an open fan redrawn after a rebuild snaps
        // into place.
        Pose(false);
    }

    public bool BenchOpen => _open;
    public void Toggle()
    {
        // The bench can only open while the key strip is shown.
        if (_kind == Kind.Keys) Open(!_open);
    }
    public void Close()
    {
        if (_open) Open(false);
    }

    void Open(bool open)
    {
        _open = open;
        // Al abrir se preselecciona la primera acción habilitada.
        Focus(open ? FirstEnabled() : -1);
        // Turn the chevron half a turn so it points the other way while the fan is open.
        _chev.Rotation = open ? Mathf.Pi : 0f;
        Pose(true);
    }

    void OnFan(int i)
    {
        // Stale indexes and disabled plates are ignored, whether they come from a click or from
        // FanKey.
        if (i >= _n || !_fan[i].Enabled) return;
        var a = _act[i];
        Close();
        Pressed?.Invoke(a);
    }

    // El dueño de la banca: su tecla, su chapa y su color.
    public void SetSeat(Seats.Seat seat, Color teamColor = default)
    {
        _seat = seat;
        // In pass-and-play the labels come from SetPair, so here only the seat is stored and the
        // fan refreshed.
        if (_pair) { EndBench(); return; }      // los pares llegan por SetPair
        _own.SetKey(SeatKeys.Label(seat, Seats.SeatAction.Bench));
        _seatChip.Set(SeatKeys.SeatTag(seat), teamColor);
        _btab.TooltipText = $"La banca ({SeatKeys.Label(seat, Seats.SeatAction.Bench)}): cambios, lanzador y jugadas especiales.";
        EndBench();
    }

    // Pass-and-play: las dos bancas, cada una con su tecla.
    public void SetPair(Color j1, Color j2)
    {
        _pair = true;
        _seatChip.Set(SeatKeys.SeatTag(Seats.Seat.P1), j1);
        _own.SetKey(SeatKeys.Label(Seats.Seat.P1, Seats.SeatAction.Bench));
        _seatChip2.Set(SeatKeys.SeatTag(Seats.Seat.P2), j2);
        _own2.SetKey(SeatKeys.Label(Seats.Seat.P2, Seats.SeatAction.Bench));
        _own2.Visible = true;
        _btab.TooltipText = $"La banca de cada uno: " +
                            $"{SeatKeys.Label(Seats.Seat.P1, Seats.SeatAction.Bench)} para J1, " +
                            $"{SeatKeys.Label(Seats.Seat.P2, Seats.SeatAction.Bench)} para J2 " +
                            "(cambios, lanzador y jugadas especiales).";
        // In pair mode the stored seat is always P1.
        _seat = Seats.Seat.P1;
        EndBench();
    }

    // Con el abanico abierto, arriba y abajo mueven la preselección y la
    // acción dispara el plato marcado.
    public bool FanKey(Seats.SeatActs a)
    {
        if (!_open) return false;
        if (a.Has(Seats.SeatAction.RunUp))
        {   // hacia los de ARRIBA
            // With no focus, counting down from _n starts the search at the last plato, the one
            // nearest the strip.
            Focus(Step(_focus < 0 ? _n : _focus, -1));
            return true;
        }
        if (a.Has(Seats.SeatAction.RunDown))
        {   // hacia los de ABAJO
            // With no focus, counting up from -1 starts the search at plato 0.
            Focus(Step(_focus < 0 ? -1 : _focus, 1));
            return true;
        }
        if (a.Has(Seats.SeatAction.Action))
        {
            // The action key is used up even with nothing focused, so it never falls through to
            // other handlers.
            if (_focus >= 0) OnFan(_focus);
            return true;
        }
        return false;
    }

    int Step(int from, int d)
    {
        // Disabled plates are skipped, and the search stops at either end.
        for (int i = from + d; i >= 0 && i < _n; i += d)
            if (_fan[i].Enabled) return i;
        // Nothing enabled in that direction, so the focus stays where it is. Pressing again at an
        // end has no effect.
        return _focus;         // sin más hacia ese lado: las puntas no se pasan
    }

    int FirstEnabled()
    {
        // Simulate Rest and Leave are passed over on the first pass, so opening the fan does not
        // point at an action that ends or skips play. They are only picked when nothing else is
        // enabled.
        for (int i = 0; i < _n; i++)
            if (_fan[i].Enabled && _act[i] != BenchAct.SimRest
                && _act[i] != BenchAct.Leave) return i;
        for (int i = 0; i < _n; i++) if (_fan[i].Enabled) return i;
        return -1;             // todo deshabilitado: no hay nada que preseleccionar
    }

    // Marca el plato preseleccionado y desmarca el anterior.
    void Focus(int i)
    {
        // The bounds check keeps a stale or -1 index from touching the array.
        if (_focus >= 0 && _focus < Pool) _fan[_focus].SetFocused(false);
        _focus = i;
        // Callers pass either -1 or an index below _n.
        if (i >= 0) _fan[i].SetFocused(true);
    }

    public int FanFocus => _focus;
    // La acción del plato preseleccionado, si lo hay.
    public BenchAct? FanFocusAct => _focus >= 0 && _focus < _n ? _act[_focus] : null;

    // Qué muestra la franja: teclas y banca, los botones de la repetición,
    // o nada.
    public enum Kind { Keys, Play, Hidden }

    // Coloca los platos: abiertos en abanico escalonado hacia arriba,
    // cerrados bajados y transparentes.
    void Pose(bool animate)
    {
        for (int i = 0; i < _n; i++)
        {
            // d is the distance from the last plato, so the last one stays at the base and earlier
            // ones stack higher. For example, with _n = 3, plato 0 rises 68 px and tilts -5°,
            // plato 1 rises 34 px and tilts -2.5°, and plato 2 stays put.
            int d = _n - 1 - i;
            if (_open)
                _fan[i].To(-d * 34, -d * 2.5f, 1f, 1f, animate ? i * 0.045f : 0f, animate);
            else
                _fan[i].To(10f, 0f, 0.92f, 0f, 0f, animate);
        }
        // _Process only runs while an animation is in progress, and it switches itself off when
        // done.
        if (animate) SetProcess(true);
    }

    // Anima los platos mientras alguno se mueve.
    public override void _Process(double delta)
    {
        // The frame step is capped at 0.1 s, so a long stall does not make the animation jump to
        // its end.
        float dt = (float)System.Math.Min(delta, 0.1);
        bool live = false;
        // Use |= rather than ||, so every plato advances this frame.
        for (int i = 0; i < _n; i++) live |= _fan[i].Step(dt);
        if (!live) SetProcess(false);
    }

    // La terminal: la línea nueva abajo y la anterior encima.
    public const float LogMaxW = 330f;
    public void Log(string line)
    {
        // The new line pushes the previous one up a row.
        _logOld.Text = _logNew.Text;
        // The old label keeps the width it was measured with, so it does not resize as it moves
        // up.
        _logOld.CustomMinimumSize = _logNew.CustomMinimumSize;   // se fueron juntas
        _logNew.Text = line;
        // Se mide con la fuente de la línea nueva; el tope es LogMaxW.
        float w = Fonts.MonoSemi.GetStringSize(line, HorizontalAlignment.Left,
            -1f, 11).X + 2f;
        _logNew.CustomMinimumSize = new Vector2(System.Math.Min(w, LogMaxW), 0);
        // Until a second line arrives, the empty top row stays hidden.
        _logOld.Visible = _logOld.Text.Length > 0;
    }

    // Un plato del abanico: botón con la etiqueta en mayúsculas, animado con
    // To y Step.
    sealed partial class FanButton : Button
    {
        readonly Label _label;
        readonly StyleBoxFlat _n, _hv, _foc;
        bool _focused;  // preseleccionado en el abanico
        public bool Enabled { get; private set; } = true;
        // Desplazamiento, giro, escala y alfa animados; la posición base se
        // toma la primera vez.
        readonly Chan _ty = new Chan(10f), _rot = new Chan(0f), _sc = new Chan(0.92f),
             _a = new Chan(0f);
        float _x0, _y0; bool _placed;

        public FanButton()
        {
            FocusMode = FocusModeEnum.None;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            Flat = false;
            _n = ThemeFactory.BoxCached(HudKit.Card, HudKit.Ink, 2, 5, 10, 0, 3);
            _hv = ThemeFactory.BoxCached(Palette.PaperDark, HudKit.Ink, 2, 5, 10, 0, 3);
            _foc = ThemeFactory.BoxCached(Palette.PaperDark, HudKit.Red, 2, 5, 10, 0, 3);
            AddThemeStyleboxOverride("normal", _n);
            AddThemeStyleboxOverride("hover", _hv);
            AddThemeStyleboxOverride("pressed", _hv);
            AddThemeStyleboxOverride("disabled", _n);
            AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            // Pivot at the bottom-right corner, so rotation and scale swing the plato around that
            // point.
            PivotOffset = new Vector2(ControlStrip.FanW, ControlStrip.FanH);
            var row = UiKit.HBox(6);
            row.MouseFilter = MouseFilterEnum.Ignore;
            _label = HudKit.Lbl("", 13, Fonts.DisplayBold, HudKit.Ink);
            row.AddChild(_label);
            AddChild(HudKit.At(row, 10, 0, ControlStrip.FanW - 20, ControlStrip.FanH));
            Visible = false;
        }

        public void Set(string label, bool enabled, string tip)
        {
            _label.Text = label.ToUpperInvariant();   // las etiquetas en mayúsculas
            Enabled = enabled; Disabled = !enabled; TooltipText = tip;
            SelfModulate = new Color(1, 1, 1, enabled ? 1f : 0.55f);
        }

        // Borde rojo mientras está preseleccionado.
        public void SetFocused(bool on)
        {
            // Calls that would not change the state are skipped, so overrides are not reapplied.
            if (on == _focused) return;
            _focused = on;
            AddThemeStyleboxOverride("normal", on ? _foc : _n);
            AddThemeStyleboxOverride("hover", on ? _foc : _hv);
        }

        public void To(float ty, float rot, float sc, float a, float delay, bool animate)
        {
            // The base offset is read once, on the first call, after HudKit.At has placed the
            // button. Apply rewrites the offsets from then on.
            if (!_placed) { _x0 = OffsetLeft; _y0 = OffsetTop; _placed = true; }
            // Show the plato before fading it in. Hiding happens only in Apply, once alpha reaches
            // zero and the fade has ended.
            if (a > 0f) Visible = true;
            if (animate)
            {
                _ty.Go(ty, 0.34f, HudKit.Out, delay);
                _rot.Go(rot, 0.34f, HudKit.Out, delay);
                _sc.Go(sc, 0.34f, HudKit.Out, delay);
                // Alpha uses a shorter, linear fade than the 0.34 s motion, so it settles first.
                _a.Go(a, 0.20f, Ease.Linear, delay);
            }
            else
            {
                _ty.Set(ty); _rot.Set(rot); _sc.Set(sc); _a.Set(a);
            }
            Apply();
        }

        public bool Step(float dt)
        {
            // Use a non-short-circuit | so all four channels advance on every step.
            bool live = _ty.Step(dt) | _rot.Step(dt) | _sc.Step(dt) | _a.Step(dt);
            if (live) Apply();
            return live;
        }

        void Apply()
        {
            float top = _y0 + _ty.Value;
            OffsetLeft = _x0;
            OffsetRight = _x0 + ControlStrip.FanW;
            OffsetTop = top;
            OffsetBottom = top + ControlStrip.FanH;
            Rotation = Mathf.DegToRad(_rot.Value);
            Scale = new Vector2(_sc.Value, _sc.Value);
            Modulate = new Color(1, 1, 1, _a.Value);
            if (_a.Value <= 0f && !_a.Active) Visible = false;
            // Clicks follow the target alpha, so a closing plato stops taking clicks at once and
            // an opening one takes them before it is fully visible.
            MouseFilter = _a.Target > 0f ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        }
    }

    // Botón de la franja: etiqueta en mayúsculas y tecla opcional sobre un
    // panel que cambia de fondo al pasar el ratón.
    sealed partial class StripButton : PanelContainer
    {
        readonly Label _label;
        readonly StyleBoxFlat _n, _hv;
        public readonly HudCap Cap;

        public event System.Action? Pressed;

        public void SetText(string text) { _label.Text = text.ToUpperInvariant(); }
    }

    // El triángulo de la pestaña; gira al abrir la banca.
    sealed partial class Chevron : Control
    {
        static readonly Vector2[] Pts =
        {
            new(4.5f, 0), new(9f, 6), new(0f, 6)
        };
        static readonly Color[] Col = { Palette.Card };
        public Chevron() { MouseFilter = MouseFilterEnum.Ignore; }

        public override void _Draw()
        {
            DrawPolygon(Pts, Col);
        }
    }
}
