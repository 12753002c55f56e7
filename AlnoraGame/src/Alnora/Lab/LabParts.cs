using System;
using Godot;
using Alnora.Game.Duel;

namespace Alnora.Lab;

/// <summary>
/// Everything about the figure, named the same everywhere: the body pieces, which mesh each one uses, where they sit
/// on the joints, what colour they are, and whether they show.
/// </summary>
public static class LabParts
{
    /// <summary>
    /// Pieces per limb; the left limb's ids are 0..8 and the right's 9..17, so id % Side gives the
    /// same slot on either side and id &lt; Side means left.
    /// </summary>
    private const int Side = 9;

    /// <summary>
    /// The order matters: Xf treats every id below Hips as a limb piece, and Count sizes the rig's
    /// arrays, so it must stay last.
    /// </summary>
    public enum Id
    {
        ShoeL, SockL, BlouseL, ThighL, SleeveL, UpperL, ForeL, HandL, GloveL,          // 0..8  (the left limb)
        ShoeR, SockR, BlouseR, ThighR, SleeveR, UpperR, ForeR, HandR, GloveR,           // 9..17 (the right limb)
        Hips, Belt, Chest, Neck, Head, Hair, Crown, Bill, Helmet, FlapL, FlapR, Bat, Count,
    }

    /// <summary>
    /// Sim space has Z up and Y forward; Godot has Y up, so sim Z becomes height and sim Y becomes
    /// -Z. For example, (1, 2, 3) maps to (1, 3, -2).
    /// </summary>
    public static Vector3 G(Vector3 w) => new(w.X, w.Z, -w.Y);                          // sim → Godot ground
    /// <summary>The root transform: facing from the heading, scale, and the base's own position.</summary>
    public static Transform3D Root(FigActor a, float s) =>
        new(new Basis(new Vector3(MathF.Cos(a.Hd) * s, 0, -MathF.Sin(a.Hd) * s), new Vector3(-MathF.Sin(a.Hd) * s, 0, -MathF.Cos(a.Hd) * s),
                      Vector3.Up * s), new(a.Pos.X, a.Z0, -a.Pos.Y));

    /// <summary>
    /// Bat is the fallback, so any new id added without its own arm here gets the bat mesh.
    /// </summary>
    public static LabMesh MeshOf(Id p) => p switch
    {
        Id.ShoeL or Id.ShoeR => LabMesh.Shoe,
        Id.SockL or Id.SockR => LabMesh.Sock,
        Id.BlouseL or Id.BlouseR => LabMesh.Blouse,
        Id.ThighL or Id.ThighR => LabMesh.Thigh,
        Id.SleeveL or Id.SleeveR => LabMesh.Sleeve,
        Id.UpperL or Id.UpperR => LabMesh.Upper,
        Id.ForeL or Id.ForeR => LabMesh.Fore,
        Id.HandL or Id.HandR => LabMesh.Hand,
        Id.GloveL or Id.GloveR => LabMesh.Glove,
        Id.Hips => LabMesh.Hips, Id.Belt => LabMesh.Belt, Id.Chest => LabMesh.Chest, Id.Neck => LabMesh.Neck,
        Id.Head => LabMesh.Head,
        Id.Hair => LabMesh.Hair,
        Id.Crown => LabMesh.Crown,
        Id.Bill => LabMesh.Bill, Id.Helmet => LabMesh.Helmet, Id.FlapL => LabMesh.FlapL, Id.FlapR => LabMesh.FlapR,
        _ => LabMesh.Bat,
    };

    /// <summary>Which pieces show: the glove goes on the hand that doesn't throw, the crown or the helmet with its
    /// flap, the bat while the swing lasts, and the hair only while the face isn't drawn.</summary>
    public static bool Used(Id p, FigActor a)
    {
        // With no kit the figure counts as right-throwing, so the glove goes on the left hand;
        // with NoGlove set, both hands are bare.
        bool gloveL = !a.NoGlove && !(a.Kit?.ThrowsL ?? false);
        bool gloveR = !a.NoGlove && (a.Kit?.ThrowsL ?? false);
        return p switch
        {
            Id.HandL => !gloveL, Id.GloveL => gloveL,
            Id.HandR => !gloveR, Id.GloveR => gloveR,
            Id.Crown => !a.Helmet,
            Id.Helmet => a.Helmet,
            Id.FlapL => a.Helmet && !a.Mirror,
            Id.FlapR => a.Helmet && a.Mirror,
            // Gone once the swing's finished
            Id.Bat => a.Role == FigRole.Batter && a.SwingK < 1f,
            Id.Hair => !LabParams.P.Head.On,
            _ => true,
        };
    }

    /// <summary>The player's colour over whatever the team says — from the machine's params, so clicking a swatch
    /// takes effect the same frame it's clicked. Falls through to the given colour otherwise.</summary>
    public static Color Over(Id p, Color c)
    {
        // The first key that matches the piece's name, ignoring case, with a valid HTML colour
        // wins; keys that don't parse are skipped rather than failing.
        foreach (var (k, v) in LabParams.P.PieceColors)
            if (string.Equals(k, p.ToString(), System.StringComparison.OrdinalIgnoreCase) && Color.HtmlIsValid(v))
                return Color.FromHtml(v);
        return c;
    }

    public static Color ColorOf(Id p, FigKit k) => Over(p, BaseColorOf(p, k));
    static Color BaseColorOf(Id p, FigKit k)
    {
        // This assumes a non-null kit with a Skin index inside FigKit.Skins; callers check the kit
        // first.
        var t = k.Team;
        var skin = FigKit.Skins[k.Skin];
        return p switch
        {
            Id.ShoeL or Id.ShoeR => LabMats.Shoe,
            Id.SockL or Id.SockR => t.Sleeve,
            Id.BlouseL or Id.BlouseR => t.Pants,
            Id.ThighL or Id.ThighR => t.Pants,
            Id.UpperL or Id.UpperR or Id.ForeL or Id.ForeR or Id.HandL or Id.HandR => skin,
            Id.SleeveL or Id.SleeveR => t.Sleeve,
            Id.GloveL or Id.GloveR => LabMats.Leather,
            Id.Hips => t.Pants, Id.Belt => t.Sleeve, Id.Chest => t.Body,
            Id.Neck => skin.Darkened(0.08f), Id.Head => skin, Id.Hair => LabMats.Hair,
            Id.Crown or Id.Helmet or Id.FlapL or Id.FlapR => t.Cap,
            Id.Bill => t.Cap.Darkened(0.2f),
            _ => LabMats.BatC,
        };
    }

    /// <summary>Where each piece sits: limb pieces along their bone, hips, belt and chest as bands across the body,
    /// the bat from the hands, and the head in the figure's own frame.</summary>
    public static Transform3D Xf(FigActor a, Id p)
    {
        var j = a.J;
        // Limb pieces are placed by their slot within the limb; everything from Hips on is placed
        // by name below.
        if ((int)p < (int)Id.Hips)
        {
            bool left = (int)p < Side;
            int k = (int)p % Side;
            // The joints are picked once per side, so the slot switch below stays the same for
            // both limbs.
            int foot = left ? FigJoints.FootL : FigJoints.FootR, ankle = left ? FigJoints.AnkleL : FigJoints.AnkleR;
            int knee = left ? FigJoints.KneeL : FigJoints.KneeR, hip = left ? FigJoints.HipL : FigJoints.HipR;
            int shoulder = left ? FigJoints.ShoulderL : FigJoints.ShoulderR, elbow = left ? FigJoints.ElbowL : FigJoints.ElbowR;
            int wrist = left ? FigJoints.WristL : FigJoints.WristR;
            return k switch
            {
                0 => Bone(j[ankle], j[foot], 0, a.Fwd),                    // shoe
                1 => Bone(j[ankle], j[knee], 0, a.Fwd),                    // sock
                2 => Bone(j[knee], j[ankle], 0, a.Fwd),                    // blouse
                3 => Bone(j[hip], j[knee], 0, a.Fwd),                      // thigh
                4 => Bone(j[shoulder], j[elbow], 0, a.Fwd),                // sleeve
                5 => Bone(j[shoulder], j[elbow], LabMeshes.SleeveK, a.Fwd), // upper arm, starting below the sleeve
                6 => Bone(j[elbow], j[wrist], 0, a.Fwd),                   // forearm
                _ => Bone(j[elbow], j[wrist], 1, a.Fwd),                   // hand or glove, at the wrist
            };
        }
        switch (p)
        {
            case Id.Hips:
            case Id.Belt:
                // Hips and belt share one frame; they differ only by mesh.
                return Frame(j[FigJoints.Pelvis], j[FigJoints.HipL] - j[FigJoints.HipR], a.Up);
            case Id.Chest:
                return Frame(j[FigJoints.Pelvis], j[FigJoints.ShoulderL] - j[FigJoints.ShoulderR], a.Up);
            case Id.Neck:
                return Bone(j[FigJoints.ShoulderC], j[FigJoints.Head], 0, a.Fwd);
            case Id.Bat:
            {
                // The bat's grip-to-barrel: windup up and back, then through, and the followthrough with it.
                float sw = a.SwingK;
                // Three phases over SwingK 0..1: the windup to 0.3 raises the rake from -2 to
                // -2.25 rad, the swing to 0.6 brings it to 0.2, and the followthrough to 1 carries
                // it to 2.8.
                float rake = sw < 0.3f ? -2f - 0.25f * FigPose.Ease(sw / 0.3f)
                     : sw < 0.6f ? -2.25f + 2.45f * FigPose.EaseIn((sw - 0.3f) / 0.3f)
                     : 0.2f + 2.6f * FigPose.EaseOutQ((sw - 0.6f) / 0.4f);
                // Flat is the bat's lean out of the swing plane: it holds at 0.85, drops to 0.05
                // through the swing, and eases back to 0.5.
                float flat = sw < 0.3f ? 0.85f
                     : sw < 0.6f ? FigPose.Lerp(0.85f, 0.05f, FigPose.EaseIn((sw - 0.3f) / 0.3f))
                     : FigPose.Lerp(0.05f, 0.5f, (sw - 0.6f) / 0.4f);
                // Mirror flips the side the bat rakes to. The result is normalized, so grip + d is
                // always one unit from the grip.
                var d = new Vector3(MathF.Cos(rake), MathF.Sin(rake) * (a.Mirror ? -1 : 1), flat * 1.6f).Normalized();
                var grip = (j[FigJoints.WristL] + j[FigJoints.WristR]) * 0.5f;
                return Bone(grip, grip + d, 0, a.Fwd);
            }
            default:
            {
                // The head: up along the figure's up, facing its forward, at the head joint.
                var up = a.Up.Normalized();
                var fwd = a.Fwd - up * a.Fwd.Dot(up);
                // If forward is parallel to up, nothing is left after projecting, so a fixed axis
                // stands in to keep the basis valid.
                fwd = fwd.LengthSquared() > 1e-6f ? fwd.Normalized() : Vector3.Right;
                return new Transform3D(new Basis(fwd, up.Cross(fwd), up), j[FigJoints.Head]);
            }
        }
    }

    /// <summary>One bone's frame: Y along the bone, placed a fraction <paramref name="t"/> of the way from a to b.</summary>
    static Transform3D Bone(Vector3 a, Vector3 b, float t, Vector3 fwd)
    {
        var d = b - a;
        float len = d.Length();
        // A zero-length bone still gets a valid frame, pointing up.
        var x = len > 1e-6f ? d / len : Vector3.Up;
        // The helper axis changes to fwd when the bone runs almost along Z, so the cross product
        // never collapses.
        var tmp = MathF.Abs(x.Z) < 0.9f ? Vector3.Back : fwd;
        var z = x.Cross(tmp);
        z = z.LengthSquared() > 1e-8f ? z.Normalized() : Vector3.Right;
        // t picks the point along the bone: 0 puts the piece at a, and 1 puts it at b.
        return new Transform3D(new Basis(z, x, z.Cross(x)), a + d * t);
    }

    static Transform3D Frame(Vector3 o, Vector3 side, Vector3 up)
    {
        up = up.Normalized();
        // The side is projected flat against up, so a tilted hip or shoulder line still gives an
        // orthogonal basis.
        side -= up * side.Dot(up);
        side = side.LengthSquared() > 1e-8f ? side.Normalized() : Vector3.Left;
        return new Transform3D(new Basis(side.Cross(up), side, up), o);
    }
}
