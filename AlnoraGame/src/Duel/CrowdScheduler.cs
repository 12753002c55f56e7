using System;
using Godot;
using Alnora.Game.Audio;

namespace Alnora.Game.Duel;

/// <summary>
/// The crowd between pitches: while the duel is on screen it keeps the ambience alive, and in the lulls of the
/// at-bat (never mid-pitch or mid-play) a voice from the stands calls out now and then, from the home side when
/// the home team bats.
/// </summary>
public sealed class CrowdScheduler
{
    const float MinGap = 7f, MaxGap = 16f;

    readonly Random _rnd = new();
    float _next = -1f;

    /// <summary>Each duel frame: now on the duel clock, gap true in a lull, bottom true when the home team bats.</summary>
    public void Tick(float now, bool gap, bool bottom)
    {
        Sfx.KeepAliveFrame = Engine.GetProcessFrames();
        if (_next < 0f || !gap) { if (_next < 0f || _next < now) _next = now + Wait(); return; }
        if (now < _next) return;
        _next = now + Wait();
        int n = SfxId.Grito8 - SfxId.Grito1 + 1;
        // The batting side's fans are the loud ones: home fans sit on the first-base side (pan right).
        float pan = (bottom ? 0.6f : -0.6f) + (float)(_rnd.NextDouble() - 0.5) * 0.5f;
        Sfx.Play(SfxId.Grito1 + _rnd.Next(n), SfxBus.Publico, -9f + (float)_rnd.NextDouble() * 3f,
                 0.95f + (float)_rnd.NextDouble() * 0.1f, Math.Clamp(pan, -1f, 1f));
    }

    float Wait() => MinGap + (float)_rnd.NextDouble() * (MaxGap - MinGap);
}
