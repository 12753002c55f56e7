/*
 * Shows a sortable grid of rows on top of a Godot Tree. Callers declare columns with SetColumns,
 * build Row objects cell by cell, and pass them to SetRows or SetRowsLater. Each cell keeps
 * display text alongside a separate sort key, so a title click re-sorts by keys and either moves
 * the existing tree items (Reorder) or rebuilds them (Render). Two dictionaries map rows to items
 * and back, and each item stores its row Id as column-0 metadata, which the selection, activation
 * and link code reads. In sliced mode, rows are added over several frames in _Process under a time
 * budget.
 */
using System.Linq;

#nullable disable
namespace Alnora.Game.Ui
{
  public partial class DataTable : global::Godot.Tree
  {
    /// <summary>
    /// Width is the minimum pixel width before SetColumns adds 8. Numeric right-aligns the column
    /// and uses the mono font. DescFirst makes the first click on that title sort descending.
    /// </summary>
    public sealed record Column(string Title, int Width = 60, bool Numeric = true, bool Expand = false, bool DescFirst = true);
    /// <summary>
    /// Text, Keys, CellColors and CellBackgrounds are parallel lists that Add extends together, so
    /// index i in each list refers to the same cell.
    /// </summary>
    public sealed class Row
    {
      /// <summary>
      /// Stored as column-0 item metadata and reported by RowActivated, RowSelected, SelectedId and
      /// link targets, so it need not match the row's position.
      /// </summary>
      public int Id { get; }
      /// <summary>
      /// Row-wide text colour, used for any cell whose own CellColors entry is null.
      /// </summary>
      public global::System.Nullable<global::Godot.Color> Color { get; set; }
      /// <summary>
      /// When set, AddRow uses it instead of the alternating stripe, and Reorder leaves the cell's
      /// background untouched.
      /// </summary>
      public global::System.Nullable<global::Godot.Color> Background { get; set; }
      public bool Bold { get; set; }
      public global::System.Collections.Generic.List<string> Text { get; } =
        new global::System.Collections.Generic.List<string>();
      public global::System.Collections.Generic.List<global::System.IComparable> Keys { get; } =
        new global::System.Collections.Generic.List<global::System.IComparable>();
      public global::System.Collections.Generic.List<global::System.Nullable<global::Godot.Color>> CellColors { get; } =
        new global::System.Collections.Generic.List<global::System.Nullable<global::Godot.Color>>();
      public global::System.Collections.Generic.List<global::System.Nullable<global::Godot.Color>> CellBackgrounds { get; } =
        new global::System.Collections.Generic.List<global::System.Nullable<global::Godot.Color>>();
      public Row(int id) { this.Id = id; }
      /// <summary>
      /// Without a key the text itself is the sort key, so text cells sort as strings: Add("10")
      /// orders before Add("9"), whereas Add(10) orders numerically.
      /// </summary>
      public Row Add(string text, global::System.IComparable key = null, global::System.Nullable<global::Godot.Color> color = null)
      {
        this.Text.Add(text);
        this.Keys.Add(key ?? text);
        this.CellColors.Add(color);
        this.CellBackgrounds.Add(null);
        return this;
      }
      /// <summary>
      /// Affects only the most recently added cell, so call it right after the Add it belongs to;
      /// with on false or no cells yet it changes nothing.
      /// </summary>
      public Row Mark(bool on, global::Godot.Color bg)
      {
        if((on) && (this.CellBackgrounds.Count > 0))
        {
          this.CellBackgrounds[this.CellBackgrounds.Count - 1] = bg;
        }
        return this;
      }
      /// <summary>
      /// Converts the value with RatingMath.Display, then shows, sorts by and colours that
      /// displayed number through its band.
      /// </summary>
      public Row Rating(int v)
      {
        int shown = global::QualeNix.Util.RatingMath.Display(v);
        return this.Add(shown.ToString(), shown, global::Alnora.Game.Ui.DataTable.BandColor(shown));
      }
      public Row Add(int v)
      {
        return this.Add(v.ToString(), v, null);
      }
      /// <summary>
      /// Sorts by the unformatted double, so two values that both print as 3.1 under "0.0" still
      /// order by full precision.
      /// </summary>
      public Row Add(double v, string fmt)
      {
        return this.Add(v.ToString(fmt), v, null);
      }
    }
    /// <summary>
    /// BandColor indexes this array with RatingMath.Band, so that result has to stay within these
    /// five entries.
    /// </summary>
    public static readonly global::Godot.Color[] Bands = new global::Godot.Color[]
    {
      global::Godot.Color.FromHtml("#B3262E"),
      global::Godot.Color.FromHtml("#C9611F"),
      global::Godot.Color.FromHtml("#A88512"),
      global::Godot.Color.FromHtml("#6F9A26"),
      global::Godot.Color.FromHtml("#1F7A45")
    };
    /// <summary>
    /// AddRow fills _itemOf and _rowOf together and Render clears them together. Reorder looks
    /// items up by Row, and hover restoring looks rows up by item.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<Alnora.Game.Ui.DataTable.Row, global::Godot.TreeItem> _itemOf =
      new global::System.Collections.Generic.Dictionary<Alnora.Game.Ui.DataTable.Row, global::Godot.TreeItem>();
    private readonly global::System.Collections.Generic.Dictionary<global::Godot.TreeItem, Alnora.Game.Ui.DataTable.Row> _rowOf =
      new global::System.Collections.Generic.Dictionary<global::Godot.TreeItem, Alnora.Game.Ui.DataTable.Row>();
    public bool Sortable { get; set; } = true;
    private System.Collections.Generic.List<Column> _cols = new System.Collections.Generic.List<Column>();
    private System.Collections.Generic.List<Row> _rows = new System.Collections.Generic.List<Row>();
    /// <summary>
    /// -1 means unsorted, in which case Sorted returns the rows in the order they were given.
    /// </summary>
    private int _sortCol = -1;
    private bool _asc;
    /// <summary>
    /// SetLink replaces an existing entry for the same column, so each column has at most one
    /// target.
    /// </summary>
    private readonly System.Collections.Generic.List<(int Col, System.Func<int, CardRef?> Target)> _links =
      new System.Collections.Generic.List<(int Col, System.Func<int, CardRef?> Target)>(2);
    /// <summary>
    /// Remembers the cell currently painted in the hover colour so its own colour can be restored
    /// when the mouse leaves it.
    /// </summary>
    private global::Godot.TreeItem _hoverItem;
    private int _hoverCol = -1;
    /// <summary>
    /// Records the cursor shape last applied so MouseDefaultCursorShape is only written when
    /// hovering starts or stops.
    /// </summary>
    private bool _hoverCursor;
    public static global::Godot.Color BandColor(int display) =>
      Bands[global::QualeNix.Util.RatingMath.Band(display)];
    /// <summary>
    /// Maps fixed ranges of a raw value. For example, 45 falls in 39–59 and gets Palette.Ink, 65
    /// gets the fourth colour, and anything above 69 gets the last.
    /// </summary>
    public static global::Godot.Color RatingColor(int v) =>
      v <= 30 ? global::Godot.Color.FromHtml("#A83240") :
      v <= 38 ? global::Godot.Color.FromHtml("#C0603A") :
      v <= 59 ? Palette.Ink :
      v <= 69 ? global::Godot.Color.FromHtml("#3F8F4F") :
                 global::Godot.Color.FromHtml("#1F7A3A");
    /// <summary>
    /// Both events carry the row Id read from the selected item's metadata, not a row index.
    /// </summary>
    public event System.Action<int> RowActivated;
    public event System.Action<int> RowSelected;
    public DataTable()
    {
      this.HideRoot = true;
      this.ColumnTitlesVisible = true;
      this.SelectMode = global::Godot.Tree.SelectModeEnum.Row;
      this.SizeFlagsHorizontal = global::Godot.Control.SizeFlags.ExpandFill;
      this.SizeFlagsVertical = global::Godot.Control.SizeFlags.ExpandFill;
      this.ScrollHorizontalEnabled = true;
      // The title click passes the column index to SortBy and ignores the mouse-button argument.
      this.ColumnTitleClicked += (col, _) => this.SortBy((int)(col));
      this.ItemActivated += () =>
      {
        global::Godot.TreeItem sel = this.GetSelected();
        if(sel != null) this.RowActivated?.Invoke(sel.GetMetadata(0).AsInt32());
      };
      this.ItemSelected += () =>
      {
        global::Godot.TreeItem sel = this.GetSelected();
        if(sel != null) this.RowSelected?.Invoke(sel.GetMetadata(0).AsInt32());
      };
    }
    public int? SelectedId
    {
      get
      {
        global::Godot.TreeItem sel = this.GetSelected();
        return sel == null ? (global::System.Nullable<int>)(null) :
               sel.GetMetadata(0).AsInt32();
      }
    }
    /// <summary>
    /// The target maps a row Id to the card to open, or to null when that row's cell should not act
    /// as a link.
    /// </summary>
    public void SetLink(int column, System.Func<int, CardRef?> target)
    {
      for(int i = 0; i < this._links.Count; i++)
        if(this._links[i].Col == column) { this._links[i] = (column, target); return; }
      this._links.Add((column, target));
    }
    private System.Func<int, CardRef?> LinkOf(int column)
    {
      for(int i = 0; i < this._links.Count; i++)
        if(this._links[i].Col == column) return this._links[i].Target;
      return null;
    }
    /// <summary>
    /// Returns at once while no link column exists. Mouse motion updates the hover state. A left
    /// press on a link cell asks the target for that row's card and opens it.
    /// </summary>
    public override void _GuiInput(global::Godot.InputEvent e)
    {
      if(this._links.Count == 0) return;
      if(e is global::Godot.InputEventMouseMotion motion)
      {
        this.HoverLink(motion.Position);
        return;
      }
      if(e is global::Godot.InputEventMouseButton { Pressed: true, ButtonIndex: global::Godot.MouseButton.Left } press
         && this.LinkAt(press.Position, out int col) is { } item)
      {
        var target = this.LinkOf(col);
        // LinkAt returns an item only when LinkOf(col) is non-null, so target is set here.
        var report = target(item.GetMetadata(0).AsInt32());
        if(report != null)
        {
          CardRef r = report.Value;
          // The open call is queued with CallDeferred to run at idle time, after this input
          // handler has returned.
          global::Godot.Callable.From(() => CardOpen.Open(r)).CallDeferred();
        }
      }
    }
    public override void _Notification(int what)
    {
      // Passing null clears any hover highlight and restores the arrow cursor when the mouse
      // leaves the control.
      if(what == NotificationMouseExit) this.HoverLink(null);
    }
    /// <summary>
    /// Returns the item under pos only if that column has a link target; otherwise it resets col to
    /// -1 and returns null.
    /// </summary>
    private global::Godot.TreeItem LinkAt(global::Godot.Vector2 pos, out int col)
    {
      col = this.GetColumnAtPosition(pos);
      if(this.LinkOf(col) == null) { col = -1; return null; }
      return this.GetItemAtPosition(pos);
    }
    /// <summary>
    /// A cell counts as hovered only if its column has a target and that target yields a card for
    /// the row Id. The previous cell first gets back its own colour, or the row colour, or has its
    /// custom colour cleared; then the new cell is painted Palette.Red.
    /// </summary>
    private void HoverLink(global::Godot.Vector2? pos)
    {
      int col = -1;
      global::Godot.TreeItem item = pos is { } p ? this.LinkAt(p, out col) : null;
      if(item != null && this.LinkOf(col)(item.GetMetadata(0).AsInt32()) == null) item = null;
      if(item == null) col = -1;
      // Staying over the same cell rewrites neither colours nor cursor on each motion event.
      if(item == this._hoverItem && col == this._hoverCol) return;
      // IsInstanceValid keeps the code from touching a hovered item that has since been freed.
      if(this._hoverItem != null && this._hoverCol >= 0
         && global::Godot.GodotObject.IsInstanceValid(this._hoverItem)
         && this._rowOf.TryGetValue(this._hoverItem, out var was))
      {
        var c = this._hoverCol < was.CellColors.Count ? was.CellColors[this._hoverCol] : null;
        global::Godot.Color? keep = c ?? was.Color;
        if(keep != null) this._hoverItem.SetCustomColor(this._hoverCol, keep.Value);
        else this._hoverItem.ClearCustomColor(this._hoverCol);
      }
      this._hoverItem = item;
      this._hoverCol = col;
      if(item != null) item.SetCustomColor(col, Palette.Red);
      bool hand = item != null;
      if(hand != this._hoverCursor)
      {
        this._hoverCursor = hand;
        this.MouseDefaultCursorShape = hand ?
          global::Godot.Control.CursorShape.PointingHand : global::Godot.Control.CursorShape.Arrow;
      }
    }
    /// <summary>
    /// Replaces all columns. The tooltip is the HelpTexts.Abbr entry for the title, or empty.
    /// Minimum width is Width plus 8, so the default 60 gives 68.
    /// </summary>
    public void SetColumns(params Column[] cols)
    {
      this._cols = cols.ToList();
      this.Columns = cols.Length;
      for(int i = 0; i < cols.Length; i++)
      {
        this.SetColumnTitle(i, cols[i].Title);
        this.SetColumnTitleTooltipText(i,
          HelpTexts.Abbr.TryGetValue(cols[i].Title, out string full) ? full : "");
        this.SetColumnExpand(i, cols[i].Expand);
        this.SetColumnCustomMinimumWidth(i, cols[i].Width + 8);
        this.SetColumnClipContent(i, true);
        this.SetColumnTitleAlignment(i, cols[i].Numeric ?
          global::Godot.HorizontalAlignment.Right : global::Godot.HorizontalAlignment.Left);
      }
    }
    /// <summary>
    /// With sortCol but no asc, DescFirst sets the direction, and true means descending. With
    /// sortCol null the previous sort is kept. The list reference itself is stored.
    /// </summary>
    public void SetRows(System.Collections.Generic.List<Row> rows, int? sortCol = null, bool? asc = null)
    {
      this._rows = rows;
      if(sortCol != null)
      {
        this._sortCol = sortCol.Value;
        this._asc = asc ?? !this._cols[sortCol.Value].DescFirst;
      }
      this.Render();
    }
    public bool Sliced { get; set; }
    private System.Func<System.Collections.Generic.List<Row>> _later;
    private System.Nullable<int> _laterSort;
    private System.Nullable<bool> _laterAsc;
    /// <summary>
    /// Milliseconds of row creation allowed per frame while filling in slices.
    /// </summary>
    private const double FillBudgetMs = 3;
    private System.Collections.Generic.List<Row> _fill;
    private int _fillAt;
    private global::Godot.TreeItem _fillRoot;
    /// <summary>
    /// Runs the row factory on the next _Process instead of now, and turns Sliced on so the result
    /// is also filled across frames. Processing starts here only inside the tree; otherwise _Ready
    /// starts it.
    /// </summary>
    public void SetRowsLater(System.Func<System.Collections.Generic.List<Row>> rows,
                             int? sortCol = null, bool? asc = null)
    {
      this.Sliced = true;
      this._later = rows;
      this._laterSort = sortCol;
      this._laterAsc = asc;
      this.SetProcess(this.IsInsideTree());
    }
    /// <summary>
    /// Clicking the current column flips the direction; a new column starts in its DescFirst
    /// direction. When no fill is pending and every row already has an item, items are moved
    /// instead of rebuilt.
    /// </summary>
    private void SortBy(int col)
    {
      if(!this.Sortable) return;
      if(col == this._sortCol) this._asc = !this._asc;
      else { this._sortCol = col; this._asc = !this._cols[col].DescFirst; }
      if(this._fill == null && this._itemOf.Count == this._rows.Count && this._rows.Count > 0)
      {
        this.Reorder();
        return;
      }
      this.Render();
    }
    /// <summary>
    /// Each row needs a key at index _sortCol. LINQ ordering is stable, so rows with equal keys
    /// keep their given order.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Row> Sorted()
    {
      if(!this.Sortable || this._sortCol < 0 || this._sortCol >= this._cols.Count)
        return this._rows;
      return this._asc ?
        this._rows.OrderBy(r => r.Keys[this._sortCol]) :
        this._rows.OrderByDescending(r => r.Keys[this._sortCol]);
    }
    private void Titles()
    {
      for(int i = 0; i < this._cols.Count; i++)
      {
        string arrow = this.Sortable && i == this._sortCol ? (this._asc ? " ▲" : " ▼") : "";
        this.SetColumnTitle(i, this._cols[i].Title + arrow);
      }
    }
    /// <summary>
    /// Rebuilds from scratch by clearing the tree, both maps and the hover state, then recreating
    /// the hidden root. In sliced mode it snapshots the sorted rows into _fill for _Process;
    /// otherwise it adds every row now, passing each position for striping.
    /// </summary>
    private void Render()
    {
      this.Clear();
      this._itemOf.Clear();
      this._rowOf.Clear();
      this._hoverItem = null;
      this._hoverCol = -1;
      global::Godot.TreeItem root = this.CreateItem(null);
      this.Titles();
      if(this.Sliced)
      {
        this._fill = this.Sorted().ToList();
        this._fillAt = 0;
        this._fillRoot = root;
        this.SetProcess(this.IsInsideTree());
        return;
      }
      this._fill = null;
      int n = 0;
      foreach(Row r in this.Sorted()) this.AddRow(root, r, n++);
    }
    public override void _Ready()
    {
      // Starts processing if a fill or a deferred factory was queued before the node entered the
      // tree.
      this.SetProcess(this._fill != null || this._later != null);
    }
    public override void _Process(double delta)
    {
      // The factory is taken and cleared first. SetRows then calls Render, which queues a sliced
      // fill that starts on the next frame.
      if(this._later != null)
      {
        var go = this._later;
        this._later = null;
        this.SetRows(go(), this._laterSort, this._laterAsc);
        return;
      }
      if(this._fill == null || this._fillRoot == null) { this.SetProcess(false); return; }
      long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
      global::Godot.TreeItem last = null;
      while(this._fillAt < this._fill.Count)
      {
        last = this.AddRow(this._fillRoot, this._fill[this._fillAt], this._fillAt);
        this._fillAt++;
        // The clock is checked only when _fillAt reaches a multiple of 8 (8, 16, 24 …), so up to 8
        // rows can be added between checks.
        if((this._fillAt & 7) == 0)
        {
          this.GetItemAreaRect(last);
          if(System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds >= FillBudgetMs)
            break;
        }
      }
      if(last != null) this.GetItemAreaRect(last);
      // Once every row is added, the fill state is dropped, which also lets SortBy use Reorder
      // again.
      if(this._fillAt >= this._fill.Count)
      {
        this._fill = null;
        this._fillRoot = null;
        this.SetProcess(false);
      }
    }
    /// <summary>
    /// Fills only as many cells as both the column count and the row's text count allow. Numeric
    /// columns use the mono font; other columns use bold or semi-bold depending on Row.Bold. Odd
    /// positions n (1, 3, 5 …) get Palette.RowAlt unless the cell or row sets a background.
    /// </summary>
    private global::Godot.TreeItem AddRow(global::Godot.TreeItem root, Row r, int n)
    {
      global::Godot.TreeItem item = this.CreateItem(root);
      this._itemOf[r] = item;
      this._rowOf[item] = r;
      item.SetMetadata(0, r.Id);
      for(int i = 0; i < this._cols.Count && i < r.Text.Count; i++)
      {
        item.SetText(i, r.Text[i]);
        bool num = this._cols[i].Numeric;
        item.SetTextAlignment(i, num ?
          global::Godot.HorizontalAlignment.Right : global::Godot.HorizontalAlignment.Left);
        item.SetCustomFont(i, num ? Fonts.Mono : r.Bold ? Fonts.BodyBold : Fonts.BodySemi);
        global::Godot.Color? c = r.CellColors[i] ?? r.Color;
        if(c != null) item.SetCustomColor(i, c.Value);
        c = r.CellBackgrounds[i] ?? r.Background ?? (n % 2 == 1 ? (global::Godot.Color?)Palette.RowAlt : null);
        if(c != null) item.SetCustomBgColor(i, c.Value);
      }
      return item;
    }
    /// <summary>
    /// Moves existing items into sorted order without recreating them: the first item goes to the
    /// top if it is not already there, and each later item goes after its predecessor. Stripes are
    /// then recomputed for the new positions, skipping cells with an explicit cell or row
    /// background.
    /// </summary>
    private void Reorder()
    {
      this.Titles();
      global::Godot.TreeItem prev = null;
      int n = 0;
      foreach(Row r in this.Sorted())
      {
        global::Godot.TreeItem item = this._itemOf[r];
        if(prev == null) { if(item.GetPrev() != null) item.MoveBefore(this.GetRoot().GetFirstChild()); }
        else item.MoveAfter(prev);
        for(int i = 0; i < this._cols.Count && i < r.Text.Count; i++)
        {
          if(r.CellBackgrounds[i] != null || r.Background != null) continue;
          if(n % 2 == 1) item.SetCustomBgColor(i, Palette.RowAlt);
          else item.ClearCustomBgColor(i);
        }
        prev = item;
        n++;
      }
    }
  }
}
