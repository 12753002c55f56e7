using Godot;

namespace Alnora.Game.Duel;

public partial class PitchFan : Control {
    private sealed partial class PitchCard : Control {
        // The selection tint (_sel, 0..1): the chosen card turns to ink with card-coloured type and a red edge.
        private void Tint() {
            var s = _sel.Value;
            _box.BgColor = HudKit.Card.Lerp(HudKit.Ink, s);
            _box.BorderColor = HudKit.Ink.Lerp(HudKit.Red, s);
            _box.ShadowColor = HudKit.Ink.Lerp(HudKit.Red, s);
            var ink = HudKit.Ink.Lerp(HudKit.Card, s);
            foreach (var l in new[] { _name, _nick, _mph, _unit, _hoyEm, _hoy1, _hoy2 }) l.SelfModulate = ink;
            _dash.SelfModulate = ink;
            QueueRedraw();
        }
    }
}
