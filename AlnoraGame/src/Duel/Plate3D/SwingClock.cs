using System;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// The clock of a 3D swing: where the batter's clip stands relative to the ball's arrival,
/// and how early the pitcher starts.
/// </summary>
public static class SwingClock
{
    /// <summary>Bat meets ball: the plate moment in the swing clip.</summary>
    public const float Contact = 0.833f;

    /// <summary>The load window of the swing clip: a stall holds its clip time inside it.</summary>
    public const float LoadHold = 0.5f;

    /// <summary>How far before contact a stall clip may start at the latest.</summary>
    public const float LateLead = 0.03f;

    /// <summary>When the return begins.</summary>
    public const float ReturnAt = 1.55f;

    /// <summary>How early the pitcher starts ahead of the release moment.</summary>
    public const float TakeBack = 0.35f;

    /// <summary>Clip to apply during a load STALL: contact minus the ball's flight, moved on by
    /// the time since release, held inside the load window.</summary>
    public static float LoadClip(float sinceRelease, float flight)
    {
        // Example: flight 0.5 s, 0.1 s after release gives 0.833 - 0.5 + 0.1 = 0.433; anything
        // past 0.5 is held at 0.5 and anything below 0 at 0.
        return Math.Clamp(Contact - flight + sinceRelease, 0, LoadHold);
    }

    /// <summary>Start a stall clip so that contact falls when the ball arrives, never before
    /// the current time and never later than LateLead ahead of contact.</summary>
    public static float StartClip(float current, float arriveIn)
        => Math.Min(Math.Max(current, Contact - arriveIn), Contact - LateLead);
}
