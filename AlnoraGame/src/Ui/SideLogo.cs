using Godot;

namespace Alnora.Game.Ui;

/// <summary>A logo that occupies a fixed-WIDTH slot: it claims no height of
/// its own. A control that grows to a tall texture's height steals room from
/// the column and crushes its neighbours. The art is drawn fitted into the
/// control's rect and centred.</summary>
public partial class SideLogo : Control
{
	private readonly Texture2D? _tex;

	public SideLogo(string abbr, float width)
	{
		// Free-floating art: never an input dead zone.
		_tex = Art.Logo(abbr);
		MouseFilter = MouseFilterEnum.Ignore;
		// Width only; a zero minimum height keeps a tall texture from pushing the column taller.
		CustomMinimumSize = new Vector2(width, 0);
	}

	// Resized → redraw the fitted art.
	public override void _Notification(int what)
	{
		if (what == NotificationResized)
		{
			QueueRedraw();
		}
	}

	public override void _Draw()
	{
		if (_tex != null)
		{
			// Fitted into the current rect and centred on both axes, so the art keeps its place
			// whatever height the slot gets.
			DrawTextureRect(_tex, Art.FitRect(_tex, new Rect2(Vector2.Zero, Size), 1f, .5f, .5f, float.MaxValue), false);
		}
	}
}
