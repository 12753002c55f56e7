using System;
using Godot;

namespace Alnora.Game.Duel;

public partial class PlayCards : Control
{
    sealed partial class BaseCard : Control
    {
        const float FlashDur = 0.35f;

        /// <summary>Advances the card's rise, turn, fade and press flash; true while anything still moves.</summary>
        public bool Step(float dt)
        {
            bool live = _ty.Step(dt) | _rot.Step(dt) | _a.Step(dt);
            if (live) Apply();
            if (_flashT >= 0f)
            {
                _flashT += dt;
                // The press flash: the card goes red and cools back to paper.
                float k = Math.Clamp(1f - _flashT / FlashDur, 0f, 1f);
                _box.BgColor = HudKit.Card.Lerp(HudKit.Red, 0.85f * k);
                _box.ShadowColor = HudKit.Ink.Lerp(HudKit.Red, k);
                if (k <= 0f) _flashT = -1f;
                live = true;
            }
            return live;
        }
    }
}
