using System;

namespace Alnora.Game.Duel;

/// <summary>
/// One scheduled playback of a clip on the game clock: it starts at <see cref="At"/> from clip time
/// <see cref="T0"/>, runs at <see cref="Rate"/> clip-seconds per second until the goal time, then at the hold rate,
/// never past its clip end, and stays on screen until <see cref="End"/>. A default run has no clip.
/// </summary>
public struct FigClipRun
{
    public FigAnimClip Clip;
    /// <summary>Game time the run starts.</summary>
    public float At;
    /// <summary>Clip time at the start.</summary>
    public float T0;
    /// <summary>Clip-seconds per game-second until the goal.</summary>
    public float Rate;
    /// <summary>Cross-fade from the previous pose, in seconds.</summary>
    public float Fade;
    /// <summary>Game time the clip is timed to reach its mark (release, catch...); the rate changes to the hold
    /// rate after it.</summary>
    public float Until;
    /// <summary>Clip-seconds per game-second after the goal.</summary>
    public float HoldRate;
    /// <summary>Clip time the run holds at; negative plays to the clip's own end.</summary>
    public float ClipEnd;
    /// <summary>Game time the run leaves the screen; negative keeps it until replaced.</summary>
    public float End;
    /// <summary>Before its start the run already shows its first frame, held.</summary>
    public bool Preroll;
    /// <summary>Heading the clip plays at (radians); NaN lets the figure keep its own.</summary>
    public float Hd;

    public static FigClipRun Make(FigAnimClip clip, float at, float t0, float rate, float fadeDur = 0f,
                                  float goalAt = float.MaxValue, float hold = 1f, float clipEnd = -1f,
                                  float end = -1f, bool preroll = false) => new()
    {
        Clip = clip, At = at, T0 = t0, Rate = rate, Fade = fadeDur, Until = goalAt, HoldRate = hold,
        ClipEnd = clipEnd, End = end, Preroll = preroll, Hd = float.NaN,
    };

    /// <summary>Clip time at game time t.</summary>
    public readonly float T(float t)
    {
        if (Clip == null) return 0f;
        float ct;
        if (t <= At) ct = T0;
        else if (t <= Until) ct = T0 + (t - At) * Rate;
        else ct = T0 + (MathF.Max(Until, At) - At) * Rate + (t - MathF.Max(Until, At)) * HoldRate;
        float cap = ClipEnd >= 0f ? ClipEnd : Clip.Loops ? float.MaxValue : Clip.Duration;
        return MathF.Max(0f, MathF.Min(ct, cap));
    }

    /// <summary>True once the run has passed its end.</summary>
    public readonly bool Over(float t) => End >= 0f && t >= End;

    /// <summary>True while the run is on screen: started (or held before its start) and not over.</summary>
    public readonly bool Showing(float t) => Clip != null && !Over(t) && (t >= At || Preroll);
}
