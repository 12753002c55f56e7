using System;
using Godot;
using QualeNix.Sim.Field;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// The fly-ball landing mark: where the field play says a high fly comes down (<see cref="FieldPlay.FlyLandT"/>),
/// shown as a chalk ring with a cross while the ball is up, tightening as it falls, and fading once it lands or
/// is caught.
/// </summary>
public sealed class LandingMark
{
    const float FadeIn = 0.2f, FadeOut = 0.3f;

    Vector2 _at;
    float _alpha, _k;
    bool _on;

    /// <summary>Follows the play: on while the batted ball is in the air on a marked fly, off otherwise.</summary>
    public void Update(FieldPlay fp, float now, float dt)
    {
        bool want = fp.FlyLandT >= 0 && fp.Ball == BallState.Batted && fp.T < fp.FlyLandT && fp.BZ > 0.05;
        if (want && !_on) _at = new Vector2((float)fp.FlyLandX, (float)fp.FlyLandY);
        _on = want;
        // The ring closes in as the landing nears: 1 at the top of the flight, 0 at the landing.
        if (want) _k = (float)Math.Clamp((fp.FlyLandT - fp.T) / Math.Max(0.5, fp.FlyLandT), 0, 1);
        _alpha = want ? MathF.Min(1f, _alpha + dt / FadeIn) : MathF.Max(0f, _alpha - dt / FadeOut);
    }

    public void Reset() { _on = false; _alpha = 0f; _k = 0f; }

    /// <summary>True while the mark has anything to draw.</summary>
    public bool Live => _alpha > 0.001f;

    /// <summary>Draws the mark: toS maps the world ground to the screen, zoom is pixels per metre.</summary>
    public void Draw(CanvasItem ci, Func<Vector2, Vector2> toS, float zoom)
    {
        if (!Live) return;
        var c = toS(_at);
        float r = MathF.Max(5f, (0.9f + 1.1f * _k) * zoom);
        var ink = new Color(Palette.Ink, 0.5f * _alpha);
        var chalk = new Color(Palette.Card, 0.85f * _alpha);
        ci.DrawArc(c, r, 0f, MathF.Tau, 40, ink, 3.2f, true);
        ci.DrawArc(c, r, 0f, MathF.Tau, 40, chalk, 1.8f, true);
        float x = MathF.Max(3f, 0.35f * zoom);
        ci.DrawLine(c - new Vector2(x, x), c + new Vector2(x, x), chalk, 1.8f, true);
        ci.DrawLine(c - new Vector2(x, -x), c + new Vector2(x, -x), chalk, 1.8f, true);
    }
}
