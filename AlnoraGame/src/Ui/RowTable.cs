using Godot;

namespace Alnora.Game.Ui;

/// <summary>A table: one ink header band over striped rows, each cell placed under its column.</summary>
public partial class RowTable : PanelContainer
{
    /// <summary>A column: title, width, alignment, whether it takes the spare width, and the help
    /// entry (<paramref name="tip"/>) attached to its title.</summary>
    public sealed class Col(string title, int width, HorizontalAlignment align = HorizontalAlignment.Left,
        bool expand = false, string tip = null)
    {
        public string Title { get; } = title;
        public int Width { get; } = width;
        public HorizontalAlignment Align { get; } = align;
        public bool Expand { get; } = expand;
        public string Help { get; } = tip;
    }

    readonly Col[] _cols;
    readonly VBoxContainer _rows = new();
    int _count;

    int _gap = 8;
    HBoxContainer _headRow;

    /// <summary>Space between cells.</summary>
    public int Gap { get => _gap; init { _gap = value; _headRow.AddThemeConstantOverride("separation", value); } }

    public RowTable(params Col[] cols)
    {
        _cols = cols;
        AddThemeStyleboxOverride("panel", ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 6, 0, 0, 3));
        ClipContents = true;
        var v = UiKit.VBox(0);
        AddChild(v);
        var head = new PanelContainer();
        head.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, 12, 5, 0));
        var h = _headRow = UiKit.HBox(Gap);
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i];
            // Same spacer rule as in AddRow, so header titles stay over their cells.
            if (NeedsPad(i)) h.AddChild(new Control { CustomMinimumSize = new(10f, 0) });
            var lbl = UiKit.Label(c.Title.ToUpperInvariant(), 14, Palette.OnInk, Fonts.DisplayBold, c.Align);
            Size(lbl, c);
            if (c.Help != null)
            {
                // Turns off the clipping that Size set, so the help attachment is not cut off by
                // the label's bounds.
                lbl.ClipContents = false;
                Help.Attach(lbl, c.Help);
            }
            h.AddChild(lbl);
        }
        head.AddChild(h);
        v.AddChild(head);
        _rows.AddThemeConstantOverride("separation", 0);
        v.AddChild(_rows);
    }

    /// <summary>Breathing room after a right-aligned column when the next column is not right-aligned,
    /// so the two don't run into each other.</summary>
    bool NeedsPad(int i) =>
        i > 0 && _cols[i - 1].Align == HorizontalAlignment.Right && _cols[i].Align != HorizontalAlignment.Right;

    static void Size(Control c, Col col)
    {
        // Only the width comes from the column; any minimum height already set is kept.
        c.CustomMinimumSize = new(col.Width, c.CustomMinimumSize.Y);
        if (col.Expand) c.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        c.ClipContents = true;
    }

    /// <summary>Adds a row; cells are placed under the columns in order. Returns the row container.</summary>
    public PanelContainer AddRow(int height, System.Collections.Generic.IEnumerable<Control> cells,
        bool highlight = false, System.Action onClick = null, Color? bg = null, Color? leftBar = null)
    {
        var row = new PanelContainer { CustomMinimumSize = new(0f, height) };
        // An explicit bg overrides highlight, and highlight overrides striping. Stripes follow the
        // count of rows added, so odd rows get RowAlt.
        var style = ThemeFactory.Box(bg ?? (highlight ? Palette.Highlight
            : (_count % 2 == 1 ? Palette.RowAlt : Palette.Card)), null, 0, 0, 12, 0, 0);
        if (leftBar != null)
        {
            style.BorderColor = leftBar.Value;
            style.BorderWidthLeft = 4;
        }
        row.AddThemeStyleboxOverride("panel", style);
        var h = UiKit.HBox(Gap);
        int i = 0;
        foreach (var cell in cells)
        {
            // Cells beyond the headers share the last column's width, so an extra cell (a home
            // link under the badge, …) can never push the whole table wider than its container.
            int col = System.Math.Min(i++, _cols.Length - 1);
            var c = _cols[col];
            if (NeedsPad(col)) h.AddChild(new Control { CustomMinimumSize = new(10f, 0) });
            Size(cell, c);
            cell.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            if (cell is Label l) l.HorizontalAlignment = c.Align;
            h.AddChild(cell);
        }
        row.AddChild(h);
        if (onClick != null)
        {
            row.MouseFilter = MouseFilterEnum.Stop;
            row.MouseDefaultCursorShape = CursorShape.PointingHand;
            // Only a left-button press fires the click; the release and other buttons are ignored.
            row.GuiInput += (e) => { if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left) onClick(); };
        }
        _rows.AddChild(row);
        _count++;
        return row;
    }

    public static Label Text(string s, int size = 15, Color? color = null, Font font = null)
    {
        var l = UiKit.Label(s, size, color ?? Palette.Ink, font ?? Fonts.BodyBold, HorizontalAlignment.Left);
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        return l;
    }

    public static Label Mono(string s, int size = 14, Color? color = null, bool bold = false)
        => UiKit.Label(s, size, color ?? Palette.Ink, bold ? Fonts.MonoSemi : Fonts.Mono, HorizontalAlignment.Left);

    public static Label Big(string s, int size = 22, Color? color = null)
        => UiKit.Label(s, size, color ?? Palette.Ink, Fonts.Display, HorizontalAlignment.Left);

    /// <summary>Portrait beside the name and an optional sub line. With <paramref name="link"/> the
    /// portrait and the name open the player's card.</summary>
    public static Control Player(QualeNix.Models.Team team, int playerId, string name, string sub, int height, bool link = false)
    {
        var row = UiKit.HBox(10);
        var port = new PanelContainer();
        port.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new(0, 0, 0, 0), null, 0, 4, 0, 0, 0));
        // Shrinking the portrait by 4 leaves room for the 4 px inset of its frame, so the portrait
        // fits inside the row height.
        port.AddChild(new Portrait(team, playerId, true, height - 4));
        port.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(link ? CardLink.Wrap(port, CardRef.Player(playerId)) : port);
        var col = UiKit.VBox(-2);
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        col.AddChild(link ? CardLink.Name(name, 15, CardRef.Player(playerId), Fonts.BodyBold) : (Control)Text(name));
        if (sub != null)
        {
            var sl = Mono(sub, 12, Palette.InkSoft);
            sl.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            // A small minimum width lets the sub line shrink and trim with an ellipsis instead of
            // widening the column.
            sl.CustomMinimumSize = new(10f, 0);
            col.AddChild(sl);
        }
        row.AddChild(UiKit.Expand(col));
        return row;
    }
}

/// <summary>Builds a screen over several frames: the children of its large containers are detached
/// up front and re-added piece by piece within a time slice, then the screen's own staged steps are
/// resumed.</summary>
public sealed class ScreenStage
{
    const int MaxPiece = 24;

    /// <summary>The screen's node, for teardown and for reading its size once it is shown.</summary>
    public readonly Godot.Control Screen;

    // Node form: a flat list of sub-trees cut from the finished screen and re-attached one per
    // step. Generator form: the screen's yield points, resumed one per step — steps that cannot
    // be pre-built (a grid of per-child scenes, a gallery of live figures). Either way the open
    // path's work is the armature plus whatever is left, split one screenful at a time.
    private int _at;

    private System.Collections.Generic.IEnumerator<bool> _steps;
    private int _stepNo;

    /// Milliseconds past which a single step is reported as a hitch while the perf probe is active;
    /// --perf-step-ms overrides the default of 5.
    public static readonly double StepReportMs;

    static ScreenStage()
    {
        var args = Godot.OS.GetCmdlineUserArgs();
        int at = System.Array.IndexOf(args, "--perf-step-ms");
        // A flag with no value or one that does not parse as a number falls back to 5 ms; the
        // number is read in the invariant culture, so "7.5" parses the same everywhere.
        StepReportMs = at >= 0 && at + 1 < args.Length
            && double.TryParse(args[at + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var ms) ? ms : 5;
    }

    public const double OpenBudgetMs = 4.0;
    public const double OpenFrameMs = 12.0;
    public const double PopupStepMs = 5.0;

    public ScreenStage(Godot.Control screen)
    {
        Screen = screen;
        var size = new System.Collections.Generic.Dictionary<Godot.Node, int>();
        Measure(screen, size);
        Peel(screen, size, _pieces, root: true);
        _steps = (screen as IStagedBuild)?.StagedSteps();
    }

    public int Pending => _pieces.Count - _at;

    public int Pieces => _pieces.Count;
    public bool Done => _at >= _pieces.Count && _steps == null;

    /// <summary>Finishes pending node pieces, then resumes the screen's yielding builder one yield
    /// at a time, until done (true) or out of slice (false).</summary>
    public bool Step(long untilTicks)
    {
        while (_at < _pieces.Count)
        {
            // The clock is checked before each piece, so a slice already spent places nothing; the
            // screen's steps wait until every piece is placed.
            if (System.Diagnostics.Stopwatch.GetTimestamp() >= untilTicks) return Done;
            var (parent, node) = _pieces[_at++];
            // A parent or piece freed while waiting is skipped, and the index still moves past it.
            if (GodotObject.IsInstanceValid(parent) && GodotObject.IsInstanceValid(node))
            {
                parent.AddChild(node);
                // Asking for the combined minimum size here spreads the layout cost across steps
                // instead of paying it all at once on the next layout pass.
                Shape(node);
            }
        }
        while (_steps != null && System.Diagnostics.Stopwatch.GetTimestamp() < untilTicks)
        {
            var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // An exhausted generator is dropped at once, so Done turns true in the same call.
            if (!_steps.MoveNext()) _steps = null;
            _stepNo++;
            if (Perf.PerfProbe.Active)
            {
                // Hitch timing is measured only while the probe is active, and only steps slower
                // than StepReportMs are printed.
                double ms = System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                if (ms > StepReportMs)
                    Godot.GD.Print($"perf step: {Screen.GetType().Name} step {_stepNo} {ms:0.0} ms");
            }
        }
        return Done;
    }

    /// <summary>Buries the pieces not yet placed and drops the screen's remaining steps.</summary>
    public void Abandon()
    {
        for (int i = _at; i < _pieces.Count; i++)
        {
            var n = _pieces[i].node;
            // Only a node with no parent and outside the tree is buried; a piece re-parented
            // elsewhere meanwhile is left alone.
            if (GodotObject.IsInstanceValid(n) && !n.IsInsideTree() && n.GetParent() == null)
                NodeReaper.Bury(n);
        }
        // Moving _at to the end makes Pending zero and, with _steps cleared, makes Done true, so
        // later Step calls do nothing.
        _at = _pieces.Count;
        _steps?.Dispose();
        _steps = null;
    }

    /// <summary>Same splitting, for a child added after its container already shows something
    /// (a grid card): never a whole multi-thousand-node child at once. A generator, because the
    /// parent must be resumed between pieces — its layout pass is part of the cost being split.
    /// If the caller stops iterating it, pending pieces are buried.</summary>
    public static System.Collections.Generic.IEnumerable<bool> AddInPieces(Godot.Node parent, Godot.Node child)
    {
        var size = new System.Collections.Generic.Dictionary<Godot.Node, int>();
        Measure(child, size);
        var pieces = new System.Collections.Generic.List<(Godot.Node parent, Godot.Node node)>();
        Peel(child, size, pieces, root: true);
        int at = 0;
        try
        {
            // The peeled skeleton goes in first and yields, so the parent lays it out before any
            // piece is added.
            parent.AddChild(child);
            yield return true;
            while (at < pieces.Count)
            {
                var (p, n) = pieces[at++];
                if (GodotObject.IsInstanceValid(p) && GodotObject.IsInstanceValid(n))
                {
                    p.AddChild(n);
                    Shape(n);
                }
                yield return true;
            }
        }
        finally
        {
            // Runs whether iteration finished or was dropped; at is exactly the first piece not
            // yet placed.
            for (int i = at; i < pieces.Count; i++)
            {
                var n = pieces[i].node;
                if (GodotObject.IsInstanceValid(n) && !n.IsInsideTree() && n.GetParent() == null)
                    NodeReaper.Bury(n);
            }
        }
    }

    /// <summary>Yields once, then adds the child through <see cref="AddInPieces"/>. On any exit it
    /// buries the child if it was left detached.</summary>
    public static System.Collections.Generic.IEnumerable<bool> ThenAdd(Godot.Node parent, Godot.Node child)
    {
        try
        {
            yield return true;
            foreach (bool more in AddInPieces(parent, child)) yield return true;
        }
        finally
        {
            // If AddInPieces never ran, the child is still detached and is buried here; once added
            // it has a parent and is left alone.
            BuryLoose(child);
        }
    }

    /// <summary>Buries a node that was built but never reached a parent or the tree.</summary>
    public static void BuryLoose(Godot.Node n)
    {
        if (n != null && GodotObject.IsInstanceValid(n) && n.GetParent() == null && !n.IsInsideTree())
            NodeReaper.Bury(n);
    }

    /// <summary>Fills a popup with already-built content: all at once when <paramref name="whole"/>,
    /// otherwise paced by a <see cref="PopupDriver"/>. <paramref name="stage"/> must own
    /// <paramref name="content"/>; <paramref name="done"/> runs once the popup is filled.</summary>
    public static void InPopup(Godot.Window window, Godot.Control content, ScreenStage stage,
        long openStart, bool whole, System.Action done = null)
    {
        if (whole)
        {
            // Since the slice never ends, this call places every piece and runs all staged steps
            // before returning.
            stage.Step(long.MaxValue);
            done?.Invoke();
            return;
        }
        var driver = new PopupDriver(content, stage, done);
        // Added as an internal child at the back, the driver is not among the window's ordinary
        // children.
        window.AddChild(driver, false, Godot.Node.InternalMode.Back);
        driver.Open(openStart);
    }

    /// <summary>Takes a screen apart from its last piece back, removing and burying one piece per
    /// step.</summary>
    public static System.Collections.Generic.IEnumerable<bool> TakeApart(Godot.Node screen)
    {
        var size = new System.Collections.Generic.Dictionary<Godot.Node, int>();
        Measure(screen, size);
        var pieces = new System.Collections.Generic.List<(Godot.Node parent, Godot.Node node)>();
        Collect(screen, size, pieces);
        // The first yield comes after collecting, so the walk and the first removal never share a
        // frame.
        yield return true;
        for (int i = pieces.Count - 1; i >= 0; i--)
        {
            var (parent, node) = pieces[i];
            // A piece whose node has since moved to another parent, or been freed, is skipped
            // without yielding, so no step is spent on it.
            if (GodotObject.IsInstanceValid(parent) && GodotObject.IsInstanceValid(node) && node.GetParent() == parent)
            {
                parent.RemoveChild(node);
                // Reverse preorder removes the deepest pieces first, so each removed node is
                // already small and no frame has to detach a large subtree.
                NodeReaper.Bury(node);
                yield return true;
            }
        }
    }

    // Every (parent,child) pair up to the budget, preorder — collect only, so no frame moves.
    static void Collect(Godot.Node n, System.Collections.Generic.Dictionary<Godot.Node, int> size,
        System.Collections.Generic.List<(Godot.Node parent, Godot.Node node)> pieces)
    {
        int c = n.GetChildCount(false);
        for (int i = 0; i < c; i++)
        {
            var ch = n.GetChild(i, false);
            pieces.Add((n, ch));
            // Children of up to MaxPiece nodes are taken whole; only larger ones are split
            // further.
            if (size[ch] > MaxPiece) Collect(ch, size, pieces);
        }
    }

    // Container types whose children are detached and re-added as separate pieces.
    static bool Detachable(System.Type t) =>
        t == typeof(Godot.VBoxContainer) || t == typeof(Godot.HBoxContainer)
        || t == typeof(Godot.GridContainer) || t == typeof(Godot.PanelContainer)
        || t == typeof(Godot.MarginContainer) || t == typeof(Godot.CenterContainer)
        || t == typeof(Godot.HFlowContainer) || t == typeof(Godot.VFlowContainer);

    static void Shape(Godot.Node c)
    {
        if (c is Godot.Control ctl)
            ctl.GetCombinedMinimumSize();
    }

    // Records each node's subtree size (the node itself included).
    static int Measure(Godot.Node n, System.Collections.Generic.Dictionary<Godot.Node, int> size)
    {
        int total = 1;
        int c = n.GetChildCount(false);
        for (int i = 0; i < c; i++)
            total += Measure(n.GetChild(i, false), size);
        size[n] = total;
        return total;
    }

    static bool Descendable(Godot.Node n) =>
        n.GetType().Assembly == typeof(Godot.Node).Assembly || n is RowTable;

    static void Peel(Godot.Node n, System.Collections.Generic.Dictionary<Godot.Node, int> size,
        System.Collections.Generic.List<(Godot.Node parent, Godot.Node node)> pieces, bool root = false)
    {
        int c = n.GetChildCount(false);
        if (c == 0) return;
        if (!Detachable(n.GetType()))
        {
            // Past the root, only Godot's own node types and tables are descended into; other
            // custom nodes are left whole.
            if (!root && !Descendable(n)) return;
            for (int i = 0; i < c; i++)
            {
                var ch = n.GetChild(i, false);
                // A large child of a non-detachable node stays attached, but its own detachable
                // descendants are still peeled.
                if (size[ch] > MaxPiece) Peel(ch, size, pieces);
            }
            return;
        }
        // Snapshot first: detaching while walking the live child list skips siblings.
        var kids = new Godot.Node[c];
        for (int i = 0; i < c; i++) kids[i] = n.GetChild(i, false);
        // Detached children keep their order in pieces, so Step re-adds them in their original
        // sibling order.
        foreach (var ch in kids) n.RemoveChild(ch);
        foreach (var ch in kids)
        {
            pieces.Add((n, ch));
            // A child is queued before its own children, so it is attached before they are
            // re-added under it.
            if (size[ch] > MaxPiece) Peel(ch, size, pieces);
        }
    }
    private readonly System.Collections.Generic.List<(Godot.Node parent, Godot.Node node)> _pieces = new();
}
