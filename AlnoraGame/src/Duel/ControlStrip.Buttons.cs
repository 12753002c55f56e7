using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

public partial class ControlStrip : Control
{
    sealed partial class StripButton : PanelContainer
    {
        /// <summary>A strip button: the label in capitals after an optional key cap (lit on ink when keyLit); the
        /// panel warms on hover and a left click raises Pressed.</summary>
        public StripButton(string text, string? key = null, bool keyLit = false)
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            SizeFlagsVertical = SizeFlags.ShrinkCenter;
            _n = ThemeFactory.Box(HudKit.Card, HudKit.Ink, 2, 5, 9, 3, 0);
            _hv = ThemeFactory.Box(Palette.PaperDark, HudKit.Ink, 2, 5, 9, 3, 0);
            AddThemeStyleboxOverride("panel", _n);
            var row = UiKit.HBox(6);
            row.MouseFilter = MouseFilterEnum.Ignore;
            if (key != null)
            {
                Cap = new HudCap(key, 20, 11, 0, null, keyLit);
                if (keyLit)
                {
                    // A lit cap sits on an ink chip so it reads as the key to press now.
                    var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
                    chip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(HudKit.Ink, HudKit.Ink, 0, 4, 3, 2));
                    chip.AddChild(Cap);
                    row.AddChild(chip);
                }
                else row.AddChild(Cap);
            }
            _label = HudKit.Lbl(text.ToUpperInvariant(), 13, Fonts.DisplayBold, HudKit.Ink);
            row.AddChild(_label);
            AddChild(row);
            MouseEntered += () => AddThemeStyleboxOverride("panel", _hv);
            MouseExited += () => AddThemeStyleboxOverride("panel", _n);
            GuiInput += e =>
            {
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                {
                    AcceptEvent();
                    Pressed?.Invoke();
                }
            };
        }
    }
}
