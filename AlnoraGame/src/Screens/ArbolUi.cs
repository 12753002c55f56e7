/*
 * Draws the chrome of a staff-tree screen: a top bar of four role tabs between Q and E key caps,
 * with a back button; a bottom strip of key hints with an optional message; an 84-pixel glyph box
 * whose fill follows the node state; and a small star mark. Constructors measure text widths once,
 * so the _Draw passes only lay out and paint. TreeTabs rebuilds its click rectangles on each draw,
 * and _GuiInput tests clicks against them. The setters queue a redraw, and the glyph box and
 * footer skip it when nothing changed.
 */
using System;
using Godot;
using QualeNix.Staff;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Barra Q E: tabs de rol y botón Esc. Hairline bajo la barra.</summary>
public partial class TreeTabs : Control
{
    /// <summary>
    /// Raised with a tab index from 0 to 3, in the order of _names, and only for a tab that is not
    /// vacant.
    /// </summary>
    public event Action<int> TabClicked;
    public event Action BackClicked;

    /// <summary>
    /// Width of each tab name at TabSize, measured once in the constructor.
    /// </summary>
    private readonly float[] _w = new float[4];
    private Rect2 _back;
    private float _qW, _eW, _tagW, _backW;
    private int _tab;
    /// <summary>
    /// Click rectangles for the tabs, rewritten by every _Draw; until the first draw they are empty
    /// and catch no clicks.
    /// </summary>
    private readonly Rect2[] _hit = new Rect2[4];
    /// <summary>
    /// True where that staff slot is null; a vacant tab is drawn dimmer and ignores clicks.
    /// </summary>
    private readonly bool[] _vacant = new bool[4];

    private const int TabSize = 17, TagSize = 10, BackSize = 14;
    private const string Tag = "LA CEIBA", Back = "‹ Esc";

    private static readonly Font TabFont = Fonts.Spaced(Fonts.DisplayBold, 1);
    private static readonly Font TagFont = Fonts.Spaced(Fonts.Mono, 1);
    private static readonly Font BackFont = Fonts.DisplayBold;

    public TreeTabs()
    {
        MouseFilter = MouseFilterEnum.Stop;
        for (int i = 0; i < 4; i++)
            _w[i] = TabFont.GetStringSize(_names[i], HorizontalAlignment.Left, -1, TabSize).X;
        _qW = TreeDraw.KeyWidth("Q"); _eW = TreeDraw.KeyWidth("E");
        _tagW = TagFont.GetStringSize(Tag, HorizontalAlignment.Left, -1, TagSize).X;
        _backW = BackFont.GetStringSize(Back, HorizontalAlignment.Left, -1, BackSize).X;
    }

    public void SetTab(int t) { _tab = t; QueueRedraw(); }
    public void SetVacant(StaffMember?[] staff)
    {
        // staff needs at least four entries, indexed like _names; a shorter array throws, and
        // entries past the fourth are ignored.
        for (int i = 0; i < 4; i++) _vacant[i] = staff[i] is null;
        QueueRedraw();
    }

    private static readonly string[] _names = { "DIRECTOR", "COACH DE PITCHEO", "COACH DE BATEO", "SCOUT" };

    public override void _GuiInput(InputEvent e)
    {
        // Only left-button presses are handled and accepted; releases, other buttons and motion
        // pass through.
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b) return;
        AcceptEvent();
        // The back button is checked first, so it takes the click where it overlaps a tab.
        if (_back.HasPoint(b.Position)) { BackClicked?.Invoke(); return; }
        for (int i = 0; i < 4; i++)
            if (_hit[i].HasPoint(b.Position) && !_vacant[i]) { TabClicked?.Invoke(i); return; }
    }

    public override void _Draw()
    {
        float h = Size.Y, cy = h / 2;
        var muted = new Color(Palette.Ink, .6f);
        DrawRect(new Rect2(0, h - 1, Size.X, 1), new Color(Palette.Ink, .22f));
        float x = 8;
        TreeDraw.Key(this, x, cy, "Q", _qW, muted); x += _qW + 8;
        for (int i = 0; i < 4; i++)
        {
            // Each segment is the name width plus 14 px of padding on either side, and its hit
            // area spans the bar's full height. For example, a 100 px name at x=40 hits from 40 to
            // 168, and the next tab starts at 172.
            float segW = _w[i] + 28; _hit[i] = new Rect2(x, 0, segW, h);
            bool sel = i == _tab;
            // The selected tab is full ink, other tabs are at 50%, and vacant tabs are at 22%.
            Color tc = sel ? Palette.Ink : new Color(Palette.Ink, _vacant[i] ? .22f : .5f);
            DrawString(TabFont, new Vector2(x + 14, TreeDraw.Mid(TabFont, TabSize, cy)),
                _names[i], fontSize: TabSize, modulate: tc);
            if (sel) DrawRect(new Rect2(x, h - 3, segW, 3), Palette.Red);
            x += segW + 4;
        }
        x += 4; TreeDraw.Key(this, x, cy, "E", _eW, muted);
        // The back button is right-aligned with 8 px of padding on each side and is 26 px tall,
        // centred on cy; the tag text ends 12 px left of it.
        float backW = _backW + 16, backX = Size.X - backW;
        _back = new Rect2(backX, cy - 13, backW, 26);
        DrawRect(_back.Grow(-.5f), new Color(Palette.Ink, .22f), false, 1);
        DrawString(BackFont, new Vector2(backX + 8, TreeDraw.Mid(BackFont, BackSize, cy)),
            Back, fontSize: BackSize, modulate: Palette.Ink);
        DrawString(TagFont, new Vector2(backX - 12 - _tagW, TreeDraw.Mid(TagFont, TagSize, cy)),
            Tag, fontSize: TagSize, modulate: muted);
    }
}

/// <summary>Barra de hints al pie: teclas + labels caps, mensaje a la derecha.</summary>
public partial class TreeFoot : Control
{
    private const int Fs = 14;
    private static readonly Font F = Fonts.Spaced(Fonts.DisplayBold, 1);
    /// <summary>
    /// Key and label pairs in display order; _kw and _lw hold their measured widths at the same
    /// indices.
    /// </summary>
    private readonly (string[] Keys, string Label)[] _items;
    private readonly float[][] _kw;
    private readonly float[] _lw;
    private float _msgW;
    private string _msg = "";
    private Color _msgCol = Palette.Red;

    public TreeFoot(bool receso)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var l = new System.Collections.Generic.List<(string[], string)>
            { (new[] { "↑", "↓" }, "PELDAÑO"), (new[] { "←", "→" }, "LADO") };
        // With receso there are six hints, with ENTER placed right after the arrow keys; without
        // it there are five.
        if (receso) l.Add((new[] { "ENTER" }, "COMPRAR"));
        l.Add((new[] { "Q", "E" }, "TÉCNICO"));
        l.Add((new[] { "F" }, "FICHA"));
        l.Add((new[] { "ESC" }, "VOLVER"));
        _items = l.ToArray();
        _kw = new float[_items.Length][];
        _lw = new float[_items.Length];
        for (int i = 0; i < _items.Length; i++)
        {
            _kw[i] = new float[_items[i].Keys.Length];
            for (int k = 0; k < _kw[i].Length; k++) _kw[i][k] = TreeDraw.KeyWidth(_items[i].Keys[k]);
            _lw[i] = F.GetStringSize(_items[i].Label, HorizontalAlignment.Left, -1, Fs).X;
        }
    }

    public void SetMsg(string text, Color col)
    {
        // The text is upper-cased before the comparison, so a change of case alone with the same
        // colour causes no redraw. An empty string hides the message.
        text = text.ToUpperInvariant();
        if (text == _msg && col == _msgCol) return;
        _msg = text; _msgCol = col;
        _msgW = text.Length == 0 ? 0 : F.GetStringSize(text, HorizontalAlignment.Left, -1, Fs).X;
        QueueRedraw();
    }
    public string Msg => _msg;

    public override void _Draw()
    {
        float cy = Size.Y / 2;
        DrawRect(new Rect2(0, 0, Size.X, 1), new Color(Palette.Ink, .22f));
        float x = 0;
        for (int i = 0; i < _items.Length; i++)
        {
            for (int k = 0; k < _kw[i].Length; k++)
            {
                TreeDraw.Key(this, x, cy, _items[i].Keys[k], _kw[i][k], Palette.Ink);
                x += _kw[i][k] + 6;
            }
            DrawString(F, new Vector2(x, TreeDraw.Mid(F, Fs, cy)), _items[i].Label,
                fontSize: Fs, modulate: Palette.Ink);
            x += _lw[i] + 22;
        }
        // The message is right-aligned but never starts before the end of the last hint. For
        // example, if the hints end at x=500 in a bar 400 px wide, the message starts at 500.
        if (_msg.Length > 0)
            DrawString(F, new Vector2(Mathf.Max(x, Size.X - _msgW), TreeDraw.Mid(F, Fs, cy)),
                _msg, fontSize: Fs, modulate: _msgCol);
    }
}

/// <summary>Glyph 48px sobre cuadro 84x84. Owned = relleno rojo.</summary>
public partial class TreeGlyphBox : Control
{
    private Alnora.Game.Ui.StaffGlyphs.G _g;
    private TreeNodeState _st;
    public TreeGlyphBox() { CustomMinimumSize = new Vector2(84, 84); MouseFilter = MouseFilterEnum.Ignore; }
    /// <summary>
    /// Redraws only when the glyph or the state changes.
    /// </summary>
    public void Set(Alnora.Game.Ui.StaffGlyphs.G g, TreeNodeState st) { if (g == _g && st == _st) return; _g = g; _st = st; QueueRedraw(); }
    public override void _Draw()
    {
        // Inset by 0.75 px so that the 1.5 px outline stays inside the 84 px box.
        var r = new Rect2(.75f, .75f, 82.5f, 82.5f);
        // Blocked, Locked and Closed draw only a faded outline and glyph; Owned fills red; every
        // other state fills with ink and draws the glyph in paper.
        bool own = _st == TreeNodeState.Owned, off = _st is TreeNodeState.Blocked or TreeNodeState.Locked or TreeNodeState.Closed;
        var col = off ? new Color(Palette.Ink, .4f) : Palette.Ink;
        if (own) TreeDraw.RoundFill(this, r, 6, Palette.Red);
        else if (!off) TreeDraw.RoundFill(this, r, 6, Palette.Ink);
        TreeDraw.RoundLine(this, r, 6, own ? Palette.Red : col, 1.5f);
        // The 48 px glyph at offset 18 is centred, since 18+48+18=84. It is faded in the off
        // states and drawn in paper otherwise.
        Alnora.Game.Ui.StaffGlyphs.Draw(this, _g, 48, new Vector2(18, 18), off ? col : Palette.Paper, 3f);
    }
}

/// <summary>★ 11x12.</summary>
public partial class TreeStarMark : Control
{
    public TreeStarMark()
    {
        CustomMinimumSize = new Vector2(11, 12);
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }
    public override void _Draw()
        => TreeDraw.Star(this, Size / 2, 5, new Color(Palette.Ink, .6f));
}
