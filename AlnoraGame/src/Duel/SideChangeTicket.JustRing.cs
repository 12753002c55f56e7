using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// Red frame around the line-score cell of the half-inning just finished; Set grows its edge width.
public sealed partial class SideChangeTicket
{
	sealed partial class JustRing : Control
	{
		float _w = -1;

		public JustRing() => MouseFilter = MouseFilterEnum.Ignore;

		public void Set(float w)
		{
			// Skipping changes smaller than 0.01 avoids queuing a redraw every frame once the ring
			// has settled.
			if (Math.Abs(w - _w) < 0.01f)
			{
				return;
			}
			_w = w;
			QueueRedraw();
		}

		public override void _Draw()
		{
			if (_w <= 0.01f)
			{
				return;
			}
			var c = new Color(Palette.Red, 0.55f);
			var s = Size;
			DrawRect(new(0, 0, s.X, _w), c);
			DrawRect(new(0, s.Y - _w, s.X, _w), c);
			// The side bars are placed between the top and bottom bars so the corners are not
			// painted twice.
			DrawRect(new(0, _w, _w, s.Y - 2 * _w), c);
			DrawRect(new(s.X - _w, _w, _w, s.Y - 2 * _w), c);
		}
	}
}
