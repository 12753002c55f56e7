/*
 * Tracks a fixed number of clickable text slots. Callers fill slots with Set or SetText, pass
 * pointer positions to Move and Click, and call DrawHover while drawing. Hit testing subtracts the
 * slot group's offset from the point, so scrolling a group only needs Off updated, not every rect.
 * Hover holds a slot index or -1, and is reset whenever its slot is cleared or loses its target.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens.Calendar;

// Underlined, click-to-open text slots with a fixed capacity. Each slot belongs to an offset group;
// Off[group] shifts the slot's hit rect and its underline together.
internal sealed class CalLinks
{
	private readonly Rect2[] _r; private readonly float[] _lineY;
	private readonly int[] _group; private readonly CardRef?[] _t; public readonly Vector2[] Off;
	public int Hover { get; private set; } = -1;
	public CalLinks(int slots, int groups = 1)
	{ _r = new Rect2[slots]; _lineY = new float[slots]; _group = new int[slots]; _t = new CardRef?[slots]; Off = new Vector2[groups]; }
	public int Count => _t.Length;
	public void Clear() { for (int a = 0; a < _t.Length; a++) _t[a] = null; Hover = -1; }
	public void Clear(int slot) { _t[slot] = null; if (Hover == slot) Hover = -1; }
	public void Set(int slot, Rect2 hit, CardRef? target, int group = 0, float lineY = float.NaN)
	{ _r[slot] = hit; _lineY[slot] = float.IsNaN(lineY) ? hit.End.Y : lineY; _group[slot] = group; _t[slot] = target; if (target == null && Hover == slot) Hover = -1; }
	public void SetText(int slot, float x, float top, float lineH, float w, int size, CardRef? target, int group = 0)
		=> Set(slot, new(x, top, Mathf.Max(4, w), lineH), target, group, Mathf.Round(top + lineH / 2 + size * 0.55f));
	public bool IsHover(int slot) => Hover == slot;
	public Vector2? Center(int slot) => _t[slot] is not null ? _r[slot].GetCenter() + Off[_group[slot]] : null;
	public CardRef? Target(int slot) => _t[slot];
	/// <summary>
	/// The lowest-index filled slot wins where rects overlap, and empty slots are skipped.
	/// </summary>
	public int At(Vector2 p) { for (int a = 0; a < _t.Length; a++) if (_t[a] is not null && _r[a].HasPoint(p - Off[_group[a]])) return a; return -1; }
	// Returns true when hover changed.
	public bool Move(Control owner, Vector2? p, Control.CursorShape rest = Control.CursorShape.Arrow)
	{
		// A null point, such as when the pointer has left, clears hover.
		int a = p is Vector2 q ? At(q) : -1; if (a == Hover) return false;
		Hover = a; owner.MouseDefaultCursorShape = a >= 0 ? Control.CursorShape.PointingHand : rest; return true;
	}
	public bool Click(Vector2 p) { int a = At(p); if (a >= 0 && _t[a] is CardRef r) { CardOpen.Open(r); return true; } return false; }
	// Underline under the hovered slot; width tracks the hit rect.
	public void DrawHover(CanvasItem ci)
	{
		if (Hover < 0 || _t[Hover] is null) return;
		Rect2 r = _r[Hover]; Vector2 off = Off[_group[Hover]];
		// Drawn as a 2-pixel-high bar, with its position and width rounded to whole pixels.
		ci.DrawRect(new(Mathf.Round(r.Position.X + off.X), Mathf.Round(_lineY[Hover] + off.Y), Mathf.Round(r.Size.X), 2f), Palette.Red);
	}
}
