using System;
using System.Collections.Generic;
using System.Diagnostics;

using Godot;

using Alnora.Game.App;
using Alnora.Game.Perf;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// El menú principal: banda de la app arriba, barra inferior abajo, y en medio un escenario
/// de 1440×900 que <b>no se reparte</b>: se centra entero. Arriba del escenario van los tres
/// carteles de modo y —con partida— la tira de Continuar; en la barra, la bandeja de accesos
/// secundarios; en la esquina superior derecha, el chip de cuenta.
///
/// Navegación en 2D: flechas, Enter/Espacio para abrir y Esc para ir a Salir.
/// <c>--menu-sweep</c> barre el puntero sobre el escenario con movimiento sintético.
/// </summary>
public partial class MainMenuScreen : Control
{
    /// <summary>Carpeta de las miniaturas de los carteles de modo (WebP).</summary>
    public const string MenuDir = "res://assets/menu/";

    private readonly Main _main;
    /// <summary>Fuente única (<see cref="SaveIndex.Latest"/>), sólo si se puede leer.</summary>
    private readonly SaveSummary _save;
    private readonly Control _stage = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly Band _band = new();
    private readonly SimBar _bar = new();
    private readonly List<Poster> _posters = [];
    private readonly ContinueStrip? _strip;
    private readonly List<InkTicket> _tickets = [];
    private readonly SalirDialog _salir;
    private readonly UpdatePrompt _update = new();
    private readonly AccountChip _chip = new();
    private readonly Label _version;
    private readonly HBoxContainer _hint;
    private readonly Label _note;
    private Control _identBox = null!;
    private SpinLogo _mark = null!;

    /// <summary>Fila y columna del foco. Fila −2 = chip de cuenta, −1 = Continuar,
    /// 0 = carteles, 1 = bandeja.</summary>
    private int _row, _col;
    /// <summary>Último cartel con foco, para volver a él desde arriba.</summary>
    private int _lastPoster;
    private static readonly Vector2 StageSize = new(1440, 900);

    /// <summary>Los tres carteles fijos, en orden de posición.</summary>
    private static readonly (string Key, string Title, string Art)[] Modes =
    [
        ("car", "Carrera nueva", "poster_carrera"),
        ("rap", "Partido rápido", "poster_rapido"),
        ("lin", "En línea",       "poster_linea"),
    ];

    /// <summary>La bandeja: los accesos secundarios, en orden.</summary>
    private static readonly (string Key, string Text)[] BarItems =
    [
        ("load", "Cargar partida"),
        ("set",  "Ajustes"),
        ("quit", "Salir"),
    ];

    private bool _leaving;
    private Tween? _noteTw;
    private double _sweepT;
    private readonly bool _sweep = Array.IndexOf(OS.GetCmdlineUserArgs(), "--menu-sweep") >= 0;
    private static readonly bool _keyLog = Array.IndexOf(OS.GetCmdlineUserArgs(), "--menu-keys-log") >= 0;

    /// <summary>Foco al volver de otra pantalla: la llave del acceso del que se venía
    /// («acc» o una de la bandeja). Vacío: el foco de siempre.</summary>
    public static string ReturnFocus = "";

    // -------------------------------------------------------------------
    public MainMenuScreen(Main main)
    {
        _main = main;
        MouseFilter = MouseFilterEnum.Pass;

        SaveSummary? save = SaveIndex.Latest;
        // Only a readable latest save counts; an unreadable one is treated as no save, so the
        // Continue strip and compact posters never appear for it.
        _save = save is { Readable: true } ? save : null;

        AddChild(MenuParts.Page());
        AddChild(_stage);
        _stage.Size = StageSize;

        AddChild(_band);
        AddChild(_bar);

        _mark = new SpinLogo(96, 8);
        AddChild(_mark);

        Godot.Control identBox = UiKit.VBox(2,
            UiKit.Label("MENÚ PRINCIPAL", 34, Palette.OnInk, Fonts.Spaced(Fonts.Display)),
            UiKit.Label("GM DE LA SERIE NACIONAL", 14, MenuParts.BandGold, Fonts.Spaced(Fonts.DisplayBold, 3)));
        identBox.MouseFilter = MouseFilterEnum.Ignore;
        _identBox = identBox;
        AddChild(identBox);

        // Versión en la esquina superior derecha, bajo la banda; MonoSemi porque es texto
        // pequeño.
        _version = UiKit.Label(AppVersion.Label, 13, new Color(Palette.OnInk, 0.55f), Fonts.Spaced(Fonts.MonoSemi), HorizontalAlignment.Right);
        _version.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_version);

        // Chip de cuenta (GG47): esquina superior derecha. Fila −2 de la misma navegación;
        // clic lo despacha como un cartel.
        PosterFocus.Wire(_chip, () => SetFocus(-2, 0), () => Open("acc"));
        AddChild(_chip);

        bool hasSave = _save != null;
        float gap = 30;
        // Three posters share the strip's width minus two 30 px gaps: (1288 − 60) / 3 ≈ 409.3 px
        // each, so the poster row lines up with the Continue strip above it.
        float w = (ContinueStrip.W - gap * (Modes.Length - 1)) / Modes.Length;
        float x = 76;
        // With a save the posters drop to y = 226 and shrink to 590 px to make room for the strip
        // at y = 129; without one they start at 150 and are 640 px tall.
        float h = hasSave ? 590 : 640;
        foreach ((string key, string title, string art) in Modes)
        {
            var p = new Poster(key, title, art, hasSave);
            p.Place(new Vector2(x, hasSave ? 226 : 150), new Vector2(w, h));
            x += w + gap;
            AddPoster(p);
        }

        if (_save != null)
        {
            var strip = new ContinueStrip(_save);
            PosterFocus.Wire(strip, () => SetFocus(-1, 0), () => Open("cont"));
            strip.Place(new Vector2(76, 129),
                new Vector2(ContinueStrip.W, ContinueStrip.H));
            _strip = strip;
            _stage.AddChild(strip);
        }

        // La bandeja (GG41): tickets de texto en la barra inferior, con la nota justo a su
        // derecha.
        foreach ((string key, string text) in BarItems)
        {
            var b = new InkTicket(text, 18, false) { Name = key };
            // The index is captured per iteration so each ticket's focus callback refers to its
            // own column, not the final count.
            int idx = _tickets.Count;
            PosterFocus.Wire(b, () => SetFocus(1, idx), () => Open(key));
            _tickets.Add(b);
            _bar.AddChild(b);
        }
        _hint = MenuParts.Hint(Palette.Ink, Palette.InkSoft, "← → ↑ ↓", "elegir", "Enter", "abrir", "Esc", "salir");
        _bar.AddChild(_hint);
        _note = UiKit.Label("", 15, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 1));
        _note.Visible = false;
        _bar.AddChild(_note);

        _salir = new SalirDialog(_save, Quit, () => { });
        AddChild(_salir);
        AddChild(_update);
        Resized += Layout;

        // El foco vuelve al acceso del que veníamos: el chip de cuenta o uno de la bandeja.
        int bar = Array.FindIndex(BarItems, b => b.Key == ReturnFocus);
        bool acc = ReturnFocus == "acc";
        ReturnFocus = "";
        if (acc) { _row = -2; _col = 0; }
        else if (bar >= 0) { _row = 1; _col = bar; }
        else { _row = _strip != null ? -1 : 0; _col = 0; }   // Sin partida: el primer cartel
        // Focus is applied without animation so the first frame already shows the chosen element
        // lit.
        ApplyFocus(animate: false);
    }

    private void AddPoster(Poster p)
    {
        int idx = _posters.Count;
        PosterFocus.Wire(p, () => SetFocus(0, idx), () => Open(p.Key));
        _posters.Add(p);
        _stage.AddChild(p);
    }

    /// <summary>
    /// Encola todo lo visible desde el primer frame: lo compartido del menú, las tres
    /// miniaturas de modo, el arte de la partida, el escudo de la cuenta y la ilustración
    /// de la última partida. Devuelve los pendientes.
    /// </summary>
    public static int QueueAssets()
    {
        MenuParts.RequestCommon();
        foreach ((_, _, string art) in Modes)
            Art.Request(MenuDir + art + ".webp");
        LoadGameScreen.RequestSaveArt();
        AccountChip.State chip = AccountChip.Now();
        if (chip.SignedIn && chip.Team is { } team)
            Art.Request(Art.CapMarkPath(team));
        if (SaveIndex.Latest is { Abbr: { } abbr })
            Art.Request(Art.IllustrationPath(abbr));
        // The caller can wait until this count reaches zero before showing the menu.
        return Art.PendingCount;
    }

    private void Layout()
    {
        // Escenario fijo 1440×900, centrado sin estirar: la banda y la barra sí ocupan
        // todo el ancho. El redondeo al píxel cuida la nitidez.
        Vector2 org = ((Size - StageSize) / 2f).Floor();
        // On windows smaller than the stage the origin is held at zero, so the stage overflows
        // right and down instead of starting off screen.
        org = new Vector2(Math.Max(0, org.X), Math.Max(0, org.Y));
        _stage.Position = org;

        _band.Position = Vector2.Zero;
        _band.Size = new Vector2(Size.X, 113);
        _mark.Position = new Vector2(org.X + 26, 6);

        _version.Size = new Vector2(160, 20);
        _version.Position = new Vector2(org.X + StageSize.X - 76 - 160, 80);
        _chip.PlaceRight(org.X + StageSize.X - 76, 20);

        _identBox.Position = new Vector2(org.X + 140, 22);

        _bar.Position = new Vector2(0, Size.Y - 64);
        _bar.Size = new Vector2(Size.X, 64);
        float tx = org.X + 76;
        const float y = 13;
        foreach (InkTicket b in _tickets)
        {
            b.Place(new Vector2(tx, y), b.Size);
            // Tickets are laid out left to right with a 10 px gap; tx ends past the last one and
            // the note is placed from there.
            tx += b.Size.X + 10;
        }
        _hint.Position = new Vector2(org.X + StageSize.X - 76 - _hint.GetCombinedMinimumSize().X, 22);
        _note.Position = new Vector2(tx + 14, 20);

        _salir.Size = Size;
        _update.Size = Size;
    }

    /// <summary>Nº de destinos de una fila.</summary>
    private int RowCount(int row) => row switch
    {
        -2 => _chip.Visible ? 1 : 0,
        < 0 => _strip != null ? 1 : 0,
        0 => _posters.Count,
        _ => _tickets.Count,
    };

    /// <summary>Mueve el foco a fila/columna y, si cambia, anima. Con un diálogo abierto
    /// encima —Salir o la actualización (GG45)— no se mueve.</summary>
    private void SetFocus(int row, int col)
    {
        // An empty row is refused before the clamp, which would otherwise compute Clamp(col, 0,
        // −1).
        if (_leaving || _salir.IsOpen || _update.IsOpen || RowCount(row) == 0)
            return;
        // Out-of-range columns clamp to the row's ends, so Left on the first item and Right on the
        // last do nothing.
        col = Math.Clamp(col, 0, RowCount(row) - 1);
        // An unchanged target returns early, so repeated keys neither re-animate nor log a perf
        // cost.
        if (row == _row && col == _col)
            return;
        _row = row;
        _col = col;
        if (row == 0)                                          // Los carteles llevan la memoria de su fila
            _lastPoster = col;
        long start = Stopwatch.GetTimestamp();
        ApplyFocus(animate: true);
        // Focus time is measured around the animation start and reported under "menu.focus".
        PerfProbe.Cost("menu.focus", Stopwatch.GetElapsedTime(start).TotalMilliseconds);
    }

    private void ApplyFocus(bool animate)
    {
        _chip.SetOn(_row == -2, animate);
        _strip?.SetOn(_row == -1, animate);
        for (int i = 0; i < _posters.Count; i++) _posters[i].SetOn(_row == 0 && i == _col, animate);
        for (int i = 0; i < _tickets.Count; i++) _tickets[i].SetOn(_row == 1 && i == _col, animate);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // While leaving, every key is ignored so a second Enter cannot open another screen.
        if (e is not InputEventKey k || !k.Pressed || _leaving)
            return;
        // The update dialog is checked before Salir, so when both are open it gets the keys;
        // neither lets keys reach menu navigation.
        if (_update.IsOpen)
        {
            if (_update.Key(k))
                GetViewport().SetInputAsHandled();
            return;                                            // El diálogo manda
        }
        if (_salir.IsOpen)
        {
            if (_salir.Key(k))
                GetViewport().SetInputAsHandled();
            return;
        }
        bool handled = true;
        switch (k.Keycode)
        {
            case Key.Enter or Key.KpEnter or Key.Space:
                // Echo (key repeat) is ignored for Enter and Escape so a held key opens only once;
                // arrows do repeat.
                if (!k.Echo) Open(_row == -2 ? "acc" : _row < 0 ? "cont" : _row == 0 ? _posters[_col].Key : BarItems[_col].Key);
                break;
            case Key.Escape:
                if (!k.Echo)
                {
                    // Escape targets the last ticket, which is "quit" given BarItems' order.
                    int ticket = _tickets.Count - 1;
                    // The first Escape only moves focus to Salir; a second one, already there,
                    // opens the quit dialog.
                    if (_row == 1 && _col == ticket)
                        Open("quit");                          // Segunda pulsación: al grano
                    else
                        SetFocus(1, ticket);
                }
                break;
            case Key.Left:
                SetFocus(_row, _col - 1);
                break;
            case Key.Right:
                SetFocus(_row, _col + 1);
                break;
            case Key.Up:
                // Going up from the tray keeps the column but clamps it to the poster count.
                if (_row == 1) SetFocus(0, Math.Min(_col, _posters.Count - 1));
                else if (_row == 0) SetFocus(_strip != null ? -1 : -2, 0);
                else if (_row == -1) SetFocus(-2, 0);
                break;
            case Key.Down:
                // From the chip, down goes to Continue when there is one; otherwise it falls to
                // the next branch and returns to the last poster.
                if (_row == -2 && _strip != null) SetFocus(-1, 0);
                else if (_row < 0) SetFocus(0, _lastPoster);           // De arriba se vuelve al último cartel
                else if (_row == 0) SetFocus(1, Math.Min(_col, _tickets.Count - 1));
                break;
            default:
                handled = false;
                break;
        }
        if (handled)
            GetViewport().SetInputAsHandled();
        if (_keyLog)
            GD.Print($"QA menu-keys: tecla {k.Keycode}{(k.Echo ? " (eco)" : "")} → fila {_row} col {_col} · último cartel {_lastPoster}");
    }

    private void Open(string key)
    {
        // An open dialog or an exit in progress blocks any opening, including ones from a click or
        // the debug entry points.
        if (_leaving || _salir.IsOpen || _update.IsOpen)    // Salir y actualizar mandan (GG45)
            return;
        switch (key)
        {
            // "cont" does nothing without a save, since the guard makes the case not match.
            case "cont" when _save != null:
                // _leaving is set before the call to Main so further input and focus changes are
                // ignored during the transition.
                _leaving = true;
                _main.ContinueCareer(_save, this, LoadFailed);
                break;
            case "car":
                _leaving = true;
                _main.ShowNewCareer();
                break;
            case "rap":
                _leaving = true;
                _main.ShowQuickGame();
                break;
            case "lin":
                _leaving = true;
                _main.ShowOnline();
                break;
            case "acc":
                _leaving = true;
                _main.ShowAccount();
                break;
            case "load":
                _leaving = true;
                _main.ShowLoadGame();
                break;
            case "set":
                _leaving = true;
                _main.ShowSettings();
                break;
            case "quit":
                // "quit" does not set _leaving: it only opens the dialog, and cancelling it leaves
                // the menu working.
                _salir.Open();
                break;
        }
    }

    /// <summary>La carga falló: la nota ocupa el sitio de la ayuda cinco segundos y se
    /// puede volver a intentar (GG36).</summary>
    public void LoadFailed(string message)
    {
        // Resetting _leaving lets the menu accept input again after a failed load.
        _leaving = false;
        _note.Text = message;
        _note.Visible = true;
        _hint.Visible = false;
        // The previous timer is killed so that repeated failures restart the five seconds instead
        // of an old callback hiding the new note early.
        _noteTw?.Kill();
        _noteTw = CreateTween();
        _noteTw.TweenInterval(5.0);
        _noteTw.TweenCallback(Callable.From(() =>
        {
            _note.Visible = false;
            _hint.Visible = true;
        }));
    }

    private void Quit()
    {
        // _leaving is set first so no input is handled while the app shuts down.
        _leaving = true;
        GameState.Close();
        AppShutdown.Quit(GetTree());
    }

    public override void _ExitTree()
    {
        _noteTw?.Kill();
        _noteTw = null;
        // Unsubscribing from the static event keeps Updater from calling into a screen that has
        // left the tree.
        Updater.Found -= UpdateFound;
    }

    // -- Actualización (GG45) -------------------------------------------
    public override void _Ready()
    {
        // This screen only processes frames for the sweep; without the flag _Process never runs.
        SetProcess(_sweep);   // Sólo el barrido
        Updater.Found += UpdateFound;
        if (Updater.AvailableVersion != null)   // Ya estaba cuando se construyó esta pantalla
            Callable.From(UpdateFound).CallDeferred();
        // Checking after subscribing keeps a result that arrives now from being missed.
        Updater.CheckOnce();
    }

    private void UpdateFound()
    {
        // No prompt while leaving, with a dialog already open, or if the user dismissed the
        // update.
        if (!IsInsideTree() || _leaving || _salir.IsOpen || _update.IsOpen || Updater.Dismissed)
            return;
        if (Updater.AvailableVersion == null)
            return;
        _update.Open(Updater.QaMode);
    }

    /// <summary>El barrido de <c>--menu-sweep</c>: 2,4 s por vuelta, ida y vuelta lineal con
    /// un vaivén vertical encima. Movimiento <b>sintético</b> a través de
    /// <c>Input.ParseInputEvent</c>, como si fuera un ratón real.</summary>
    public override void _Process(double delta)
    {
        _sweepT += delta;
        // p runs from 0 to 1 every 2.4 s; at _sweepT = 3.6 s, p = 0.5, the far end of the sweep.
        float p = (float)(_sweepT / 2.4 % 1.0);
        float tri = p < 0.5f ? p * 2f : 2f - p * 2f;                       // 0 → 1 → 0, lineal
        // The pointer spans x = 90..1350 within the stage and y = 420 ± 180, offset by the stage
        // position so it follows centring.
        Vector2 at = _stage.Position + new Vector2(90 + 1260 * tri, 420 + 180 * MathF.Sin((float)_sweepT * 4.1f));
        // The final viewport transform turns stage coordinates into window coordinates, which is
        // what a real mouse event carries.
        using var m = new InputEventMouseMotion { Position = GetViewport().GetFinalTransform() * at };
        m.GlobalPosition = m.Position;
        Input.ParseInputEvent(m);
    }

    // -- Llaves para la inspección (--menu-sweep / --menu-keys-log) -----

    /// <summary>Foco al índice <paramref name="n"/>: −2 el chip, otro negativo Continuar,
    /// 0..<c>_posters.Count</c>−1 los carteles y el resto la bandeja.</summary>
    public void DebugFocus(int n) => SetFocus(n == -2 ? -2 : n < 0 ? -1 : n < _posters.Count ? 0 : 1, n < 0 ? 0 : n < _posters.Count ? n : n - _posters.Count);
    /// <summary>
    /// Adding _posters.Count before the modulo keeps negative steps from yielding a negative index;
    /// from outside the posters the step counts from the first.
    /// </summary>
    public void DebugStep(int d) => SetFocus(0, ((_row == 0 ? _col : 0) + d + _posters.Count) % _posters.Count);   // Un paso lateral entre carteles
    public void DebugSalir() => Open("quit");                                                  // Lo que una segunda pulsación de Esc haría
    internal AccountChip DebugChip => _chip;                                                     // El de arriba a la derecha (GG47)

    /// <summary>Fila, columna, recuerdo del último cartel y si hay fila de Continuar: el rastro
    /// de la navegación. Es estado en memoria, no texto de pantalla.</summary>
    public (int Row, int Col, int LastPoster, bool Strip) DebugFocusState => (_row, _col, _lastPoster, _strip != null);

    /// <summary>El camino de abrir un acceso, por el mismo sitio que si se pulsara Enter.</summary>
    public void DebugOpen(string key) => Open(key);

    // -------------------------------------------------------------------
    /// <summary>La banda superior: negro con un rayado de líneas tenues y una franja roja
    /// al pie.</summary>
    private sealed partial class Band : Control
    {
        public Band() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Notification(int what)
        {
            if (what == NotificationResized)
                QueueRedraw();
        }

        public override void _Draw()
        {
            const float Shadow = 5;
            // The last 5 px of the band are the red strip; the hatching only fills the black part
            // above it.
            float h = Size.Y - Shadow;
            DrawRect(new Rect2(0, 0, Size.X, h), Palette.Ink);
            var line = new Color(1, 1, 1, 0.035f);
            // The loop runs up to Size.X + h because each line slants h px to the left, so without
            // the extra the right corner would be left without lines.
            for (float x = 0; x < Size.X + h; x += 28.3f)
                DrawLine(new Vector2(x, 0), new Vector2(x - h, h), line, 2);
            DrawRect(new Rect2(0, h, Size.X, Shadow), Palette.Red);
        }
    }

    /// <summary>La barra inferior: paper-dark y línea negra en el borde superior.</summary>
    private sealed partial class SimBar : Control
    {
        public SimBar() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Notification(int what)
        {
            if (what == NotificationResized)
                QueueRedraw();
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Palette.PaperDark);
            DrawRect(new Rect2(0, 0, Size.X, 3), Palette.Ink);
        }
    }

    /// <summary>
    /// El cartel de un modo: la miniatura del modo dentro de una ventana con marco, con
    /// paralaje al puntero y un respiro en reposo mientras tiene el foco; debajo, el título,
    /// una raya roja y la cinta «ENTER ›».
    /// </summary>
    private sealed partial class Poster : FocusCard
    {
        private const float Pad = 10;
        private const float CompactTitleW = 290;

        /// <summary>Alto de la ventana de la postal.</summary>
        private readonly float WinH;

        /// <summary>Formato con partida (GG46): ventana más baja y título más pequeño.</summary>
        private readonly bool _compact;
        private readonly int _titleSize;

        public readonly string Key;

        private readonly Control _win = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        private readonly WinFrame _frame = new();
        private readonly TextureRect _art;
        private readonly ColorRect _print;
        private readonly Label _title;
        private readonly ColorRect _rule;
        private readonly PanelContainer _tab;

        /// <summary>Posición de reposo de la imagen, centrada en la ventana.</summary>
        private Vector2 _artHome;

        /// <summary>Recorrido del puntero por el cartel, −0,5..0,5 en cada eje.</summary>
        private Vector2 _parTarget;

        /// <summary>Paralaje suavizado hacia <see cref="ParTarget"/>.</summary>
        private Vector2 _par;

        private float _driftT;
        private bool _pointer;

        private const float Over = 1.07f;
        private const float ParArt = 10f;
        private const float ParPrint = 4f;
        private const float PrintBleed = 10f;
        private const float DriftLeg = 16f;
        private const float ParRate = 13.4f;

        private static readonly Vector2 D0 = new(-0.014f, -0.01f);
        private static readonly Vector2 D1 = new(0.003f, 0.009f);
        private static readonly Vector2 D2 = new(0.014f, -0.004f);

        public Poster(string key, string title, string art, bool compact)
        {
            Key = key;
            _compact = compact;
            // With a save the window goes from 470 to 440 px and the title from 66 to 60 to fit
            // the shorter poster.
            WinH = compact ? 440 : 470;
            _titleSize = compact ? 60 : 66;
            Duotone = PosterFocus.NewDuotone(0f);

            AddChild(_win);
            var artNode = new TextureRect{Texture = Art.Tex(MenuDir + art + ".webp"),ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,StretchMode = TextureRect.StretchModeEnum.Scale,MouseFilter = MouseFilterEnum.Ignore};
            artNode.Material = Duotone;
            _art = artNode;
            _win.AddChild(_art);
            GuiInput += OnPointer;
            // When the pointer leaves, the parallax target returns to zero and the poster must
            // wake up to settle flat.
            MouseExited += () => { _pointer = false; Wake(); };
            // El grano del papel va detrás de la postal (MM30.3).
            var printNode = new ColorRect{Color = Colors.White,MouseFilter = MouseFilterEnum.Ignore};
            printNode.Material = PosterFocus.NewPaper(2);
            _print = printNode;
            _win.AddChild(_print);
            AddChild(_frame);

            var titleNode = UiKit.Label(title.ToUpperInvariant(), _titleSize, Colors.White, Fonts.Display, HorizontalAlignment.Center);
            titleNode.SelfModulate = Palette.Ink;
            titleNode.AddThemeConstantOverride("line_spacing", compact ? -18 : -6);
            titleNode.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _title = titleNode;
            AddChild(_title);
            _rule = new ColorRect{Color = Palette.Red,Size = new Vector2(64, 5),PivotOffset = new Vector2(32, 2.5f),MouseFilter = MouseFilterEnum.Ignore};
            AddChild(_rule);

            var tab = new PanelContainer{MouseFilter = MouseFilterEnum.Ignore};
            tab.ZIndex = 2;
            _tab = tab;
            _tab.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 4, 14, 1));
            Label tabLabel = UiKit.Label("ENTER ›", 17, Palette.Card, Fonts.Spaced(Fonts.Display, 2));
            tab.AddChild(tabLabel);
            AddChild(_tab);

            Changed = OnFocusStep;
            Resized += LayoutParts;
            PosterFocus.IgnoreMouse(this);
        }

        public override void _Ready()
        {
            LayoutParts();
            SetProcess(Moving());
        }

        /// <summary>
        /// Ventana de la postal con margen <see cref="Pad"/> y la imagen a <see cref="Over"/>
        /// de su cover, para dejar recorrido al paralaje. El bloque del título y la raya se
        /// centra visualmente en el hueco bajo la ventana.
        /// </summary>
        private void LayoutParts()
        {
            float iw = Size.X - 2 * Pad;
            _win.Position = new Vector2(Pad, Pad);
            _win.Size = new Vector2(iw, WinH);
            _frame.Position = _win.Position;
            _frame.Size = _win.Size;
            // The paper grain spills Pad on each side so its shift (up to ±2 px plus the −10
            // bleed) never shows an edge inside the window.
            _print.Size = _win.Size + Vector2.One * 2 * Pad;
            ((ShaderMaterial)_print.Material).SetShaderParameter("size", _print.Size);
            // With no texture yet a 4:5 ratio is assumed so the sizing never divides by zero.
            Vector2 ts = _art.Texture?.GetSize() ?? new Vector2(4, 5);
            // Cover scale times Over: the image covers the window and has 7% extra, room for the
            // ±5 px of parallax and the drift.
            float s = Math.Max(_win.Size.X / ts.X, _win.Size.Y / ts.Y) * Over;
            _art.Size = ts * s;
            _artHome = (_win.Size - _art.Size) / 2f;
            ApplyMotion();
            float y0 = Pad + WinH;                                // Borde inferior de la ventana
            float below = Size.Y - y0;                            // Alto del hueco bajo la ventana
            // Con formato compacto el título se mide sobre un ancho menor.
            float w = _compact
                ? Math.Min(CompactTitleW, Size.X - 24)
                : Size.X - 24;
            // Centrado VISUAL: la tapa de las mayúsculas sube 0,7·cuerpo.
            _title.Size = new Vector2(w, 0);
            float th = _title.GetMinimumSize().Y;
            _title.UpdateMinimumSize();
            _title.Size = new Vector2(w, th);
            int ps = _titleSize;
            // capTop is the space between the ascent and the top of the capitals, taken as 0.7 of
            // the size, so the centring follows the visible ink, not the font box.
            float desc = Fonts.Display.GetDescent(ps), capTop = Fonts.Display.GetAscent(ps) - 0.7f * ps;
            // Visible block: capitals and lines without ascent gap or descent, plus 12 px of
            // separation and the rule's 5 px.
            float blockH = th - capTop - desc + 12 + 5;
            // The 3 px at the bottom are kept out of the gap before splitting it equally above and
            // below.
            float slack = below - 3 - blockH;
            float yt = y0 + slack / 2 - capTop;
            float yr = yt + th - desc + 12;
            _title.Position = new Vector2((Size.X - w) / 2, yt);
            _rule.Position = new Vector2((Size.X - 64) / 2, yr);
            var tabSize = _tab.GetCombinedMinimumSize();
            _tab.Size = tabSize;
            // After changing sizes the focus state is redrawn with the current eased value so
            // parts depending on layout don't stay in old positions.
            OnFocusStep(Ease(Focus));
        }

        /// <summary>
        /// El paso del foco (0 a 1): la cinta «ENTER ›» sube y aparece sobre el pie de la ventana,
        /// y la raya roja se estira desde su centro.
        /// </summary>
        private void OnFocusStep(float e)
        {
            Vector2 tab = _tab.Size;
            // With e = 0 the tab sits 8 px lower and transparent; with e = 1 it straddles the
            // window's bottom edge, 14 px in from the right of the window.
            _tab.Position = new Vector2(Size.X - Pad - 14 - tab.X, Pad + WinH - tab.Y / 2 + 8 * (1 - e));
            _tab.Modulate = new Color(1, 1, 1, e);
            // The rule pivots on its centre, so it grows from half width to full both ways.
            _rule.Scale = new Vector2(0.5f + 0.5f * e, 1);
        }

        /// <summary>
        /// El respiro, en fracción de la ventana: una pierna de <see cref="DriftLeg"/> segundos de
        /// D0 a D2 curvándose hacia D1, y otra de vuelta; el reloj da la vuelta a los 32 s.
        /// </summary>
        private static Vector2 Drift(float t)
        {
            // u goes 0 → 1 on the first leg and back to 0 on the second, eased at both ends.
            float u = PosterFocus.Slow(t < DriftLeg ? t / DriftLeg : 2f - t / DriftLeg);
            // Quadratic Bézier through the three drift points.
            return D0.Lerp(D1, u).Lerp(D1.Lerp(D2, u), u);
        }

        /// <summary>Al ganar el foco el puntero deja de mandar hasta que se vuelva a mover
        /// encima.</summary>
        public new void SetOn(bool on, bool animate = true)
        {
            bool was = IsOn;
            base.SetOn(on, animate);
            // When focus arrives by keyboard the pointer stops leading until it moves again;
            // otherwise the parallax would keep an old target.
            if (on && !was)
                _pointer = false;
            Wake();
        }

        private void OnPointer(InputEvent e)
        {
            if (e is not InputEventMouseMotion m || Settings.ReducedMotion || Size.X <= 0)
                return;
            _pointer = true;   // Este controlador es de nuevo el que manda
            // The position is normalised to −0.5..0.5 and clamped, since motion events can arrive
            // with the pointer just off the edges.
            _parTarget = new Vector2(Math.Clamp(m.Position.X / Size.X - 0.5f, -0.5f, 0.5f), Math.Clamp(m.Position.Y / Size.Y - 0.5f, -0.5f, 0.5f));
            Wake();
        }

        /// <summary>Hay algo que animar: el cartel tiene el foco o el paralaje aún no llegó
        /// a su objetivo. Con movimiento reducido, nada.</summary>
        private bool Moving()
        {
            if (Settings.ReducedMotion)
                return false;
            // Threshold 1e-6 on the squared length: 0.001 of difference is treated as arrived, so
            // processing doesn't continue indefinitely.
            return IsOn || (ParTarget() - _par).LengthSquared() > 1e-6f;
        }

        /// <summary>Hacia dónde va el paralaje: el puntero si está encima del cartel con foco;
        /// si no, nada — el cartel descansa plano.</summary>
        private Vector2 ParTarget()
        {
            if (!IsOn || !_pointer)
                return Vector2.Zero;
            return _parTarget;
        }

        private void Wake()
        {
            if (IsInsideTree() && !IsProcessing() && Moving())
                SetProcess(true);
        }

        /// <summary>Suavizado exponencial del paralaje y reloj del respiro mientras hay foco.</summary>
        public override void _Process(double delta)
        {
            float dt = (float)delta;
            if (Settings.ReducedMotion)
            {
                SetProcess(false);
                return;
            }
            if (IsOn)
            {
                _driftT += dt;
                // The drift clock wraps every 32 s, twice DriftLeg, so the float doesn't grow
                // without bound.
                if (_driftT >= 32f)
                    _driftT -= 32f;
            }
            Vector2 target = ParTarget();
            Vector2 delta2 = target - _par;
            if (delta2.LengthSquared() > 1e-6f)
            {
                // Exponential easing independent of frame rate: at 60 fps each frame covers about
                // 20% of what remains (1 − e^(−13.4/60)).
                _par += delta2 * (1 - MathF.Exp(-ParRate * dt));
                if ((target - _par).LengthSquared() <= 1e-6f)
                    _par = target;
            }
            else
                _par = target;
            ApplyMotion();
            if (!Moving())
                SetProcess(false);
        }

        /// <summary>La postal se desplaza contra el puntero con el respiro encima; el grano
        /// del papel, a favor y menos.</summary>
        private void ApplyMotion()
        {
            // The image moves against the pointer (up to 5 px with _par at ±0.5) and the drift is
            // scaled by the window size.
            _art.Position = _artHome + Drift(_driftT) * _win.Size - _par * ParArt;
            // The grain moves in the pointer's direction and less (±2 px), giving the depth
            // difference against the image.
            _print.Position = new Vector2(-PrintBleed, -PrintBleed) + _par * ParPrint;
        }
    }

    /// <summary>
    /// La tira de Continuar (GG41): el escudo del equipo de la última partida, «CONTINUAR»
    /// con el nombre y la temporada, un talón perforado y el récord con la fase; con el foco,
    /// la cinta «ENTER ›» arriba a la derecha.
    /// </summary>
    private sealed partial class ContinueStrip : FocusCard
    {
        public const float W = 1288;
        public const float H = 78;

        private const float BleedW = 250;
        private const float StubW = 236;
        private const float B = 3;

        private readonly PanelContainer _tab;

        public ContinueStrip(SaveSummary save)
        {
            Face = FaceFocus = Palette.Red;
            Border = Palette.Ink;
            BorderW = 3;
            Radius = 6;
            Shadow = ShadowFocus = Palette.Ink;
            ShadowAt = new Vector2(5, 5);
            ShadowFocusAt = new Vector2(10, 11);
            LiftBy = new Vector2(0, -5);
            Duotone = PosterFocus.NewDuotone(0f);
            Size = new Vector2(W, H);
            // Inner height leaving out the 3 px border top and bottom: 78 − 6 = 72.
            float stripH = H - 2 * B;
            var crestHost = new TeamBleed(save.Abbr, 176, float.NaN, true)
            {
                Position = new Vector2(B, B),
                Size = new Vector2(BleedW, stripH),
                Material = Duotone,
            };
            AddChild(crestHost);
            AddChild(new ColorRect
            {
                Color = Palette.Ink,
                Position = new Vector2(253, 3),
                Size = new Vector2(3, stripH),
                MouseFilter = MouseFilterEnum.Ignore,
            });
            Label nameLabel = UiKit.Label(save.Name.ToUpperInvariant(), 28, Palette.Card, Fonts.Spaced(Fonts.Display), HorizontalAlignment.Left);
            nameLabel.ClipText = true;
            nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            Label metaLabel = UiKit.Label($"{save.Season} Serie Nacional · {SaveIndex.PlaceLine(save)}".ToUpperInvariant(), 12,
                Palette.Card, Fonts.Spaced(Fonts.MonoSemi), HorizontalAlignment.Left);
            metaLabel.Modulate = new Color(1, 1, 1, 0.9f);
            metaLabel.ClipText = true;
            metaLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            VBoxContainer block = UiKit.VBox(5, nameLabel, metaLabel);
            block.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            block.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            Label button = UiKit.Label("CONTINUAR", 50, Palette.Card, Fonts.Spaced(Fonts.Display, 2));
            button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            var line = new ColorRect { Color = new Color(Palette.Card, 0.55f), CustomMinimumSize = new Vector2(3, 40), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            HBoxContainer row = UiKit.HBox(22, button, line, block);
            const float x0 = 281;
            // The text row ends at 1025, before the stub perforated at 1049, so long texts trim
            // with an ellipsis instead of running into it.
            float x1 = 1025;
            row.Position = new Vector2(x0, 3);
            row.Size = new Vector2(x1 - x0, stripH);
            AddChild(row);

            var stub = new StubPerf(1049f) { Size = Size };
            AddChild(stub);
            VBoxContainer stats = UiKit.VBox(4,
                UiKit.Label(SaveIndex.Record(save), 42, Palette.Card, Fonts.Display, HorizontalAlignment.Center),
                UiKit.Label(SaveIndex.PhaseLine(save).ToUpperInvariant(), 12, Palette.Card, Fonts.Spaced(Fonts.MonoSemi), HorizontalAlignment.Center));
            stats.Alignment = BoxContainer.AlignmentMode.Center;
            stats.Position = new Vector2(1052, 3);
            stats.Size = new Vector2(233, stripH);
            AddChild(stats);
            _tab = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            _tab.ZIndex = 2;
            _tab.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 3, 4, 12, 0));
            _tab.AddChild(UiKit.Label("ENTER ›", 15, Palette.Card, Fonts.Spaced(Fonts.Display, 2)));
            AddChild(_tab);
            _tab.Size = _tab.GetCombinedMinimumSize();
            Changed = OnFocusStep;
            PosterFocus.IgnoreMouse(this);
            // Started at 0 so the tab begins hidden and raised until focus arrives.
            OnFocusStep(0f);
        }

        /// <summary>La cinta «ENTER ›»: baja y aparece con el foco.</summary>
        private void OnFocusStep(float e)
        {
            Vector2 tabSize = _tab.Size;
            // With e = 0 the tab is at y = −2 and transparent; with e = 1 it rises to −10, fully
            // opaque, its right edge at x = 1225.
            _tab.Position = new Vector2(1225 - tabSize.X, -10 + 8 * (1 - e));
            _tab.Modulate = new Color(1, 1, 1, e);
        }
    }

    /// <summary>
    /// La perforación del talón de la tira de Continuar: una columna de puntos y dos muescas,
    /// arriba y abajo.
    /// </summary>
    private sealed partial class StubPerf : Control
    {
        /// <summary>Columna de la perforación, en coordenadas del padre.</summary>
        private readonly float _x;

        public StubPerf(float x)
        {
            _x = x;
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Notification(int what)
        {
            if (what == NotificationResized)
                QueueRedraw();
        }

        public override void _Draw()
        {
            // +1.5 centres the dots on the 3 px column starting at _x.
            float cx = _x + 1.5f;
            float top = 3;
            float bottom = Size.Y - 3;
            var dot = new Color(Palette.Card, .75f);
            // Dots every 6 px leave the last one at least 1 px short of the bottom so they don't
            // cross the inner border.
            for (float y = top + 1.5f; y < bottom - 1; y += 6)
                DrawCircle(new Vector2(cx, y), 1.5f, dot);
            // The notches are centred on the top and bottom edges, so only half of each circle
            // shows, as a bite into the stub.
            Notch(new Vector2(cx, 0));
            Notch(new Vector2(cx, Size.Y));
        }

        private void Notch(Vector2 c)
        {
            DrawCircle(c, 9, Palette.Ink);
            DrawCircle(c, 6, Palette.Paper);
        }
    }

    /// <summary>
    /// El marco del cartel: una línea negra de 2,5 px clavada dentro de la ventana.
    /// </summary>
    private sealed partial class WinFrame : Control
    {
        public WinFrame() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Notification(int what)
        {
            if (what == NotificationResized)
                QueueRedraw();
        }

        public override void _Draw()
        {
            // The rect is inset by half the stroke so the 2.5 px line sits inside the window and
            // isn't clipped at its edges.
            DrawRect(new Rect2(Vector2.One * 1.25f, Size - Vector2.One * 2.5f), Palette.Ink, false, 2.5f);
        }
    }
}
