/*
 * Shows the user team's batting order and bench as two row tables beside a diamond, and lets
 * hitters be reordered, swapped and moved to new positions with the mouse or the keyboard. All
 * edits go to a working list kept apart from the saved lineup. The constructor chooses the
 * starting list and snapshots it, then builds empty tables. BuildSteps fills the rows in stages,
 * or _Process fills them all at once. Each edit calls Changed, which reruns RefreshSteps to
 * recompute the bench, validation, texts, highlight and tag. Commit writes the list through
 * GameState only when it has changed and is valid; the Debug methods send real input events and
 * print Audit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Sim;
using QualeNix.Util;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.UiKit;

namespace Alnora.Game.Screens;

/// Pantalla de alineación: tarjetas de bateadores y banca con foto, diamante
/// y retratos. Arrastre entre zonas y teclado.
public partial class LineupScreen : VBoxContainer, IStagedBuild
{
    /// <summary>
    /// Zone codes used by _zone, by the row input wiring and by PlayerDrag.Zone on the drag layer.
    /// </summary>
    const int Order = 0, BenchZone = 1;
    readonly Shell _shell;
    readonly Team _me;
    readonly League _league;
    /// <summary>
    /// _roster is the whole active roster, pitchers included, and is what validation checks
    /// against. _hitters holds only non-pitchers, sorted by position and then last name; the bench
    /// is computed from it and KeepWork checks ids against it.
    /// </summary>
    readonly List<Player> _roster, _hitters;
    /// <summary>
    /// _work is the list being edited. _saved is a snapshot of the last loaded or committed list,
    /// used to detect pending edits. _auto is the AI lineup, used only to decide between the MANUAL
    /// and AUTOMÁTICA tags.
    /// </summary>
    readonly List<LineupSlot> _work, _saved, _auto;
    readonly List<int> _bench = new();                  // ids de la banca
    /// <summary>
    /// Parallel per-row lists: index i in each one belongs to row i of the order table, or of the
    /// bench table for the bench lists. They are appended in the same order by AddOrderRow and
    /// AddBenchRow.
    /// </summary>
    readonly List<PanelContainer> _rows = new(), _benchRows = new();
    readonly List<StyleBoxFlat> _rowSb = new(), _benchSb = new();
    /// <summary>
    /// The original row backgrounds, kept so that Paint can restore a row after it loses the
    /// highlight.
    /// </summary>
    readonly List<Color> _rowBg = new(), _benchBg = new();
    readonly List<Portrait> _faces = new(), _benchFaces = new();
    readonly List<Label> _names = new(), _defs = new(), _morals = new(), _avgs = new(), _opss = new();
    readonly List<Label> _bNames = new(), _bPos = new(), _bMorals = new();
    readonly List<OptionButton> _pos = new();
    readonly Label _tagText;
    readonly StyleBoxFlat _tagBox;
    readonly DiamondView _diamond;
    readonly Label _status;
    readonly PlayerDragLayer _dnd;
    /// <summary>
    /// Each zone keeps its own cursor, so switching zones with Tab or Escape returns to the row
    /// that was last picked there.
    /// </summary>
    int _sel, _benchSel, _zone;                         // _zone: 0 orden, 1 banca
    readonly RowTable _table, _benchTable;
    /// <summary>
    /// Shared by StagedSteps and _Process, so a build that was partly run is continued rather than
    /// started again.
    /// </summary>
    IEnumerator<bool>? _steps;
    bool _built;
    /// <summary>
    /// Message from LineupEdit.Problem, or null when the lineup is playable. It controls the status
    /// text, Commit, AI ordering and the shell's lock.
    /// </summary>
    string? _problem;
    (int zone, int index, Vector2 at)? _press;
    SceneTree? _tree;                                   // solo para debug

    public LineupScreen(Shell shell)
    {
        _shell = shell;
        var c = shell.Career;
        _me = c.UserTeam;
        _league = c.League;
        _roster = c.League.ActiveRoster(_me.Id).ToList();
        _hitters = _roster.Where(p => !p.IsPitcher).OrderBy(p => p.Position).ThenBy(p => p.LastName).ToList();

        // An existing override is used only if it is still valid for the current roster; otherwise
        // the AI lineup is used. Both are copied, so edits never touch the team's stored slots.
        bool ofi = _me.LineupOverride is not null && LineupAI.IsValidLineup(_me.LineupOverride, _roster);
        _work = LineupEdit.Copy(ofi ? _me.LineupOverride! : LineupAI.LineupFor(_me, c.League).Slots);
        _saved = LineupEdit.Copy(_work);
        _auto = LineupAI.AutoLineup(_me, c.League).Slots;
        // The bench is every hitter not already in a slot.
        _bench.AddRange(LineupEdit.Bench(_work, _hitters));

        AddThemeConstantOverride("separation", 10);
        var tag = UiKit.Tab("Automática", Palette.Ink, 15);
        // The tag's label and panel style are kept so that RefreshSteps can switch its text and
        // colour.
        _tagText = (Label)tag.GetChild(0);
        _tagBox = (StyleBoxFlat)tag.GetThemeStylebox("panel");
        AddChild(UiKit.HBox(12, UiKit.Title("Alineación"), Help.WithHelp(tag, "automatica")));

        var body = UiKit.Expand(UiKit.HBox(22)); AddChild(body);
        // The drag layer gets the first batter's id, or -1 when the order is empty, and its
        // callbacks route hover, drop and end events back to this screen.
        _dnd = new PlayerDragLayer(_me, _work.Count > 0 ? _work[0].PlayerId : -1, 44f)
        {
            Describe = Describe, CanDrop = CanDrop, Hover = OnHover, Dropped = OnDrop, Ended = ShowStatus,
        };

        // ---- izquierda: orden de bateo + diamante
        const HorizontalAlignment R = HorizontalAlignment.Right, Ct = HorizontalAlignment.Center;
        // Column order matches the controls that AddOrderRow passes: number, portrait, name,
        // position picker, defence, morale, AVE, OPS.
        _table = new RowTable(new RowTable.Col("#", 30), new RowTable.Col("", 70),
            new RowTable.Col("Bateador", 180, expand: true), new RowTable.Col("Pos", 78),
            new RowTable.Col("FIL", 44, Ct, false, "defensa"),
            new RowTable.Col("Moral", 96, align: HorizontalAlignment.Left, expand: false, tip: "moral"),
            new RowTable.Col("AVE", 50, R), new RowTable.Col("OPS", 54, R)) { Gap = 8 };
        var order = UiKit.Expand(UiKit.VBox(10, _table), vertical: true);
        _status = UiKit.Paragraph("");
        order.AddChild(_status);
        order.AddChild(UiKit.HBox(10,
            UiKit.Button("Automática", () => { GameState.Act(new SetLineup(null)); GameState.Save(); MarkSaved(); shell.Refresh(); }),
            UiKit.Button("Ordenar bateo (IA)", () =>
            {
                // The AI orders a copy of _work. The result is applied and saved only if it
                // validates against the roster; otherwise the current problem is shown.
                var m = LineupAI.OrderLineup(LineupEdit.Copy(_work), c.League.Players).Slots;
                if (LineupAI.IsValidLineup(m, _roster)) { GameState.Act(new SetLineup(m)); GameState.Save(); MarkSaved(); shell.Refresh(); }
                else Warn("Corrige la alineación antes de ordenarla. " + _problem);
            })));
        order.AddChild(Wrap(UiKit.Mono("Arrastra una fila para cambiar el orden, o un jugador de la banca sobre un turno para que entre."
            + "\n↑↓ elegir · Shift+↑↓ mover en el orden · ←→ posición · Tab banca · Enter en la banca: entra"
            + "\nF ficha · Se guarda sola al salir de la pantalla o al avanzar.", 12, Palette.InkSoft)));
        body.AddChild(order);

        var right = UiKit.VBox(12);
        right.CustomMinimumSize = new Vector2(400, 0);
        _diamond = new DiamondView(); right.AddChild(_diamond);
        right.AddChild(UiKit.Heading("Banca", 20));
        _benchTable = new RowTable(
            new RowTable.Col("", 60), new RowTable.Col("Jugador", 200, expand: true),
            new RowTable.Col("Pos", 40), new RowTable.Col("Moral", 96, align: HorizontalAlignment.Left, expand: false, tip: "moral"));
        // Whether the bench table is shown is decided once, from the bench at construction time.
        if (_bench.Count == 0)
            right.AddChild(UiKit.Mono("No quedan bateadores en la banca.", 13, Palette.Muted));
        else right.AddChild(UiKit.Scroll(_benchTable));
        body.AddChild(right);

        // Added last so that it sits above every other child.
        AddChild(_dnd);          // encima de todo, filtrando ratón (IGNORE)
    }

    /// Parte del montaje por pasos. Si nadie lo recorre, _Process lo completa de golpe.
    public IEnumerator<bool> StagedSteps() => _steps ?? (_steps = BuildSteps());

    /// <summary>
    /// Yields once per order row and once per pair of bench rows. With 9 batters and 4 bench
    /// players that is 9 + 2 yields, then one more before the refresh, whose own yields are passed
    /// through.
    /// </summary>
    IEnumerator<bool> BuildSteps()
    {
        for (int i = 0; i < _work.Count; i++) { AddOrderRow(i); yield return true; }
        for (int i = 0; i < _bench.Count; i++) { AddBenchRow(i); if (i % 2 == 1) yield return true; }
        yield return true;
        // Set before the first refresh so that any Changed call from this point on runs a full
        // refresh.
        _built = true;
        foreach (var _ in RefreshSteps()) yield return true;
    }

    /// <summary>
    /// Safety net for when no one steps through the staged build. The first frame drains the
    /// remaining steps synchronously, and processing is then switched off, so this runs only once.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_built)
        {
            _steps ??= BuildSteps();
            while (_steps.MoveNext()) { }
        }
        SetProcess(false);
    }

    void AddOrderRow(int i)
    {
        var t = _table;
        // A copy of the row index for the closures below.
        int row = i;
        var pos = new OptionButton { FitToLongestItem = false, FocusMode = FocusModeEnum.None };
        // Items are added in LineupPositions order with id equal to index, which is what lets
        // UpdateRow select an item with Array.IndexOf.
        for (int j = 0; j < PositionInfo.LineupPositions.Length; j++)
            pos.AddItem(PositionInfo.Abbr(PositionInfo.LineupPositions[j]), j);
        // Choosing a position writes it straight into the slot, moves the cursor to this row and
        // refreshes everything.
        pos.ItemSelected += idx => { _work[row].Position = PositionInfo.LineupPositions[(int)idx]; Select(0, row); Changed(); };
        _pos.Add(pos);

        var face = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // A transparent box whose 3-pixel top margin nudges the portrait down inside the row.
        var faceBox = ThemeFactory.Box(new Color(0, 0, 0, 0), null, 0, 0, 0, 0);
        faceBox.ContentMarginTop = 3;
        face.AddThemeStyleboxOverride("panel", faceBox);
        // Created with the player who starts in this slot; UpdateRow calls Apply afterwards so the
        // portrait follows _work.
        var port = new Portrait(_me, _work[i].PlayerId, true, 52);
        face.AddChild(port); _faces.Add(port);
        var name = RowTable.Text(""); _names.Add(name);
        var def = UiKit.Label("", 17, Palette.Ink, Fonts.MonoSemi, align: HorizontalAlignment.Left);
        _defs.Add(def);
        var moral = UiKit.Label("", 14, Palette.Ink, Fonts.DisplayBold, align: HorizontalAlignment.Left);
        _morals.Add(moral);
        var avg = RowTable.Mono("", 13); _avgs.Add(avg);
        var ops = RowTable.Mono("", 13); _opss.Add(ops);
        var panel = t.AddRow(56, new Control[] {
            UiKit.Label($"{i + 1}", 24, Palette.Red, Fonts.Display),
            face, name, pos, def, moral, avg, ops });
        AddRowInput(panel, 0, row);
        AddLink(face, name);
        _rows.Add(panel);
        // Paint changes this style object directly. Its starting background is recorded as the
        // colour to restore.
        var sb = (StyleBoxFlat)panel.GetThemeStylebox("panel");
        _rowSb.Add(sb); _rowBg.Add(sb.BgColor);
    }

    void AddBenchRow(int i)
    {
        var t = _benchTable;
        int row = i;
        var face = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var faceBox = ThemeFactory.Box(new Color(0, 0, 0, 0), null, 0, 0, 0, 0);
        faceBox.ContentMarginTop = 4;
        face.AddThemeStyleboxOverride("panel", faceBox);
        var port = new Portrait(_me, _bench[i], true, 44);
        face.AddChild(port); _benchFaces.Add(port);
        var name = RowTable.Text("", 14); _bNames.Add(name);
        var pos = UiKit.Label("", 15, Palette.Ink, Fonts.DisplayBold, align: HorizontalAlignment.Left);
        _bPos.Add(pos);
        var moral = UiKit.Label("", 13, Palette.Ink, Fonts.DisplayBold, align: HorizontalAlignment.Left);
        _bMorals.Add(moral);
        var panel = t.AddRow(48, new Control[] { face, name, pos, moral });
        AddRowInput(panel, BenchZone, row);
        AddLink(face, name);
        _benchRows.Add(panel);
        var sb = (StyleBoxFlat)panel.GetThemeStylebox("panel");
        _benchSb.Add(sb); _benchBg.Add(sb.BgColor);
    }

    /// <summary>
    /// Word-smart wrapping with a 1-pixel minimum width lets the label wrap inside its container
    /// instead of widening it.
    /// </summary>
    static Label Wrap(Label l)
    {
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(1, 0);
        return l;
    }

    /// Refresco completo. En bucle partido durante la pintura diferida; cuando
    /// la pantalla ya está del todo montada se recorre de una vez.
    void Refresh()
    {
        // Before the build finishes, the row lists do not yet cover _work, so refreshing has to
        // wait.
        if (!_built) return;
        foreach (var _ in RefreshSteps()) { }
    }

    /// <summary>
    /// Yields after the data is recomputed, after every third order row, after the bench rows and
    /// after the diamond, which keeps each staged step short.
    /// </summary>
    IEnumerable<bool> RefreshSteps()
    {
        _bench.Clear();
        // The bench is rebuilt from _work every time, so swaps and drops only need to change
        // _work.
        _bench.AddRange(LineupEdit.Bench(_work, _hitters));
        _problem = LineupEdit.Problem(_work, _roster);
        yield return true;

        for (int i = 0; i < _work.Count; i++)
        {
            UpdateRow(i);
            if (i % 3 == 2) yield return true;
        }
        // Goes through every bench row built at the start; UpdateBenchRow hides the rows beyond
        // the current bench count.
        for (int i = 0; i < _benchRows.Count; i++) UpdateBenchRow(i);
        yield return true;

        // The diamond receives one (position abbreviation, short name) pair per slot, in batting
        // order.
        _diamond.Set(_work.Select(s => (PositionInfo.Abbr(s.Position), _league.Player(s.PlayerId).ShortName)).ToList());
        yield return true;
        Paint();
        ShowStatus();
        // The tag reads MANUAL whenever any slot's player or position differs from the AI lineup,
        // whether or not the change has been saved.
        bool manual = !Same(_work, _auto);
        _tagText.Text = manual ? "MANUAL" : "AUTOMÁTICA";
        _tagBox.BgColor = manual ? Palette.Red : Palette.Ink;
        // The shell gets the current problem, or null when the lineup is valid.
        _shell.LineupLock(_problem);
    }

    void UpdateRow(int i)
    {
        var s = _work[i];
        var p = _league.Player(s.PlayerId);
        _faces[i].Apply(_me, p.Id);
        _names[i].Text = p.FullName + (p.IsInjured ? " · LES" : "");
        _pos[i].Select(Array.IndexOf(PositionInfo.LineupPositions, s.Position));
        // Counts every slot at this position, this one included. If two slots are both at SS, both
        // pickers turn red.
        int repeated = _work.Count(x => x.Position == s.Position);
        _pos[i].AddThemeColorOverride("font_color", repeated > 1 ? Palette.Red : Palette.Ink);
        // El DH no defiende: 0 y se pinta un guion.
        int def = s.Position == QualeNix.Models.Position.DH ? 0
            : RatingMath.Display(RatingMath.Clamp(p.Bat.Defense - PositionInfo.OutOfPositionPenalty(p.Position, s.Position)));
        _defs[i].Text = def == 0 ? "—" : def.ToString();
        _defs[i].AddThemeColorOverride("font_color", def == 0 ? Palette.Muted : DataTable.BandColor(def));
        _morals[i].Text = PlayerText.Morale(p.Morale).ToUpperInvariant() + " " + PlayerText.MoraleArrow(p);
        // Only regular-season batting stats are used.
        var st = _shell.Career.Stats.BattingFor(p.Id, GamePhase.Regular);
        _avgs[i].Text = Fmt.Avg(st.Avg);
        // The ".000" format drops the leading zero: 0.812 shows as ".812" and 1.05 as "1.050".
        _opss[i].Text = st.Ops.ToString(".000");
    }

    void UpdateBenchRow(int i)
    {
        // Bench rows are hidden rather than removed, because the row list was fixed when the
        // screen was built.
        bool any = i < _bench.Count;
        _benchRows[i].Visible = any;
        if (!any) return;
        var p = _league.Player(_bench[i]);
        _benchFaces[i].Apply(_me, p.Id);
        _bNames[i].Text = p.ShortName + (p.IsInjured ? " · LES" : "");
        _bPos[i].Text = PositionInfo.Abbr(p.Position);
        _bMorals[i].Text = PlayerText.Morale(p.Morale).ToUpperInvariant() + " " + PlayerText.MoraleArrow(p);
    }

    /// <summary>
    /// The picked order row always keeps its 5-pixel red left border, but is only filled with the
    /// highlight colour while the order zone is active. In the bench zone the border still marks
    /// the slot that Enter will replace.
    /// </summary>
    void Paint()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            bool pick = i == _sel;
            _rowSb[i].BgColor = pick && _zone == Order ? Palette.Highlight : _rowBg[i];
            _rowSb[i].BorderColor = Palette.Red;
            _rowSb[i].BorderWidthLeft = pick ? 5 : 0;
        }
        for (int i = 0; i < _benchRows.Count; i++)
        {
            bool pick = _zone == BenchZone && i == _benchSel;
            _benchSb[i].BgColor = pick ? Palette.Highlight : _benchBg[i];
            _benchSb[i].BorderColor = Palette.Red;
            _benchSb[i].BorderWidthLeft = pick ? 5 : 0;
        }
    }

    void ShowStatus()
    {
        // Also serves as the drag layer's Ended callback, so the hover hints are replaced by the
        // current validation state.
        if (_problem is not null) { Warn("Alineación inválida: " + _problem); return; }
        _status.Text = "";
        _status.AddThemeColorOverride("font_color", Palette.InkSoft);
    }

    void Warn(string text)
    {
        _status.Text = text;
        _status.AddThemeColorOverride("font_color", Palette.Red);
    }

    /// <summary>
    /// Compares slot by slot, in order, on both player and position; the same players in a
    /// different order count as different.
    /// </summary>
    static bool Same(List<LineupSlot> a, List<LineupSlot> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i].PlayerId != b[i].PlayerId || a[i].Position != b[i].Position) return false;
        return true;
    }

    void Changed() => Refresh();

    /// Lo que queda sin registrar, para reengancharlo al reconstruir.
    public List<LineupSlot>? Unsaved => Same(_work, _saved) ? null : LineupEdit.Copy(_work);

    /// Devuelve a la pantalla una copia de su orden de trabajo: no toca ni el
    /// equipo ni el registro, solo lo que la persona estaba mirando.
    public void KeepWork(List<LineupSlot> work)
    {
        // Silently ignores a list of the wrong length, a list with a repeated player, or a list
        // naming anyone outside the current hitters. Positions are not checked.
        if (work.Count != _work.Count
            || work.Select(s => s.PlayerId).Distinct().Count() != work.Count
            || !work.All(s => _hitters.Any(h => h.Id == s.PlayerId)))
            return;
        _work.Clear();
        _work.AddRange(LineupEdit.Copy(work));
        Refresh();
    }

    void Select(int zone, int index)
    {
        _zone = zone;
        // Max(0, …) keeps the clamp range valid when there are no rows, so the index becomes 0.
        if (zone == Order) _sel = Math.Clamp(index, 0, Math.Max(0, _rows.Count - 1));
        else _benchSel = Math.Clamp(index, 0, Math.Max(0, _bench.Count - 1));
        Paint();
    }

    /// Problema actual de la alineación (null si es jugable).
    public string? Problem => _problem;

    /// Compromete lo editado. Al salir (leaving) nunca bloquea: si la alineación
    /// no vale, avisa y no guarda. En modo normal avisa si la alineación no vale.
    /// Devuelve false si el aviso bloquea el avance.
    public bool Commit(bool leaving)
    {
        // Returns true when nothing has changed. With a problem, leaving only shows a toast and
        // lets the caller continue, while staying warns and blocks. If GameState rejects the
        // change, the warning is shown and the return value is leaving, so the screen can still be
        // left but _saved is not updated.
        if (Same(_work, _saved)) return true;
        if (_problem is not null)
        {
            if (leaving) { _shell.Toast("Alineación inválida: no se guardó"); return true; }
            Warn("Arregla la alineación antes de avanzar: " + _problem);
            return false;
        }
        string? err = GameState.Act(new SetLineup(LineupEdit.Copy(_work)));
        if (err is not null) { Warn(err); return leaving; }
        GameState.Save();
        MarkSaved();
        _shell.Toast("Alineación guardada");
        return true;
    }

    void MarkSaved()
    {
        _saved.Clear();
        _saved.AddRange(LineupEdit.Copy(_work));
    }

    void MoveBatter(int from, int to)
    {
        // Targets out of range and moves onto the same row do nothing. Shift+Up on the first
        // batter gives to = -1 and is ignored.
        if (to < 0 || to >= _work.Count || from == to) return;
        LineupEdit.Move(_work, from, to);
        _sel = to; _zone = Order;
        Changed();
    }

    /// Un bateador de la banca sube al turno y el de ese turno baja a la banca.
    void SwapIn(int slot, int benchIndex)
    {
        // The bench index is checked against the current bench; the slot index is passed through
        // as given.
        if (benchIndex < 0 || benchIndex >= _bench.Count) return;
        LineupEdit.SwapIn(_work, slot, _bench[benchIndex]);
        _sel = slot; _zone = Order;
        Changed();
    }

    /// <summary>
    /// Every row is both draggable through _dnd and clickable. A click picks the row, and a click
    /// on the portrait or name can open the player card.
    /// </summary>
    void AddRowInput(PanelContainer row, int zone, int index)
    {
        row.MouseDefaultCursorShape = CursorShape.Drag;
        _dnd.Wire(row, zone, index, true, true);
        row.GuiInput += e =>
        {
            if (e is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Left) return;
            // A hidden bench row, beyond the current bench count, ignores clicks and drops any
            // pending press.
            if (zone == BenchZone && index >= _bench.Count) { _press = null; return; }
            int id = zone == Order ? _work[index].PlayerId : _bench[index];
            // Turns the row-local event position into global coordinates so it can be compared
            // with GetGlobalRect.
            var at = row.GetGlobalTransform() * mb.Position;
            if (!mb.Pressed)
            {
                // The card opens only when the release is on the same row as the press, less than
                // 8 pixels away, and no drag started.
                if (_press is (int z, int i, Vector2 o) && z == zone && i == index
                    && (at - o).Length() < 8f && !_dnd.Dragging)
                    _shell.OpenPlayer(id);
                _press = null;
                return;
            }
            _press = null;
            // A double click opens the card straight away, wherever on the row it lands.
            if (mb.DoubleClick) { _shell.OpenPlayer(id); return; }
            Select(zone, index);
            // Se hit-testea el retrato y el nombre contra el clic real: si el
            // botón se suelta ahí mismo sin arrastrar, se abre la ficha.
            if (OnLink(zone, index, at)) _press = (zone, index, at);
        };
    }

    /// <summary>
    /// Returns the name label of order row i, or null beyond the rows built so far.
    /// </summary>
    internal Label? QaName(int i) => i < _names.Count ? _names[i] : null;

    /// <summary>
    /// Hit-tests the padded panel that holds the portrait, not the portrait itself, together with
    /// the name label.
    /// </summary>
    bool OnLink(int zone, int index, Vector2 at) =>
        (((zone == Order ? _faces[index] : _benchFaces[index]).GetParent() as Control)?.GetGlobalRect().HasPoint(at) ?? false)
        || (zone == Order ? _names[index] : _bNames[index]).GetGlobalRect().HasPoint(at);

    /// Tacto de enlace en el retrato y en el nombre de fila: nombre en rojo y
    /// subrayado al pasar, con la mano como cursor.
    static void AddLink(Control face, Label name)
    {
        var linkColor = Palette.Red;
        face.MouseFilter = name.MouseFilter = Control.MouseFilterEnum.Pass;
        face.MouseDefaultCursorShape = name.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // Hover state is shared by the portrait and the name, so moving the pointer between them
        // keeps the name lit.
        bool on = false;
        Color rest = name.GetThemeColor("font_color");
        void Set(bool h)
        {
            // Repeated enter or exit events are ignored, so the rest colour is not overwritten
            // with the link colour.
            if (h == on) return;
            on = h;
            if (h)
            {
                // The rest colour is read again on each hover, so any colour set in between is the
                // one restored on exit.
                rest = name.GetThemeColor("font_color");
                name.AddThemeColorOverride("font_color", linkColor);
            }
            else name.AddThemeColorOverride("font_color", rest);
            name.QueueRedraw();
        }
        face.MouseEntered += () => Set(true);
        face.MouseExited += () => Set(false);
        name.MouseEntered += () => Set(true);
        name.MouseExited += () => Set(false);
        name.Draw += () =>
        {
            if (!on) return;
            var f = name.GetThemeFont("font");
            int fs = name.GetThemeFontSize("font_size");
            // The underline is as wide as the text but no wider than the label. It sits 0.55 font
            // sizes below the middle, capped 2 pixels above the bottom: with fs 16 and height 40,
            // y = min(38, 28.8), which rounds to 29.
            float w = Math.Min(name.Size.X, f.GetStringSize(name.Text, HorizontalAlignment.Left, -1, fs).X);
            float y = Math.Min(name.Size.Y - 2, name.Size.Y / 2f + fs * 0.55f);
            name.DrawRect(new Rect2(0, MathF.Round(y), MathF.Round(w), 2), Palette.Red, true);
        };
    }

    /// Describe lo que se arrastra: nombre y lugar decidido.
    (int id, string name, string where)? Describe(int zone, int index)
    {
        // Returns null for indexes past the list, so hidden bench rows cannot start a drag. A
        // label reads, for example, "3º AL BATE · SS".
        if (zone == Order)
        {
            if (index >= _work.Count) return null;
            var s = _work[index];
            return (s.PlayerId, _league.Player(s.PlayerId).LastName.ToUpperInvariant(),
                $"{index + 1}º AL BATE · {PositionInfo.Abbr(s.Position)}");
        }
        if (index >= _bench.Count) return null;
        var p = _league.Player(_bench[index]);
        return (p.Id, p.LastName.ToUpperInvariant(), "BANCA · " + PositionInfo.Abbr(p.Position));
    }

    /// Dónde se puede soltar: del orden, sobre otro turno o sobre la banca;
    /// de la banca, solo sobre un turno.
    bool CanDrop(PlayerDrag d, int zone, int index)
    {
        // A batter in the order can drop on any visible bench row or on another slot. A bench
        // player can only drop on a slot; bench to bench is refused.
        if (zone == BenchZone && index >= _bench.Count) return false;
        if (d.Zone == Order) return zone == BenchZone || index != d.Index;
        return zone == Order;
    }

    void OnHover(PlayerDrag d, int zone, int index)
    {
        string Name(int id) => _league.Player(id).LastName;
        // A negative zone means no target is under the pointer, so the normal status comes back.
        if (zone < 0) { ShowStatus(); return; }
        _status.AddThemeColorOverride("font_color", Palette.Ink);
        if (d.Zone == Order && zone == Order)
        {
            // Passes whether the target lies after the source, together with the target row.
            _dnd.ShowLine(_rows[index], index > d.Index);
            _status.Text = $"Suelta: {Name(d.PlayerId)} pasa al {index + 1}º turno.";
        }
        else if (d.Zone == BenchZone)
        {
            _dnd.ShowFrame(_rows[index]);
            var s = _work[index];
            _status.Text = $"Suelta: {Name(d.PlayerId)} entra por {Name(s.PlayerId)} ({PositionInfo.Abbr(s.Position)}, {index + 1}º al bate).";
        }
        else
        {
            // Dragging a batter over the bench frames the bench row; the hint names the bench
            // player who would take the dragged batter's turn.
            _dnd.ShowFrame(_benchRows[index]);
            var s = _work[d.Index];
            _status.Text = $"Suelta: {Name(_bench[index])} entra por {Name(s.PlayerId)} ({PositionInfo.Abbr(s.Position)}, {d.Index + 1}º al bate).";
        }
    }

    void OnDrop(PlayerDrag d, int zone, int index)
    {
        // Each valid source and target pair maps to a move or a swap. Bench to bench matches no
        // case and does nothing.
        if (d.Zone == Order && zone == Order) MoveBatter(d.Index, index);
        else if (d.Zone == BenchZone && zone == Order) SwapIn(index, d.Index);
        else if (d.Zone == Order && zone == BenchZone) SwapIn(d.Index, index);
    }

    public override void _Input(InputEvent e)
    {
        // Only key presses are handled, and only while the screen is visible, no drag is running
        // and order rows exist.
        if (e is not InputEventKey k || !k.Pressed || !IsVisibleInTree() || _dnd.Dragging || _rows.Count == 0) return;
        var vp = GetViewport();
        if (vp.GuiGetFocusOwner() is LineEdit or TextEdit) return;
        // Keys are left alone while a text field has focus or an embedded window is open.
        if (vp.GetEmbeddedSubwindows().Count > 0) return;       // ventana flotante encima
        bool consume = true;
        switch (k.Keycode)
        {
            case Key.Up: case Key.Down:
                int d = k.Keycode == Key.Up ? -1 : 1;
                if (_zone == Order && k.ShiftPressed) MoveBatter(_sel, _sel + d);
                else if (_zone == Order) Select(Order, _sel + d);
                else Select(BenchZone, _benchSel + d);
                break;
            case Key.Left: case Key.Right:
                // Left and Right change the picked slot's position only in the order zone and only
                // on a fresh press, not on key repeat.
                if (_zone != Order || k.Echo) { consume = false; break; }
                int n = PositionInfo.LineupPositions.Length;
                int cur = Array.IndexOf(PositionInfo.LineupPositions, _work[_sel].Position);
                // Cycles with wraparound: adding n - 1 steps back one place. With 10 positions,
                // Left from index 0 gives (0 + 9) % 10 = 9.
                _work[_sel].Position = PositionInfo.LineupPositions[(cur + (k.Keycode == Key.Left ? n - 1 : 1)) % n];
                Changed();
                break;
            case Key.Tab:
                if (k.Echo) { consume = false; break; }
                // With an empty bench, Tab is still consumed but does nothing.
                if (_bench.Count == 0) break;
                Select(_zone == Order ? BenchZone : Order, _zone == Order ? _benchSel : _sel); break;
            case Key.F:
                if (k.Echo || k.CtrlPressed || k.AltPressed) { consume = false; break; }
                if (_zone == Order && _sel < _work.Count) _shell.OpenPlayer(_work[_sel].PlayerId);
                else if (_zone == BenchZone && _benchSel < _bench.Count) _shell.OpenPlayer(_bench[_benchSel]);
                break;
            case Key.Enter: case Key.KpEnter:
                if (k.Echo) { consume = false; break; }
                // In the bench zone, Enter puts the picked bench player into the slot under the
                // order cursor. In the order zone it jumps to the bench.
                if (_zone == BenchZone) SwapIn(_sel, _benchSel);
                else if (_bench.Count > 0) Select(BenchZone, _benchSel);
                break;
            case Key.Escape:
                // Escape is consumed only in the bench zone, where it goes back to the order.
                if (_zone != BenchZone) { consume = false; break; }
                Select(Order, _sel); break;
            default: consume = false; break;
        }
        if (consume) vp.SetInputAsHandled();
    }

    // ---------------- QA: arrastre y teclado pulsados de verdad ----------------

    Vector2 RowAt(char zone, int index)
    {
        // Only an uppercase 'B' picks the bench table; any other letter picks the order table. The
        // point lies at 45% of the row width and half its height, converted through the root's
        // final transform.
        var r = (zone == 'B' ? _benchRows[index] : _rows[index]).GetGlobalRect();
        return GetTree().Root.GetFinalTransform() * (r.Position + new Vector2(r.Size.X * 0.45f, r.Size.Y * 0.5f));
    }

    /// Arrastre real a través de InputEvents parseados, fila a fila. "o0>o3" mueve,
    /// "b0>o2" mete por el turno, "o4>B0" saca. Con hold=true se queda en el aire
    /// sobre el último destino para poder fotografiar el feedback sin disparar nada.
    public async Task DebugDrag(string spec, bool hold)
    {
        // Stored for Frames, which waits on this tree's frame signal.
        _tree = GetTree();
        var steps = spec.Split(',', StringSplitOptions.RemoveEmptyEntries);
        for (int n = 0; n < steps.Length; n++)
        {
            var step = steps[n];
            var ends = step.Split('>');
            // Each step reads "X#>Y#": the first character is the zone and the rest is the row
            // index.
            var from = RowAt(ends[0][0], int.Parse(ends[0][1..]));
            var to = RowAt(ends[1][0], int.Parse(ends[1][1..]));
            // Hover, wait, press, then 12 motion events. Every step before the last is shifted 6
            // pixels to the right, so only the final event lands exactly on the target.
            var move = new InputEventMouseMotion { Position = from, GlobalPosition = from };
            Input.ParseInputEvent(move);
            await Frames(2);
            Input.ParseInputEvent(new InputEventMouseButton
            { ButtonIndex = MouseButton.Left, Pressed = true, Position = from, GlobalPosition = from, ButtonMask = MouseButtonMask.Left });
            await Frames(2);
            for (int i = 1; i <= 12; i++)
            {
                var p = from.Lerp(to, i / 12f) + new Vector2(i < 12 ? 6 : 0, 0);
                Input.ParseInputEvent(new InputEventMouseMotion
                { Position = p, GlobalPosition = p, ButtonMask = MouseButtonMask.Left, Relative = (to - from) / 12f });
                await Frames(1);
            }
            await Frames(3);
            // With hold set, the last step stops before the release, so the drag feedback stays on
            // screen and nothing is dropped.
            if (hold && n == steps.Length - 1)
            {
                GD.Print($"QA lineup: arrastre {step} en el aire · {_status.Text}");
                return;
            }
            // The release at the target triggers the drop, and the audit line shows the result.
            Input.ParseInputEvent(new InputEventMouseButton
            { ButtonIndex = MouseButton.Left, Pressed = false, Position = to, GlobalPosition = to });
            await Frames(3);
            GD.Print($"QA lineup: {step} → {Audit()}");
        }
    }

    /// Pulsaciones reales (no `action_press`) para comprobar que no hay ninguna
    /// tecla ambigua: flechas, Shift+flechas, Tab, Enter, Escape.
    public async Task DebugKeys(string spec)
    {
        _tree = GetTree();
        foreach (var raw in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Accepts an optional "shift+" or "ctrl+" prefix; names not in the table map to
            // Key.None.
            bool shift = raw.StartsWith("shift+"), ctrl = raw.StartsWith("ctrl+");
            var key = raw.Replace("shift+", "").Replace("ctrl+", "") switch
            {
                "up" => Key.Up, "down" => Key.Down, "left" => Key.Left, "right" => Key.Right,
                "tab" => Key.Tab, "enter" => Key.Enter, "esc" => Key.Escape, "s" => Key.S, _ => Key.None,
            };
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true, ShiftPressed = shift, CtrlPressed = ctrl });
            await Frames(1);
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false, ShiftPressed = shift, CtrlPressed = ctrl });
            await Frames(2);
            // A key can cause this screen to be freed, so the instance is checked before Audit
            // reads its fields.
            if (!GodotObject.IsInstanceValid(this)) { GD.Print($"QA lineup: {raw} → la pantalla se reconstruyó (guardada)"); return; }
            GD.Print($"QA lineup: {raw} → {Audit()}");
        }
    }

    /// Radiografía: orden oficial, banca, nombre pintado de cada fila y avisos.
    public string Audit()
    {
        // Gathers the slot ids plus the ids on visible bench rows, which should cover each hitter
        // exactly once.
        var ids = new List<int>();
        foreach (var s in _work) ids.Add(s.PlayerId);
        for (int i = 0; i < _benchRows.Count; i++) if (_benchRows[i].Visible) ids.Add(_bench[i]);
        var dups = ids.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => _league.Player(g.Key).LastName).ToList();
        bool textos = true;
        // StartsWith tolerates the injury suffix that UpdateRow may add after the name.
        for (int i = 0; i < _work.Count; i++) textos &= _names[i].Text.StartsWith(_league.Player(_work[i].PlayerId).FullName);
        for (int i = 0; i < _bench.Count; i++) textos &= _bNames[i].Text.StartsWith(_league.Player(_bench[i]).ShortName);
        string orden = string.Join(" ", _work.Select(s => $"{_league.Player(s.PlayerId).LastName}({PositionInfo.Abbr(s.Position)})"));
        string banca = string.Join(" ", _bench.Select(id => _league.Player(id).LastName));
        // OK needs no repeats, matching names and an id count equal to the hitter count. The final
        // part reports whether _work equals the team's stored override or still differs from
        // _saved.
        return $"{(dups.Count == 0 && textos && ids.Count == _hitters.Count ? "OK" : "ERROR")} · orden: {orden} · banca: {banca}"
            + (dups.Count > 0 ? " · REPETIDOS: " + string.Join(", ", dups) : "")
            + (_problem is not null ? " · aviso: " + _problem : "")
            + $" · cursor {(_zone == Order ? "orden" : "banca")} {(_zone == Order ? _sel : _benchSel) + 1}"
            + (_me.LineupOverride is not null && Same(_me.LineupOverride, _work) ? " · = guardada" : Same(_work, _saved) ? "" : " · sin guardar");
    }

    /// <summary>
    /// Waits for n process frames. _tree must already have been set by DebugDrag or DebugKeys.
    /// </summary>
    async Task Frames(int n) { for (int i = 0; i < n; i++) await _tree!.ToSignal(_tree, SceneTree.SignalName.ProcessFrame); }
}
