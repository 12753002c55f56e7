// Day chip at the bottom of each simulated round column; tapping it invokes
// the given open callback. Every chip shows a red dot and the day; played
// days add the user's G/P badge and the score.
using Godot;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class SimChip : PanelContainer
{
    static StyleBoxFlat _box;
    public SimChip(PlateDay d, System.Action open)
    {
        MouseFilter = MouseFilterEnum.Stop; FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        TooltipText = "Ver los finales de la jornada";
        var b = ThemeFactory.BoxCached(Palette.Ink, null, 0, 4, 12);
        // The shared shadowed copy is taken from this box, so every chip ends up with the same
        // base look.
        AddThemeStyleboxOverride("panel", Shadowed(b));  // physical offset shadow
        CustomMinimumSize = new Vector2(0, 36);
        var h = UiKit.HBox(8, UiKit.Label("●", 14, Palette.Red, Fonts.Display), UiKit.Label(d.Short, 16, Palette.Paper, Fonts.DisplayBold));
        // The row passes clicks through so the panel's own GuiInput receives every tap.
        h.MouseFilter = MouseFilterEnum.Ignore;
        // Only played days carry Mine. Unplayed days get the bare call to action without a badge
        // or score.
        if (d.Mine is { } m)
        {
            var dot = new PanelContainer
            {
                CustomMinimumSize = new Vector2(20, 20), SizeFlagsVertical = SizeFlags.ShrinkCenter,
                MouseFilter = MouseFilterEnum.Ignore
            };
            dot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(m.UserWon ? Palette.Green : Palette.Red, radius: 3));
            dot.AddChild(UiKit.Label(m.UserWon ? "G" : "P", 13, Palette.Card, Fonts.Display, HorizontalAlignment.Center));
            h.AddChild(dot);
            h.AddChild(UiKit.Label($"{m.Score} · VER FINALES ›", 16, Palette.Paper, Fonts.DisplayBold));
        }
        else
            h.AddChild(UiKit.Label("VER FINALES ›", 16, Palette.Paper, Fonts.DisplayBold));
        AddChild(h);
        // Consuming the press keeps parent controls from also reacting to the tap that opens the
        // day.
        GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            { AcceptEvent(); open(); } };
    }

    // Physical offset shadow (3,3), built once and shared by every chip.
    static StyleBoxFlat Shadowed(StyleBoxFlat b)
    {
        // The box passed by the first chip becomes the cached template. Later arguments are
        // ignored.
        if (_box != null) return _box;
        _box = (StyleBoxFlat)b.Duplicate();
        _box.ShadowColor = SimInk.Gold2; _box.ShadowOffset = new Vector2(3, 3); _box.ShadowSize = 0;
        return _box;
    }
}
