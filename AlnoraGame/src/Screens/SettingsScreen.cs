/*
 * Builds a fixed 1440×900 settings page with two cards: on the left, five setting rows that read
 * and write the static `Settings` values; on the right, read-only key guides and a base diagram.
 * Each row holds no value of its own. It gets closures from the screen that read the current value
 * and apply a step or an exact volume. Every change goes through `Apply`, which updates
 * `Settings`, runs any side effect such as the window mode or the audio buses, and saves at once.
 * Arrow keys move `_sel` and change the selected row, while mouse input reaches `Select` and
 * `SettingRow.Click` through `PosterFocus.Wire`. Escape sets `_leaving`, which blocks all later
 * selection and input before returning to the main menu.
 */
using System;
using System.Collections.Generic;
using Godot;
using Alnora.Game.Audio;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Ajustes — 1440×900 con la Página completa: cabecera de página, aviso de
/// que se guarda solo, el Guide en dos tarjetas y el pie de estado. Se
/// guarda solo: cada ajuste persiste al momento (Settings).
/// </summary>
public partial class SettingsScreen : Control
{
    /// <summary>
    /// Design size of the page; `Layout` centres a stage of exactly this size in whatever size the
    /// screen has.
    /// </summary>
    private static readonly Vector2 StageSize = new(1440, 900);

    /// <summary>
    /// Decides how a row behaves: `Choice` cycles an index into `Values`, while `Volume` holds a
    /// level from 0 to 10 drawn as cells.
    /// </summary>
    private enum Kind { Choice, Volume }

    /// <summary>
    /// `Id` is the key matched by the switches in `Value` and `Apply`. `Values` is only read for
    /// `Choice` items, and `New` adds the NUEVO tag after the title.
    /// </summary>
    private sealed record Item(string Id, string Title, string Desc, Kind Kind,
        string[] Values, bool New = false);

    /// <summary>
    /// The array order is the row order, and its indices are shared with `_rows` and `_sel`. For
    /// `Choice` items the stored value is an index into `Values`, so each list's order must match
    /// the mapping in `Value` and `Apply`. For example, "motion" index 1 ("Sí") means
    /// `ReducedMotion` is true, but "lectura" index 0 ("Sí") means `SwingReadout` is true.
    /// </summary>
    private static readonly Item[] Items =
    [
        new("screen", "Pantalla", "Pantalla completa sin bordes o ventana. F11 o Ctrl+F "
            + "también lo cambian.", Kind.Choice, ["Pantalla completa", "Ventana"], false),
        new("motion", "Movimiento reducido", "Quita cortinas, deslizamientos y bucles: imágenes "
            + "fijas y cambios al instante.", Kind.Choice, ["No", "Sí"], true),
        new("music", "Música", "Música de los menús.", Kind.Volume, [], true),
        new("sfx", "Efectos", "Bate, tiros, guantes y el público de las gradas.",
            Kind.Volume, [], true),
        new("lectura", "Lectura del swing", "Tras tu swing: si fue temprano, a tiempo o tarde, "
            + "y por cuántos ms.", Kind.Choice, ["Sí", "No"], true),
    ];

    /// <summary>El Guide resumido: cada bloque es (grupo, por decidir, filas
    /// teclas→acción).</summary>
    private static readonly (string, bool, (string[] Keys, string Action)[])[] KeyGroups =
    [
        ("Menús", false,
        [
            (["←", "→", "↑", "↓"], "Mover"),
            (["Enter"], "Abrir · aceptar"),
            (["Esc"], "Atrás"),
            (["F1"], "Ayuda"),
            (["F11"], "Pantalla / ventana"),
        ]),
        ("Lanzar", false,
        [
            (["A", "D"], "Punto final (toca: fino)"),
            (["Z", "X", "C"], "Sus tres lanzamientos"),
            (["K"], "Medidor: abrir, esfuerzo y precisión"),
        ]),
        ("Batear", false,
        [
            (["K"], "Swing"),
            (["A", "D"], "Mantener: halar / al lado contrario"),
        ]),
        ("Entre turnos", false,
        [
            (["Enter"], "Siguiente ›"),
            (["B"], "Abanico BANCA: jugadas y cambios"),
        ]),
    ];

    /// <summary>Las teclas de la jugada en vivo, junto al rombo.</summary>
    private static readonly (string[] Keys, string Action)[] LiveRows =
    [
        (["L", "I", "J", "K"], "1ra · 2da · 3ra · home"),
        (["E"], "¡MANDA! bateando · relevo fildeando"),
        (["Q"], "FRENA bateando · cambia fildeando"),
        (["W", "A", "S", "D"], "Corre con tu fildeador"),
    ];

    /// <summary>
    /// One style box shared by every group header, created on first use by `GroupHead`.
    /// </summary>
    private static StyleBoxFlat? _groupHead;

    private readonly Main _main;
    private readonly Control _stage = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly MenuTopBar _top = new("Ajustes");
    private readonly List<SettingRow> _rows = [];
    private readonly Label _desc;
    /// <summary>
    /// Index of the focused row, valid for both `_rows` and `Items`.
    /// </summary>
    private int _sel;
    /// <summary>
    /// Set once Escape is accepted; after that, `Select` and `_UnhandledInput` do nothing, so no
    /// setting can change while the screen is leaving.
    /// </summary>
    private bool _leaving;

    public SettingsScreen(Main main)
    {
        _main = main;
        MouseFilter = MouseFilterEnum.Stop;
        AddChild(MenuParts.Page(2));
        AddChild(_top);
        AddChild(_stage);
        // All cards and the hint use coordinates inside this stage, so centring the stage moves
        // the whole page together.
        _stage.Size = StageSize;

        // ── Izquierda: Juego ─────────────────────────────────────────────
        var left = new Sheet("Juego", null) { Position = new Vector2(40, 136), Size = new Vector2(640, 720) };
        _stage.AddChild(left);
        for (var i = 0; i < Items.Length; i++)
        {
            // Copies the loop variable, because the `for` variable is shared by all iterations;
            // without the copy, every closure would see `Items.Length` and index out of range.
            var idx = i;
            // The row reads its value through `Value` at draw time and reports arrow clicks and
            // cell clicks back to `Change` and `SetVolume` with its own index.
            var row = new SettingRow(Items[i], () => Value(Items[idx]), d => Change(idx, d),
                v => SetVolume(idx, v))
            {
                Position = new Vector2(3, 55 + i * 92), Size = new Vector2(634, 92),
            };
            // One callback focuses this row; the other forwards the current local mouse position
            // to `Click`, which decides what part of the value box was hit.
            PosterFocus.Wire(row, () => Select(idx), () => row.Click(row.GetLocalMousePosition()));
            _rows.Add(row);
            left.AddChild(row);
        }
        // The foot ends at y 717, just inside the sheet's 3-pixel border at its 720 height.
        var foot = new Foot { Position = new Vector2(3, 663), Size = new Vector2(634, 54) };
        left.AddChild(foot);
        // Shows the focused item's `Desc`; `Select` rewrites it on every focus change, and text
        // that is too long is cut with an ellipsis.
        _desc = UiKit.Label("", 15, Palette.OnInk, Fonts.MonoSemi);
        _desc.ClipText = true;
        _desc.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _desc.Position = new Vector2(26, 0);
        _desc.Size = new Vector2(418, 54);
        foot.AddChild(_desc);
        // El aviso se dimensiona a su texto: ancho fijo dejaba la ✓ pegada al
        // borde izquierdo. Se ancla al borde derecho del pie.
        var autosave = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        autosave.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Palette.Card, null, 0, 3, 10));
        autosave.AddChild(UiKit.Label("✓ SE GUARDA SOLO", 18, Palette.Ink,
            Fonts.Spaced(Fonts.Display, 1)));
        foot.AddChild(autosave);
        // The notice is sized from its label's minimum size, right-aligned to x 608 inside the
        // 634-wide foot and centred vertically; a 30-pixel-tall notice lands at y 12.
        var as_size = autosave.GetCombinedMinimumSize();
        autosave.Size = as_size;
        autosave.Position = new Vector2(608 - as_size.X, (54 - as_size.Y) / 2f);

        // ── Derecha: Teclas (consulta) ───────────────────────────────────
        var right = new Sheet("Teclas", "solo consulta")
        { Position = new Vector2(712, 136), Size = new Vector2(688, 720) };
        _stage.AddChild(right);
        right.AddChild(new Diamond { Position = new Vector2(24, 71), Size = new Vector2(260, 236) });

        // The live-play group sits right of the diamond: 302 + 362 = 664, which leaves a 24-pixel
        // margin to the 688-wide sheet edge.
        const float tbdGroupW = 362;
        var liveGroup = Group("Jugada en vivo", false, LiveRows, tbdGroupW, 128);
        liveGroup.Position = new Vector2(302, 81);
        right.AddChild(liveGroup);
        const float gap = 24;
        // Two columns with 24-pixel side margins and a 24-pixel gap: (688 − 48 − 24) / 2 = 308, so
        // the second column starts at x 356 and ends at 664.
        float col = (688 - 48 - gap) / 2;
        // Groups are laid out column by column: entries 0 and 2 go in the left column, and entries
        // 1 and 3 in the right one.
        var colA = UiKit.VBox(16, Group(KeyGroups[0].Item1, KeyGroups[0].Item2, KeyGroups[0].Item3, col),
            Group(KeyGroups[2].Item1, KeyGroups[2].Item2, KeyGroups[2].Item3, col));
        var colB = UiKit.VBox(16, Group(KeyGroups[1].Item1, KeyGroups[1].Item2, KeyGroups[1].Item3, col),
            Group(KeyGroups[3].Item1, KeyGroups[3].Item2, KeyGroups[3].Item3, col));
        colA.Position = new Vector2(24, 325);
        colA.Size = new Vector2(col, 0);
        colB.Position = new Vector2(24 + col + gap, 325);
        colB.Size = new Vector2(col, 0);
        right.AddChild(colA);
        right.AddChild(colB);
        var hint = MenuParts.Hint(Palette.Ink, Palette.InkSoft, "↑ ↓", "elegir", "← →", "cambiar", "Esc", "menú");
        // Placed under both cards, which end at y 856 (136 + 720).
        hint.Position = new Vector2(40, 868);
        _stage.AddChild(hint);

        Resized += Layout;
        // Focuses the first row at start, so one row is highlighted and the foot already shows a
        // description.
        Select(0, animate: false);
    }

    /// <summary>Encabezado de grupo: cinta de tinta con filo rojo a la
    /// izquierda.</summary>
    private static StyleBoxFlat GroupHead
    {
        get
        {
            // Built only once and then reused by every group.
            if (_groupHead != null)
            {
                return _groupHead;
            }

            _groupHead = ThemeFactory.Box(Palette.Ink, Palette.Red, 0, 0, 10, 2);
            _groupHead.BorderWidthLeft = 6;
            return _groupHead;
        }
    }

    /// <summary>Un grupo del Guide: encabezado en cinta y filas teclas→acción.
    /// Las teclas van en una columna de ancho fijo, así las acciones quedan
    /// alineadas aunque unas filas tengan más teclas que otras.</summary>
    private static Control Group(string head, bool tbd, (string[] Keys, string Action)[] rows,
        float width, float keysW = 128)
    {
        // A vertical stack: a header line (ribbon plus an optional "Por decidir" tag) followed by
        // one key/action line per row.
        var column = UiKit.VBox(7);
        column.CustomMinimumSize = new Vector2(width, 0);
        column.MouseFilter = MouseFilterEnum.Ignore;
        var headBox = UiKit.HBox(8);
        var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        tag.AddThemeStyleboxOverride("panel", GroupHead);
        tag.AddChild(UiKit.Label(head.ToUpperInvariant(), 20, Palette.OnInk, Fonts.Spaced(Fonts.Display, 1)));
        headBox.AddChild(tag);
        if (tbd)
        {
            headBox.AddChild(MenuParts.Tag("Por decidir"));
        }

        column.AddChild(headBox);
        foreach (var (keys, action) in rows)
        {
            var keyCaps = UiKit.HBox(4);
            // The fixed key width keeps every action aligned, whatever the number of keycaps in a
            // row.
            keyCaps.CustomMinimumSize = new Vector2(keysW, 0);
            foreach (var key in keys)
            {
                keyCaps.AddChild(MenuParts.Key(key));
            }

            var actionLabel = UiKit.Label(action, 16, Palette.Ink, Fonts.BodySemi);
            actionLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // The action takes what remains after the key column and the 12-pixel line spacing;
            // for a 308-pixel group that is 308 − 128 − 12 = 168, and longer text wraps.
            actionLabel.CustomMinimumSize = new Vector2(width - keysW - 12, 0);
            column.AddChild(UiKit.HBox(12, keyCaps, actionLabel));
        }

        return column;
    }

    private void Layout()
    {
        // Centres the stage by half the size difference, rounded down; a 1920×1080 screen gives
        // (240, 90). A smaller screen gives a negative offset, which is clamped to 0 so the
        // stage's top-left corner stays in view.
        var o = ((Size - StageSize) / 2f).Floor();
        _stage.Position = new Vector2(Math.Max(0, o.X), Math.Max(0, o.Y));
        _top.Position = Vector2.Zero;
        // The top bar follows the full screen width rather than the stage.
        _top.Size = new Vector2(Size.X, 102);
    }

    /// <summary>
    /// Converts the `Settings` value into the row's value: a choice index or a volume level; an
    /// unknown id reads as 0.
    /// </summary>
    private static int Value(Item it) => it.Id switch
    {
        "screen" => Settings.Fullscreen ? 0 : 1,
        "motion" => Settings.ReducedMotion ? 1 : 0,
        "music" => Settings.MusicVolume,
        "sfx" => Settings.SfxVolume,
        "lectura" => Settings.SwingReadout ? 0 : 1,
        _ => 0,
    };

    /// <summary>
    /// A `d` of −1 or +1 steps the value, and 0 means "advance": it counts as +1 for choices and
    /// does nothing for volumes. Adding the length before the modulo keeps the index non-negative,
    /// so index 0 with d = −1 on two values gives (0 − 1 + 2) % 2 = 1.
    /// </summary>
    private void Change(int idx, int d)
    {
        var it = Items[idx];
        if (it.Kind == Kind.Choice)
        {
            Apply(it, (Value(it) + (d == 0 ? 1 : d) + it.Values.Length) % it.Values.Length);
        }
        else if (d != 0)
        {
            // Volume stops at its ends instead of wrapping, so a level of 10 stepped right stays
            // 10.
            Apply(it, Math.Clamp(Value(it) + d, 0, 10));
        }

        // The row draws whatever `_value` returns at draw time, so it must be redrawn after each
        // change to show the new value.
        _rows[idx].QueueRedraw();
    }

    /// <summary>Fija un volumen concreto (clic en las casillas del volumen).</summary>
    private void SetVolume(int idx, int v)
    {
        // Used by cell clicks; the clamp keeps any level outside 0–10 in range.
        Apply(Items[idx], Math.Clamp(v, 0, 10));
        _rows[idx].QueueRedraw();
    }

    /// <summary>
    /// Turns a row value back into `Settings` and runs its side effect; `Save` runs after every
    /// call, even when the value did not change.
    /// </summary>
    private static void Apply(Item it, int v)
    {
        switch (it.Id)
        {
            case "screen":
                Settings.Fullscreen = v == 0;
                // Index 0 selects exclusive fullscreen and any other index selects a maximised
                // window.
                DisplayServer.WindowSetMode(Settings.Fullscreen
                    ? DisplayServer.WindowMode.ExclusiveFullscreen : DisplayServer.WindowMode.Maximized);
                break;
            case "motion":
                Settings.ReducedMotion = v == 1;
                break;
            case "music":
                Settings.MusicVolume = v;
                AudioBuses.ApplySettings();
                break;
            case "sfx":
                Settings.SfxVolume = v;
                AudioBuses.ApplySettings();
                // Called after the bus update, so the preview follows the new effects volume.
                GameSounds.Preview();
                break;
            case "lectura":
                Settings.SwingReadout = v == 0;
                break;
        }

        Settings.Save();
    }

    private void Select(int i, bool animate = true)
    {
        if (_leaving)
        {
            return;
        }

        // Clamped, not wrapped: Up on the first row and Down on the last row keep the focus where
        // it is.
        _sel = Math.Clamp(i, 0, _rows.Count - 1);
        for (var j = 0; j < _rows.Count; j++)
        {
            // `SetOn` ignores rows whose state is unchanged, so only the old and new rows are
            // repainted.
            _rows[j].SetOn(j == _sel);
        }

        _desc.Text = Items[_sel].Desc;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only key presses get past this point. Held arrow keys produce echo events that still go
        // through, so holding Left or Right keeps stepping the value.
        if (e is not InputEventKey ev || !ev.Pressed || _leaving)
        {
            return;
        }

        var handled = true;
        switch (ev.Keycode)
        {
            case Key.Up:
                Select(_sel - 1);
                break;
            case Key.Down:
                Select(_sel + 1);
                break;
            case Key.Left:
                Change(_sel, -1);
                break;
            case Key.Right:
                Change(_sel, 1);
                break;
            case Key.Space:
            case Key.Enter:
            case Key.KpEnter:
                // Ignores echoes so holding Enter does not keep cycling. On volume rows the key is
                // still marked as handled but changes nothing.
                if (!ev.Echo && Items[_sel].Kind == Kind.Choice)
                {
                    Change(_sel, 0);
                }

                break;
            case Key.Escape:
                if (ev.Echo)
                {
                    break;
                }

                // Set before `ShowMenu` so no further key can reach this screen while it leaves.
                _leaving = true;
                MainMenuScreen.ReturnFocus = "set";
                _main.ShowMenu();
                break;
            default:
                // Keys not listed here are left unhandled, so other nodes can still receive them.
                handled = false;
                break;
        }

        if (handled)
        {
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Follows the same rules as keyboard moves: the index is clamped and the call is ignored once
    /// the screen is leaving.
    /// </summary>
    public void DebugFocus(int i) => Select(i);

    /// <summary>Carcasa de los ajustes: bloque pleno con sombra dura; el
    /// encabezado se dibuja del ancho de la carcasa.</summary>
    private sealed partial class Sheet : Control
    {
        /// <summary>
        /// Header height: a 3-pixel border, a 48-pixel ink band and a 4-pixel red strip, which is
        /// why the rows start at y 55.
        /// </summary>
        public const float Head = 55;
        private readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 8);
        private readonly StyleBoxFlat _shadow = ThemeFactory.Box(Palette.Ink, null, 0, 6, 8);
        private readonly StyleBoxFlat _head = ThemeFactory.Box(Palette.Ink, null, 0, 0, 8);

        public Sheet(string title, string? aside)
        {
            MouseFilter = MouseFilterEnum.Ignore;
            // Rounds only the top corners of the ink band so it fits inside the card's outline.
            _head.CornerRadiusTopLeft = _head.CornerRadiusTopRight = 4;
            var t = UiKit.Label(title.ToUpperInvariant(), 30, Palette.OnInk, Fonts.Display);
            t.Position = new Vector2(18, 6);
            AddChild(t);
            if (aside != null)
            {
                var a = UiKit.Label(aside, 13, new Color(Palette.OnInk, 0.8f), Fonts.Mono);
                a.Name = "Aside";
                AddChild(a);
            }
        }

        /// <summary>
        /// The aside is placed here rather than in the constructor, because the sheet's `Size` is
        /// set by the object initializer after the constructor has run. It ends up right-aligned 18
        /// pixels from the right edge.
        /// </summary>
        public override void _Ready()
        {
            if (GetNodeOrNull<Label>("Aside") is { } a)
            {
                a.Position = new Vector2(Size.X - 18 - a.GetCombinedMinimumSize().X, 16);
            }
        }

        /// <summary>
        /// The shadow is drawn first, offset by (8, 8), so the card covers all of it except a hard
        /// edge at the bottom right. The header band and the red strip are then inset by the
        /// 3-pixel border.
        /// </summary>
        public override void _Draw()
        {
            DrawStyleBox(_shadow, new Rect2(new Vector2(8, 8), Size));
            DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));
            DrawStyleBox(_head, new Rect2(3, 3, Size.X - 6, 48));
            DrawRect(new Rect2(3, 51, Size.X - 6, 4), Palette.Red);
        }
    }

    /// <summary>El pie de estado sobre la banda del cuerpo.</summary>
    private sealed partial class Foot : Control
    {
        public Foot() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), MenuParts.Navy);
    }

    /// <summary>Una fila: nombre y valor centrado entre flechas (o volumen en
    /// 10 casillas).</summary>
    private sealed partial class SettingRow : Control
    {
        private static readonly Color FocusFill = Color.FromHtml("#F6E7C4");
        private readonly Item _it;
        private readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 4, 8);
        private readonly StyleBoxFlat _shadow = ThemeFactory.Box(Palette.Ink, null, 0, 4, 8);
        private readonly StyleBoxFlat _cell = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 2, 8);
        private readonly StyleBoxFlat _tag = ThemeFactory.Box(Palette.Red, Palette.Ink, 2, 3, 8);
        /// <summary>
        /// These closures are the row's only link to the setting; the row draws from `_value` and
        /// never stores the value itself.
        /// </summary>
        private readonly Func<int> _value;
        private readonly Action<int> _change;
        private readonly Action<int> _setVol;
        private bool _on;

        public SettingRow(Item it, Func<int> value, Action<int> change, Action<int> setVol)
        {
            _it = it;
            _value = value;
            _change = change;
            _setVol = setVol;
            MouseFilter = MouseFilterEnum.Stop;
        }

        /// <summary>
        /// Sólo repinta cuando cambia de verdad.
        /// </summary>
        public void SetOn(bool on)
        {
            if (_on == on)
            {
                return;
            }

            _on = on;
            QueueRedraw();
        }

        /// <summary>El cajón del valor, pegado al fondo de la fila.</summary>
        private Rect2 ValRect => new(Size.X - 26 - ValW, (Size.Y - 46) / 2, ValW, 46);

        /// <summary>
        /// The value box is 280 wide, right-aligned with a 26-pixel margin and 46 tall, centred
        /// vertically; in a 634×92 row it sits at (328, 23).
        /// </summary>
        private const float ValW = 280;

        /// <summary>Pulsar una fila: en elección, <c>‹</c> baja, <c>›</c> sube y
        /// el resto del cajón avanza; en volumen, una casilla concreta.</summary>
        public void Click(Vector2 at)
        {
            // For a box at x 328, a click in [328, 370) steps back, a click in [566, 608] steps
            // forward, and any other point inside the box advances. Clicks outside the box do
            // nothing.
            var v = ValRect;
            if (_it.Kind == Kind.Choice)
            {
                // La zona ‹ es la banda de 42 desde el borde izquierdo y › la
                // del borde derecho; el resto del cajón avanza al siguiente valor.
                if (at.X < v.Position.X + 42 && at.X >= v.Position.X)
                {
                    _change(-1);
                }
                else if (at.X >= v.End.X - 42 && at.X <= v.End.X)
                {
                    _change(1);
                }
                else if (v.HasPoint(at))
                {
                    _change(0);
                }

                return;
            }

            const float cell = 18.5f;
            // Only the cell strip counts: it is the first 230 pixels of the box, and clicks on the
            // number to its right are ignored.
            if (at.X < v.Position.X || at.X >= v.Position.X + ValW - 50)
            {
                return;
            }

            // Each cell takes a 23.5-pixel step, so a gap counts toward the cell on its left. The
            // +1 makes the clicked cell the last one filled: an offset of 50 gives i = 2 and
            // volume 3. A click can therefore never set 0.
            var i = (int)((at.X - v.Position.X) / (cell + 5));
            _setVol(Math.Clamp(i + 1, 0, 10));
        }

        public override void _Draw()
        {
            var w = Size;
            if (_on)
            {
                // El foco rellena la fila entera de amarillo claro, además de
                // la barra roja a la izquierda.
                DrawRect(new Rect2(Vector2.Zero, w), FocusFill);
                DrawRect(new Rect2(0, 0, 10, w.Y), Palette.Red);
            }

            // A 3-pixel ink rule along the bottom separates each row from the next.
            DrawRect(new Rect2(0, w.Y - 3, w.X, 3), Palette.Ink);

            var fontD = Fonts.Display;
            var title = _it.Title.ToUpperInvariant();
            // Reserves the tag's width plus its 10-pixel gap (14 + 10 = 24) while the title is
            // being fitted.
            var tagW = _it.New ? fontD.GetStringSize("NUEVO", fontSize: 13).X + 24 : 0;
            var ts = 34;
            // Shrinks the title from 34 in steps of 2 until the title and tag fit before the value
            // box, less 46 pixels of spacing. The loop stops at 22 even if the text still does not
            // fit.
            while (ts > 22 && fontD.GetStringSize(title, fontSize: ts).X + tagW > w.X - 26 - ValW - 46)
            {
                ts -= 2; // el título cede en vez de invadir el cajón
            }

            // Moves the baseline down by about a third of the font size so the capitals look
            // vertically centred in the row.
            var baseline = w.Y / 2 + ts * 0.36f;
            DrawString(fontD, new Vector2(26, baseline), title, fontSize: ts, modulate: Palette.Ink);
            // La etiqueta se sitúa tras el ancho real del título.
            if (_it.New)
            {
                var len = fontD.GetStringSize(title, fontSize: ts).X;
                var nw = Fonts.Display.GetStringSize("NUEVO", fontSize: 13).X + 14;
                var tag = new Rect2(26 + len + 10, w.Y / 2 - 13, nw, 20);
                DrawStyleBox(_tag, tag);
                DrawString(Fonts.Display, new Vector2(tag.Position.X + 7, tag.Position.Y + 15), "NUEVO",
                    fontSize: 13, modulate: Palette.Card);
            }

            var v = ValRect;
            var cur = _value();
            if (_it.Kind == Kind.Choice)
            {
                // El campo de opciones: caja con sombra dura, bandas ‹ › a los
                // lados (en rojo cuando la fila tiene el foco) y el valor en
                // tinta.
                DrawStyleBox(_shadow, new Rect2(v.Position + new Vector2(3, 3), v.Size));
                DrawStyleBox(_box, v);
                var band = _on ? Palette.Red : Palette.PaperDark;
                var ink = _on ? Palette.Card : Palette.Ink;
                // Arrow bands 39 wide inside the 3-pixel border match the 42-pixel click zones
                // checked in `Click`.
                DrawRect(new Rect2(v.Position + new Vector2(3, 3), new Vector2(39, v.Size.Y - 6)), band);
                DrawRect(new Rect2(v.End.X - 42, v.Position.Y + 3, 39, v.Size.Y - 6), band);
                DrawRect(new Rect2(v.Position.X + 42, v.Position.Y, 3, v.Size.Y), Palette.Ink);
                DrawRect(new Rect2(v.End.X - 45, v.Position.Y, 3, v.Size.Y), Palette.Ink);
                DrawString(fontD, new Vector2(v.Position.X + 13, v.Position.Y + 34), "‹", fontSize: 28, modulate: ink);
                DrawString(fontD, new Vector2(v.End.X - 30, v.Position.Y + 34), "›", fontSize: 28, modulate: ink);
                // The clamp keeps an out-of-range stored index from indexing past `Values`.
                var txt = _it.Values[Math.Clamp(cur, 0, _it.Values.Length - 1)].ToUpperInvariant();
                // Centred in a 190-pixel span that starts after the left arrow zone and ends at x
                // 235, before the right zone at 238.
                DrawString(fontD, new Vector2(v.Position.X + 45, v.Position.Y + 32), txt,
                    HorizontalAlignment.Center, 190, 24, Palette.Ink);
            }
            else
            {
                const float cell = 18.5f;
                for (var i = 0; i < 10; i++)
                {
                    // Ten 18.5-pixel cells on a 23.5-pixel step; the last one ends at 9 × 23.5 +
                    // 18.5 = 230, the same limit `Click` uses.
                    var r = new Rect2(v.Position.X + i * (cell + 5), v.Position.Y + 8, cell, 30);
                    // Cells below the level are filled, so a volume of 3 fills cells 0 to 2; the
                    // fill is red while the row has focus.
                    _cell.BgColor = i < cur ? (_on ? Palette.Red : Palette.Ink) : Palette.Card;
                    DrawStyleBox(_cell, r);
                }

                // The numeric level is right-aligned in the last 44 pixels of the box.
                DrawString(fontD, new Vector2(v.End.X - 44, v.Position.Y + 36), cur.ToString(),
                    HorizontalAlignment.Right, 44, 34, Palette.Ink);
            }
        }
    }

    /// <summary>El rombo de las bases: cada base lleva su tecla y su etiqueta
    /// (1RA→, 2DA↑, 3RA←, HOME↓).</summary>
    private sealed partial class Diamond : Control
    {
        public Diamond() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            // Drawing uses 420-unit design coordinates scaled to the control's width; at 260 wide,
            // k is about 0.62.
            var k = Size.X / 420;
            Vector2 P(float x, float y) => new(x * k, y * k);
            // The field's corners in the order bottom, right, top, left, matching home, first,
            // second and third base.
            var dirs = new[] { P(210, 300), P(340, 170), P(210, 40), P(80, 170) }; // ↓ → ↑ ←
            DrawColoredPolygon(dirs, Palette.PaperDark);
            DrawPolyline([dirs[0], dirs[1], dirs[2], dirs[3], dirs[0]], Palette.Ink, 3 * k * 1.4f, false);
            Base(P(340, 170), "→", "1RA", false, k);
            Base(P(210, 40), "↑", "2DA", false, k);
            Base(P(80, 170), "←", "3RA", false, k);
            Base(P(210, 300), "↓", "HOME", true, k);
        }

        /// <summary>Una base: rombo de papel con su tecla y su etiqueta.</summary>
        private void Base(Vector2 c, string key, string label, bool below, float k)
        {
            // Each base is a square turned on its corner, and `r * 1.414` is the distance from its
            // centre to each tip.
            var r = 26f * k * 1.25f;
            Vector2[] cir = [c + new Vector2(0, -r * 1.414f), c + new Vector2(r * 1.414f, 0),
                c + new Vector2(0, r * 1.414f), c + new Vector2(-r * 1.414f, 0)];
            DrawColoredPolygon(cir, Palette.Card);
            DrawPolyline([cir[0], cir[1], cir[2], cir[3], cir[0]], Palette.Ink, 3.5f * k * 1.3f, false);
            var fontK = Fonts.MonoSemi;
            var ks = (int)(26 * k * 1.3f);
            var kw = fontK.GetStringSize(key, fontSize: ks).X;
            DrawString(fontK, c + new Vector2(-kw / 2f, ks * 0.36f), key, fontSize: ks, modulate: Palette.Ink);
            var fontD = Fonts.Spaced(Fonts.Display, 1);
            var lsPx = (int)(22 * k * 1.3f);
            var lw = fontD.GetStringSize(label, fontSize: lsPx).X;
            // The HOME label goes below its base; the other labels sit above theirs.
            var lb = below ? (c.Y + r * 1.414f + lsPx + 2) : (c.Y - r * 1.414f - 6);
            DrawString(fontD, new Vector2(c.X - lw / 2f, lb), label, fontSize: lsPx, modulate: Palette.Red);
        }
    }
}
