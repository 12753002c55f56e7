using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Season;
using QualeNix.Staff;
using Alnora.Game.Staff;
using Alnora.Game.Ui;
using Control = Godot.Control;
using Label = Godot.Label;

namespace Alnora.Game.Screens;

// El árbol completo del staff: pestañas + lienzo + panel derecho + pie.
public partial class StaffTreeView : Godot.Control
{
    /// <summary>
    /// Durations in milliseconds, multiplied by StaffTreeCanvas.QaSlow in _Process. With QaSlow at
    /// 1, opening takes 170 ms and closing takes 130 ms.
    /// </summary>
    private const double OpenMs = 170, CloseMs = 130, NudgeMs = 500;
    private static readonly Color Dim = new(Palette.Ink, 0.6f), Hair = new(Palette.Ink, 0.22f);
    private static readonly Ease CrispEase = new(0.2f, 0.8f, 0.2f, 1);
    private readonly Control _host;
    private readonly Func<Career> _career;
    private readonly bool _receso;
    private readonly Func<StaffMember, StaffNodeId, string> _buy;
    private readonly StaffDraft _d;
    private TreeTabs _tabs;
    private StaffTreeCanvas _canvas;
    private PanelContainer _panel;
    private TreeFoot _foot;
    private readonly StaffPortraitSlot[] _faces = new StaffPortraitSlot[4];
    private Control _faceBox;
    private CardLink _nameLink;
    private Label _role, _name, _meta, _pts, _ptsNote;
    private Label _lvlA, _lvlB, _dn, _cost, _st, _fx, _br;
    private TreeStarMark _lvlStar;
    private TreeGlyphBox _glyph;
    private VBoxContainer _panelBox; // el del panel derecho
    private bool _artIn;
    private readonly StaffMember[] _staff = new StaffMember[4];
    private int _tab = -1;
    /// <summary>
    /// Holds a snapshot of every slot state taken before a purchase, one entry per canvas slot. The
    /// canvas Count must stay at or below 20, or the copy in Buy runs past the end.
    /// </summary>
    private readonly TreeNodeState[] _before = new TreeNodeState[20];
    /// <summary>
    /// _zoom is a three-way mode: 0 means still, 1 means opening and 2 means closing. _zT0 is the
    /// start time in milliseconds from Now().
    /// </summary>
    private int _zoom; private double _zT0; private Vector2 _zFrom = Vector2.One;
    private Rect2 _zFromRect;
    /// <summary>
    /// Starting far in the past means no nudge is in progress until Nudge() first stamps the time.
    /// </summary>
    private double _nudgeT0 = -1e9;
    /// <summary>
    /// Zero means no timed footer message is pending. double.MaxValue keeps a message up until
    /// something else clears it.
    /// </summary>
    private double _msgUntil;
    private Color _stBase = Dim;
    internal static StaffTreeView Last;
    public bool IsOpen { get; private set; }
    public event Action<int> ClosedTo;
    private System.Collections.Generic.IEnumerator<bool> _build;
    private bool _built;

    private Career C => _career();
    private int Me => C.State.UserTeamId;
    /// <summary>
    /// Falls back to 0 when the league has no staff data, so the panel and the canvas states still
    /// get a number.
    /// </summary>
    private int Points => C.League.Staff?.Gm(Me).Points ?? 0;

    public StaffTreeView(Control host, Func<Career> career, bool receso,
        Func<StaffMember, StaffNodeId, string> buy, bool staged = false)
    {
        _host = host;
        _career = career;
        _receso = receso;
        _buy = buy;
        Last = this;
        _d = StaffActions.Draft(career());
        TopLevel = true;
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        SetProcess(false);
        // A staged view is built later, step by step, by whoever drives BuildSteps. An unstaged
        // view finishes building here.
        if (!staged)
        {
            var it = BuildSteps();
            while (it.MoveNext()) { }
            _built = true;
        }
    }

    /// <summary>
    /// The enumerator is cached, so EnsureBuilt resumes a staged build that is already partway
    /// through instead of starting a second one.
    /// </summary>
    public System.Collections.Generic.IEnumerator<bool> BuildSteps() => _build ??= Parts();

    // El mismo head-build de siempre, sólo que en pasos: primero los tabs, después
    // el lienzo, que es el peso.
    private System.Collections.Generic.IEnumerator<bool> Parts()
    {
        BuildTabs(); yield return true;
        BuildCanvas(); yield return true;
        BuildFoot(); yield return true;
        BuildWho(); yield return true;
        BuildPoints(); yield return true;
        BuildNode(); yield return true;
        // Handlers are attached only after every part exists, because Layout and Follow touch all
        // of them.
        Resized += Layout;
        _host.ItemRectChanged += Follow;
        ReadStaff();
        _built = true;
    }

    // Si algo usa el árbol antes de que sus piezas existan, se terminan de armar acá.
    private void EnsureBuilt() { if (!_built) { var it = BuildSteps(); while (it.MoveNext()) { } _built = true; } }

    private void BuildTabs()
    {
        _tabs = new TreeTabs();
        // A click that lands during an animation only finishes that animation. It takes a second
        // click to act.
        _tabs.TabClicked += r => { if (!Skipped()) SwitchTo(r, true); };
        _tabs.BackClicked += () => { if (!Skipped()) Close(true); };
        AddChild(_tabs);
    }

    private void BuildCanvas()
    {
        _canvas = new();
        _canvas.Clicked += OnNodeClicked;
        _canvas.DoneEnded += () =>
        {
            _foot.SetMsg("Árbol completo · Maestro", Palette.Red);
            // The "complete tree" message is held for 1.6 s, scaled by QaSlow. _Process clears it,
            // so processing must be on.
            _msgUntil = Now() + StaffTreeCanvas.QaSlow * 1600; SetProcess(true);
        };
        AddChild(_canvas);
    }

    private void BuildFoot()
    {
        _foot = new TreeFoot(_receso);
        AddChild(_foot);
    }

    // ---------------------------------------------------------------- Panel
    private void BuildWho()
    {
        _panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        _panel.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Palette.Card, Hair, 1, 0, 0, 0, 0));
        var box = _panelBox = UiKit.VBox(0);
        _panel.AddChild(box);
        AddChild(_panel);

        var rowW = UiKit.HBox(12);
        var figure = UiKit.VBox(0);
        figure.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        _faceBox = new Control { CustomMinimumSize = new(102, 92),
            MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        figure.AddChild(_faceBox);
        figure.AddChild(new ColorRect { Color = Palette.Ink,
            CustomMinimumSize = new Vector2(0, 2), MouseFilter = MouseFilterEnum.Ignore });
        rowW.AddChild(figure);
        var text = UiKit.VBox(2);
        text.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        _role = UiKit.Label("", 10, Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 2));
        _name = UiKit.Label("", 24, Palette.Ink, Fonts.Display);
        _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _name.ClipText = true;
        _name.CustomMinimumSize = new Vector2(10, 0); // si no siembra el ancho de su texto y le gana al Expand de la fila
        _meta = UiKit.Label("", 11, Dim, Fonts.Mono);
        _meta.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _meta.CustomMinimumSize = new Vector2(10, 0); // ídem: `WordSmart` siembra el ancho de su línea más larga
        text.AddChild(_role);
        _nameLink = new(_name);
        text.AddChild(_nameLink);
        text.AddChild(_meta);
        rowW.AddChild(UiKit.Expand(text, true, false));
        box.AddChild(StaffUi.Pad(rowW, 14, 12, 14, 12));
        box.AddChild(HairRule());
    }

    private void BuildPoints()
    {
        var box = _panelBox;
        var row = UiKit.HBox(12);
        var head = UiKit.Label("PUNTOS\nDEL GM", 10, Dim, Fonts.Spaced(Fonts.Mono, 2));
        head.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _pts = UiKit.Label("", 40, Palette.Ink, Fonts.Display);
        _ptsNote = UiKit.Label("", 11, Dim, Fonts.Mono, HorizontalAlignment.Right);
        _ptsNote.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(head); row.AddChild(_pts); row.AddChild(UiKit.Expand(_ptsNote, true, false));
        box.AddChild(StaffUi.Pad(row, 14, 8, 14, 8));
        box.AddChild(HairRule());
    }

    private void BuildNode()
    {
        var box = _panelBox;
        var stack = UiKit.VBox(8);

        var kicker = UiKit.HBox(5);
        _lvlA = UiKit.Label("", 11, Dim, Fonts.Spaced(Fonts.MonoSemi, 1));
        _lvlStar = new TreeStarMark();
        _lvlB = UiKit.Label("", 11, Dim, Fonts.Spaced(Fonts.MonoSemi, 1));
        kicker.AddChild(_lvlA); kicker.AddChild(_lvlStar); kicker.AddChild(_lvlB);
        stack.AddChild(kicker);

        // Nombre acotado a dos líneas.
        _dn = UiKit.Label("", 30, Palette.Ink, Fonts.Display);
        _dn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _dn.MaxLinesVisible = 2;
        _dn.CustomMinimumSize = new Vector2(10, 0);
        stack.AddChild(_dn);

        var costRow = UiKit.HBox(14);
        _glyph = new TreeGlyphBox();
        costRow.AddChild(_glyph);
        var costCol = UiKit.VBox(4);
        costCol.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _cost = UiKit.Label("", 22, Palette.Ink, Fonts.Display);
        _st = UiKit.Label("", 11, Dim, Fonts.Spaced(Fonts.MonoSemi, 1));
        _st.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _st.CustomMinimumSize = new Vector2(10, 0); // `WordSmart` siembra el ancho de su línea más larga
        costCol.AddChild(_cost); costCol.AddChild(_st);
        costRow.AddChild(UiKit.Expand(costCol, true, false));
        stack.AddChild(costRow);

        _fx = UiKit.Label("", 15, Palette.Ink, Fonts.Body);
        _fx.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _fx.CustomMinimumSize = new Vector2(10, 0); // `WordSmart` siembra el ancho de su línea más larga
        stack.AddChild(_fx);
        _br = UiKit.Label("", 13, Dim, Fonts.Body);
        _br.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _br.CustomMinimumSize = new Vector2(10, 0); // ídem
        stack.AddChild(_br);
        box.AddChild(StaffUi.Pad(stack, 14, 14, 14, 14));
    }

    private static ColorRect HairRule() => new() { Color = Hair,
        CustomMinimumSize = new Vector2(0, 1), MouseFilter = MouseFilterEnum.Ignore };

    public override void _Ready()
    {
        EnsureBuilt();
        Follow();
    }
    /// <summary>
    /// Microsecond ticks converted to milliseconds. All animation timestamps in this view use this
    /// unit.
    /// </summary>
    private static double Now() => Time.GetTicksUsec() / 1000.0;

    private void Layout()
    {
        float w = Size.X, h = Size.Y;
        float panelW = 340;
        // Example: at a width of 1280, the panel starts at x 924, and the canvas fills from 16 to
        // 892, leaving a 16-pixel gap before the panel.
        float x = w - 16 - panelW;
        _tabs.Position = new Vector2(16, 0); _tabs.Size = new Vector2(w - 32, 48);
        _panel.Position = new Vector2(x, 56);
        _panel.Size = new Vector2(panelW, h - 112);
        _canvas.Position = new Vector2(16, 56); _canvas.Size = new Vector2(x - 32, h - 112);
        _foot.Position = new Vector2(16, h - 52); _foot.Size = new Vector2(w - 32, 52);
        // Re-pivots after every resize so that a later closing animation still lands on the
        // button. _zFromRect is stored relative to the board.
        PivotFor(_zFromRect);
    }

    private void Follow()
    {
        // Until both nodes are in the tree, global rectangles are not meaningful. Follow runs
        // again in _Ready and on each host resize.
        if (!IsInsideTree() || !_host.IsInsideTree()) return;
        var r = _host.GetGlobalRect();
        GlobalPosition = r.Position;
        Size = r.Size;
    }

    // Papel detrás de TODO el tablero.
    public override void _Draw()
        => DrawRect(new Rect2(Vector2.Zero, Size), Palette.Paper);

    private void ReadStaff()
    {
        StaffLeague sl = _career().League.Staff;
        for (int r = 0; r < 4; r++) _staff[r] = Get(r);
        for (int r = 0; r < 4; r++)
        {
            StaffMember m = _staff[r];
            // A vacant role hides any portrait it already had. Portrait slots are created on first
            // need and never removed.
            if (m == null) { if (_faces[r] != null) _faces[r].Visible = false; continue; }
            if (_faces[r] == null)
            {
                _faces[r] = new StaffPortraitSlot(92, false);
                _faceBox.AddChild(_faces[r]);
                _faces[r].Visible = false;
            }
            // Portrait art loads only after ArtIn. Before that, the slots exist but stay hidden
            // and empty.
            if (_artIn) _faces[r].Show(_career().League, m, _career().UserTeam);
        }
        _tabs.SetVacant(_staff);

        StaffMember Get(int slot) => sl?.Holder(Me, (StaffRole)slot);
    }

    /// <summary>El corte de art cayó: cargar las cuatro caras de una.</summary>
    public void ArtIn()
    {
        EnsureBuilt();
        _artIn = true;
        for (int r = 0; r < 4; r++)
            if (_staff[r] != null && _faces[r] != null) _faces[r].Show(_career().League, _staff[r], _career().UserTeam);
        ShowFace();
    }

    private void ShowFace()
    {
        // El tablero lleva CUATRO roles: cada tab prende / apaga su propia cara.
        for (int r = 0; r < 4; r++)
        {
            if (_faces[r] == null) continue;
            _faces[r].Visible = r == _tab && _staff[r] != null;
            // The portrait is centred horizontally inside _faceBox and rounded to whole pixels so
            // it draws sharp.
            _faces[r].Position = new Vector2(Mathf.Round((_faceBox.CustomMinimumSize.X - _faces[r].CustomMinimumSize.X) / 2), 0);
            _faces[r].Size = _faces[r].CustomMinimumSize;
        }
    }

    public bool Has(int role) => role is >= 0 and < 4 && _staff[role] != null;

    // ---------------------------------------------------------------- Abrir/cerrar
    // JUGO: 170 ms adentro, 130 afuera.
    // Si `fromGlobal` viene, se abre parado sobre ese rectángulo de la pantalla y
    // se agranda hasta su lugar, y al cerrar encoge de vuelta hacia acá. Si no
    // viene, nace ENTERO en su lugar.
    public void Open(int role, Rect2? fromGlobal = null)
    {
        EnsureBuilt();
        // Vista perezosa: el staff se relee al abrir.
        ReadStaff();
        if (!Has(role))
        {
            // When the requested role is vacant, the view opens on the first role that has staff.
            // If all four are vacant, it does not open at all.
            role = Array.FindIndex(_staff, x => x != null);
            if (role < 0) return;
        }
        IsOpen = true; _d.TreeOpen = true; Visible = true;
        Follow();
        _foot.SetMsg("", Palette.Ink);
        SwitchTo(role, swap: false, keep: _d.TreeNode);
        // The zoom needs a size to compute its scale ratio. Before the first layout, the view
        // opens full-size without animating.
        if (fromGlobal is { } g && Size.X > 0 && Size.Y > 0)
        {
            _zFromRect = new Rect2(g.Position - GlobalPosition, g.Size);
            PivotFor(_zFromRect);
            // ApplyZoom(0) places the board at the button's scale with zero alpha, so the first
            // visible frame starts from the button.
            _zoom = 1; _zT0 = Now(); ApplyZoom(0f); // seguir parado en el botón hasta que el corte lo encuentre acá
        }
        else
        {
            _zoom = 0; Scale = Vector2.One; Modulate = Colors.White;
        }
        SetProcess(true);
    }

    // Escala y pivote de partida: el tablero encoge exactamente sobre el
    // rectángulo del botón.
    private void PivotFor(Rect2 r)
    {
        // An empty rectangle or an unsized board would divide by zero, so the previous pivot and
        // scale are kept.
        if (r.Size.X <= 0 || Size.X <= 0) return;
        _zFrom = new Vector2(r.Size.X / Size.X, r.Size.Y / Size.Y);
        PivotOffset = new Vector2(
            _zFrom.X < 1f ? r.Position.X / (1f - _zFrom.X) : 0f,
            _zFrom.Y < 1f ? r.Position.Y / (1f - _zFrom.Y) : 0f);
    }

    private void ApplyZoom(float e)
    {
        Scale = _zFrom.Lerp(Vector2.One, e);
        // Alpha reaches full opacity halfway through the easing, at e = 0.5, while the scale keeps
        // growing until e = 1.
        Modulate = new Color(1, 1, 1, Mathf.Clamp(e * 2f, 0f, 1f));
    }

    public void Close(bool animate)
    {
        if (!IsOpen) return;
        _d.TreeOpen = false;
        _d.Card = _tab;
        // Con rectángulo de partida, el cierre se anima (JUGO 130 ms).
        if (animate && _zFromRect.Size.X > 0)
        {
            // Canvas animations are cut short so they do not run underneath the shrinking board.
            _canvas.Skip();
            _zoom = 2; _zT0 = Now(); SetProcess(true);
            // ClosedTo fires at the start of the closing animation, not at its end. Listeners see
            // the tab before the view is hidden.
            ClosedTo?.Invoke(_tab);
            return;
        }
        Finish();
        ClosedTo?.Invoke(_tab);
    }

    private void Finish()
    {
        _zoom = 0; IsOpen = false; Visible = false; Scale = Vector2.One; Modulate = Colors.White;
        _canvas.ClearAnims();
        SetProcess(false);
    }

    // ---------------------------------------------------------------- Lógica
    // CADA rol tiene su propio staff y su propio árbol: cambiar de tab cambia TODO.
    private void SwitchTo(int role, bool swap, StaffNodeId keep = StaffNodeId.None)
    {
        if (!Has(role)) return;
        bool same = role == _tab;
        _tab = role;
        _d.TreeTab = (StaffRole)role;
        StaffMember m = _staff[role];

        _canvas.Build(m);
        _canvas.SetStates(m, _receso, Points);

        // El foco se queda en el nodo del que venías si todavía existe; si no, en
        // el mejor para empezar.
        int fi = keep != StaffNodeId.None ? _canvas.Find(keep) : -1;
        if (fi < 0) fi = DefaultFocus();
        // Clearing focus first makes SetFocus treat the next call as a fresh focus, even when the
        // index is the same.
        _canvas.SetFocus(-1, false);
        _canvas.SetFocus(fi, false);
        _d.TreeNode = _canvas.S[fi].Id;

        _tabs.SetTab(role);
        ShowFace();
        _foot.SetMsg("", Palette.Ink);
        UpdatePanel();
        // swap=false al abrir: el barrido sólo corre al cambiar de tab.
        if (swap && !same)
        {
            _canvas.PlaySwap();
            SetProcess(true);
        }
    }

    // Al abrir, el gerente NO espera en una raíz sino donde conviene: el primero
    // puesto en juego. Si nada está en juego, el último propio.
    private int DefaultFocus()
    {
        int rootOpen = -1;
        // Tiers run from 1 to 10. The first in-play node in tier and row order wins. With none,
        // the last owned node is used, or slot 0 when nothing is owned.
        for (int t = 1; t <= 10; t++)
            for (int r = 0; r < _canvas.RowCount(t); r++)
            {
                int i = _canvas.RowSlot(t, r);
                var st = _canvas.S[i].St;
                if (st is TreeNodeState.Buyable or TreeNodeState.Expensive
                    or TreeNodeState.Season or TreeNodeState.Blocked) return i;
                if (st == TreeNodeState.Owned) rootOpen = i;
            }
        return Math.Max(0, rootOpen);
    }

    private void UpdatePanel()
    {
        StaffMember m = _staff[_tab];
        if (m == null) return;
        int s = _canvas.Focus;
        if (s < 0) return;
        var sl = _canvas.S[s];
        StaffNodeDef d = StaffTree.Def(sl.Id);
        StaffRole role = m.Role;
        _role.Text = StaffPerks.RoleName(role).ToUpperInvariant();
        _name.Text = m.FullName.ToUpperInvariant();
        _nameLink.Target = CardRef.Staff(m.Id);
        _meta.Text = global::QualeNix.Util.PlayerText.Personality(m.Personality) + " · "
            + StaffUi.HomeLine(m);

        int left = Points;
        _pts.Text = left.ToString();
        // Tier and points are shown against a fixed ceiling of 10. Outside the break period, a
        // third line says purchases wait for it.
        _ptsNote.Text = $"Árbol P{m.Tier} de P10\ngastados {m.TreePoints} de 10" + (_receso ? "" : "\nse compra en el receso");

        string side = d.Side switch
        {
            StaffSide.Oficio => sl.Tier == 1 ? "Oficio de llegada" : "Segundo oficio",
            StaffSide.Maestria => "Maestría",
            _ => StaffTree.SideName(role, d.Side),
        };

        _lvlA.Text = $"P{sl.Tier}";
        _lvlStar.Visible = StaffLadder.StarTier(sl.Tier);
        _lvlB.Text = "· " + side.ToUpperInvariant();
        _dn.Text = d.Name.ToUpperInvariant();

        _cost.Text = sl.Cost == 0 ? "DE LLEGADA"
            : sl.Cost == 1 ? "1 PUNTO" : $"{sl.Cost} PUNTOS";
        _glyph.Set(sl.Glyph, sl.St);

        string state = sl.St switch
        {
            TreeNodeState.Owned => sl.Tier == 1 ? "Tuyo desde que firmó" : "Tuyo",
            TreeNodeState.Buyable => "Enter · comprar",
            TreeNodeState.Expensive => $"Te falta{(sl.Cost - left > 1 ? "n" : "")} {sl.Cost - left}",
            TreeNodeState.Season => "Se compra en el receso",
            TreeNodeState.Blocked => "Extiende su contrato antes",
            TreeNodeState.Locked => "Bloqueado",
            _ => "Cerrado para siempre",
        };
        _st.Text = state.ToUpperInvariant();
        _stBase = sl.St == TreeNodeState.Buyable ? Palette.Red : Dim;
        _st.AddThemeColorOverride("font_color", _stBase);

        // El efecto: las Maestrías citan su oficio en vez de recitarlo.
        string fx = d.Text;
        if (d.Side == StaffSide.Maestria && d.Perk is { } p)
            fx += " (Maestría de " + StaffTree.Def(StaffTree.OficioOf(p)).Name + ")";
        _fx.Text = fx;

        _br.Text = Because(m, sl); // el "¿y por qué?"
    }

    // El "¿y por qué?" — explica el estado del nodo enfocado.
    //   Owned    → nada: el estado ya dice "tuyo".
    //   Locked   → el prerrequisito (las opciones abiertas del tier anterior + oficio de la Maestría).
    //   Closed   → por qué se cerró: la rama hermana que se llevó ese P.
    //   Resto    → la rama EXCLUYENTE disponible.
    private string Because(StaffMember m, StaffTreeCanvas.Slot s)
    {
        StaffNodeDef d = StaffTree.Def(s.Id);
        int avail = 0; StaffNodeId takenId = StaffNodeId.None;
        for (int r = 0; r < _canvas.RowCount(s.Tier); r++)
        {
            var sl = _canvas.S[_canvas.RowSlot(s.Tier, r)];
            // avail counts every node in this tier that is not closed. It decides whether the
            // exclusive-choice warning shows and whether it uses singular or plural.
            if (sl.St != TreeNodeState.Closed) avail++;
            if (sl.St == TreeNodeState.Owned) takenId = sl.Id;
        }
        switch (s.St)
        {
            case TreeNodeState.Owned: return "";
            case TreeNodeState.Locked:
                // Las opciones todavía abiertas del tier anterior.
                var ways = new List<string>(3);
                // A tier-1 node has no previous tier. RowCount(0) is expected to return no rows,
                // which leaves the list empty.
                for (int r = 0; r < _canvas.RowCount(s.Tier - 1); r++)
                {
                    var prev = _canvas.S[_canvas.RowSlot(s.Tier - 1, r)];
                    if (prev.St != TreeNodeState.Closed) ways.Add(StaffTree.Def(prev.Id).Name);
                }
                string also = "";
                if (d.Side == StaffSide.Maestria && d.Perk is { } p && p != m.Perk)
                {
                    var ofId = StaffTree.OficioOf(p); // de qué oficio habla, no sólo la llave
                    int of = _canvas.Find(ofId);
                    // The master node's own craft is added as a requirement only when it is still
                    // obtainable. An owned or closed craft adds nothing.
                    if (of >= 0 && _canvas.S[of].St != TreeNodeState.Owned && _canvas.S[of].St != TreeNodeState.Closed)
                        also = " y tener " + StaffTree.Def(ofId).Name;
                }
                return "Antes: " + string.Join(" o ", ways) + also + ".";
            case TreeNodeState.Closed:
                if (takenId != StaffNodeId.None)
                    return $"En P{s.Tier} elegiste {StaffTree.Def(takenId).Name}.";
                if (d.Side == StaffSide.Maestria && d.Perk is { } pk)
                    return "Es la Maestría de " + StaffTree.Def(StaffTree.OficioOf(pk)).Name
                        + ", y en P4 elegiste otro oficio.";
                return "";
            default:
                return avail >= 2
                    ? $"Elige una de {avail}: {(avail > 2 ? "las otras se cierran" : "la otra se cierra")} para siempre."
                    : "";
        }
    }

    // Un tecleo o un clic a mitad de una animación la termina en el acto.
    // Devuelve false si no había nada que terminar.
    private bool Skipped()
    {
        // Finishing a zoom takes priority over finishing canvas animations. Only one of them is
        // resolved per input.
        if (_zoom != 0) { EndZoom(); return true; }
        if (_canvas.Busy) { _canvas.Skip(); return true; }
        return false;
    }

    // Si estaba cerrando, termina de cerrar; si estaba abriendo, queda abierto entero.
    private void EndZoom()
    {
        if (_zoom == 2) { Finish(); return; }
        _zoom = 0; ApplyZoom(1f);
    }

    // Las teclas no llegan solas al overlay: quien lo contiene lo llama.
    public bool HandleKey(InputEventKey k)
    {
        if (!IsOpen || !k.Pressed) return false;
        // The first key pressed during an animation only finishes it and is consumed.
        if (Skipped()) return true;
        switch (k.Keycode)
        {
            // Held-key repeats are ignored for actions. The arrow keys further down accept
            // repeats, so holding one keeps moving.
            case Key.Escape when !k.Echo: Close(true); return true;
            case Key.Space or Key.Enter or Key.KpEnter when !k.Echo: Buy(_canvas.Focus); return true;
            case Key.Q when !k.Echo: Step(-1); return true;
            case Key.E when !k.Echo: Step(1); return true;
            case Key.F when !k.Echo:
                if (_tab is >= 0 and < 4 && _staff[_tab] != null)
                    CardOpen.Staff(_staff[_tab].Id); // la ficha del pibe del árbol
                return true;
            case Key.Up: Nav(-1); return true;
            case Key.Down: Nav(+1); return true;
            case Key.Left: Side(-1); return true;
            case Key.Right: Side(+1); return true;
        }
        return false;
    }

    // Q/E saltan al tab vecino con staff; los vacíos se saltean.
    private void Step(int dir)
    {
        // Moving stops at the edges without wrapping around. If no staffed tab lies in that
        // direction, nothing happens.
        for (int rr = _tab + dir; rr >= 0 && rr < 4; rr += dir)
            if (Has(rr)) { SwitchTo(rr, true); return; }
    }

    private void FocusSlot(int i)
    {
        // Negative indices come from Nav or Side finding no target, and focus stays where it is.
        if (i < 0 || i == _canvas.Focus) return;
        _canvas.SetFocus(i, true);
        _d.TreeNode = _canvas.S[i].Id;
        _foot.SetMsg("", Palette.Ink); // el resultado de una compra no aguanta al movimiento
        UpdatePanel();
        SetProcess(true);
    }

    // ↓/↑ bajan/suben de tier y caen en el más cercano de esa fila.
    private void Nav(int dt)
    {
        int s = _canvas.Focus;
        if (s < 0) return;
        var sl = _canvas.S[s];
        int tt = sl.Tier + dt;
        if (tt is < 1 or > 10) return;
        int n = _canvas.RowCount(tt);
        // CON opciones, los cerrados quedan AFUERA de subir/bajar; se buscan con ←/→.
        bool opt = false;
        for (int jj = 0; jj < n; jj++)
            if (_canvas.S[_canvas.RowSlot(tt, jj)].St != TreeNodeState.Closed) opt = true;
        int best = -1, bestD = int.MaxValue; bool bestOwned = false;
        for (int r = 0; r < n; r++)
        {
            int i = _canvas.RowSlot(tt, r);
            var c = _canvas.S[i];
            if (opt && c.St == TreeNodeState.Closed) continue;
            int dist = Math.Abs(c.Lane - sl.Lane);
            bool own = c.St == TreeNodeState.Owned;
            // Gana el más cercano; si empatan, el PROPIO.
            if (dist < bestD || (dist == bestD && own && !bestOwned))
            { best = i; bestD = dist; bestOwned = own; }
        }
        FocusSlot(best);
    }

    // ←/→ se mueven dentro del TIER donde estás. El orden visible es el de las filas.
    private void Side(int d)
    {
        int s = _canvas.Focus;
        if (s < 0) return;
        int tt = _canvas.S[s].Tier;
        int n = _canvas.RowCount(tt);
        for (int r = 0; r < n; r++)
            if (_canvas.RowSlot(tt, r) == s) { int j = r + d; if (j >= 0 && j < n) FocusSlot(_canvas.RowSlot(tt, j)); return; }
    }

    // Clic en un nodo: el enfocado se compra, otro se enfoca.
    private void OnNodeClicked(int i)
    {
        if (Skipped() || i < 0) return;
        if (i == _canvas.Focus) { Buy(i); return; }
        FocusSlot(i);
    }

    public override void _GuiInput(InputEvent e)
    {
        // Every mouse press on the board is consumed here so it never reaches controls underneath.
        // It also ends any animation in progress.
        if (e is InputEventMouseButton b && b.Pressed) { AcceptEvent(); Skipped(); }
    }

    private void Nudge() { _nudgeT0 = Now(); SetProcess(true); }

    private void Buy(int i)
    {
        StaffMember m = _staff[_tab];
        if (i < 0 || m == null) return;
        var s = _canvas.S[i];
        switch (s.St)
        {
            case TreeNodeState.Owned: break; // lo tuyo no porta precio
            case TreeNodeState.Buyable:
            {
                // Sin comprador no se compra: sólo el empujón.
                if (_buy == null) { Nudge(); break; }
                // The snapshot has to be taken before calling the buyer so that PlayBuy can
                // animate every node whose state the purchase changed.
                for (int q = 0; q < _canvas.Count; q++) _before[q] = _canvas.S[q].St; // foto de ANTES
                string err = _buy(m, s.Id);
                // A non-null string means the purchase was refused. Its text stays in the footer
                // until something replaces it.
                if (err != null) { _foot.SetMsg(err, Palette.Red); _msgUntil = double.MaxValue; Nudge(); break; }
                // El handler movió el staff de la liga: la copia de acá se pone
                // al día con la compra.
                _staff[_tab] = _career().League.Staff?.Holder(Me, (StaffRole)_tab) ?? m;
                _canvas.SetStates(_staff[_tab], _receso, Points);
                _canvas.PlayBuy(i, _before); // el picoteo del lote, desde lo que había
                _d.TreeNode = s.Id;
                UpdatePanel();
                SetProcess(true);
                break;
            }
            case TreeNodeState.Closed: break;
            // El resto: el panel ya dijo qué lo retiene; sólo el empujón.
            default: Nudge(); break;
        }
    }

    public override void _Process(double delta)
    {
        double now = Now();
        // A timed message is cleared only once its time has passed and the canvas easing has also
        // settled. A message set while an animation is still playing stays up until that animation
        // ends.
        if (_msgUntil > 0 && now >= _msgUntil && _canvas.Eased() >= 1f - 1e-4f)
        { _msgUntil = 0; _foot.SetMsg("", Palette.Ink); }
        if (_zoom != 0)
        {
            // Example: closing with QaSlow at 1 gives total = 130 ms, in the same unit as Now(),
            // which is in milliseconds.
            float total = (float)(StaffTreeCanvas.QaSlow * (_zoom == 2 ? CloseMs : OpenMs));
            // QaInstant jumps straight to the end state. The Min keeps t at or below 1 when a
            // frame arrives late.
            float t = StaffTreeCanvas.QaInstant ? 1f : Mathf.Min(1f, (float)(now - _zT0) / total);
            ApplyZoom((_zoom == 1 ? CrispEase : Ease.OutCubic).Y(t));
            // A close only hides the view at the end of its own animation. An open simply drops
            // back to the still mode.
            if (t >= 1f) { if (_zoom == 2) Finish(); else _zoom = 0; }
        }
        // Processing turns off only when neither the canvas nor the zoom still needs frames. Every
        // path that starts an animation calls SetProcess(true) again.
        if (!_canvas.Animating && _zoom == 0) SetProcess(false);
    }

    public override void _ExitTree()
    {
        SetProcess(false);
        // Soltar el handler del host: si no, el host retiene esta vista viva.
        if (GodotObject.IsInstanceValid(_host))
            _host.ItemRectChanged -= Follow;
        // Clears the static reference only if it still points here, so a newer view is not cleared
        // by accident.
        if (Last == this) Last = null;
    }

    // QA: parar la selección en un nodo concreto.
    public StaffTreeCanvas Canvas { get { EnsureBuilt(); return _canvas; } }
    public string FootMsg { get { EnsureBuilt(); return _foot.Msg; } }
    public int Tab => _tab;
    public void QaFocus(StaffNodeId id)
    {
        EnsureBuilt();
        int i = _canvas.Find(id);
        if (i >= 0) FocusSlot(i);
    }
}
