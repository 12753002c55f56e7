using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// The skeleton rules a sampled figure is brought to before it is drawn: the head kept at the figure's own neck
/// length from the shoulders, and the facing, chest and up axes derived from the joints.
/// </summary>
public static class FigSkeleton
{
    /// <summary>Puts the head at <see cref="FigPose.NeckUp"/> from the shoulder centre along the baked neck, and moves
    /// the head-forward point with it so the gaze keeps its direction.</summary>
    public static void RetargetHead(Vector3[] j, ref Vector3 headF)
    {
        var neck = j[FigJoints.Head] - j[FigJoints.ShoulderC];
        float len = neck.Length();
        // A collapsed neck keeps the head straight above the shoulders.
        var head = j[FigJoints.ShoulderC] + (len > 1e-5f ? neck / len : Vector3.Back) * FigPose.NeckUp;
        headF += head - j[FigJoints.Head];
        j[FigJoints.Head] = head;
    }

    /// <summary>Derives the figure's axes: up along the spine, the chest normal from the shoulder line, and the
    /// facing from the head toward the head-forward point (the chest normal when the two coincide). All are unit
    /// vectors in figure space.</summary>
    public static void Derive(Vector3[] j, Vector3 headF, out Vector3 fwd, out Vector3 chestN, out Vector3 up)
    {
        up = j[FigJoints.ShoulderC] - j[FigJoints.Pelvis];
        up = up.LengthSquared() > 1e-8f ? up.Normalized() : Vector3.Back;
        var side = j[FigJoints.ShoulderL] - j[FigJoints.ShoulderR];
        chestN = side.Cross(up);
        chestN = chestN.LengthSquared() > 1e-8f ? chestN.Normalized() : Vector3.Right;
        fwd = headF - j[FigJoints.Head];
        fwd = fwd.LengthSquared() > 1e-8f ? fwd.Normalized() : chestN;
    }
}
