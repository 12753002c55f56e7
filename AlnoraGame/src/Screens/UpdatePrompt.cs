/*
 * A modal overlay that offers an available update, runs the download and reports the result. Open
 * fills in the version labels, picks a starting state and fades and slides the card in. SetState
 * is the one place that decides which labels, progress bar and buttons are visible for Ask,
 * Download, Error and Restart. Start awaits Updater.DownloadAndRestart with a cancellation source
 * held in _cts, and _Process copies Updater.Progress into the bar only while that download runs.
 * Later either cancels the running download or marks the update dismissed and fades out, and Key
 * maps the keyboard onto the same two actions.
 */
using System;
using System.Threading;
using Godot;
using Alnora.Game.App;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Aviso de una versión nueva: tarjeta centrada con cabecera marino, el número de
/// la versión y los botones para actualizar ahora o más tarde.</summary>
public partial class UpdatePrompt : Control
{
    /// <summary>
    /// W is the card width; Head, Row and Foot are the heights of the header, body and footer, so
    /// the card is 560 by 366, and Face reuses Head and Row to place its dividers.
    /// </summary>
    const float W = 560, Head = 150, Row = 132, Foot = 84;
    public bool IsOpen { get; private set; }

    /// <summary>
    /// _go, _retry and _cancel share one spot at the right of the footer, and SetState keeps at
    /// most one of them visible.
    /// </summary>
    readonly InkTicket _later, _go, _retry, _cancel;
    readonly Label _version, _now, _what, _saves, _status;
    readonly ProgressBarInk _bar;
    readonly Control _card = new() { MouseFilter = MouseFilterEnum.Stop };
    // Textos de progreso montados una sola vez, para no crear cadenas en cada frame.
    readonly string[] _pct = new string[101];
    /// <summary>
    /// 0 marks Más tarde and 1 marks Actualizar or Reintentar, so Enter starts the update unless
    /// the player moved the mark.
    /// </summary>
    int _sel = 1;
    /// <summary>
    /// Last percentage written to the label; -1 makes sure the next ShowProgress call writes, even
    /// for 0.
    /// </summary>
    int _shown = -1;
    Tween _tw;
    State _state;
    CancellationTokenSource _cts;
    /// <summary>
    /// Tick in milliseconds when the overlay opened; Start ignores calls made within 400 ms of it.
    /// </summary>
    ulong _openedAt;
    enum State { Ask, Download, Error, Restart }

    public UpdatePrompt()
    {
        for (var i = 0; i <= 100; i++)
            _pct[i] = $"DESCARGANDO · {i} %";

        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        ZIndex = 21;
        _card.Size = new(W, Head + Row + Foot);
        AddChild(_card);

        var face = new Face { Size = _card.Size };
        _card.AddChild(face);

        // Cabecera marino: el logo girando, recortado por el borde.
        var logoHead = new Control { ClipContents = true, Size = new(W, Head - 6), MouseFilter = MouseFilterEnum.Ignore };
        // The logo is placed partly outside the header, so ClipContents trims it to the band.
        logoHead.AddChild(new SpinLogo(300, 12, 0.160f) { Position = new(340, -100) });
        _card.AddChild(logoHead);

        _card.AddChild(UiKit.Label("PELVIVIK · NUEVA VERSIÓN", 13, MenuParts.BandGold,
            Fonts.Spaced(Fonts.DisplayBold, 3), HorizontalAlignment.Left).Put(new(28, 16)));
        var title = UiKit.Label("ACTUALIZACIÓN\nDISPONIBLE", 50, Palette.OnInk, Fonts.Display);
        title.AddThemeConstantOverride("line_spacing", -14);
        _card.AddChild(title.Put(new(26, 34)));

        // Columna izquierda: versión nueva y la actual; a la derecha, qué pasa al actualizar.
        _card.AddChild(_version = UiKit.Label("", 46, Palette.Ink, Fonts.Display, HorizontalAlignment.Center)
            .Put(new(3, Head + 10), new(180, 86)));
        _card.AddChild(_now = UiKit.Label("", 12, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1), HorizontalAlignment.Center)
            .Put(new(3, Head + 88), new(180, 20)));
        _card.AddChild(_what = UiKit.Label("Se descarga y el juego se reinicia en la versión nueva.", 17, Palette.Ink, Fonts.BodySemi)
            .Put(new(36 + 170, Head + 22), new(W - 36 - 170 - 26, Row - 84)));
        _what.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _what.VerticalAlignment = VerticalAlignment.Top;
        _card.AddChild(_saves = UiKit.Label("TUS PARTIDAS GUARDADAS NO SE TOCAN", 12, Palette.InkSoft,
            Fonts.Spaced(Fonts.MonoSemi, 1)).Put(new(36 + 170, Head + Row - 40), new(W - 36 - 170 - 26, 20)));

        // En el mismo sitio, durante la descarga: el estado y la barra.
        _card.AddChild(_status = UiKit.Label("", 15, Palette.Ink,
            Fonts.Spaced(Fonts.DisplayBold, 2)).Put(new(36 + 170, Head + 26), new(W - 36 - 170 - 26, 24)));
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _status.Visible = false;
        _card.AddChild(_bar = new ProgressBarInk { Position = new(36 + 170, Head + 66), Size = new(W - 36 - 170 - 26, 16),
            Visible = false });

        // Pie: botones alineados a la derecha; Reintentar y Cancelar empiezan ocultos.
        _later = new("Más tarde · Esc");
        _go = new("Actualizar · Enter", red: true);
        _retry = new("Reintentar · Enter", red: true);
        _cancel = new("Cancelar · Esc");
        // Footer row top: 366 - 84 + 20 = 302.
        var py = _card.Size.Y - Foot + 20;
        _go.Place(new(W - 26 - _go.Size.X, py), _go.Size);
        _retry.Place(new(W - 26 - _retry.Size.X, py), _retry.Size);
        _cancel.Place(new(W - 26 - _cancel.Size.X, py), _cancel.Size);
        // Más tarde sits 14 px to the left of the Actualizar button.
        _later.Place(new(W - 26 - _go.Size.X - 14 - _later.Size.X, py), _later.Size);
        _retry.Visible = _cancel.Visible = false;
        _card.AddChild(_later);
        _card.AddChild(_go);
        _card.AddChild(_retry);
        _card.AddChild(_cancel);

        PosterFocus.Wire(_later, () => Select(0), Later);
        PosterFocus.Wire(_go, () => Select(1), Start);
        PosterFocus.Wire(_retry, () => Select(1), Start);
        // Cancelar passes an empty selection action, so focusing it leaves _sel unchanged.
        PosterFocus.Wire(_cancel, () => { }, Later);
        Resized += () =>
        {
            // A resize during the opening tween kills it and restores full opacity; otherwise the
            // running tween would keep moving the card to the old centre.
            if (IsOpen && _tw is not null && _tw.IsRunning()) { _tw.Kill(); _tw = null; Modulate = Colors.White; }
            _card.Position = ((Size - _card.Size) / 2).Floor(); // píxel entero: el texto no se emborrona
        };
    }

    /// <summary>
    /// Dims the whole screen behind the card with navy at 55 % alpha.
    /// </summary>
    public override void _Draw() =>
        DrawRect(new(Vector2.Zero, Size), new(MenuParts.Navy, 0.55f));

    /// <summary>qa: dl muestra la barra fija al 42 %, err el estado de error,
    /// go lanza la descarga sin esperar.</summary>
    public void Open(string qa = null)
    {
        // A second Open while shown is ignored, so neither the state nor the animation restarts.
        if (IsOpen) return;
        IsOpen = true;
        Visible = true;
        _openedAt = Time.GetTicksMsec();
        _version.Text = "v" + Updater.AvailableVersion;
        _now.Text = "AHORA TIENES " + AppVersion.Label;
        // The state is set before the status text, because SetState only changes visibility and
        // colour, not the text.
        SetState(qa == "err" ? State.Error : State.Ask);
        if (qa == "err") _status.Text = "NO SE PUDO DESCARGAR. SE INTENTARÁ EN EL PRÓXIMO INICIO.";
        if (qa == "dl")
        {
            SetState(State.Download);
            ShowProgress(42);
            // Processing is switched off so that _Process does not overwrite the fixed 42 % with
            // the real progress.
            SetProcess(false);
        }

        if (qa == "go")
        {
            // Se salta la espera que protege contra una pulsación al abrir.
            _openedAt = 0;
            // With _openedAt at 0 the elapsed time is the full tick count, so Start's 400 ms check
            // passes.
            Start();
        }

        _tw?.Kill();
        if (Settings.ReducedMotion)
        {
            Modulate = Colors.White;
            return;
        }

        Modulate = new(1, 1, 1, 0);
        // The card starts 30 px below its centred rest position and slides up over 0.32 s while
        // the alpha fades in over 0.24 s in parallel.
        var rest = ((Size - _card.Size) / 2).Floor();
        _card.Position = rest + new Vector2(0, 30);
        _tw = CreateTween().SetParallel();
        _tw.TweenProperty(this, "modulate:a", 1f, .24).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tw.TweenProperty(_card, "position", rest, .32).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Returns the value it assigns (false), which fits the Callable.From&lt;bool&gt; used at the
    /// end of the fade-out.
    /// </summary>
    bool Die() => Visible = false;

    void SetState(State s)
    {
        _state = s;
        var ask = s == State.Ask;
        _what.Visible = _saves.Visible = ask;
        _status.Visible = !ask;
        _bar.Visible = s == State.Download || s == State.Restart;
        _go.Visible = ask;
        _retry.Visible = s == State.Error;
        _later.Visible = s is State.Ask or State.Error;
        _cancel.Visible = s == State.Download;
        // Cancelar is always drawn highlighted, without animation, because it is the only button
        // during the download.
        _cancel.SetOn(true, false);
        _status.AddThemeColorOverride("font_color", s == State.Error ? Palette.Red : Palette.Ink);
        // Each state change moves the mark back to the main button.
        Select(1, false);
    }

    void ShowProgress(int p)
    {
        // Out-of-range input is clamped, so 137 shows "DESCARGANDO · 100 %" with a full bar; a
        // repeated value returns early so the label is not rewritten every frame.
        p = Math.Clamp(p, 0, 100);
        if (p == _shown) return;
        _shown = p;
        _status.Text = _pct[p];
        _bar.Value = p / 100f;
    }

    async void Start()
    {
        // Blocks a second download while one is running or the game is about to restart.
        if (!IsOpen || _state is State.Download or State.Restart) return;
        // Guards against a key press meant for the screen behind: opened at 10000 ms, an Enter at
        // 10250 ms gives 250 < 400 and is ignored.
        if (Time.GetTicksMsec() - _openedAt < 400) return;
        SetState(State.Download);
        // Without this reset, a _shown left at 0 would make ShowProgress(0) return early and leave
        // the previous status text showing.
        _shown = -1;
        ShowProgress(0);
        SetProcess(true);
        _cts = new();
        // The code reads the result three ways: null means success, an empty string means
        // cancelled, and any other text is the error message.
        var error = await Updater.DownloadAndRestart(_cts.Token);
        SetProcess(false);
        _cts.Dispose();
        _cts = null;
        // If the node left the tree during the await, nothing is updated.
        if (!IsInsideTree()) return;
        if (error is null)
        {
            // Descarga lista: queda en reinicio, con la barra llena y sin botones.
            ShowProgress(100);
            SetState(State.Restart);
            _status.Text = "REINICIANDO…";
            _bar.Value = 1f;
            return;
        }

        if (error.Length == 0)
        {
            // Cancelado: se vuelve a la pregunta.
            SetState(State.Ask);
            return;
        }

        SetState(State.Error);
        // The error is shown in upper case to match the other status texts.
        _status.Text = error.ToUpperInvariant();
    }

    /// <summary>
    /// Progress polling stays off until Start turns it on.
    /// </summary>
    public override void _Ready() => SetProcess(false);
    public override void _Process(double delta) => ShowProgress(Updater.Progress);

    /// <summary>Esc / Más tarde: se guarda, se cierra, no vuelve mientras siga anotada.
    /// Con la descarga corriendo cancela en vez de cerrar.</summary>
    void Later()
    {
        // Once restarting, neither Esc nor Más tarde does anything.
        if (!IsOpen || _state == State.Restart) return;
        // Only requests cancellation; Start sees the result when the await returns and changes the
        // state itself.
        if (_state == State.Download) { _cts?.Cancel(); return; }
        Updater.Dismissed = true;
        IsOpen = false;
        _tw?.Kill();
        if (Settings.ReducedMotion) { Visible = false; return; }
        _tw = CreateTween();
        _tw.TweenProperty(this, "modulate:a", 0f, .18);
        // The node is hidden only after the fade, so the overlay stays visible until alpha reaches
        // 0.
        _tw.TweenCallback(Callable.From<bool>(Die));
    }

    // 0 = Más tarde, 1 = Actualizar / Reintentar.
    void Select(int i, bool animate = true)
    {
        _sel = i;
        _later.SetOn(i == 0, animate);
        _go.SetOn(i == 1, animate);
        _retry.SetOn(i == 1, animate);
    }

    /// <summary>
    /// Always returns true, so every key reaching here counts as handled, including key repeats.
    /// </summary>
    public bool Key(InputEventKey k)
    {
        if (k.Echo) return true; // se ignora la repetición de tecla
        switch (k.Keycode)
        {
            case Godot.Key.Left: case Godot.Key.Right:
            case Godot.Key.Tab:
                // 1 - _sel flips between 0 and 1; switching has no effect while downloading or
                // restarting.
                if (_state is State.Ask or State.Error) Select(1 - _sel);
                break;
            // Enter ejecuta el botón marcado.
            case Godot.Key.Enter: case Godot.Key.KpEnter:
                // During a download _sel is 1, so Enter reaches Start, which returns at its state
                // check.
                if (_sel == 1) Start(); else Later();
                break;
            case Godot.Key.Escape: Later(); break;
        }
        return true;
    }

    public override void _ExitTree()
    {
        _tw?.Kill();
        _tw = null;
        // Cancels a download still running; Start then stops at its IsInsideTree check.
        _cts?.Cancel();
    }

    /// <summary>El papel del afiche: sombra, borde, cabecera marino, filete rojo y
    /// divisores en tinta.</summary>
    sealed partial class Face : Control
    {
        /// <summary>
        /// The card body has a 3 px ink border; the shadow and navy boxes use the same factory with
        /// no border.
        /// </summary>
        readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 8, 6, 0);
        readonly StyleBoxFlat _shadow = ThemeFactory.Box(new(.03f, .04f, .09f, .9f), null, 0, 6, 8, 6, 0);
        readonly StyleBoxFlat _navy = ThemeFactory.Box(MenuParts.Navy, null, 0, 0, 8, 6, 0);

        public Face()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            _navy.CornerRadiusTopLeft = _navy.CornerRadiusTopRight = 5;
        }

        public override void _Draw()
        {
            // The shadow is offset 10 px down and right and drawn first, so the card covers all
            // but its edge.
            DrawStyleBox(_shadow, new(new(10, 10), Size));
            DrawStyleBox(_box, new(Vector2.Zero, Size));
            // The navy header sits inside the 3 px border and is 141 px tall, leaving 144 to 150
            // for the red rule.
            DrawStyleBox(_navy, new(3, 3, Size.X - 6, Head - 9));
            DrawRect(new(3, Head - 6, Size.X - 6, 6), Palette.Red);
            // Ink line under the body, plus a vertical divider at x 183 between the version column
            // and the text.
            DrawRect(new(3, Head + Row, Size.X - 6, 3), Palette.Ink);
            DrawRect(new(183, Head, 3, Row), Palette.Ink);
        }
    }

    /// <summary>Barra simple: papel, relleno rojo y filete de tinta.</summary>
    sealed partial class ProgressBarInk : Control
    {
        float _v;

        public float Value
        {
            set
            {
                // Redraws only when the value changes, because ShowProgress may set the same value
                // again.
                if (value == _v) return;
                _v = value;
                QueueRedraw();
            }
            get => _v;
        }

        public ProgressBarInk() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            DrawRect(new(Vector2.Zero, Size), Palette.Paper);
            // The fill is inset 2 px: at 0.5 on a 328 px bar it is 162 px wide, and at 0 it is
            // skipped.
            if (_v > 0) DrawRect(new(2, 2, (Size.X - 4) * _v, Size.Y - 4), Palette.Red);
            DrawRect(new(Vector2.Zero, Size), Palette.Ink, false, 2);
        }
    }
}
