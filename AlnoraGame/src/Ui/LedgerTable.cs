using System;
using System.Collections.Generic;
using Godot;
using Range = Godot.Range;

namespace Alnora.Game.Ui;

// Sloupec tabulky: název, šířka, zarovnání, natáhnout zbytek.
public sealed record LCol(string Title, int Width, HorizontalAlignment Align = HorizontalAlignment.Left, bool Expand = false);

// Hlavička + řádkový list v jednom PanelContaineru: inkoustové záhlaví v pevných šířkách
// a pod ním buňky stejných šířek. _rows je VBox, do něhož AddRow i AddBand lepí řádky za sebou.
public partial class LedgerTable : PanelContainer
{
    /// <summary>
    /// The same gap is used in the header and in every row so that the cells line up under their
    /// headings.
    /// </summary>
    const int Gap = 8;

    readonly LCol[] _cols;
    readonly VBoxContainer _rows;
    readonly Label[] _heads;
    public readonly ScrollContainer Scroller;

    public LedgerTable(LCol[] cols, bool scroll = true, int headSize = 14)
    {
        _cols = cols;
        AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 0, 0, 3));
        ClipContents = true;
        var v = UiKit.VBox(0);
        AddChild(v);
        // Záhlaví: inkoustový pruh s verzálkovými popisky v šířkách sloupců.
        var head = new PanelContainer();
        head.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, padH: 16, padV: 5));
        var hrow = UiKit.HBox(Gap);
        _heads = new Label[cols.Length];
        for (int i = 0; i < cols.Length; i++)
        {
            var h = UiKit.Label(cols[i].Title.ToUpperInvariant(), headSize, Palette.OnInk, Fonts.DisplayBold, cols[i].Align);
            SizeCell(h, cols[i]);
            _heads[i] = h;
            hrow.AddChild(h);
        }
        head.AddChild(hrow);
        v.AddChild(head);
        _rows = UiKit.VBox(0);
        // Only the scrolling form expands vertically; without scroll, rows stack at their natural
        // height and Scroller stays null.
        if (scroll) { Scroller = UiKit.Scroll(_rows); v.AddChild(Scroller); v.SizeFlagsVertical = Control.SizeFlags.ExpandFill; }
        else v.AddChild(_rows);
        Resized += QueueRedraw;
        // Řádkové emblémy se aktivují líně podle viditelnosti: po přeskládání řádků,
        // při změně viditelnosti tabulky a při posunu listu.
        _rows.SortChildren += RevealFaces;
        VisibilityChanged += RevealFaces;
        // With no Scroller this connection is skipped, so only re-sorting and visibility changes
        // trigger a reveal.
        Scroller?.GetVScrollBar().Connect(Range.SignalName.ValueChanged, Callable.From<double>(_ => RevealFaces()));
    }

    readonly List<LedgerFace> _faces = [];
    // Zaregistruje emblém k línému zobrazení.
    public LedgerFace Track(LedgerFace f) { f.Lazy = true; _faces.Add(f); return f; }
    public void RevealFaces()
    {
        // Faces in a hidden tree have no meaningful global rects, so nothing is activated.
        if (_faces.Count == 0 || !IsVisibleInTree()) return;
        var vp = (Scroller ?? (Control)this).GetGlobalRect();
        // Example: a viewport at y 100 with height 400 becomes y 40 to 940, so rows just above and
        // a screen below load ahead of time.
        vp = new Rect2(vp.Position.X, vp.Position.Y - 60, vp.Size.X, vp.Size.Y * 2 + 60); // rezerva 60 px nahoru a výška výřezu dolů
        for (int i = 0; i < _faces.Count; i++)
        {
            var f = _faces[i];
            // Size.Y > 0 skips faces not yet laid out, since their rect would wrongly test as
            // being at the origin.
            if (f.Waiting && f.IsVisibleInTree() && f.Size.Y > 0 && vp.Intersects(f.GetGlobalRect()))
                f.Activate();
        }
    }

    static void SizeCell(Control c, LCol col)
    {
        // Only the width is forced; any minimum height the cell already had is kept.
        c.CustomMinimumSize = new Vector2(col.Width, c.CustomMinimumSize.Y);
        if (col.Expand) c.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        c.ClipContents = true;
    }

    // Svislá linka v levém okraji (tiskař).
    public override void _Draw() => DrawRect(new Rect2(10, 2, 2, Size.Y - 4), Ledger.Margin);

    // Přepíše popisek už postaveného sloupce.
    public void SetHeader(int col, string text) => _heads[col].Text = text.ToUpperInvariant();

    // Hlavička sloupce jako odkaz na kartu: popisek se přesune do CardLink na své původní místo.
    public void LinkHeader(int col, CardRef target)
    {
        var h = _heads[col];
        // The index is taken before removal so the link can go back into the same slot and column
        // order is kept.
        var parent = h.GetParent(); var i = h.GetIndex();
        parent.RemoveChild(h);
        // The link takes over the label's minimum size and flags so the header column keeps its
        // width.
        var link = new CardLink(h, target) { CustomMinimumSize = h.CustomMinimumSize, SizeFlagsHorizontal = h.SizeFlagsHorizontal };
        parent.AddChild(link); parent.MoveChild(link, i);
    }

    // Řádek s buňkami: šířky, zarovnání a expand se berou z definice sloupců; nadbíhající
    // buňky dostanou poslední sloupec.
    public LedgerRow AddRow(int height, params Control[] cells)
    {
        var r = new LedgerRow(height);
        var hb = UiKit.HBox(Gap);
        hb.MouseFilter = Control.MouseFilterEnum.Ignore;
        for (int i = 0; i < cells.Length; i++)
        {
            // With more cells than columns, every extra cell uses the last column's definition.
            var col = _cols[Math.Min(i, _cols.Length - 1)];
            // Labels align themselves; a left-aligned PanelContainer is wrapped in a plain HBox so
            // it does not stretch to the cell width; everything else goes through Ledger.Align.
            Control c = cells[i] is Label ? cells[i] : (cells[i] is PanelContainer && col.Align == HorizontalAlignment.Left) ? UiKit.HBox(0, cells[i]) : Ledger.Align(cells[i], col.Align);
            if (c is Label tl) tl.HorizontalAlignment = col.Align;
            SizeCell(c, col);
            c.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            hb.AddChild(c);
        }
        r.AddChild(hb);
        _rows.AddChild(r);
        return r;
    }

    // Pruh přes plnou šířku: řádek bez okrajů s vlastní barvou.
    public PanelContainer AddBand(Control content, Color bg)
    {
        var p = new PanelContainer();
        p.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, padH: 16, padV: 4));
        p.AddChild(content);
        _rows.AddChild(p);
        return p;
    }

    /// <summary>
    /// Does nothing on a table built without scrolling.
    /// </summary>
    public void ScrollTop() { if (Scroller != null) Scroller.ScrollVertical = 0; }
}
