/*
 * Places and styles each body part of a figure. MeshOf and ColorOf pick a shared mesh and colour
 * per Id, Used decides visibility from the actor's state, and Xf builds each part's transform from
 * the joint array J so the mesh's +Y follows a bone, or, for head parts, its Z follows the up
 * direction. Root maps the whole figure into Godot space, and BatDir gives the bat's direction
 * over a three-phase swing.
 */
using System;
using Godot;
using FigMesh = Alnora.Lab.LabMesh;

namespace Alnora.Game.Duel;

/// <summary>
/// Body parts of a figure: which shared mesh and colour each part uses, whether it is shown, and where it sits
/// relative to the figure's joints. The first <see cref="Side"/> ids are the left side, the next ones the right side.
/// </summary>
public static class FigParts
{
    const int Side = 9;   // parts per body side

    /// <summary>Figure-local Z-up space to Godot Y-up space.</summary>
    public static Vector3 G(Vector3 w) => new(w.X, w.Z, -w.Y);

    /// <summary>
    /// Equals G after turning local X and Y by Hd about local Z and scaling by s: with Hd = 0 the
    /// columns are (s,0,0), (0,0,−s), (0,s,0).
    /// </summary>
    public static Transform3D Root(FigActor a, float s)
    {
        float c = MathF.Cos(a.Hd) * s, sn = MathF.Sin(a.Hd) * s;
        return new Transform3D(new Basis(new Vector3(c, 0, -sn), new Vector3(-sn, 0, -c), new Vector3(0, s, 0)),
                               new Vector3(a.Pos.X, a.Z0, -a.Pos.Y));
    }

    /// <summary>
    /// Paired ids share one mesh; anything unlisted, including Count, falls through to the bat.
    /// </summary>
    public static FigMesh MeshOf(Id p) => p switch
    {
        Id.ShoeL or Id.ShoeR => FigMesh.Shoe,
        Id.SockL or Id.SockR => FigMesh.Sock,
        Id.BlouseL or Id.BlouseR => FigMesh.Blouse,
        Id.ThighL or Id.ThighR => FigMesh.Thigh,
        Id.SleeveL or Id.SleeveR => FigMesh.Sleeve,
        Id.UpperL or Id.UpperR => FigMesh.Upper,
        Id.ForeL or Id.ForeR => FigMesh.Fore,
        Id.HandL or Id.HandR => FigMesh.Hand,
        Id.GloveL or Id.GloveR => FigMesh.Glove,
        Id.Hips => FigMesh.Hips,
        Id.Belt => FigMesh.Belt,
        Id.Chest => FigMesh.Chest,
        Id.Neck => FigMesh.Neck,
        Id.Head => FigMesh.Head,
        Id.Hair => FigMesh.Hair,
        Id.Crown => FigMesh.Crown,
        Id.Bill => FigMesh.Bill,
        Id.Helmet => FigMesh.Helmet,
        Id.FlapL => FigMesh.FlapL,
        Id.FlapR => FigMesh.FlapR,
        _ => FigMesh.Bat,
    };

    public static Color ColorOf(Id p, FigKit k)
    {
        var team = k.Team;
        Color skin = FigKit.Skins[k.Skin];
        // The neck is skin darkened by 8% and the bill the cap colour darkened by 20%.
        return p switch
        {
            Id.ShoeL or Id.ShoeR => FigMats.Shoe,
            Id.SockL or Id.SleeveL or Id.SockR or Id.SleeveR or Id.Belt => team.Sleeve,
            Id.BlouseL or Id.ThighL or Id.BlouseR or Id.ThighR or Id.Hips => team.Pants,
            Id.UpperL or Id.ForeL or Id.HandL or Id.UpperR or Id.ForeR or Id.HandR or Id.Head => skin,
            Id.GloveL or Id.GloveR => FigMats.Leather,
            Id.Neck => skin.Darkened(0.08f),
            Id.Hair => FigMats.Hair,
            Id.Chest => team.Body,
            Id.Crown or Id.Helmet or Id.FlapL or Id.FlapR => team.Cap,
            Id.Bill => team.Cap.Darkened(0.2f),
            _ => FigMats.BatC,
        };
    }

    public static bool Used(Id p, FigActor a)
    {
        // The glove goes on the hand opposite the throwing hand; a null kit counts as a right
        // thrower, and NoGlove bares both hands.
        bool gloveL = !a.NoGlove && !(a.Kit?.ThrowsL ?? false);
        bool gloveR = !a.NoGlove && (a.Kit?.ThrowsL ?? false);
        // A helmet replaces the crown and shows one ear flap, the left unless Mirror; the bat
        // shows only for a batter while SwingK is below 1.
        return p switch
        {
            Id.HandL => !gloveL,
            Id.GloveL => gloveL,
            Id.HandR => !gloveR,
            Id.GloveR => gloveR,
            Id.Crown => !a.Helmet,
            Id.Helmet => a.Helmet,
            Id.FlapL => a.Helmet && !a.Mirror,
            Id.FlapR => a.Helmet && a.Mirror,
            Id.Bat => a.Role == FigRole.Batter && a.SwingK < 1f,
            _ => true,
        };
    }

    public static Transform3D Xf(FigActor a, Id p)
    {
        Vector3[] jt = a.J;
        // Both sides list their parts in the same order, so p % Side picks the same slot on either
        // side.
        if ((int)p < 2 * Side)
        {
            bool left = (int)p < Side;
            // Left joints use the odd indices, right joints the following even ones.
            int ankle = left ? 13 : 14, toe = left ? 15 : 16, knee = left ? 11 : 12, hip = left ? 5 : 6;
            int shoulder = left ? 3 : 4, elbow = left ? 7 : 8, wrist = left ? 9 : 10;
            // The blouse runs from knee toward ankle, the upper arm starts 55% of the way to the
            // elbow, and hand and glove both sit at the wrist (t = 1) along the forearm.
            return ((int)p % Side) switch
            {
                0 => Bone(jt[ankle], jt[toe], 0f, a.Fwd),
                1 => Bone(jt[ankle], jt[knee], 0f, a.Fwd),
                2 => Bone(jt[knee], jt[ankle], 0f, a.Fwd),
                3 => Bone(jt[hip], jt[knee], 0f, a.Fwd),
                4 => Bone(jt[shoulder], jt[elbow], 0f, a.Fwd),
                5 => Bone(jt[shoulder], jt[elbow], 0.55f, a.Fwd),
                6 => Bone(jt[elbow], jt[wrist], 0f, a.Fwd),
                _ => Bone(jt[elbow], jt[wrist], 1f, a.Fwd),
            };
        }

        switch (p)
        {
            case Id.Hips:
            case Id.Belt:
                // Hip and torso frames take the left-minus-right joint vector as their side axis.
                return Frame(jt[0], jt[5] - jt[6], a.Up);
            case Id.Chest:
                return Frame(jt[0], jt[3] - jt[4], a.Up);
            case Id.Neck:
                return Bone(jt[1], jt[2], 0f, a.Fwd);
            case Id.Bat:
            {
                var dir = BatDir(a);
                var grip = (jt[9] + jt[10]) * 0.5f;
                return Bone(grip, grip + dir, 0f, a.Fwd);
            }
            default:
            {
                var up = a.Up.Normalized();
                // Head parts use joint 2 with Z along Up and X along Fwd made perpendicular to it;
                // if Fwd is parallel to Up, X falls back to Vector3.Right.
                var fwd = a.Fwd - up * a.Fwd.Dot(up);
                fwd = fwd.LengthSquared() > 1e-6f ? fwd.Normalized() : Vector3.Right;
                return new Transform3D(new Basis(fwd, up.Cross(fwd), up), jt[2]);
            }
        }
    }

    static Transform3D Bone(Vector3 a, Vector3 b, float t, Vector3 fwd)
    {
        var d = b - a;
        float len = d.Length();
        var y = len > 1e-6f ? d / len : Vector3.Up;
        // When the bone is nearly parallel to Vector3.Back (|y.Z| ≥ 0.9) the facing direction is
        // the reference instead, so the cross product stays well defined.
        var refAxis = MathF.Abs(y.Z) < 0.9f ? Vector3.Back : fwd;
        var x = y.Cross(refAxis);
        x = x.LengthSquared() > 1e-8f ? x.Normalized() : Vector3.Right;
        // t = 0 puts the origin at a, t = 1 at b.
        return new Transform3D(new Basis(x, y, x.Cross(y)), a + d * t);
    }

    static Transform3D Frame(Vector3 o, Vector3 side, Vector3 up)
    {
        up = up.Normalized();
        // Removing the up component makes side perpendicular to up; the basis (side × up, side,
        // up) is right-handed with Z up.
        side -= up * side.Dot(up);
        side = side.LengthSquared() > 1e-8f ? side.Normalized() : Vector3.Left;
        return new Transform3D(new Basis(side.Cross(up), side, up), o);
    }

    public enum Id
    {
        /// <summary>
        /// Order matters: Xf reads slots as p % Side, so both sides must keep matching order before
        /// the single parts.
        /// </summary>
        ShoeL, SockL, BlouseL, ThighL, SleeveL, UpperL, ForeL, HandL, GloveL,
        ShoeR, SockR, BlouseR, ThighR, SleeveR, UpperR, ForeR, HandR, GloveR,
        Hips, Belt, Chest, Neck, Head, Hair, Crown, Bill, Helmet, FlapL, FlapR, Bat,
        Count,
    }

    /// <summary>The procedural bat's direction from the swing phase.</summary>
    internal static Vector3 BatDir(FigActor a)
    {
        float k = a.SwingK;
        // Before 0.3 the yaw eases from −2 by up to −0.25 with lift 0.85; from 0.3 to 0.6 it
        // sweeps forward by 2.45 while lift drops toward 0.05; after that it goes on by up to 2.6
        // while lift rises toward 0.5.
        float yaw = k < 0.3f ? -2f - 0.25f * FigPose.Ease(k / 0.3f)
                  : k < 0.6f ? -2.25f + 2.45f * FigPose.EaseIn((k - 0.3f) / 0.3f)
                  : 0.2f + 2.6f * FigPose.EaseOutQ((k - 0.6f) / 0.4f);
        float lift = k < 0.3f ? 0.85f
                   : k < 0.6f ? FigPose.Lerp(0.85f, 0.05f, FigPose.EaseIn((k - 0.3f) / 0.3f))
                   : FigPose.Lerp(0.05f, 0.5f, (k - 0.6f) / 0.4f);
        // Mirror flips the sideways component; lift is scaled by 1.6 before normalising, so it
        // tilts the bat rather than setting a height.
        return new Vector3(MathF.Cos(yaw), MathF.Sin(yaw) * (a.Mirror ? -1 : 1), lift * 1.6f).Normalized();
    }
}
