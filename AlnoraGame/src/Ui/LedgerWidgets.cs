/*
 * Builds reusable Godot UI widgets in a paper-ledger style: a clickable list row, a grouped
 * vertical index, a segmented button bar and a row of trophy icons. Each widget styles itself
 * through per-control theme overrides, taking boxes from Ledger and ThemeFactory. LedgerIndex and
 * LedgerSeg each track one selected position, restyle the old and new entries when it changes, and
 * raise Picked with the new index. TrophyRow redraws whenever its count or size changes.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Ui;

///<summary>A paper list row, full width. Mine switches the row to its highlighted look.</summary>
public partial class LedgerRow : PanelContainer
{
	private bool _mine;

	public LedgerRow(int height)
	{
		CustomMinimumSize = new Vector2(0, height);
		AddThemeStyleboxOverride("panel", Ledger.RowBox(false));
		// Rows ignore the mouse until OnClick registers a handler, so plain rows let clicks reach
		// the controls beneath them.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public bool Mine
	{
		get => _mine;
		set
		{
			// Equal values return early so the stylebox override is not reapplied on every
			// assignment.
			if (_mine == value) return;
			_mine = value;
			AddThemeStyleboxOverride("panel", Ledger.RowBox(value));
		}
	}

	private Action? _click;

	/// <summary>
	/// Only one handler is kept; a later call replaces the earlier one.
	/// </summary>
	public void OnClick(Action a)
	{
		_click = a;
		MouseFilter = MouseFilterEnum.Stop;
		MouseDefaultCursorShape = CursorShape.PointingHand;
	}

	public override void _GuiInput(InputEvent e)
	{
		if (_click != null && e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
		{
			_click();
			// Accepting the event stops the press from also reaching parent controls once the
			// handler has run.
			AcceptEvent();
		}
	}
}

///<summary>Stacked vertical tab index with group headers.
///Items carry a fixed name and a mutable value.</summary>
public partial class LedgerIndex : PanelContainer
{
	public event Action<int>? Picked;
	/// <summary>
	/// These two boxes are built lazily on first use and then shared by every LedgerIndex instance.
	/// </summary>
	private static StyleBoxFlat? _itemOn, _itemOff;

	private static StyleBoxFlat ItemBox(bool on)
	{
		if (on && _itemOn != null) return _itemOn;
		if (!on && _itemOff != null) return _itemOff;
		var b = ThemeFactory.Box(on ? Palette.Red : new Color(0, 0, 0, 0), Ledger.RuleInk, 0, 0, 12);
		b.BorderWidthBottom = 1;
		return on ? _itemOn = b : _itemOff = b;
	}

	private readonly VBoxContainer _list = UiKit.VBox();
	private readonly List<(PanelContainer Panel, Label Name, Label Value)> _items = new();
	private int _on = -1;

	public LedgerIndex()
	{
		AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6));
		ClipContents = true;
		AddChild(UiKit.Scroll(_list));
	}

	public void AddGroup(string title)
	{
		var g = new PanelContainer();
		g.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, 12, 4));
		g.AddChild(UiKit.Label(title.ToUpperInvariant(), 13, Palette.Card, Fonts.Spaced(Fonts.Display, 2)));
		_list.AddChild(g);
	}

	///<summary>Adds an item; the index (also its Pick id) is returned.</summary>
	public int AddItem(string name, string value)
	{
		// The id is the item count before adding, so ids run 0, 1, 2 in insertion order; group
		// headers take no id because they never enter _items.
		int i = _items.Count;
		var p = new PanelContainer { CustomMinimumSize = new Vector2(0, 34), MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand };
		p.AddThemeStyleboxOverride("panel", ItemBox(false));
		var n = Ledger.Ell(UiKit.Label(name, 14, Palette.Ink, Fonts.BodySemi), 20);
		n.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		var v = UiKit.Label(value, 13, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Right);
		p.AddChild(UiKit.HBox(8, n, v));
		// Each lambda captures its own i, so a click on a panel picks that panel's index.
		p.GuiInput += e => { if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) Pick(i); };
		_list.AddChild(p);
		_items.Add((p, n, v));
		return i;
	}

	public void SetValue(int i, string value) => _items[i].Value.Text = value;

	public int Selected => _on;

	public void Pick(int i)
	{
		// Out-of-range ids are ignored, so Pick(-1) cannot clear the selection. Unlike LedgerSeg,
		// picking the current item again restyles it and raises Picked again.
		if (i < 0 || i >= _items.Count) return;
		if (_on >= 0)
		{
			var old = _items[_on];
			old.Panel.AddThemeStyleboxOverride("panel", ItemBox(false));
			old.Name.AddThemeColorOverride("font_color", Palette.Ink);
			old.Value.AddThemeColorOverride("font_color", Palette.InkSoft);
		}
		_on = i;
		var cur = _items[i];
		cur.Panel.AddThemeStyleboxOverride("panel", ItemBox(true));
		cur.Name.AddThemeColorOverride("font_color", Palette.Card);
		cur.Value.AddThemeColorOverride("font_color", Palette.Card);
		Picked?.Invoke(i);
	}
}

///<summary>Segmented control: the selected segment is filled with ink, the others are
///ink-outlined cards.</summary>
public partial class LedgerSeg : HBoxContainer
{
	public event Action<int>? Picked;
	private readonly List<Button> _b = new();
	private int _on = -1;

	public LedgerSeg(params string[] options)
	{
		AddThemeConstantOverride("separation", 4);
		for (int i = 0; i < options.Length; i++)
		{
			// k gives each button's handler its own copy of the loop index.
			int k = i;
			var b = new Button { Text = options[i], FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 28) };
			b.AddThemeFontOverride("font", Fonts.DisplayBold);
			b.AddThemeFontSizeOverride("font_size", 14);
			b.Pressed += () => Pick(k);
			Style(b, false);
			_b.Add(b);
			AddChild(b);
		}
	}

	private static void Style(Button b, bool on)
	{
		var box = ThemeFactory.BoxCached(on ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 10, 2);
		// One box is used for every state, so hovering or pressing does not change a segment's
		// look.
		foreach (var s in new[] { "normal", "hover", "pressed", "focus" }) b.AddThemeStyleboxOverride(s, box);
		var c = on ? Palette.OnInk : Palette.Ink;
		foreach (var s in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" }) b.AddThemeColorOverride(s, c);
	}

	public int Selected => _on;

	public void SetText(int i, string text) => _b[i].Text = text;

	public void Pick(int i, bool notify = true)
	{
		// Picking the current segment does nothing and raises no event; pass notify false to set a
		// selection without raising Picked.
		if (i == _on) return;
		if (_on >= 0) Style(_b[_on], false);
		_on = i; Style(_b[i], true);
		if (notify) Picked?.Invoke(i);
	}
}

///<summary>Trophies drawn as a row of icons, squeezed together when they don't fit the width.</summary>
public partial class TrophyRow : Control
{
	private readonly Texture2D? _tex;

	public TrophyRow(float height, float width)
	{
		_h = height;
		_tex = Art.Trophy;
		MouseFilter = MouseFilterEnum.Ignore;
		CustomMinimumSize = new Vector2(width, height);
		// Spacing depends on the width, so a resize must trigger a redraw.
		Resized += QueueRedraw;
	}

	private readonly float _h;
	private int _count;

	public int Count
	{
		get => _count;
		set { if (_count == value) return; _count = value; QueueRedraw(); }
	}

	public override void _Draw()
	{
		if (_tex == null || _count <= 0) return;
		// Icon height is capped by the control's actual height, and the icon width keeps the
		// texture's aspect ratio.
		float h = Math.Min(_h, Size.Y);
		float w = h * _tex.GetWidth() / _tex.GetHeight();
		float step = w + 3;
		// The step is normally the icon width plus a 3-pixel gap; on overflow it shrinks so the
		// last icon ends at the right edge, but never below 2. With width 100, w 20 and 6 icons,
		// 20 + 23 × 5 = 135 > 100, so step = (100 − 20) / 5 = 16.
		if (_count > 1 && w + step * (_count - 1) > Size.X) step = Math.Max(2, (Size.X - w) / (_count - 1));
		// The offset centres the icons vertically when the control is taller than the icon.
		float y = (Size.Y - h) / 2;
		for (int i = 0; i < _count; i++)
			DrawTextureRect(_tex, new Rect2(i * step, y, w, h), false);
	}
}
