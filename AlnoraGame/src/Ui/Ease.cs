using System;
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>A cubic-bezier timing function, solved the way CSS does it: sample x at ten fixed
/// steps, then Newton-Raphson from the bucket before x crosses. Cheap enough to evaluate every
/// frame of every tween and follower.</summary>
/// <remarks>Constructed at most a handful of times over the program's life, file-static fields.</remarks>
public sealed class Ease {
    public static readonly Ease Brand    = new(.76f, 0, .24f, 1);
    public static readonly Ease Parallax = new(.86f, 0, .14f, 1);
    public static readonly Ease Quint    = new(.83f, 0, .17f, 1);
    public static readonly Ease Cubic    = new(.65f, 0, .35f, 1);
    public static readonly Ease Out      = new(.22f, 1, .36f, 1);
    public static readonly Ease OutCubic = new(.33f, 1, .68f, 1);
    public static readonly Ease Linear   = new(0, 0, 1, 1);

    readonly float _x1, _y1, _x2, _y2;
    /// <summary>
    /// Eleven samples cover t = 0, 0.1 … 1.0, so the interval at index i + 1 always exists for i up
    /// to 9.
    /// </summary>
    readonly float[] _samples = new float[11];

    public Ease(float x1, float y1, float x2, float y2) {
        _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
        for (int i = 0; i < 11; i++) _samples[i] = Bez(i * .1f, _x1, _x2);
    }

    static float Bez(float t, float a, float b) => ((1 - 3 * b + 3 * a) * t + (3 * b - 6 * a)) * t * t + 3 * a * t;
    static float Slope(float t, float a, float b) => 3 * (1 - 3 * b + 3 * a) * t * t + 2 * (3 * b - 6 * a) * t + 3 * a;

    public float Y(float x) {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        // Control points on the diagonal make the curve the identity, so solving is skipped.
        if (_x1 == _y1 && _x2 == _y2) return x;
        int i = 1;
        while (i < 10 && _samples[i] <= x) i++;
        i--;
        // Linear guess inside the bucket, e.g. samples .2 and .3 with x = .25 give t ≈ .15.
        float t = (i + (x - _samples[i]) / (_samples[i + 1] - _samples[i])) * .1f;
        for (int iter = 0; iter < 6; iter++) {
            float s = Slope(t, _x1, _x2);
            // A flat slope would make the Newton step divide by near zero, so the current guess is
            // kept.
            if (MathF.Abs(s) < 1e-5f) break;
            t -= (Bez(t, _x1, _x2) - x) / s;
        }
        // Newton can overshoot outside [0, 1], so t is clamped before mapping it to the y curve.
        return Bez(Math.Clamp(t, 0, 1), _y1, _y2);
    }
}
