using System;
using Godot;
namespace Alnora.Game.Ui;

/// <summary>A Control that paints through a single draw callback.</summary>
internal sealed partial class SideNavPainter : Control
{
	readonly Action<Control> _draw;
	public SideNavPainter(Action<Control> draw)
	{
		_draw = draw;
		// Ignoring the mouse lets clicks pass through the painted layer to the controls beneath
		// it.
		MouseFilter = MouseFilterEnum.Ignore;
	}
	public override void _Draw() => _draw(this);
}
