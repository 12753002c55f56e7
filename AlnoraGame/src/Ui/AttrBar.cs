using System;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>A thin meter for a skill on a 1-19 scale. A known value is shown
/// as a solid bar. An uncertain value is shown as a hatched band between its
/// bounds, with a line at each end. All bars share one scale, so a range
/// that shrinks can be read directly.</summary>
public partial class AttrBar : Control
{
	private int _lo = 1;
	private int _hi = 1;
	private Color _color = Palette.Ink;

	public AttrBar(float width = 70, float height = 10)
	{
		CustomMinimumSize = new Vector2(width, height);
		SizeFlagsVertical = SizeFlags.ShrinkCenter;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public void Set(int lo, int hi, Color color)
	{
		_lo = lo;
		_hi = hi;
		_color = color;
		QueueRedraw();
	}

	public override void _Draw()
	{
		var bounds = new Rect2(Vector2.Zero, Size);
		DrawRect(bounds, new Color(Palette.Ink, 0.09f));
		var w = Size.X;
		if (_lo == _hi)
		{
			// Known value: a solid bar on the shared scale.
			DrawRect(new Rect2(0, 0, w * _hi / 20f, Size.Y), _color);
		}
		else
		{
			// Bounds map 1..19 onto 0..width, e.g. 5..9 at width 76 spans 16 to 32.
			var l = (_lo - 1) / 19f * w;
			var r = (_hi - 1) / 19f * w;
			// Tinted band with a hatch — a range, not a capped ability bar.
			var band = new Rect2(l, 0, Math.Max(3f, r - l), Size.Y);
			DrawRect(band, new Color(_color, 0.18f));
			// Diagonals spaced 5 apart start one bar height to the left, so the band's left corner
			// is hatched too; each end is clipped to the band.
			for (float x = band.Position.X - Size.Y; x < band.End.X; x += 5f)
			{
				var p1 = new Vector2(Math.Max(band.Position.X, x), Math.Min(Size.Y, Size.Y - (Math.Max(band.Position.X, x) - x)));
				var p2 = new Vector2(Math.Min(band.End.X, x + Size.Y), Math.Max(0f, Size.Y - (Math.Min(band.End.X, x + Size.Y) - x)));
				DrawLine(p1, p2, _color, 1.5f);
			}
			DrawLine(new Vector2(l, 0), new Vector2(l, Size.Y), _color, 2f);
			DrawLine(new Vector2(l + band.Size.X, 0), new Vector2(l + band.Size.X, Size.Y), _color, 2f);
		}
		DrawRect(bounds, Palette.Ink, false, 1);
	}
}
