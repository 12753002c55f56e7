/*
 * A full-screen overlay that plays out simulated match days one by one. The caller opens a batch
 * with Open, pushes finished days in with Feed, and closes it with End, or uses Review to do all
 * three for a single past day. While the overlay is open, _Process advances a clock each frame.
 * Step takes days off the queue, lands each game's final at its scheduled time in finish order,
 * and refreshes the counter and the five-segment strip. End switches the plate to a batch summary
 * or to a single-day final, and Continue hands control back through Continued or ToTable. The
 * static Qa routines drive this whole flow against a live career, saving screenshots and measuring
 * frame times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using Alnora.Game.Online;
using Alnora.Game.Ui;
using static Godot.Control;

namespace Alnora.Game.Screens;

/// <summary>La simulación de la jornada en pantalla: una lámina sobre la
/// ventana donde caen los finales uno a uno y, al cerrar la tanda, su resumen.</summary>
public partial class SimScene : Control
{
    /// <summary>
    /// PlateW is the plate's minimum width. Inner, 1080 - 48 = 1032, is the width shared by the row
    /// of small cells. LandTime is the seconds one final takes to land, and WriteTime is the length
    /// of each write phase on the user's own game.
    /// </summary>
    private const float PlateW = 1080f,
        Inner = PlateW - 48f,
        CellGap = 14f,
        CellH = 112f,
        LandTime = 0.2f,
        WriteTime = 0.4f;

    /// <summary>
    /// Used by Place to position the column under the game header, and polled through SimPoll on
    /// every processed frame.
    /// </summary>
    private readonly Shell _shell;
    private readonly ColorRect _dim;
    private readonly VBoxContainer _col;
    private readonly PanelContainer _plate, _tabBox;
    private readonly Label _tab, _title, _count, _kbd, _note, _foot, _restLabel;
    private readonly Button _next, _cont;
    private readonly HBoxContainer _strip, _rest;
    /// <summary>
    /// Five segments: the sliding window of the batch that UpdateStrip fills.
    /// </summary>
    private readonly SegCell[] _segs;
    private readonly MineCell _mine;
    private readonly Control _restHead;
    private readonly MarginContainer _restBox;
    /// <summary>
    /// Eight cells for the rest of the day's games. In _order, slot values 0–7 index this array and
    /// 8 means the user's game.
    /// </summary>
    private readonly PlateCell[] _cells;
    private readonly HBoxContainer _sum, _end;
    private readonly PanelContainer _why;
    private readonly Label _whyTab, _whyText;
    private readonly Button _table, _endCont;
    private Tween _fade;
    private ArtGate _gate;

    // La cola y la jornada en curso
    private readonly System.Collections.Generic.Queue<PlateDay> _queue = new();
    /// <summary>
    /// Every day counted in this batch, in order, including days skipped past without animation.
    /// UpdateStrip reads it to show the user's result on finished segments.
    /// </summary>
    private readonly System.Collections.Generic.List<PlateDay> _days = new();
    private PlateDay _cur;
    /// <summary>
    /// Index of the current day within the batch, -1 before the first. Days skipped by Enter also
    /// advance it, so it stays equal to _days.Count - 1.
    /// </summary>
    private int _curIndex = -1;
    /// <summary>
    /// Maps a finish position to a slot, filled in StartDay. These fixed arrays hold nine entries,
    /// so a day's finish positions must stay within 0..8.
    /// </summary>
    private readonly int[] _order = new int[9];
    /// <summary>
    /// Landing time in seconds from the start of the day for each finish position.
    /// </summary>
    private readonly float[] _landAt = new float[9];
    /// <summary>
    /// Counter texts built once per day, indexed by how many finals have landed, so Step only
    /// indexes and never formats.
    /// </summary>
    private readonly string[] _counts = new string[9];
    /// <summary>
    /// _landedCount starts at -1 so the first Step of a day always refreshes the counter and the
    /// strip.
    /// </summary>
    private int _n, _landedCount = -1;
    /// <summary>
    /// _t is the seconds elapsed in the current day. _end_ is the time at which that day counts as
    /// fully painted.
    /// </summary>
    private float _t, _end_, _mineAt = -1f;
    /// <summary>
    /// _skip is set by Enter, _ended by End, and _review by Review so that Continue closes instead
    /// of handing off.
    /// </summary>
    private bool _skip, _paused, _ended, _review, _open;
    /// <summary>
    /// null means a batch of unknown length, shown as "1ª", "2ª"…; 1 means a single day; above 1
    /// means a known count with a strip.
    /// </summary>
    private int? _total;
    private int _startJornada;
    private bool _starStop;

    /// <summary>
    /// Raised only by Continue after End, and never in review mode.
    /// </summary>
    public Action Continued, ToTable;
    /// Avisa cuando la lámina cubre la pantalla (true) y cuando se retira (false).
    public Action<bool> Covering;

    /// <summary>Avisa al empezar a contar cada jornada.</summary>
    public Action<PlateDay> DayStarted;

    // los logos aún no estaban al abrir: se redibuja al llegar
    private bool _logosWait = !SimLogos.Ready;

    public bool IsOpen => _open;
    /// <summary>El tramo pedido está contado entero: la cola vacía y lo en curso, pintado.</summary>
    public bool Drained => _queue.Count == 0 && (_cur == null || _t >= _end_);
    /// <summary>Cada jornada contada en este tramo, en su orden.</summary>
    public IReadOnlyList<PlateDay> Days => _days;

    public SimScene(Shell shell)
    {
        // Logos are requested here so they may already be loaded by the time the first day opens.
        SimLogos.Request();
        _shell = shell;
        // TopLevel makes the Position and Size set in Place relative to the viewport rather than
        // to the parent.
        TopLevel = true;                 // por encima de la box de la temporada
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = ThemeFactory.Shared;

        // The dim layer stops the mouse so clicks never reach the screen behind, while the root
        // itself ignores them.
        AddChild(_dim = new ColorRect { Color = SimInk.Dim, MouseFilter = MouseFilterEnum.Stop });
        _dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_col = new VBoxContainer());
        _col.AddThemeConstantOverride("separation", 0);
        _col.AddChild(UiKit.Spacer(false, false, 28f)); // bajo el menú y la placa

        _col.AddChild(_plate = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkCenter });
        var box = ThemeFactory.Box(Palette.Ink, Palette.Paper, 2, 8, 24, 20); // el card de la casa
        box.ContentMarginBottom = 22;
        box.ShadowColor = Palette.Red;                               // sombra roja, d=[8,8]
        box.ShadowOffset = new Vector2(8, 8);
        box.ShadowSize = 0;                                          // nítida
        _plate.AddThemeStyleboxOverride("panel", box);
        _plate.CustomMinimumSize = new Vector2(PlateW, 0);
        var inner = UiKit.VBox(16);
        _plate.AddChild(inner);

        // ---- cabecera: etiqueta de estado sobre tabla roja + título + contador + avance
        _tab = UiKit.Label("● SIMULANDO", 15, Palette.Card, Fonts.Display, HorizontalAlignment.Center);
        _tabBox = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        _tabBox.AddThemeStyleboxOverride("panel", ThemeFactory.Box(Palette.Red, Palette.Ink, 2, 3, 10, 2));
        _tabBox.AddChild(_tab);

        _title = UiKit.Label("JORNADA", 44, Palette.Paper, Fonts.Display);
        _count = UiKit.Label("", 13, SimInk.Gold2, Fonts.MonoSemi);
        _next = UiKit.Button("Siguiente ›", Skip);
        _cont = UiKit.PrimaryButton("Continuar ›", () => Continue());
        foreach (var b in new[] { _next, _cont })
        {
            b.FocusMode = FocusModeEnum.None;
            b.AddThemeFontSizeOverride("font_size", 17);
        }
        _kbd = UiKit.Label("ENTER", 11, SimInk.OnInkDim, Fonts.MonoSemi);
        // Header row: state tab, title, counter, a spacer pushing the rest right, the key hint,
        // and the Next/Continue pair, only one of which is visible at a time.
        inner.AddChild(UiKit.HBox(16, _tabBox, _title, _count, UiKit.Spacer(), _kbd, _next, _cont));

        // ---- la ventana de la tanda (5 visibles) + nota: solo en tanda de 2+
        _strip = new HBoxContainer();
        _strip.AddThemeConstantOverride("separation", 8);
        _segs = new SegCell[5];
        for (int i = 0; i < _segs.Length; i++)
        {
            _segs[i] = new SegCell();
            _strip.AddChild(_segs[i]);
        }
        inner.AddChild(_strip);
        _note = UiKit.Label("", 12, SimInk.Gold2, Fonts.Mono);
        inner.AddChild(_note);

        // ---- el juego propio + el resto de la jornada
        _mine = new MineCell();
        var mineBox = new MarginContainer();
        mineBox.AddThemeConstantOverride("margin_top", 10);
        mineBox.AddChild(_mine);
        inner.AddChild(mineBox);

        _restLabel = UiKit.Label("RESTO DE LA JORNADA", 12, SimInk.Gold2, Fonts.MonoSemi);
        // A strip CellGap tall whose paint callback draws a dashed rule at y 7 across its current
        // width, after the "rest" label.
        var fill = new PaintLayer { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, CellGap) };
        fill.Paint = l => l.DrawDashedLine(new Vector2(0, 7), new Vector2(l.Size.X, 7),
                                           new Color(Palette.Paper, .25f), 1.5f, 6f);
        _restHead = UiKit.HBox(12, _restLabel, fill);    // "RESTO DE LA JORNADA - - - -"
        inner.AddChild(_restHead);

        _rest = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        _rest.AddThemeConstantOverride("separation", (int)CellGap);
        _cells = new PlateCell[8];
        for (int i = 0; i < _cells.Length; i++)
        {
            // Big is a static field, so it is initialized before this constructor runs and all
            // eight cells share the same metrics.
            _cells[i] = new PlateCell(Big);
            _rest.AddChild(_cells[i]);
        }
        _restBox = new MarginContainer();
        _restBox.AddThemeConstantOverride("margin_bottom", 20);
        _restBox.AddChild(_rest);
        inner.AddChild(_restBox);

        // ---- resumen de fin de tanda (oculto hasta el final)
        _sum = new HBoxContainer();
        _sum.AddThemeConstantOverride("separation", 16);
        inner.AddChild(_sum);

        _foot = UiKit.Label("", 12, SimInk.OnInkDim, Fonts.Mono);
        inner.AddChild(_foot);

        // ---- pie: motivo + botones (también al final)
        _whyTab = UiKit.Label("", 15, Palette.Card, Fonts.Display);
        var whyTab = new PanelContainer();
        whyTab.AddThemeStyleboxOverride("panel", ThemeFactory.Box(Palette.Red, Palette.Ink, 2, 3, 10, 2));
        whyTab.AddChild(_whyTab);
        _whyText = UiKit.Label("", 13, Palette.InkSoft, Fonts.Mono);
        _why = new PanelContainer();
        _why.AddThemeStyleboxOverride("panel", ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 5, 12, 8));
        _why.AddChild(UiKit.HBox(14, whyTab, _whyText));

        _table = UiKit.Button("Ver la tabla", () => Continue(table: true));
        _endCont = UiKit.PrimaryButton("Continuar ›", () => Continue());
        foreach (var b in new[] { _table, _endCont })
        {
            b.FocusMode = FocusModeEnum.None;
            b.AddThemeFontSizeOverride("font_size", 17);
        }
        _end = new HBoxContainer();
        _end.AddThemeConstantOverride("separation", 14);
        _end.AddChild(_why);
        _end.AddChild(UiKit.Spacer());
        _end.AddChild(_table);
        _end.AddChild(_endCont);
        inner.AddChild(_end);

        // Processing stays off until Show or Poll turns it on.
        SetProcess(false);
    }

    /// <summary>
    /// The running fade is killed so its Close callback cannot fire on a node leaving the tree. If
    /// still visible, listeners are told the screen is no longer covered.
    /// </summary>
    public override void _ExitTree()     // si se va a medias, que no deje la pantalla cubierta
    {
        _fade?.Kill();
        _fade = null;
        if (Visible)
            Covering?.Invoke(false);
    }

    /// <summary>El Main sondea con el proceso de la escena; abierta, sigue siempre.</summary>
    public void Poll(bool on) => SetProcess(on || _open);

    // ── la tanda ──────────────────────────────────────────────

    public void Open(string tab, int? total, int requested, bool starStop, int startJornada)
    {
        _queue.Clear();
        _days.Clear();
        _cur = null;
        _curIndex = -1;
        _skip = _paused = _ended = false;
        _review = false;
        _total = total;
        _startJornada = startJornada;
        _starStop = starStop;
        _tab.Text = tab;
        // total null gives multi = true, but the strip stays hidden, because UpdateStrip needs a
        // numeric total. Only a known total above 1 shows it.
        bool multi = total is null or > 1;
        _strip.Visible = multi && total is > 1;
        _note.Visible = starStop;
        _note.Text = starStop
            ? $"PARA TRAS LA J{45}: JUEGO DE ESTRELLAS · PEDISTE {requested}, SE JUEGAN {total}"
            : "";
        _foot.Text = multi
            ? "Los finales caen en el orden en que terminan · Enter salta al resumen"
            : "Los finales caen en el orden en que terminan · Enter rellena la jornada";
        // Clears any summary layout and end buttons left over from a previous batch before the
        // overlay fades in.
        ShowBody(summary: false);
        SetButtons(ended: false);
        Show(true);
    }

    /// <summary>Llega una jornada ya simulada; se encola y se cuenta en su turno.</summary>
    public void Feed(PlateDay d) => _queue.Enqueue(d);

    public void Pause(bool on) => _paused = on;   // el Main manda

    /// <summary>Enter: tanda en curso → se salta al final; acabada → se sigue.</summary>
    public void Skip()
    {
        if (_ended)
        {
            Continue();
            return;
        }
        _skip = true;
    }

    /// <summary>El Main acabó la tanda (o se cortó por error).
    /// <paramref name="summary"/> null = una sola jornada, sin resumen.</summary>
    public void End(SimSummary summary, string whyTab, string whyText)
    {
        _ended = true;
        bool why = whyTab != null;
        _whyTab.Text = whyTab ?? "";
        _whyText.Text = whyText ?? "";
        _why.Visible = why;
        if (summary != null) BuildSummary(summary);

        // Batch summary: the header takes the summary's title and count, and only the end row's
        // buttons remain, with the header buttons and key hint hidden.
        if (summary != null)
        {
            _tab.Text = "FIN DE LA TANDA";
            _title.Text = summary.Title;
            _count.Text = summary.Count;
            ShowBody(summary: true);
            _end.Visible = true;
            _table.Visible = true;
            _endCont.Visible = true;
            _next.Visible = false;
            _cont.Visible = false;
            _kbd.Visible = false;
        }
        else
        {
            // Single day: the header's Continue replaces Next. The reason box and the footer swap,
            // so only one of them shows at the foot.
            _tab.Text = "● FINAL";
            SetButtons(ended: true);
            _end.Visible = why;                     // el por qué, sobrio y al pie
            _table.Visible = false;
            _endCont.Visible = false;
            _foot.Visible = !why;
        }
        // Content changed size, so the plate is shrunk back to its new minimum.
        Relayout();
    }

    /// <summary>El final de una jornada ya jugada, contado otra vez: empieza
    /// acabado y «Continuar» cierra.</summary>
    public void Review(PlateDay d)
    {
        Open("● FINALES", 1, 1, false, d.Jornada);
        _review = true;              // «Continuar» cierra, no abre otra jornada
        _skip = true;
        Feed(d);
        Step(0);
        End(null, null, null);
    }

    // ── mecánica ──────────────────────────────────────────────
    /// <summary>Se desvanece y deja de cubrir la pantalla.</summary>
    public void Close()
    {
        _open = false;
        _fade?.Kill();
        _fade = CreateTween();
        _fade.TweenProperty(this, "modulate:a", 0.0, 0.2)
             .SetTrans(Tween.TransitionType.Cubic)
             .SetEase(Tween.EaseType.Out);
        _fade.TweenCallback(Callable.From(() =>
        {
            Visible = false;
            SetProcess(false);
            Covering?.Invoke(false);
        }));
    }

    /// <summary>
    /// Kills any running fade first, so a pending Close callback cannot hide the overlay just
    /// opened. It then fades in from alpha 0 over 0.2 s.
    /// </summary>
    private void Show(bool on)
    {
        _open = on;
        Place();
        Visible = true;
        Covering?.Invoke(true);
        _fade?.Kill();
        Modulate = new Color(1, 1, 1, 0);
        _fade = CreateTween();
        _fade.TweenProperty(this, "modulate:a", 1.0, 0.2)
             .SetTrans(Tween.TransitionType.Cubic)
             .SetEase(Tween.EaseType.Out);
        SetProcess(true);
    }

    /// <summary>
    /// The root and dim layer cover the whole viewport. The column starts at the shell's column
    /// rectangle and runs down to the bottom of the viewport.
    /// </summary>
    private void Place()
    {
        var vp = GetViewportRect().Size;
        Position = Vector2.Zero;
        Size = vp;
        _dim.Size = vp;
        var r = _shell.ColumnRect;                    // bajo la cabecera del juego
        _col.Position = new Vector2(r.Position.X, r.Position.Y);
        _col.Size = new Vector2(r.Size.X, vp.Y - r.Position.Y);
    }

    /// <summary>
    /// Shrinks the plate to its minimum size after content or visibility changes, so it does not
    /// keep an earlier, larger size.
    /// </summary>
    private void Relayout() => _plate.ResetSize();

    private void ShowBody(bool summary)
    {
        // Also checks the mine cell's own Visible, so a hidden mine cell keeps its margin box
        // hidden too.
        _mine.GetParent<Control>().Visible = !summary && _mine.Visible;
        _restHead.Visible = !summary;
        _restBox.Visible = !summary;
        _sum.Visible = summary;
        _foot.Visible = !summary;
        if (summary)
        {
            // The strip and note are only hidden here. Open, not ShowBody, decides whether they
            // show again.
            _strip.Visible = false;
            _note.Visible = false;
        }
        _end.Visible = summary;
    }

    private void SetButtons(bool ended)
    {
        _next.Visible = !ended;
        _cont.Visible = ended;
        _kbd.Visible = true;
    }

    /// <summary>
    /// Does nothing before End. In review mode it closes the overlay. Otherwise table picks ToTable
    /// over Continued.
    /// </summary>
    private void Continue(bool table = false)
    {
        if (!_ended) return;
        if (_review)
        {
            Close();
            return;
        }
        if (table) ToTable?.Invoke();
        else Continued?.Invoke();
    }

    /// <summary>
    /// While open, unpaused and visible, every key press is marked handled. Only a first press of
    /// Space, Enter or keypad Enter, not an echo from holding the key, skips.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        if (!_open || _paused || !Visible) return;
        // espacio y enter saltan; ninguna tecla llega a la ventana de atrás
        if (e is InputEventKey { Pressed: true } k)
        {
            if (!k.Echo && k.Keycode is Key.Space or Key.Enter or Key.KpEnter)
                Skip();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// SimPoll runs on every processed frame, including while closed when Main keeps processing on
    /// through Poll. The clock advances only while open and not paused.
    /// </summary>
    public override void _Process(double delta)
    {
        _shell.SimPoll();                    // el Main manda aunque la ventana no muestre el cuadro
        if (_logosWait && SimLogos.Collect())
        {
            _logosWait = false;
            Relogo();
        }
        if (!_open) return;
        if (!_paused) Step((float)delta);
    }

    /// <summary>Llegaron los logos: las camisetas se redibujan de una sola vez.</summary>
    private void Relogo()
    {
        _mine.Relogo();
        foreach (var c in _cells) c.Relogo();
        foreach (var s in _segs) s.QueueRedraw();
    }

    /// <summary>
    /// A new day starts when none is current, or when the current one is painted and another is
    /// queued. A painted day with an empty queue stays on screen.
    /// </summary>
    private void Step(float dt)
    {
        if (_cur == null || (_t >= _end_ && _queue.Count > 0))
        {
            // Nothing fed yet: wait for the next Feed.
            if (_queue.Count == 0) return;
            // Enter: lo que viene detrás no se cuenta, se apunta tal cual
            while (_skip && _queue.Count > 1)
            {
                var d0 = _queue.Dequeue();
                _days.Add(d0);
                _curIndex++;
            }
            StartDay(_queue.Dequeue());
        }
        if (_cur == null) return;

        // Skipping snaps the clock to at least _end_, which lands every final on this same frame.
        _t = _skip ? Math.Max(_t + dt, _end_) : _t + dt;

        int landed = 0;
        for (int i = 0; i < _n; i++)
        {
            // Landing progress from 0 to 1. For example, a final due at 0.3 s, with _t at 0.4 and
            // LandTime 0.2, gives 0.5. Finals not yet due are skipped and not counted.
            float local = (_t - _landAt[i]) / LandTime;
            if (local <= 0) continue;
            landed++;
            int slot = _order[i];
            local = Math.Min(1f, local);
            if (slot == 8)                   // 8: tu juego
            {
                _mine.Land(local);
                // Write progress starts once landing ends. It is passed unclamped, so it runs
                // negative during the landing and beyond 1 after WriteTime.
                _mine.Write((_t - _landAt[i] - LandTime) / WriteTime);
            }
            else _cells[slot].Land(local);
        }
        // The counter and strip update only when the landed count changes, not on every frame.
        if (landed != _landedCount)
        {
            _landedCount = landed;
            _count.Text = _counts[landed];
            UpdateStrip(landed == _n);
        }
    }

    /// <summary>
    /// Sets up one day: it resets the clock, fills the user's cell and the rest cells, maps finish
    /// order to slots, schedules the landings, and prebuilds the counter texts.
    /// </summary>
    private void StartDay(PlateDay d)
    {
        _cur = d;
        _days.Add(d);       // los finales, en su orden
        _curIndex++;
        _t = 0;
        _landedCount = -1;

        _title.Text = d.Title;
        _mine.Set(d.Mine);
        _mine.GetParent<Control>().Visible = d.Mine != null;
        // The rest label depends on whether there is a user game and whether the day is a playoff.
        _restLabel.Text = d.Mine != null ? "RESTO DE LA JORNADA" : d.Playoff ? "LOS JUEGOS DEL DÍA" : "LA JORNADA";

        // los minis: un ancho común que quepa en la placa
        int nRest = d.Rest.Length;
        // A common cell width that fits Inner. With 8 cells: (1032 - 7·14) / 8 = 116.75, floored
        // to 116. With 5 cells, 195.2 is capped at 135. With 0 cells the divisor is clamped to 1,
        // giving 135.
        float w = MathF.Floor(Math.Min(135, (Inner - (nRest - 1) * CellGap) / Math.Max(1, nRest)));
        for (int i = 0; i < _cells.Length; i++)
            _cells[i].Set(i < nRest ? d.Rest[i] : null, w, CellH);
        _restBox.AddThemeConstantOverride("margin_bottom", d.Playoff ? 26 : 20);

        _n = d.Count;
        // Each game's Finish position points back to its cell index, so Step can walk finishes in
        // order and find the right cell.
        for (int i = 0; i < nRest; i++) _order[d.Rest[i].Finish] = i;
        if (d.Mine != null) _order[d.Mine.Finish] = 8;

        // el reparto de las llegadas en el tiempo de la jornada
        float gap = Math.Clamp(2.2f / Math.Max(1, _n), 0.25f, 0.9f);
        for (int i = 0; i < _n; i++) _landAt[i] = 0.3f + i * gap;
        _end_ = Math.Max(_landAt[Math.Max(0, _n - 1)] + LandTime + 0.8f, 2f);
        if (d.Mine != null)
            _end_ = Math.Max(_end_, _landAt[d.Mine.Finish] + LandTime + WriteTime + WriteTime);

        // The counter prefix: total 6 gives "2 DE 6 · ", an unknown total gives "2ª · ", and a
        // single day gives no prefix.
        var from = _total is > 1 ? $"{_curIndex + 1} DE {_total} · " : _total == null ? $"{_curIndex + 1}ª · " : "";
        // Fills entries 0 through _n, bounded by the array's nine entries.
        for (int i = 0; i <= _n && i < _counts.Length; i++)
            _counts[i] = $"{from}{i} / {_n} FINALES";

        // Raised only after the day's state and cells are set, so listeners see the new day in
        // place.
        DayStarted?.Invoke(d);
        Relayout();
    }

    /// <summary>
    /// A shared cache of segment labels, kept across instances and keyed by day number.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> JLabels = new();
    private static readonly CellMetrics Big = new(36, 46, 36, 10, 8, Label: true);

    /// "J8", guardado para no interpolar en cada cuadro.
    private static string JLabel(int j) =>
        JLabels.TryGetValue(j, out var s) ? s : JLabels[j] = $"J{j}";

    /// <summary>La ventana de la tanda: hechas, la en curso y las que vienen.</summary>
    private void UpdateStrip(bool curDone)
    {
        if (!_strip.Visible || _total is not int total) return;
        int i = _curIndex;
        int first = Math.Clamp(i - 2, 0, Math.Max(0, total - _segs.Length));
        for (int k = 0; k < _segs.Length; k++)
        {
            int s = first + k;
            _segs[k].Visible = s < total;
            if (s >= total) continue;
            int j = _startJornada + s;
            // A segment is done if it lies before the current day, or if it is the current day and
            // all its finals have landed. Only done segments recorded in _days show the user's
            // game.
            var kind = s < i || (s == i && curDone) ? SegCell.Kind.Done
                     : s == i ? SegCell.Kind.Cur : SegCell.Kind.Next;
            _segs[k].Set(kind, JLabel(j),
                kind == SegCell.Kind.Done && s < _days.Count ? _days[s].Mine : null,
                _starStop && j == 45);
        }
    }

    // ── el resumen del cierre ──

    private void BuildSummary(SimSummary s)
    {
        UiKit.ClearChildren(_sum);
        // el tuyo, a la izquierda
        _sum.AddChild(SumCard("TUS JUEGOS", 300,
            s.Mine.Count == 0
                ? new Control[] { UiKit.Mono("Sin juegos tuyos en la tanda.") }
                : s.Mine.Select(MineRow).ToArray()));
        // la tabla, ancha
        _sum.AddChild(SumCard(s.TableTitle, 0, s.Table.Select(TableRow).ToArray(), expand: true));
        // The highlights card. An empty list shows a placeholder line instead of rows.
        _sum.AddChild(SumCard("LO DESTACADO", 330,
            s.Stars.Count == 0
                ? new Control[] { UiKit.Mono("Nada fuera de lo común.") }
                : s.Stars.Select(StarRow).ToArray()));
        _gate?.QueueFree();
        _gate = s.Gate;
        if (_gate != null) AddChild(_gate);
    }

    /// <summary>
    /// w sets the minimum width. The table card passes 0 with expand, so it takes whatever width
    /// the two fixed cards leave.
    /// </summary>
    private static PanelContainer SumCard(string title, float w, Control[] rows, bool expand = false)
    {
        var p = new PanelContainer { CustomMinimumSize = new Vector2(w, 0) };
        if (expand) p.SizeFlagsHorizontal = SizeFlags.ExpandFill;    // la tabla, el ancho que le queda
        var b = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 6, 14, 12);
        b.ShadowColor = SimInk.Gold2;                                // sombra en oro, d=[3,3]
        b.ShadowOffset = new Vector2(3, 3);
        b.ShadowSize = 0;
        p.AddThemeStyleboxOverride("panel", b);
        var v = UiKit.VBox(0);
        var h = UiKit.Label(title, 15, Palette.Red, Fonts.Display);
        h.CustomMinimumSize = new Vector2(0, 24);
        v.AddChild(h);
        foreach (var r in rows) v.AddChild(r);
        p.AddChild(v);
        return p;
    }

    /// <summary>
    /// Highlights the row when me is true, and left-aligns its parts.
    /// </summary>
    private static Control Row(float h, bool me, params Control[] parts)
    {
        var p = new PanelContainer { CustomMinimumSize = new Vector2(0, h) };
        p.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(me ? Palette.Highlight : Palette.Card,
                                   null, 0, 0, 4, 0));
        var hb = UiKit.HBox(10, parts);
        hb.Alignment = BoxContainer.AlignmentMode.Begin;   // a la izquierda del hueco
        p.AddChild(hb);
        return p;
    }

    /// <summary>Encasillado fijo: así las columnas no bailan de una fila a otra.</summary>
    private static Control Fixed(Control c, float w)
    {
        c.CustomMinimumSize = new Vector2(w, c.CustomMinimumSize.Y);
        return c;
    }

    /// <summary>La ficha G/P: verde si ganaste, roja si perdiste.</summary>
    private static Control GpChip(bool won)
    {
        var l = UiKit.Label(won ? "G" : "P", 13, Palette.Card, Fonts.Display, HorizontalAlignment.Center);
        var p = new PanelContainer
        {
            CustomMinimumSize = new Vector2(20, 20),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        p.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(won ? Palette.Green : Palette.Red, null, 0, 3, 0, 0));
        p.AddChild(l);
        return p;
    }

    /// <summary>
    /// The index argument is there so Select picks its indexed overload. A row shows the move, "vs"
    /// or "@" for home or away, the opponent's logo linking to its team card, the score linking to
    /// the game, and a win/loss chip.
    /// </summary>
    private static Control MineRow((string Move, PlateGame G) m, int i) => Row(38, false,
        Fixed(UiKit.Mono(m.Move), 34),
        Fixed(UiKit.Mono(m.G.UserHome ? "vs" : "@"), 22),           // de local o de visitante
        CardLink.Wrap(new LogoCell(m.G.OppAbbr, 28, 34), CardRef.TeamOf(m.G.OppAbbr)),
        CardLink.Wrap(Fixed(UiKit.Label(m.G.Score, 22, Palette.Ink, Fonts.Display), 60),
            CardRef.GameIf(m.G.GameId)),
        GpChip(m.G.UserWon));

    /// <summary>Una fila de la tabla: puesto en su moneda, equipo, récord,
    /// distancia y movimiento.</summary>
    private static Control TableRow(SimSummary.TableLine t, int _)
    {
        var coinLabel = UiKit.Label(t.Coin, 14, Palette.Paper, Fonts.Display, HorizontalAlignment.Center);
        var coin = new PanelContainer
        {
            CustomMinimumSize = new Vector2(24, 24),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        coin.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, SimInk.Gold2, 2, 12, 0, 0));
        coin.AddChild(coinLabel);
        var move = UiKit.Label(t.Move, 12, t.MoveColor, Fonts.MonoSemi, HorizontalAlignment.Right);
        return Row(38, t.Me,
            coin,
            CardLink.Wrap(new LogoCell(t.Abbr, 26, 32), CardRef.TeamOf(t.Abbr)),
            UiKit.Spacer(),                                              // hueco
            Fixed(UiKit.Label(t.Record, 18, Palette.Ink, Fonts.DisplayBold, HorizontalAlignment.Right), 62),
            Fixed(UiKit.Mono(t.Behind), 44),
            Fixed(move, 34));
    }

    /// <summary>Lo destacado: el logo a la izquierda y el texto a su derecha.</summary>
    private static Control StarRow(SimSummary.Star s, int _)
    {
        var txt = UiKit.VBox(2);
        if (s.Name != null)
            txt.AddChild(UiKit.HBox(6, UiKit.Label(s.Name, 19, Palette.Ink, Fonts.Display),
                                    UiKit.Label(s.Tag ?? "", 19, Palette.Red, Fonts.Display)));
        var extra = UiKit.Label(s.Line, 12, Palette.InkSoft, Fonts.Mono);
        extra.AutowrapMode = TextServer.AutowrapMode.WordSmart;          // envuelve dentro de la tarjeta
        extra.CustomMinimumSize = new Vector2(200, 0);
        extra.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        txt.AddChild(extra);
        txt.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        txt.Alignment = BoxContainer.AlignmentMode.End;
        var slot = s.Slot ?? (Control)new LogoCell(s.Logo, 44, 56);
        var row = UiKit.HBox(12, slot, txt);
        row.CustomMinimumSize = new Vector2(0, 76f);
        return row;
    }

    // ── VERIFICACIÓN: recorre tandas reales, saca capturas y mide los cuadros.

    private static async System.Threading.Tasks.Task<bool> Until(Main main, Func<bool> ok, double max)
    {
        var tree = main.GetTree();
        double t0 = Time.GetTicksMsec();
        while (!ok())
        {
            if (Time.GetTicksMsec() - t0 > max * 1000d) return false;
            await main.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
        return true;
    }

    private static async System.Threading.Tasks.Task Wait(Main main, double s)
    {
        await main.ToSignal(main.GetTree().CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>
    /// Saves the current viewport as PNG, scaling anything wider than 1440 px down to that width
    /// while keeping the aspect ratio. For example, 2880×1620 becomes 1440×810.
    /// </summary>
    private static void Shot(Main main, string dir, string name)
    {
        var img = main.GetViewport().GetTexture().GetImage();
        if (img.GetWidth() > 1440)
            img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos);
        var path = System.IO.Path.Combine(dir, name);
        img.SavePng(path);
        GD.Print("QA sim: " + path);
    }

    /// <summary>
    /// A press and a release are sent through Input, so they pass through _Input like real keys.
    /// </summary>
    private static void PressKey(Key k)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
    }

    /// <summary>
    /// Measures frame times for a fixed span. The first frame is left out of the worst time and the
    /// count above 25 ms, since it includes the earlier wait.
    /// </summary>
    private static async System.Threading.Tasks.Task<double> Frames(Main main, double seconds)
    {
        var tree = main.GetTree();
        ulong u0 = Time.GetTicksUsec();
        ulong start = u0;
        double worst = 0;
        int n = 0, over = 0;
        while ((Time.GetTicksUsec() - start) / 1e6 < seconds)
        {
            await main.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            ulong now = Time.GetTicksUsec();
            double ms = (now - u0) / 1000d;
            u0 = now;
            if (n++ > 0)                     // el primero arrastra la espera anterior
            {
                worst = Math.Max(worst, ms);
                if (ms > 25) over++;
            }
        }
        GD.Print($"QA sim: {n} cuadros en {seconds:0.0} s · peor {worst.ToString("0.0", CultureInfo.InvariantCulture)} ms · {over} sobre 25 ms");
        return worst;
    }

    /// <summary>
    /// Like Frames, but stops early once done is true. It logs every frame above 25 ms, and the
    /// first frame does count.
    /// </summary>
    private static async System.Threading.Tasks.Task<double> FramesUntil(Main main, Func<bool> done, double max)
    {
        var tree = main.GetTree();
        ulong u0 = Time.GetTicksUsec();
        ulong start = u0;
        double worst = 0;
        while (!done() && (Time.GetTicksUsec() - start) / 1e6 < max)
        {
            await main.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            ulong now = Time.GetTicksUsec();
            double ms = (now - u0) / 1000d;
            u0 = now;
            if (ms > 25)
                GD.Print("QA sim: cuadro de " + ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
            worst = Math.Max(worst, ms);
        }
        return worst;
    }

    /// <summary>
    /// Runs one day, then a batch of six skipped to its summary, then the long run to the end of
    /// the regular season, then one postseason day. Each step waits for the overlay and for the
    /// shell to become idle, and screenshots are taken along the way.
    /// </summary>
    public static async System.Threading.Tasks.Task Qa(Main main, Shell shell, string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        var c = shell.Career;
        var scene = shell.QaScene;
        GD.Print($"QA sim: {c.UserTeam.Abbr} en la J{c.State.Jornada} ({c.State.Phase})");
        await Wait(main, 1.0);                               // la página de fondo, asentada
        Shell.QaPregame = "sim";
        shell.QaAdvance(1, false);
        await Until(main, () => scene.IsOpen, 5);
        await Wait(main, 1.55);                              // la jornada en carrera
        Shot(main, dir, "01_jornada_mitad.png");
        await Until(main, () => scene._ended, 10);
        await Wait(main, 0.5);
        Shot(main, dir, "02_jornada_final.png");
        PressKey(Key.Enter);                                 // Continuar: de vuelta a temporada
        await Until(main, () => !shell.SimBusy, 3);
        await Wait(main, 0.5);
        shell.QaAdvance(6, false);                           // una tanda de varias
        await Until(main, () => scene.IsOpen && scene._curIndex >= 1, 15);
        await Wait(main, 1.2);
        Shot(main, dir, "03_tanda.png");
        PressKey(Key.Enter);                                 // salta al resumen
        await Until(main, () => scene._ended, 30);
        await Wait(main, 1.6);                               // los logos de los del resumen
        Shot(main, dir, "04_tanda_resumen.png");
        PressKey(Key.Enter);
        await Until(main, () => !shell.SimBusy, 3);
        await Wait(main, 0.3);
        // se cierran las ventanas que hayan quedado abiertas antes de la tanda larga
        foreach (var child in shell.GetChildren(false))
        {
            if (child is Window wLimpia && child is not SimScene)
            {
                wLimpia.Hide();
                wLimpia.QueueFree();
            }
        }
        // An all-star break is played out first, so the long advance can start.
        if (c.AllStarBreak) c.SimAllStar();
        shell.Refresh();
        await Wait(main, 0.5);
        Shell.QaPregame = "all";
        shell.QaAdvance(999, false);
        await Until(main, () => scene.IsOpen, 10);
        // Frame times are measured while the long batch animates. Enter then skips to the summary,
        // and that wait is timed separately.
        var worst = await Frames(main, 8.0);                 // la gran tanda hasta el fin de temporada
        Shot(main, dir, "05_fin_serie.png");
        PressKey(Key.Enter);                                 // salta al resumen, y mide
        var worstFin = await FramesUntil(main, () => scene._ended, 120);
        GD.Print("QA sim: Enter → resumen (hilo, guardado, refresco, resumen) · peor cuadro " + worstFin.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
        await Wait(main, 1.6);                              // los logos del resumen
        Shot(main, dir, "06_fin_serie_resumen.png");
        PressKey(Key.Enter);
        await Until(main, () => !shell.SimBusy, 3);
        await Wait(main, 0.5);
        GD.Print($"QA sim: fase {c.State.Phase} · J{c.State.Jornada}");
        Shell.QaPregame = "sim";
        shell.QaAdvance(1, false);
        await Until(main, () => scene.IsOpen, 5);
        await Wait(main, 1.2);
        Shot(main, dir, "07_postemporada.png");
        await Until(main, () => scene._ended, 10);
        await Wait(main, 0.4);
        Shot(main, dir, "08_postemporada_final.png");
        PressKey(Key.Enter);
        await Until(main, () => !shell.SimBusy, 3);
        Shell.QaPregame = null;
        GD.Print($"QA sim: listo · peor cuadro de la tanda {worst:0.0} ms");
        AppShutdown.Quit(main.GetTree());
    }

    /// <summary>El tramo en línea: que la mesa de traspasos no se recargue y la
    /// placa de la esquina aparezca y se encoja.</summary>
    public static async System.Threading.Tasks.Task QaOnline(Main main, Shell shell, string dir, bool live = false)
    {
        System.IO.Directory.CreateDirectory(dir);
        var c = shell.Career;
        await Wait(main, 1.2);
        var mesa = FindTrade(shell);
        mesa?.DebugDemo("demo");
        await Wait(main, 0.4);
        if (live
            && GameState.Online is { } linea)
        {
            Shot(main, dir, "antes.png");
            if (linea.Commissioner)
            {
                await Wait(main, 4.0);
                GD.Print("QA sim: el comisionado avanza una jornada");
                await linea.Advance(AdvanceStep.Jornada);
            }
            bool llego = await Until(main, () => shell.QaCorner is { Visible: true }, 60);
            GD.Print($"QA sim: placa en la esquina {(llego ? "llegó" : "NO llegó")} · {GameState.Career?.State.Phase} J{GameState.Career?.State.Jornada}");
            await Wait(main, 1.4);
            Shot(main, dir, "linea.png");
            await Until(main, () => shell.QaCorner is { Visible: false }, 12);
            await Wait(main, 0.4);
            Shot(main, dir, "linea_chip.png");
            var m2 = FindTrade(shell);
            GD.Print("QA sim: la Mesa " + (m2 != null && m2 == mesa ? "sigue siendo la misma pantalla (no se recargó)"
                : mesa == null ? "no estaba abierta" : "SE RECARGÓ"));
            AppShutdown.Quit(main.GetTree());
            return;
        }
        // The user's game from the previous day, if it was played, is passed as the set of game
        // IDs for the copied plate.
        var g = c.State.Schedule.FirstOrDefault(x => x.Played && x.Jornada == c.State.Jornada - 1 && x.Involves(c.State.UserTeamId));
        var plate = PlateDay.FromCopy(c, c.State.SeasonNumber, SeasonPhase.Regular, c.State.Jornada - 1, g != null ? new HashSet<int> { g.Id } : null);
        if (plate == null || GameState.Online == null)
        {
            GD.PushError("QA sim: sin jornada");
            AppShutdown.Quit(main.GetTree(), 1);
            return;
        }
        GameState.Online.MockPlate(plate);                // partidos reales, sin la red
        await Wait(main, 1.4);
        Shot(main, dir, "09_linea.png");                  // la placa, en su esquina
        await Until(main, () => shell.QaCorner is { Visible: false }, 12);
        await Wait(main, 0.4);
        Shot(main, dir, "10_linea_chip.png");             // la cápsula encogida
        var m = FindTrade(shell);
        GD.Print("QA sim: la Mesa " + (mesa == null ? "no estaba abierta" : (m == mesa ? "sigue siendo la misma pantalla (no se recargó)" : "SE RECARGÓ")));
        AppShutdown.Quit(main.GetTree());
    }

    /// <summary>La mesa de traspasos, si está abierta en algún punto del árbol.</summary>
    private static TradeScreen FindTrade(Node n)
    {
        foreach (var ch in n.GetChildren())
        {
            if (ch is TradeScreen m) return m;
            var f = FindTrade(ch);
            if (f != null) return f;
        }
        return null;
    }
}
