using System;
using Godot;
using QualeNix.Sim.Field;
using QualeNix.Util;

namespace Alnora.Game.Duel;

public partial class Ballpark : Control
{
    private sealed partial class DemoRunner : Node
    {
        /// <summary>The demo's timeline on the dev clock: the set, the wind-up, a pitch from the release point to
        /// the plate, the swing and its contact, then the field play of a line drive to the gap.</summary>
        void Script(float clock)
        {
            float t = clock - Clock0;
            switch (_step)
            {
                case 0 when t >= 0.5f:
                    _bp.PitcherSet(); _step = 1; break;
                case 1 when t >= 1.2f:
                    _bp.PitcherWindup();
                    _rel = clock + 0.9f; _arr = _rel + DefaultFlight;
                    _bp.PlayPitch(_rel, _arr);
                    _step = 2; break;
                case 2 when clock >= _arr - SwingToContact:
                    _bp.BatterLaunch(_arr); _step = 3; break;
                case 3 when clock >= _arr:
                    _bp.PitchBall = null;
                    _bp.ShowContactMark(PlatePt, 0.8f);
                    _hit = clock;
                    Hit();
                    _step = 4; break;
            }
            // The pitch between release and plate: a straight line with a little drop.
            if (_step is 2 or 3 && clock >= _rel && clock < _arr)
            {
                float u = (clock - _rel) / (_arr - _rel);
                var p = RelPt.Lerp(PlatePt, u);
                p.Z -= 0.35f * u * (1f - u);
                _bp.PitchBall = p;
            }
        }

        void Hit()
        {
            if (_bp._geo == null || _fielders == null || _batter == null) return;
            var fp = new FieldPlay { Headless = false };
            fp.Start(new FieldSetup
            {
                Geo = _bp._geo.Field, Fielders = _fielders, Batter = _batter, Inning = 1,
                Ball = new BattedBall(41.0, 17.0, 18.0),
            }, new Rng(7ul));
            _bp.PlayField(fp);
            _played = true;
        }
    }
}
