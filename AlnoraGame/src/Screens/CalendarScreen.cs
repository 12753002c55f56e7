using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Screens.Calendar;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.UiKit;

namespace Alnora.Game.Screens;

/// Pantalla Calendario: la temporada de 90 jornadas en 30 series de 3 juegos.
///   Fachada: hero de la serie seleccionada, fila de 3 jornadas, tarjeta de la
///   serie, ritmo esperado de la temporada, línea y franja de las 30 series; en
///   postemporada, la fila de la eliminatoria ocupa el lugar de las jornadas.
public partial class CalendarScreen : VBoxContainer, IStagedBuild
{
    private const string EmptyText = "El calendario se genera al iniciar la temporada: 30 series de 3 juegos, una por cada tres jornadas.";

    private readonly Shell _shell;
    private CalendarData _d;

    private readonly Control _body;
    private CalHero _hero;
    private readonly CalGameCard[] _cards = new CalGameCard[3];
    private CalSerieCard _serie;
    private CalSeasonCard _season;
    private CalLine _line;
    private CalStrip _strip;
    private CalPlayoffRow _po;
    private IEnumerator<bool> _steps;

    public double BuildMs => _d?.BuildMs ?? 0;

    private bool _built;
    private int _sel;          // serie seleccionada
    private int _gi;           // jornada/slot seleccionado dentro de la serie
    private int _win;          // arranque de la ventana de 3 (serie normal)
    private float _fadeT = 1;
    private bool _lineSet;

    private bool _faces;
    private readonly HashSet<int> _requested = new();
    private readonly List<string> _ownPaths = new();

    /// <summary>
    /// Static, so the Qa routine can switch per-selection and face timing logs on and off for the
    /// screen it finds.
    /// </summary>
    private static bool QaTiming;

    public CalendarScreen(Shell shell)
    {
        _shell = shell;
        Career c = shell.Career;

        AddThemeConstantOverride("separation", 14);
        HBoxContainer top = HBox(14,
            Help.WithHelp(Title("Calendario"), "jornadas"),
            Mono("90 jornadas · 30 series de 3 juegos"));
        top.CustomMinimumSize = new Vector2(0, 40);
        AddChild(top);

        // A save without games gets only the explanatory text, and _built is set so that no staged
        // steps ever run.
        if (!CalendarData.HasGames(c))
        {
            // Guardado sin jornadas: la regla real, no un calendario falso.
            AddChild(Paragraph(EmptyText, 15));
            _built = true;
            return;
        }

        top.AddChild(Spacer());
        top.AddChild(new CalKeys());

        _body = new Control { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(UiKit.Expand(_body));
        _body.Resized += Layout;
        // No se construye aquí: el cuerpo es escalonado.
    }

    /// <summary>
    /// Created once and reused. Both the staged builder and _Process advance this single
    /// enumerator, so each step runs only once.
    /// </summary>
    public IEnumerator<bool> StagedSteps() => _steps ?? (_steps = BuildSteps());

    private IEnumerator<bool> BuildSteps()
    {
        if (_built) yield break;                                 // :empty
        Career c = _shell.Career;
        CalendarData d = new(c, true);
        yield return true;                                       // datos fuera del frame
        foreach (bool _ in d.Build()) yield return true;
        // The check is repeated after building, since the data can still turn out empty.
        if (d.Empty)
        {
            AddChild(Paragraph(EmptyText, 15));
            _built = true;
            yield break;
        }

        // Logos y marcas de todos los equipos, y fichas de todas las series, fuera del dibujo.
        foreach (Team t in c.League.Teams)
        {
            Art.Logo(t.Abbr);
            Art.Request(Art.CapMarkPath(t.Abbr));
            Art.Request(Art.WordmarkPath(t.Abbr));
        }
        for (int i = 0; i < d.Series.Count; i++)
            foreach (var (_, id) in d.FacesOf(i))
                Portrait.PrimeMeta(id);
        if (QueueFaces(d, d.Current)) Art.StartPending();
        yield return true;                                       // capas y fichas

        _body.AddChild(_hero = new CalHero()); yield return true;
        for (int i = 0; i < 3; i++)
        {
            _cards[i] = new CalGameCard(i, CardClicked) { Animating = StartClock };
            _body.AddChild(_cards[i]); yield return true;
        }
        _body.AddChild(_po = new CalPlayoffRow(SlotClicked) { Animating = StartClock, Visible = false });
        yield return true;
        _body.AddChild(_serie = new CalSerieCard()); yield return true;
        _body.AddChild(_line = new CalLine(OpenGame, s => Select(s)) { Animating = StartClock });
        _season = new CalSeasonCard();
        _body.AddChild(_season);
        Help.WithHelp(_season, "ritmo_esperado", false);
        // The second argument marks a season with no games left.
        _season.Set(d.Outlook, d.Outlook.Left == 0);
        yield return true;
        _body.AddChild(_strip = new CalStrip(OpenGame, s => Select(s)) { Animating = StartClock });
        yield return true;

        _d = d;
        _sel = d.Current;
        _gi = DefaultGame(d.Series[_sel]);
        foreach (bool _ in ShowSteps(false)) yield return true;
        yield return true;
        if (_body.Size.X > 0)
        {
            Place(); yield return true;
            // The line and strip must be set exactly once, after the body has a width. Either this
            // branch or Layout (fired by Resized) may get there first, and _lineSet keeps the
            // other one from repeating it.
            bool lineHere = !_lineSet;
            if (lineHere) { _line.Set(d); _line.SetSelected(_sel, false); }
            yield return true;
            // Layout may have run during the yield above. If it did, _lineSet is true and nothing
            // here is set again.
            if (!_lineSet)
            {
                if (!lineHere) { _line.Set(d); _line.SetSelected(_sel, false); }
                _strip.Set(d); _strip.SetSelected(_sel, false); _lineSet = true;
            }
        }
        // Faces requested while building get one collection pass right away, so the first shown
        // frame already uses what has arrived.
        if (_faces) { Art.CollectStarted(2, int.MaxValue); ApplyFaces(); }
        _built = true;
    }

    /// <summary>
    /// Processing is needed when the staged build is unfinished, faces are pending, or a fade is
    /// running.
    /// </summary>
    public override void _Ready() => SetProcess(!_built || _faces || _fadeT < 1);

    public override void _ExitTree()
    {
        SetFaces(false);
        if (_ownPaths.Count > 0) Art.ReleaseExact(_ownPaths);
        _ownPaths.Clear();
    }

    private void Layout()
    {
        if (_body == null || _d == null || _strip == null) return;
        Place();
        if (_line.Size.X > 0 && !_lineSet)
        {
            _line.Set(_d); _line.SetSelected(_sel, false);
            _strip.Set(_d); _strip.SetSelected(_sel, false);
            _lineSet = true;
        }
    }

    /// Reparto de la altura: hero de 194; fila de jornadas a 206; la línea
    /// ocupa lo que quede (mínimo 110) sobre la franja de 72.
    private void Place()
    {
        const float row0 = 206f, stride = 252f, line0 = 496f, pad = 16f, stripH = 72f;
        float w = Mathf.Floor(_body.Size.X), h = Mathf.Floor(_body.Size.Y);
        // The line takes whatever height is left, with a floor of 110. For example, a body 800
        // tall gives 800 − 496 − 16 − 72 = 216, and the strip then starts at 496 + 216 + 16 = 728.
        float cell = Mathf.Max(110f, h - line0 - pad - stripH);
        _hero.Position = Vector2.Zero;
        _hero.Size = new Vector2(w, row0 - 12);
        for (int i = 0; i < 3; i++)
            _cards[i].Position = new Vector2(i * stride - 8, row0);
        _po.Position = new Vector2(-8, row0);
        // Everything to the right of x = 756 belongs to the series and season cards. Their width
        // is whatever remains of the body.
        _serie.Position = new Vector2(756, row0 - 16);
        _serie.Size = new Vector2(w - 756, 286);
        _line.Position = new Vector2(0, line0);
        _line.Size = new Vector2(744, cell);
        _season.Position = new Vector2(756, line0 - 24);
        _season.Size = new Vector2(w - 756, cell + 24);
        _strip.Position = new Vector2(0, line0 + cell + pad);
        _strip.Size = new Vector2(w, stripH);
    }

    /// Por defecto la primera jornada por jugar de la serie en curso; en
    /// cualquier otra serie, la primera.
    private static int DefaultGame(CalSeries s)
    {
        int first = s.Games.FindIndex(g => !g.Played);
        return s.Now && first >= 0 ? first : 0;
    }

    // ------------------------------------------------------------------ vistas

    /// Seleccionar serie: la línea y la cinta resaltan la suya; el cuerpo se
    /// interpreta con ella.
    private void Select(int series, bool animate = true)
    {
        if (_d == null) return;
        // Clamping makes Left at the first series and Right at the last do nothing, because the
        // series == _sel check then returns.
        series = Mathf.Clamp(series, 0, _d.Series.Count - 1);
        if (series == _sel) return;
        _sel = series;
        _gi = DefaultGame(_d.Series[_sel]);
        Show(animate);
    }

    /// El estado por defecto de la serie seleccionada.
    private void Show(bool animate = true)
    {
        long t0 = Stopwatch.GetTimestamp();
        ShowCore(animate);
        if (QaTiming)
            GD.Print($"QA calendario: serie {_sel + 1} en {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0.0} ms");
    }

    private void ShowCore(bool animate)
    {
        foreach (bool _ in ShowSteps(animate)) { }
    }

    /// Por pasos: el hero y cada tarjeta ceden el frame entre sí cuando se
    /// construye escalonado; al cambiar de serie se recorren de una vez.
    private IEnumerable<bool> ShowSteps(bool animate)
    {
        CalendarData d = _d;
        CalSeries s = d.Series[_sel];
        _hero.Set(d, s, animate);
        yield return true;
        foreach (var c in _cards) c.Visible = !s.Playoff;
        _po.Visible = s.Playoff;
        if (s.Playoff)
        {
            _po.Set(d, s); _po.SetCurrent(_gi);
            if (!animate) _po.SnapLift();
        }
        else
        {
            // The window starts one game before the selected one, so the selection sits in the
            // middle slot when it can. For example, _gi = 4 with 7 games gives Clamp(3, 0, 4) = 3,
            // which shows games 3, 4 and 5. With fewer than 3 games the window stays at 0 and the
            // unused cards get null.
            _win = Mathf.Clamp(_gi - 1, 0, Mathf.Max(0, s.Games.Count - 3));
            for (int i = 0; i < 3; i++)
            {
                FillCard(s, i);
                // Cards placed without animation start already settled, so no lift appears partway
                // through a rebuild.
                if (!animate) _cards[i].SnapLift();   // sin elevación a media reconstrucción
                yield return true;
            }
        }
        _serie.Set(d, s);
        // Sin layout todavía, la línea y la cinta siguen en el estado guardado
        // y recogen esta selección cuando se sitúan.
        if (_lineSet)
            { _line.SetSelected(_sel, animate); _strip.SetSelected(_sel, animate); }
        WantFaces(_sel);
        // Alpha drops to 0.25 at once, and _Process brings it back over 0.20 s.
        if (animate) { _fadeT = 0; Fade(0.25f); StartClock(); }
    }

    private void FillCards(CalSeries s)
    {
        for (int i = 0; i < 3; i++) FillCard(s, i);
    }

    private void FillCard(CalSeries s, int i)
    {
        int gi = _win + i;
        _cards[i].Set(_d, gi < s.Games.Count ? s.Games[gi] : null);
        _cards[i].SetCurrent(gi == _gi);
    }

    /// Mover la selección de jornada. Dentro de la ventana sólo refresca el
    /// enfoque; fuera, la ventana se desplaza lo justo para incluirla.
    private void SetGame(int gi)
    {
        CalSeries s = _d.Series[_sel];
        if (s.Games.Count == 0) return;
        gi = Mathf.Clamp(gi, 0, s.Games.Count - 1);
        _gi = gi;
        if (s.Playoff) { _po.SetCurrent(gi); return; }
        int w = _win;
        // Shifts the window only as far as needed. For example, _win = 2 and gi = 6 gives w = 4,
        // which shows 4, 5 and 6.
        if (gi < w) w = gi;                                     // a la izquierda: el seleccionado primero
        else if (gi > w + 2) w = gi - 2;                        // a la derecha: lo último de la ventana
        // When the window moves, all three cards are refilled, and FillCard also sets the focus.
        // Otherwise only the focus flags change.
        if (w != _win) { _win = w; FillCards(s); return; }
        for (int i = 0; i < 3; i++) _cards[i].SetCurrent(_win + i == _gi);
    }

    private void Fade(float a)
    {
        Color m = new(1, 1, 1, a);
        _hero.Modulate = m;
        foreach (var c in _cards) c.Modulate = m;
        _po.Modulate = m;
        _serie.Modulate = m;
    }

    // -------------------------------------------------------------- interacción

    /// Clic en una tarjeta de una serie normal.
    private void CardClicked(int slot)
    {
        CalSeries s = _d.Series[_sel];
        int gi = _win + slot;
        if (gi >= s.Games.Count) return;
        SetGame(gi);
        if (s.Games[gi].Played) OpenGame(s.Games[gi].Id);   // clic en un juego jugado = abrirlo
    }

    /// Clic en un slot de la serie de playoffs.
    private void SlotClicked(int slot)
    {
        CalSeries s = _d.Series[_sel];
        if (slot >= s.Games.Count) return;
        SetGame(slot);
        if (s.Games[slot].Played) OpenGame(s.Games[slot].Id);
    }

    private void OpenGame(int gameId)
    {
        if (gameId >= 0) _shell.OpenBoxScore(gameId);
    }

    /// ← → cambian de serie; ↑ ↓ de jornada dentro de la serie; 1–7 eligen
    /// jornada (y abren la ya jugada). Enter abre el box de la jornada elegida
    /// si se jugó; Home vuelve a la serie del hoy.
    public override void _UnhandledInput(InputEvent e)
    {
        if (!_built || _d == null || _d.Empty) return;
        if (e is not InputEventKey k || !k.Pressed || !IsVisibleInTree()) return;
        CalSeries s = _d.Series[_sel];
        switch (k.Keycode)
        {
            case Key.Kp1: case Key.Kp2: case Key.Kp3: case Key.Kp4: case Key.Kp5: case Key.Kp6: case Key.Kp7:
            case Key.Key1: case Key.Key2: case Key.Key3: case Key.Key4: case Key.Key5: case Key.Key6: case Key.Key7:
                if (k.Echo) return;
                // Keypad codes are numerically above the digit-row codes, so this single
                // comparison picks the base. Both Kp1 and Key1 map to slot 0.
                int i = (int)k.Keycode >= (int)Key.Kp1 ? (int)k.Keycode - (int)Key.Kp1
                                                       : (int)k.Keycode - (int)Key.Key1;
                // The playoff row can show up to 7 slots. A normal series shows only 3 cards, so
                // keys 4–7 do nothing there.
                if (s.Playoff) { SlotClicked(i); break; }
                if (i > 2) return;
                // The digit picks a card in the visible window, not an absolute game index.
                int gi = _win + i;
                if (gi >= s.Games.Count) return;
                SetGame(gi);
                if (s.Games[gi].Played) OpenGame(s.Games[gi].Id);  // tecla 1–3 también abre el juego jugado
                break;
            case Key.Left: Select(_sel - 1); break;
            case Key.Right: Select(_sel + 1); break;
            case Key.Up: SetGame(_gi - 1); break;
            case Key.Down: SetGame(_gi + 1); break;
            case Key.Home:
                if (k.Echo) return;
                Select(_d.Current);
                break;
            case Key.Enter:
            case Key.KpEnter:
                if (k.Echo) return;
                if (_gi < s.Games.Count && s.Games[_gi].Played)
                    OpenGame(s.Games[_gi].Id);
                break;
            // F abre la ficha del protagonista (Pitcher del Juego, o el
            // probable en una jornada por jugar). T, la de su equipo.
            case Key.F:
                if (k.Echo || k.CtrlPressed || k.AltPressed || k.MetaPressed) return;
                // FichaOf may return null when no figure or probable starter is known. In that
                // case nothing opens.
                if (_gi < s.Games.Count && FichaOf(s.Games[_gi]) is int pid)
                    CardOpen.Player(pid);
                break;
            case Key.T:
                if (k.Echo || k.CtrlPressed || k.AltPressed || k.MetaPressed) return;
                if (_gi < s.Games.Count)
                    CardOpen.Team(s.Games[_gi].UserHome ? s.Games[_gi].AwayId : s.Games[_gi].HomeId);
                break;
            default: return;
        }
        // La tecla no lucha con otro mando del árbol: el botón foco
        // que la emitió no debe activarse dos veces.
        GetViewport().SetInputAsHandled();
    }

    /// La figura de una jornada, de un vistazo, para elegirla: la que iluminó el
    /// juego (jugado), o el probable del rival en una por jugar (el propio si
    /// falta el del rival).
    private static int? FichaOf(CalGame g)
    {
        // For a played game, the game's figure is preferred, and the winning pitcher is the
        // fallback.
        if (g.Played) return g.Fig is { } f ? f.PlayerId : g.WinP;
        ProbableStart? rival = g.UserHome ? g.AwayStart : g.HomeStart;
        ProbableStart? user = g.UserHome ? g.HomeStart : g.AwayStart;
        return rival?.PlayerId ?? user?.PlayerId;
    }

    // ------------------------------------------------------- fichas e imágenes

    /// Caras bajo demanda: la serie seleccionada, ±2.
    private void WantFaces(int center)
    {
        if (_d == null) return;
        if (QueueFaces(_d, center) || Art.PendingCount > 0)
        {
            Art.StartPending();
            SetFaces(true);
            StartClock();
            return;
        }
        ApplyFaces();
    }

    /// Pone en cola las de cinco series, ±2 alrededor del índice. Devuelve si
    /// se pidió alguna cara nueva; el llamador decide si la espera merece
    /// observador.
    private bool QueueFaces(CalendarData d, int center)
    {
        bool missing = false;
        for (int k = 0; k < 5; k++)
        {
            // Visits offsets in the order 0, +1, −1, +2, −2, so the selected series and its
            // nearest neighbours are queued first.
            int s = center + (k % 2 == 1 ? (k + 1) / 2 : -k / 2);
            foreach (var (_, id) in d.FacesOf(s))
                if (_requested.Add(id))
                {
                    var (a, b) = Portrait.FacePaths(id);
                    // Only paths that were not loaded before this request are recorded. _ExitTree
                    // then releases just what this screen caused to load.
                    if (!Art.IsLoaded(a)) { _ownPaths.Add(a); _ownPaths.Add(b); }
                    Portrait.RequestFace(id);
                    missing = true;
                }
        }
        return missing;
    }

    /// Avisos de cara: la serie seleccionada se reparte por toda la pantalla, así
    /// que todas miran el mismo observador.
    private void SetFaces(bool on)
    {
        if (_faces == on) return;
        _faces = on;
        Portrait.Hold(this, on);
    }

    private bool ApplyFaces()
    {
        bool ready = true;
        foreach (var c in _cards) foreach (var f in c.Faces) ready &= f.TryApply();
        if (_po != null) foreach (var f in _po.Faces) ready &= f.TryApply();
        return ready;
    }

    private void StartClock()
    {
        // El tween de :enter corre en el árbol del Shell: sin esto sigue sin frames.
        if (IsInsideTree()) SetProcess(true);
    }

    public override void _Process(double delta)
    {
        if (!_built)
        {
            _steps ??= BuildSteps();
            // Drains every remaining build step in this same frame. The same enumerator is shared
            // with StagedSteps, so steps that already ran are not repeated.
            while (_steps.MoveNext()) { }   // mismo frame que el :empty → sin parpadeo
        }
        // Delta is capped at 50 ms, so a long hitch advances the animations by at most one
        // normal-sized step instead of skipping them.
        float d = (float)Math.Min(delta, 0.05);
        bool animating = false;

        if (_fadeT < 1)
        {
            // The fade lasts 0.20 s. Alpha goes from 0.25 to 1 through PosterFocus.Crisp, starting
            // from the 0.25 that Show set.
            _fadeT = Math.Min(1, _fadeT + d / 0.20f);
            Fade(0.25f + 0.75f * PosterFocus.Crisp(_fadeT));
            _hero.SetMix(_fadeT);
            animating |= _fadeT < 1;
        }
        foreach (var c in _cards) if (c != null) animating |= c.Step(d);
        if (_line != null) animating |= _line.Step(d);
        if (_strip != null) animating |= _strip.Step(d);
        if (_po != null) animating |= _po.Step(d);

        if (_faces)
        {
            long t0 = Stopwatch.GetTimestamp();
            // Keeps watching while the batch is still open. Once it closes, the watcher is
            // dropped, but processing goes on for one more frame if any face has not yet applied.
            bool openBatch = Art.CollectStarted(3, int.MaxValue);
            bool ready = ApplyFaces();
            if (QaTiming)
            {
                double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                if (ms > 6) GD.Print($"QA calendario: caras {ms:0.0} ms");
            }
            if (!openBatch) SetFaces(false);
            animating |= _faces || (!ready && openBatch);
        }

        // Processing stops only when no fade, card, line, strip, row or face work is left.
        // StartClock turns it back on.
        if (!animating) SetProcess(false);
    }

    // -------------------------------------------------------- QA de la pantalla

    /// Recorrido automático: abre desde Inicio, cambia de serie y de jornada por
    /// teclas midiendo los frames, y captura las series terminada, por jugar,
    /// primera, el tip de la línea, la última y la postemporada.
    public static async Task Qa(Shell shell, string dir)
    {
        Directory.CreateDirectory(dir);
        SceneTree tree = shell.GetTree();

        async Task Dwell(double s) => await shell.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);

        void Shot(string name)
        {
            Image img = shell.GetViewport().GetTexture().GetImage();
            // Wide captures are scaled to 1440 pixels wide, keeping the aspect ratio. For example,
            // 2880×1620 becomes 1440×810.
            if (img.GetWidth() > 1440)
                img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()), Image.Interpolation.Lanczos);
            string path = Path.Combine(dir, name);
            img.SavePng(path);
            GD.Print("QA calendario: " + path);
        }

        shell.Navigate("Inicio");
        await Dwell(1.2);
        shell.GetViewport().GuiReleaseFocus();
        long t0 = Stopwatch.GetTimestamp();
        shell.Navigate("Calendario");
        double nav = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // Waits for the staged build, but for no more than 600 frames.
        for (int f = 0; shell.Staging && f < 600; f++) await shell.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        GD.Print($"QA calendario: en pantalla tras {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0.0} ms");
        CalendarScreen cal = Find(shell);
        GD.Print($"QA calendario: Navigate {nav:0.0} ms (datos {cal?.BuildMs:0.0} ms)");
        if (cal?._d == null || cal._d.Empty)
        {
            await Dwell(0.6);
            Shot("00_vacio.png");
            return;
        }
        await Dwell(1.6);
        Shot("01_serie_en_juego.png");
        var timer = new FrameTimer();
        shell.AddChild(timer);
        foreach (var (tid, t) in cal._d.Lines)
            GD.Print($"QA calendario: {cal._d.C.League.Team(tid).Abbr} {t.Record} casa {t.HomeRec} fuera {t.AwayRec} racha {t.Streak} {t.L10}");
        QaTiming = true;
        await Dwell(0.3);
        int worst = 0;
        // Twelve steps left and then twelve right return to the starting series. These timed key
        // presses go through ordinary input handling.
        for (int i = 0; i < 24; i++) { PressKey(i < 12 ? Key.Left : Key.Right); await Dwell(0.3); }
        for (int i = 0; i < 6; i++) { PressKey(i % 2 == 0 ? Key.Down : Key.Up); await Dwell(0.25); }
        worst = timer.Over;
        QaTiming = false;
        GD.Print($"QA calendario perf · cambios de serie: {timer.Frames} frames, máx {timer.Max:0.0} ms, >25 ms: {worst}");
        timer.QueueFree();
        int cur = cal._d.Current;
        cal.Select(cur, animate: false);
        await Dwell(0.8);
        int done = cal._d.Series.FindLastIndex(s => s.Done && !s.Playoff);
        if (done >= 0 && done != cur) { cal.Select(done, animate: false); await Dwell(1.2); Shot("02_serie_terminada.png"); }
        // Una serie por jugar.
        int fut = cal._d.Series.FindIndex(s => s.Future);
        if (fut >= 0) { cal.Select(fut, animate: false); await Dwell(1.2); Shot("03_serie_por_jugar.png"); }
        cal.Select(0, animate: false);
        await Dwell(1.2);
        Shot("04_primera_serie.png");
        cal.Select(cur, animate: false);
        await Dwell(0.5);
        // Hovers the middle point of the line so the tooltip can be captured.
        cal._line.QaHoverPoint(cal._d.Line.Count / 2);
        await Dwell(0.3);
        Shot("05_tip.png");
        cal.Select(cal._d.Series.Count - 1, animate: false);
        await Dwell(1.2);
        Shot("06_ultimo_paso.png");
        // La postemporada: la serie eliminatoria en la ventana de jornadas.
        int po = cal._d.Series.FindLastIndex(s => s.Playoff);
        if (po >= 0)
        {
            cal.Select(po, animate: true);
            await Dwell(0.4);
            // Moves one slot inside the playoff row before the capture.
            PressKey(Key.Up);
            await Dwell(0.3);
            Shot("07_postemporada.png");
        }
    }

    private sealed partial class FrameTimer : Node
    {
        private long _last;
        public int Frames, Over;
        public double Max;

        public override void _Process(double delta)
        {
            long now = Stopwatch.GetTimestamp();
            // The first frame has no previous timestamp, so it is not measured.
            if (_last != 0)
            {
                // Converts Stopwatch ticks to milliseconds. Any frame over 25 ms is counted and
                // logged.
                double ms = (now - _last) * 1000.0 / Stopwatch.Frequency;
                Frames++;
                if (ms > Max) Max = ms;
                if (ms > 25) { Over++; GD.Print($"QA calendario: frame de {ms:0.0} ms"); }
            }
            _last = now;
        }
    }

    private static CalendarScreen Find(Node n)
    {
        // A depth-first search from the shell, returning the first calendar screen it finds.
        if (n is CalendarScreen c) return c;
        foreach (Node ch in n.GetChildren(false))
            if (Find(ch) is CalendarScreen f) return f;
        return null;
    }

    internal static void PressKey(Key k)
    {
        // Sends a press followed by a release. Because no echo flag is set, keys that ignore
        // repeats still respond.
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
    }
}
