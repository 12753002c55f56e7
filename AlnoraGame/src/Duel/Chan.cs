using System;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// One animated scalar for the HUD: it holds a value and eases it toward a target over a duration, after an
/// optional delay. The owner calls <see cref="Step"/> each frame; it answers whether the channel is still live.
/// </summary>
public sealed class Chan
{
    float _from, _to, _dur, _delay, _t;
    Ease _ease = Ease.Linear;

    public Chan(float v) { Value = _from = _to = v; }

    /// <summary>The current value.</summary>
    public float Value { get; private set; }
    /// <summary>Where the value is heading (equal to Value at rest).</summary>
    public float Target => _to;
    /// <summary>True while a move is pending or running, delay included.</summary>
    public bool Active { get; private set; }

    /// <summary>Jump to v at once and stop any move.</summary>
    public void Set(float v) { Value = _from = _to = v; Active = false; }

    /// <summary>Ease (linear when none is given) from the current value to <paramref name="to"/> over dur seconds, after delay.</summary>
    public void Go(float to, float dur, Ease? ease = null, float delay = 0f) => From(Value, to, dur, ease, delay);

    /// <summary>Start at <paramref name="from"/> now, then ease to <paramref name="to"/> over dur seconds after delay.</summary>
    public void From(float from, float to, float dur, Ease? ease = null, float delay = 0f)
    {
        if (dur <= 0f && delay <= 0f) { Set(to); return; }
        Value = _from = from; _to = to; _dur = dur; _delay = delay; _t = 0f;
        _ease = ease ?? Ease.Linear;
        Active = true;
    }

    /// <summary>Advance by dt seconds. True while the channel is live, including the step that lands on the target.</summary>
    public bool Step(float dt)
    {
        if (!Active) return false;
        _t += dt;
        float u = _t - _delay;
        if (u < 0f) return true;
        if (_dur <= 0f || u >= _dur) { Value = _to; Active = false; return true; }
        Value = _from + (_to - _from) * _ease.Y(u / _dur);
        return true;
    }
}
