/*
 * Builds the fixed-width left navigation rail out of layered children, and each child is drawn
 * over the ones added before it. The layers are a shader background, a painter for the brand text,
 * headers and stitches, a felt panel carrying the team crest, a wordmark overlay, a second painter
 * for the hem and the rod, and then the sliding selector, the footer buttons and the rows.
 * ApplyTeam and ApplyArt turn a team's colors and art into shader parameters. SetEntries creates
 * or reuses rows by id, and Relayout stacks them by group under headers and places the footer
 * buttons below the simulation bar's top. SetActive and SetLocked animate through SideNavKit.Run,
 * and Relayout reruns on resize, on window-scale changes and on tracked bar changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>
/// Rail izquierdo de navegación: marca de la liga, lienzo con el logotipo y el
/// escudo del equipo, filas agrupadas bajo cabeceras con su selector animado y
/// botones de pie. El fondo, el lienzo y la marca son shaders.
/// </summary>
public partial class SideNav : Control
{
    public const int Width = 240;
    public const int RowH = 36;
    public const int HeadH = 24;

    /// <summary>
    /// Indexed by group number. Index 0 stays empty because Relayout never adds a header for group
    /// 0.
    /// </summary>
    private static readonly string[] Heads =
        ["", "EQUIPO", "TEMPORADA", "ORGANIZACIÓN"];
    private readonly ColorRect _bg;
    private readonly ShaderMaterial _bgMat;
    private readonly SideNavPainter _under;
    private readonly SideNavPainter _over;
    private readonly ColorRect _felt;
    private readonly ShaderMaterial _feltMat;
    private readonly ColorRect _mark;
    private readonly ShaderMaterial _markMat;
    private readonly Lengueta _sel;
    /// <summary>
    /// Caches every row ever created, keyed by id. Rows dropped from the entries are only hidden,
    /// so they can be reused later.
    /// </summary>
    private readonly Dictionary<string, NavRow> _rows = [];
    /// <summary>
    /// Visible rows in display order. Layout, focus linking and FocusFirst all read this list.
    /// </summary>
    private readonly List<NavRow> _order = [];
    private readonly List<FootButton> _foot = [];
    /// <summary>
    /// Per-button width taken from FootAction. A value of 0 means the button shares the leftover
    /// width with the other flexible buttons.
    /// </summary>
    private readonly float[] _footW;
    /// <summary>
    /// Header top Y and group number, filled by Relayout and read by DrawUnder and by the stitch
    /// builder.
    /// </summary>
    private readonly List<(float Y, int Group)> _heads = [];
    private readonly List<Entry> _entries = [];
    private string _abbr = "";
    private string _province = "";
    private Texture2D _wordmark;
    private Rect2 _wmRect;
    private const float RodY = 61f;
    private float _topH = 52f;
    /// <summary>
    /// -1 means the simulation bar is not tracked yet, so SimTop falls back to 50 px above the
    /// bottom.
    /// </summary>
    private float _simTop = -1f;
    private const float PenY = 66f;
    private const float PenX = 12f;
    private const float PenW = 216f;
    private const float PenH = 132f;
    private const float PenP = 96f;
    private NavRow _active;
    private NavRow _prev;
    /// <summary>
    /// Tween endpoints are captured in SetActive, so SelStep depends only on its progress value.
    /// </summary>
    private float _selFrom, _selTo;
    private float _prevStart, _rowStart;
    private float _selAlphaFrom, _selAlphaTo;
    private Tween _selTw, _dimTw;
    /// <summary>
    /// 0 when unlocked and 1 when locked. Rows and buttons get alpha 1 - 0.3·_dim, which is 0.7
    /// when fully locked.
    /// </summary>
    private float _dim;
    private bool _covered = false;
    private Vector2[] _hem = [];
    /// <summary>
    /// Window pixels per viewport unit. Snap rounds coordinates to this grid so edges land on
    /// physical pixels.
    /// </summary>
    private float _px = 1f;
    private Vector2[] _headStitches = [];
    private Vector2[] _footStitches = [];
    private readonly float[] _headTextW = new float[4];

    private float NavY => 214f;

    /// <summary>
    /// Example: a rail 800 tall with no tracked bar gives 750.
    /// </summary>
    private float SimTop => _simTop > 0f ? _simTop : Size.Y - 50f;

    /// <summary>Abrev., colores y provincia del equipo activo.</summary>
    private void ApplyTeam(string abbr, string primary, string secondary, string province)
    {
        _abbr = abbr;
        _province = province;

        // Shade lerps the team base color toward ink by k and divides by 255 before the result
        // goes to the felt shader, giving a lighter top band and a darker bottom band.
        var prim = SideNavColor.Base(primary, secondary);
        var ink = SideNavColor.Ink;

        Vector3 Shade(float k) => prim.Lerp(ink, k) / 255f;

        _bgMat.SetShaderParameter("ink_lab", SideNavColor.ToLab(ink));
        _bgMat.SetShaderParameter(
            "col_b", SideNavColor.ToLab(SideNavColor.Deepen(prim, 0.2f)));
        _bgMat.SetShaderParameter(
            "col_d", SideNavColor.ToLab(SideNavColor.Deepen(prim, 0.105f)));

        _feltMat.SetShaderParameter("felt_top", Shade(0.04f));
        _feltMat.SetShaderParameter("felt_mid", Shade(0.14f));
        _feltMat.SetShaderParameter("felt_bot", Shade(0.24f));
        // Rolling hash of the abbreviation. Example: "AB" gives 65·31+66 = 2081, 2081 % 97 = 44,
        // and 44·1.37 = 60.28. Long strings wrap on overflow, which can make the remainder
        // negative.
        int seed = 0;
        foreach (char c in abbr)
            seed = seed * 31 + c;
        _feltMat.SetShaderParameter("seed", (seed % 97) * 1.37f);
        // The old crest rect is cleared and the wordmark hidden, so a previous team's art never
        // shows while the new art is pending.
        _feltMat.SetShaderParameter("cap_rect", Vector4.Zero);
        _wordmark = null;
        _mark.Visible = false;

        string wm = Art.WordmarkPath(abbr);
        string mc = Art.CapMarkPath(abbr);

        // When both images are already loaded the art is applied at once. Otherwise both are
        // requested and ApplyArt is handed to an ArtGate child.
        if (Art.IsLoaded(wm) && Art.IsLoaded(mc))
            ApplyArt();
        else
        {
            Art.Request(wm);
            Art.Request(mc);
            AddChild(new ArtGate(ApplyArt, 3d));
        }
    }

    /// <summary>Coloca el logotipo sobre el lienzo y el escudo del equipo en el
    /// shader del lienzo, cada uno dentro de su propio tope de tamaño.</summary>
    private void ApplyArt()
    {
        _wordmark = Art.Wordmark(_abbr);
        var cap = Art.CapMark(_abbr);

        // The size targets about 9180 px² of area at the image's aspect, then caps width at 186
        // and height at 60; the height cap runs last, so it wins. fit keeps the mark from
        // exceeding the source size. Example: a 400×100 image gives w 191.6 → 186, h 46.5, fit 1,
        // and the rect x = 15, y = 24.75.
        if (_wordmark != null)
        {
            var size = _wordmark.GetSize();
            float aspect = size.X / size.Y;
            float w = MathF.Sqrt(9180f * aspect);
            float h = w / aspect;

            if (w > 186f)
            {
                w = 186f;
                h = w / aspect;
            }

            if (h > 60f)
            {
                h = 60f;
                w = h * aspect;
            }

            float fit = Math.Min(1f, Math.Min(size.X / w, size.Y / h));
            w *= fit;
            h *= fit;
            _wmRect = new Rect2((PenW - w) / 2f, 4f + (88f - h) / 2f, w, h);
            _markMat.SetShaderParameter("mark_tex", _wordmark);
        }

        // The crest targets 6000 px² of area, capped at height 108 and then width 150, so the
        // width cap wins. There is no source-size fit here. Example: a square crest gives
        // 77.5×77.5, centered at x 69.25, y 19.3.
        if (cap != null)
        {
            var size = cap.GetSize();
            float aspect = size.X / size.Y;
            float w = MathF.Sqrt(6000f * aspect);
            float h = w / aspect;

            if (h > 108f)
            {
                h = 108f;
                w = h * aspect;
            }

            if (w > 150f)
            {
                w = 150f;
                h = w / aspect;
            }

            _feltMat.SetShaderParameter("cap_tex", cap);
            _feltMat.SetShaderParameter(
                "cap_rect", new Vector4((PenW - w) / 2f, 58f - h / 2f, w, h));
        }

        // PlaceMark needs the fresh _wmRect. _over is redrawn because DrawOver shows the province
        // name only while no wordmark exists.
        PlaceMark();
        _over.QueueRedraw();
    }

    public readonly record struct Entry(string Id, string Label, int Group, string Badge);

    public readonly record struct FootAction(string Label, System.Action Act, float Width = 0f);

    public event System.Action<string> Selected;

    public bool Locked { get; private set; } = false;

    /// <summary>Grupo por id (0..3); lo que no está en la tabla va a Org.</summary>
    public static int GroupOf(string id) => id switch
    {
        "Inicio" or "Liga" or "Buzón" => 0,
        "Nómina" or "Alineación" or "Rotación" => 1,
        "Tabla" or "Calendario" or "Estadísticas" or "Premios" => 2,
        _ => 3,
    };

    /// <summary>
    /// Children are added in draw order, from the background to the selector, followed by the
    /// footer buttons. Rows are added later in SetEntries, so they draw on top of all of these.
    /// </summary>
    public SideNav(Team team, IReadOnlyList<FootAction> foot)
    {
        Name = "SideNav";
        CustomMinimumSize = new Vector2(Width, 0);
        ClipContents = false;
        MouseFilter = MouseFilterEnum.Pass;

        _bg = new ColorRect { MouseFilter = MouseFilterEnum.Ignore, Color = Palette.Ink };
        _bgMat = new ShaderMaterial
            { Shader = GD.Load<Shader>("res://assets/shaders/sidenav_bg.gdshader") };

        _felt = new ColorRect { MouseFilter = MouseFilterEnum.Ignore };
        _feltMat = new ShaderMaterial
            { Shader = GD.Load<Shader>("res://assets/shaders/sidenav_felt.gdshader") };

        _mark = new ColorRect { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _markMat = new ShaderMaterial
            { Shader = GD.Load<Shader>("res://assets/shaders/sidenav_mark.gdshader") };

        _sel = new Lengueta();

        _bg.Material = _bgMat;
        AddChild(_bg);
        _under = new SideNavPainter(DrawUnder);
        AddChild(_under);
        _felt.Material = _feltMat;
        AddChild(_felt);
        _mark.Material = _markMat;
        AddChild(_mark);
        _over = new SideNavPainter(DrawOver);
        AddChild(_over);
        AddChild(_sel);
        // The selector starts transparent, so the first SetActive takes the jump path: it appears
        // at the target row and only fades in.
        _sel.Modulate = new Color(1, 1, 1, 0);

        _footW = new float[foot.Count];

        for (int i = 0; i < foot.Count; i++)
        {
            var b = new FootButton(this, foot[i].Label, foot[i].Act, i);
            _footW[i] = foot[i].Width;
            _foot.Add(b);
            AddChild(b);
        }

        // Header text widths are measured once for groups 1–3 at size 10, so the header stitches
        // can start just after the text.
        for (int g = 1; g <= 3; g++)
        {
            _headTextW[g] = HeadFont.GetStringSize(
                Heads[g], HorizontalAlignment.Left, -1, 10).X;
        }

        // The secondary color comes from the province table when one matches the team
        // abbreviation, and otherwise from the team itself.
        var prov = LeagueData.Provinces.FirstOrDefault(p => p.Abbr == team.Abbr);

        ApplyTeam(team.Abbr, Art.For(team).Bleed,
                  prov?.Secondary ?? team.SecondaryColor, team.Province);
        _bgMat.SetShaderParameter("speed", Settings.ReducedMotion ? 0f : 1f);
        Resized += Relayout;
    }

    private static Font HeadFont => Fonts.Spaced(Fonts.MonoSemi, 2);
    private static Font BrandFont => Fonts.Spaced(Fonts.Display, 1);
    private static Font SubFont => Fonts.Spaced(Fonts.DisplayBold, 2);

    private float Snap(float v) => Mathf.Round(v * _px) / _px;

    /// <summary>
    /// Paired with the unsubscribe in _ExitTree.
    /// </summary>
    public override void _EnterTree() => GetViewport().SizeChanged += OnWindow;

    private void OnWindow()
    {
        // Plain resizes already arrive through Resized, so this handler relays out only when the
        // window scale itself changes.
        if (Mathf.Abs(WindowScale() - _px) < 0.001f)
            return;

        Relayout();
    }

    /// <summary>
    /// Ratio of the window's pixel height to the visible viewport height. Example: a 1440 px window
    /// showing 720 units gives 2. It falls back to 1 when the viewport is not a Window or the
    /// visible height is zero.
    /// </summary>
    private float WindowScale()
    {
        var vp = GetViewport();

        if (vp is not Window win || vp.GetVisibleRect().Size.Y <= 0)
            return 1f;

        return win.Size.Y / vp.GetVisibleRect().Size.Y;
    }

    /// <summary>Sigue la altura de la barra superior y la posición de la barra de
    /// simulación; al cambiar cualquiera de las dos se rehace el layout.</summary>
    public void Track(Control topBar, Control simBar)
    {
        // Both handlers do the same thing. They skip while the top bar has no height yet, and also
        // when both values moved by less than half a pixel, so that a relayout that nudges the
        // bars does not retrigger itself.
        topBar.ItemRectChanged += () =>
        {
            float h = topBar.Size.Y, t = simBar.Position.Y;
            if (h < 1f || (Mathf.Abs(h - _topH) < 0.5f && Mathf.Abs(t - _simTop) < 0.5f))
                return;
            _topH = h;
            _simTop = t;
            Relayout();
        };
        simBar.ItemRectChanged += () =>
        {
            float h = topBar.Size.Y, t = simBar.Position.Y;
            if (h < 1f || (Mathf.Abs(h - _topH) < 0.5f && Mathf.Abs(t - _simTop) < 0.5f))
                return;
            _topH = h;
            _simTop = t;
            Relayout();
        };
    }

    private void Relayout()
    {
        // With no height, SimTop and the footer math would be meaningless.
        if (Size.Y < 1f)
            return;

        // WindowScale needs a viewport, so before entering the tree the previous _px is kept.
        if (IsInsideTree())
            _px = WindowScale();

        _bg.Position = Vector2.Zero;
        _bg.Size = Size;
        _under.Size = Size;
        _over.Size = Size;
        _bgMat.SetShaderParameter("rect_size", Size);
        _bgMat.SetShaderParameter("bar_h", Size.Y);
        _bgMat.SetShaderParameter("y_shift", 0f);

        _felt.Position = new Vector2(11f, 65f);
        _felt.Size = new Vector2(223f, 139f);
        _feltMat.SetShaderParameter("rect_size", _felt.Size);

        // Rows stack from NavY, and a header is inserted wherever the group changes to a nonzero
        // one. Example: Inicio, Liga, Nómina gives rows at 214 and 250, a header at 286 and Nómina
        // at 310. The group comes from GroupOf(row.Id), not from Entry.Group.
        _heads.Clear();
        float y = NavY;
        int prevGroup = 0;

        foreach (var row in _order)
        {
            int grp = GroupOf(row.Id);

            if (grp != prevGroup && grp > 0)
            {
                _heads.Add((y, grp));
                y += HeadH;
            }

            prevGroup = grp;
            row.Position = new Vector2(0, y);
            y += RowH;
        }

        // While a tween runs only _selTo changes. SelStep reads it on every step, so the running
        // animation retargets to the row's new position.
        if (_active != null)
        {
            _selTo = _active.Position.Y;
            if (_selTw == null)
                _sel.Position = new Vector2(0, _selTo);
        }

        // Example: height 800 and SimTop 750 give below 50, botH = clamp(34, 28, 36) = 34, and
        // footY = 750 + max(3, 9.5) = 759.5.
        float simTop = SimTop;
        float below = Size.Y - simTop;
        float botH = Mathf.Clamp(below - 16f, 28f, 36f);
        float footY = simTop + Mathf.Max(3f, (below + 3f - botH) / 2f);
        float fixW = 0f;
        int flex = 0;

        // Fixed widths are summed, and the flexible buttons split the rest of 210 px minus the 8
        // px gaps. Example: three buttons with one fixed at 60 give each = (210 - 16 - 60) / 2 =
        // 67.
        foreach (float fw in _footW)
        {
            if (fw > 0f)
                fixW += fw;
            else
                flex++;
        }

        float gap = 8f;
        float each = flex > 0 ? (210 - gap * (_foot.Count - 1) - fixW) / flex : 0f;
        float bx = 14f;

        for (int i = 0; i < _foot.Count; i++)
        {
            float bw = _footW[i] > 0f ? _footW[i] : each;
            _foot[i].Position = new Vector2(bx, footY);
            _foot[i].Size = new Vector2(bw, botH);
            bx += bw + gap;
        }

        var p = new Vector2(PenX, PenY);

        // A five-point pennant outline, shifted by the pen origin and turned into dash point
        // pairs. DrawOver draws them with DrawMultiline, which treats each pair as one segment.
        _hem =
            SideNavKit.EvenDashes(SideNavKit.Offset(
            [
                new Vector2(6, 4),
                new Vector2(210, 4),
                new Vector2(210, 93.5f),
                new Vector2(PenW / 2, 124),  // la punta al centro
                new Vector2(6, 93.5f),
            ], p), 5f, 8.6f);
        PlaceMark();
        var hs = new List<Vector2>();

        // Each header's stitch line starts 9 px after its text, which begins at x 30, and runs to
        // x 222 at 13 px below the header top.
        foreach (var h in _heads)
            hs.AddRange(SideNavKit.Stitches(
                30 + _headTextW[h.Group] + 9, 222, h.Y + 13));
        _headStitches = hs.ToArray();
        _footStitches = SideNavKit.Stitches(14, 224, simTop + 2);
        _under.QueueRedraw();
        _over.QueueRedraw();

        // Focus neighbors depend on _order, so they are rebuilt on every layout.
        LinkFocus();
    }

    /// <summary>Ajusta la marca del logotipo al píxel de la ventana sobre el lienzo.</summary>
    private void PlaceMark()
    {
        // Without a wordmark the overlay is hidden, and DrawOver draws the province name instead.
        if (_wordmark == null) { _mark.Visible = false; return; }

        var xy = _wmRect.Position + new Vector2(PenX, PenY);
        // Corners are snapped separately, so the size stays a whole number of physical pixels.
        // Example: at _px 2, 27.3 snaps to 27.5.
        float x0 = Snap(xy.X);
        float y0 = Snap(xy.Y);
        float x1 = Snap(xy.X + _wmRect.Size.X);
        float y1 = Snap(xy.Y + _wmRect.Size.Y);

        // The rect is padded 1 px on the top and left and 4 px in total, and mark_rect places the
        // mark at (1, 1) inside that padding.
        _mark.Position = new Vector2(x0 - 1, y0 - 1);
        _mark.Size = new Vector2(x1 - x0 + 4, y1 - y0 + 4);
        _markMat.SetShaderParameter("rect_size", _mark.Size);

        _markMat.SetShaderParameter("mark_rect", new Vector4(
            1, 1, x1 - x0, y1 - y0));
        _mark.Visible = true;
    }

    public override void _ExitTree()
    {
        // Tweens are killed here so their callbacks do not run against a node that has left the
        // tree.
        _selTw?.Kill();
        _selTw = null;
        _dimTw?.Kill();
        _dimTw = null;
        GetViewport().SizeChanged -= OnWindow;
    }

    /// <summary>
    /// Rows and footer buttons form one vertical ring. The last row leads down to the first button.
    /// When there are several buttons, each of them points up to the last row and down to the first
    /// row. Paths resolve by sibling Name.
    /// </summary>
    private void LinkFocus()
    {
        var loop = new List<Control>(_order);
        loop.AddRange(_foot);

        if (loop.Count == 0)
            return;

        for (int i = 0; i < loop.Count; i++)
        {
            var prev = loop[(i - 1 + loop.Count) % loop.Count];
            var next = loop[(i + 1) % loop.Count];

            if (i >= _order.Count && _foot.Count > 1)
            {
                prev = _order.Count > 0 ? _order[^1] : prev;
                next = _order.Count > 0 ? _order[0] : next;
            }

            if (i == _order.Count - 1 && _foot.Count > 0)
                next = _foot[0];

            loop[i].FocusNeighborTop = $"../{prev.Name}";
            loop[i].FocusNeighborBottom = $"../{next.Name}";
        }

        // izquierda/derecha dentro de la fila inferior.
        for (int i = 0; i + 1 < _foot.Count; i++)
        {
            _foot[i].FocusNeighborRight = $"../{_foot[i + 1].Name}";
            _foot[i + 1].FocusNeighborLeft = $"../{_foot[i].Name}";
        }
    }

    /// <summary>Fija las entradas del rail; solo reconstruye las filas si cambian
    /// los ids o los grupos, y siempre actualiza etiquetas e insignias.</summary>
    public void SetEntries(IReadOnlyList<Entry> entries)
    {
        // Only ids and groups are compared, pairwise, so a label or badge change alone does not
        // rebuild the rows. The count check short-circuits before any index goes out of range.
        bool same = entries.Count == _entries.Count
            && entries.Select((e, i) => e.Id == _entries[i].Id && e.Group == _entries[i].Group).All(x => x);

        _entries.Clear();
        _entries.AddRange(entries);

        if (!same)
        {
            foreach (var r in _order)
                r.Visible = false;

            _order.Clear();
            foreach (var e in entries)
            {
                // A new row takes the current dim tint, and it gets no focus while the rail is
                // locked, so it matches the rows that SetLocked already handled.
                if (!_rows.TryGetValue(e.Id, out var r))
                {
                    r = new NavRow(this, e.Id);
                    _rows[e.Id] = r;
                    AddChild(r);
                    r.Modulate = new Color(1, 1, 1, 1 - 0.3f * _dim);

                    if (Locked)
                        r.FocusMode = FocusModeEnum.None;
                }

                r.Visible = true;
                _order.Add(r);
            }

            // When the active row was dropped, the active state is cleared and the selector
            // hidden, so the next SetActive jumps instead of sliding.
            if (_active is { Visible: false })
            {
                _active.Active = false;
                _active.OnT = 0f;
                _active = null;
                _sel.Modulate = new Color(1, 1, 1, 0);
            }

            Relayout();
        }

        // This runs on every call, rebuilt or not, so labels and badges always reflect the latest
        // entries.
        foreach (var e in entries)
            _rows[e.Id].Set(e.Label, e.Badge);
    }

    /// <summary>Marca la fila activa y lleva el selector hasta ella
    /// (<see cref="SelStep"/>).</summary>
    public void SetActive(string id)
    {
        // Unknown, null or hidden ids resolve to null, which deactivates the current row and fades
        // the selector out.
        var row = id != null && _rows.TryGetValue(id, out var r) && r.Visible ? r : null;
        if (row == _active)
            return;

        long t0 = Stopwatch.GetTimestamp();

        // When a move is still running, the row that was fading out is switched fully off, unless
        // it is the new target, so it never stays half lit.
        if (_selTw != null && _prev != null && _prev != row)
        {
            _prev.OnT = 0f;
            _prev.QueueRedraw();
        }

        _prev = _active;
        _active = row;

        if (_prev != null)
            _prev.Active = false;

        if (row != null)
            row.Active = true;

        // Start values come from the current brightness and position, so an interrupted animation
        // continues from where it is instead of restarting.
        _prevStart = _prev?.OnT ?? 0f;
        _rowStart = row?.OnT ?? 0f;
        bool jump = _sel.Modulate.A < 0.01f;
        _selFrom = jump && row != null ? row.Position.Y : _sel.Position.Y;
        _selTo = row?.Position.Y ?? _sel.Position.Y;
        _selAlphaFrom = _sel.Modulate.A;
        _selAlphaTo = row != null ? 1 : 0;

        // Outside the tree there is nothing to tween with, so the end state is applied directly.
        if (!IsInsideTree())
        {
            SelStep(1f);
            return;
        }

        // The end callback clears _prev and _selTw. When Run returns no tween, _prev is cleared
        // right away.
        _selTw = SideNavKit.Run(this, _selTw, SelStep);
        _selTw?.TweenCallback(Callable.From(() =>
        {
            _selTw = null;
            _prev = null;
        }));
        if (_selTw == null)
            _prev = null;
        Alnora.Game.Perf.PerfProbe.Cost("nav.move",
            Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
    }

    /// <summary>Un paso de la animación del selector y del encendido de las filas
    /// saliente y entrante.</summary>
    private void SelStep(float e)
    {
        _sel.Position = new Vector2(0, Mathf.Lerp(_selFrom, _selTo, e));
        _sel.Modulate = new Color(1, 1, 1, Mathf.Lerp(_selAlphaFrom, _selAlphaTo, e));

        // With e from 0 to 1, the outgoing row fades from its start to 0 and the incoming row
        // rises from its start to 1. Example: _rowStart 0.4 at e 0.5 gives 0.7.
        if (_prev != null)
        {
            _prev.OnT = _prevStart * (1f - e);
            _prev.QueueRedraw();
        }

        if (_active != null)
        {
            _active.OnT = _rowStart + (1f - _rowStart) * e;
            _active.QueueRedraw();
        }
    }

    /// <summary>
    /// This only raises Selected and does not call SetActive; the subscriber decides what becomes
    /// active.
    /// </summary>
    internal void Activate(string id)
    {
        if (!Locked)
            Selected?.Invoke(id);
    }

    internal void HoverFocus(Control c)
    {
        if (Locked)
            return;

        var f = GetViewport()?.GuiGetFocusOwner();

        // Hover moves focus only when focus already sits on another direct child of the rail, so
        // hovering never takes focus from elsewhere in the UI.
        if (f != null && f != c && f.GetParent() == this)
            c.GrabFocus();
    }

    /// <summary>Bloquea el rail: quita el foco de filas y botones y los atenúa.</summary>
    public void SetLocked(bool locked)
    {
        if (Locked == locked)
            return;

        Locked = locked;
        var mode = locked ? FocusModeEnum.None : FocusModeEnum.All;

        // Focus is released before FocusMode becomes None, so no locked control keeps keyboard
        // focus.
        foreach (var row in _rows.Values)
        {
            if (locked && row.HasFocus())
                row.ReleaseFocus();

            row.FocusMode = mode;
            row.UpdateFocus();
        }

        foreach (var b in _foot)
        {
            if (locked && b.HasFocus())
                b.ReleaseFocus();

            b.FocusMode = mode;
            b.UpdateFocus();
        }

        // The tween starts from the current _dim, so toggling the lock mid-fade reverses smoothly.
        float from = _dim;
        float to = locked ? 1 : 0;
        _dimTw = SideNavKit.Run(this, _dimTw, e =>
        {
            _dim = from + (to - from) * e;
            var tint = new Color(1, 1, 1, 1 - 0.3f * _dim);

            foreach (var row in _rows.Values)
                row.Modulate = tint;

            foreach (var b in _foot)
                b.Modulate = tint;
        });
    }

    public bool Covered
    {
        get => _covered;
        set
        {
            _covered = value;
            // Only the shader background hides. The painters, rows and buttons stay visible.
            _bg.Visible = !value;
        }
    }

    private void DrawUnder(Control c)
    {
        // A 2 px ink strip on the rail's right edge, from x 238 to 240.
        c.DrawRect(new Rect2(238f, 0f, 2f, Size.Y), Palette.Ink);
        c.DrawString(BrandFont, new Vector2(Snap(18f), Snap(37f)), "ALNORA MANAGER",
                     HorizontalAlignment.Left, -1, 30, Palette.OnInk);
        c.DrawString(SubFont, new Vector2(Snap(18f), Snap(53f)), "SERIE NACIONAL DE BÉISBOL",
                     HorizontalAlignment.Left, -1, 12, Color.FromHtml("#E2B54A"));

        var headCol = new Color(Palette.OnInk, 0.66f);

        foreach (var (y, g) in _heads)
            c.DrawString(HeadFont, new Vector2(30f, y + 16.5f), Heads[g],
                         HorizontalAlignment.Left, -1, 10, headCol);

        var stitch = new Color(Palette.OnInk, 0.42f);

        if (_headStitches.Length != 0)
            c.DrawMultiline(_headStitches, stitch, 1.5f, true);

        if (_footStitches.Length != 0)
            c.DrawMultiline(_footStitches, stitch, 1.5f, true);
    }

    private void DrawOver(Control c)
    {
        // The hem dashes are drawn over the felt, and the rod is drawn above both at RodY.
        if (_hem.Length != 0)
            c.DrawMultiline(_hem, new Color(0.9843137f, 0.95686275f, 0.89411765f, 0.8f), 1.4f, true);

        var pen = new Vector2(PenX, PenY);

        // Sin logotipo, el nombre de la provincia ocupa su lugar.
        if (_wordmark == null && _province.Length > 0)
        {
            string name = _province.ToUpperInvariant();
            float w = Fonts.Display.GetStringSize(name, HorizontalAlignment.Left, -1, 26).X;
            c.DrawString(Fonts.Display, pen + new Vector2((PenW - w) / 2f, 56f), name,
                         HorizontalAlignment.Left, -1, 26, Palette.OnInk);
        }

        var rod = new Rect2(7f, RodY, 226f, 6f);
        c.DrawStyleBox(SideNavKit.RodBase, rod);
        c.DrawStyleBox(SideNavKit.RodLight,
            new Rect2(rod.Position.X + 3f, rod.Position.Y + 1f, rod.Size.X - 6f, 2f));
    }

    public bool FocusFirst()
    {
        // Returns false when there are no rows to focus.
        if (_order.Count == 0)
            return false;

        _order[0].GrabFocus();
        return true;
    }

    /// <summary>Revisión visual: imprime el contraste por provincia y el ancho por
    /// página, y guarda capturas del rail en <paramref name="dir"/>.</summary>
    public async Task Qa(string dir)
    {
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var tree = GetTree();
        var vp = GetViewport();

        for (int i = 0; i < 4; i++)
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);

        float den = NavY;
        // The end of the checked list range: 214 + 540 + 72 = 826.
        float slab = NavY + 540f + 72f;
        var lab = SideNavColor.ToLab(SideNavColor.Ink);
        float worst = 99f;

        foreach (var p in LeagueData.Provinces)
        {
            var b = SideNavColor.Base(p.Primary, p.Secondary);
            float c = SideNavColor.WorstContrast(lab, SideNavColor.ToLab(SideNavColor.Deepen(b, 0.2f)),
                                                 SideNavColor.ToLab(SideNavColor.Deepen(b, 0.105f)),
                                                 den, slab, 0f, Size.Y);

            worst = Math.Min(worst, c);
            // A province is flagged when its primary color lies within an RGB distance of 70 from
            // ink.
            bool sec = (SideNavColor.Rgb(p.Primary) - SideNavColor.Ink).Length() < 70f;
            GD.Print($"QA sidenav: {p.Abbr} contraste {c:0.00}:1{(sec ? " (secundario)" : "")}");
        }

        GD.Print($"QA sidenav: peor {worst:0.00}:1 · lista {den:0}–{slab:0} px (fin del peor caso) · pie {SimTop:0} px "
               + $"· barra {Size.X:0}×{Size.Y:0}");
        var shell = GetParent() as Control;

        string back0;

        if (shell != null)
        {
            back0 = _active?.Id ?? "Inicio";

            foreach (var e in _entries.ToArray())
            {
                // Activate only raises Selected, so the page switch and its width depend on the
                // subscriber. A width over the viewport by more than half a pixel is reported as
                // overflow.
                Activate(e.Id);
                await Wait(3);

                float w = shell.GetCombinedMinimumSize().X;
                float win = GetViewportRect().Size.X;
                GD.Print($"QA sidenav: ancho {e.Id}: shell mín {w:0} / ventana {win:0}"
                       + (w > win + 0.5f ? $" · DESBORDA {w - win:0} px" : ""));
            }

            Activate(back0);
            await Wait(3);
        }

        string home = _abbr;
        string homeProv = _province;
        var homeTeam = LeagueData.Provinces.First(p => p.Abbr == home);

        _bgMat.SetShaderParameter("time_at", 0f);
        await Wait(4);
        Grab().SavePng(dir + "/sidenav.png");

        var sweep = new List<Image>();

        foreach (float t in new[] { 0f, 3f, 6f, 9f, 12f })
        {
            _bgMat.SetShaderParameter("time_at", t);
            await Wait(3);
            sweep.Add(Grab());
        }

        Mosaic(sweep, 5, 0.5f).SavePng(dir + "/barrido.png");
        _bgMat.SetShaderParameter("time_at", 5.0f);

        var states = new List<Image>();
        await Wait(3);
        states.Add(Grab());

        // The state captures need more than four rows. They record the hovered or focused row, the
        // mid-move state after 0.06 s, and the locked state, and then restore the lock and the
        // active row.
        if (_order.Count > 4)
        {
            _order[3].GrabFocus();
            await ToSignal(tree.CreateTimer(0.3),
                           SceneTreeTimer.SignalName.Timeout);
            states.Add(Grab());

            _order[3].ReleaseFocus();
            back0 = _active?.Id ?? _order[0].Id;
            Activate(_order[^2].Id);
            await ToSignal(tree.CreateTimer(0.06),
                           SceneTreeTimer.SignalName.Timeout);
            states.Add(Grab());

            await ToSignal(tree.CreateTimer(0.3),
                           SceneTreeTimer.SignalName.Timeout);
            SetLocked(true);
            await ToSignal(tree.CreateTimer(0.3),
                           SceneTreeTimer.SignalName.Timeout);
            states.Add(Grab());

            SetLocked(false);
            Activate(back0);
            await ToSignal(tree.CreateTimer(0.3),
                           SceneTreeTimer.SignalName.Timeout);
        }

        Mosaic(states, states.Count, 0.5f).SavePng(dir + "/estados.png");

        var teams = new List<Image>();

        // Each province is applied and laid out in turn, and afterwards the home team's colors and
        // province are restored.
        foreach (var p in LeagueData.Provinces)
        {
            Art.Tex(Art.WordmarkPath(p.Abbr));
            Art.Tex(Art.CapMarkPath(p.Abbr));
            ApplyTeam(p.Abbr, p.Primary, p.Secondary, p.Province);
            Relayout();
            await Wait(3);
            teams.Add(Grab());
        }

        Mosaic(teams, 8, 0.5f).SavePng(dir + "/equipos.png");
        ApplyTeam(home, homeTeam.Primary, homeTeam.Secondary, homeProv);
        Relayout();

        _bgMat.SetShaderParameter("time_at", -1f);
        GD.Print("QA sidenav: " + dir);

        async Task Wait(int n)
        {
            for (int k = 0; k < n; k++)
                await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        Image Grab()
        {
            // The viewport image is cropped to the rail's global rect, scaled by image width over
            // visible width, so the crop matches the window scale.
            var img = vp.GetTexture().GetImage();
            float scale = img.GetWidth() / vp.GetVisibleRect().Size.X;
            var rect = GetGlobalRect();
            return img.GetRegion(new Rect2I((int)(rect.Position.X * scale), (int)(rect.Position.Y * scale),
                                            (int)(rect.Size.X * scale), (int)(rect.Size.Y * scale)));
        }
    }

    /// <summary>
    /// Lays the images out in a grid with 6 px padding on a paper fill, sizing every cell from the
    /// first image, so the list needs at least one image. Example: five 240×800 images in 5 columns
    /// at scale 0.5 give 120×400 cells on a 636×412 image.
    /// </summary>
    internal static Image Mosaic(List<Image> imgs, int cols, float scale)
    {
        int w = (int)(imgs[0].GetWidth() * scale), h = (int)(imgs[0].GetHeight() * scale);
        const int pad = 6;
        int rows = (imgs.Count + cols - 1) / cols;
        var dst = Image.CreateEmpty(cols * (w + pad) + pad, rows * (h + pad) + pad,
                                    false, Image.Format.Rgba8);
        dst.Fill(Palette.Paper);

        for (int i = 0; i < imgs.Count; i++)
        {
            // Each image is copied before conversion and resize, so the captured source images are
            // left unchanged.
            var cell = (Image)imgs[i].Duplicate(false);
            cell.Convert(Image.Format.Rgba8);

            if (scale != 1f)
                cell.Resize(w, h, Image.Interpolation.Lanczos);

            dst.BlitRect(cell, new Rect2I(0, 0, w, h),
                         new Vector2I(pad + (i % cols) * (w + pad),
                                      pad + (i / cols) * (h + pad)));
        }

        return dst;
    }
}
