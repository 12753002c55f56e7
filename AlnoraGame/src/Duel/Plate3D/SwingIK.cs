/*
 * A skeleton modifier that, every frame, moves both hands and the bat they hold. It rotates the
 * hands by Tilt around a point near the base of the bat bone, adds the offset Shift, and places
 * each arm with a two-bone IK solve. Bone indices are looked up on first use and cached for each
 * skeleton by Bind. A Weight of zero or less turns the modifier off. When a target is out of
 * reach, the offset is shortened, and ReachLoss reports how much of it was dropped.
 */
using Godot;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>IK de dos huesos por brazo: lleva las manos (y con ellas la vara) desplazadas e inclinadas.
/// Todo se mide contra el esqueleto REAL.</summary>
public sealed partial class SwingIK : SkeletonModifier3D
{
    public float Weight;
    /// <summary>
    /// Shift is read with Z as up: (x, y, z) becomes (x, z, -y) before being rotated into the
    /// skeleton's space.
    /// </summary>
    public Vector3 Shift;
    public float Tilt;
    /// <summary>
    /// _la = -1 marks the modifier as unbound, so Bind looks the bones up again.
    /// </summary>
    int _la = -1, _lf, _lh, _ra, _rf, _rh, _bat;
    Skeleton3D _sk;
    /// <summary>Distancia del desplazamiento que no cabía llegando (0 = cupo todo).</summary>
    public float ReachLoss { get; private set; }

    bool Bind(Skeleton3D sk)
    {
        if (_sk == sk && _la >= 0) return true;
        _sk = sk;
        _la = sk.FindBone("LeftArm"); _lf = sk.FindBone("LeftForeArm"); _lh = sk.FindBone("LeftHand");
        _ra = sk.FindBone("RightArm"); _rf = sk.FindBone("RightForeArm"); _rh = sk.FindBone("RightHand");
        _bat = sk.FindBone("BatBone");
        // When no bone is named "BatBone", the last bone whose name starts with "Bat" is used.
        if (_bat < 0) for (int i = 0; i < sk.GetBoneCount(); i++) if (sk.GetBoneName(i).StartsWith("Bat")) _bat = i;
        // On failure _la is reset to -1, so the lookup is retried on the next frame.
        if (_la < 0 || _lf < 0 || _lh < 0 || _ra < 0 || _rf < 0 || _rh < 0 || _bat < 0) { _la = -1; return false; }
        return true;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        ReachLoss = 0;
        if (Weight <= 0 || GetSkeleton() is not { } sk || !Bind(sk)) return;
        Basis gs = sk.GlobalTransform.AffineInverse().Basis;
        Vector3 off = gs * new Vector3(Shift.X, Shift.Z, -Shift.Y);

        // giro = arco vara→inclinación aplicado también a las manos, no solo a la vara.
        Vector3 a = (gs * Vector3.Up).Normalized();   // arriba/eje del cuerpo, en su espacio local
        Transform3D bat = sk.GetBoneGlobalPose(_bat);
        Vector3 v = bat.Basis.Y.Normalized();
        Vector3 pivot = bat.Origin + v * 0.1f;   // la vara gira ~10 cm desde su base, no desde el codo
        Basis tilt = Basis.Identity;
        if (Tilt != 0)
        {
            // The rotation axis is perpendicular to both the bat and the body's up axis. If the
            // bat points along that axis, no tilt is applied.
            Vector3 ax = v.Cross(-a);
            float al = ax.Length();
            if (al > 0.0001f) tilt = new Basis(ax / al, Tilt);
        }
        Transform3D lh = sk.GetBoneGlobalPose(_lh), rh = sk.GetBoneGlobalPose(_rh);
        Vector3 lTarget = pivot + tilt * (lh.Origin - pivot), rTarget = pivot + tilt * (rh.Origin - pivot);

        // el desplazamiento se recorta a pasos de 0.2 hasta que ambos brazos llegan.
        float scale = 1;
        // Tries the offset at 1, 0.8, 0.6, 0.4 and 0.2, and stops at the first scale both arms can
        // reach. If none fits, the loop ends with scale near zero.
        for (int k = 0; k < 6 && scale > 0; scale -= 0.2f, k++)
            if (Reach(sk, _la, _lf, _lh, lTarget + off * scale) && Reach(sk, _ra, _rf, _rh, rTarget + off * scale)) break;
        scale = Mathf.Max(0, scale);
        // For example, an offset 0.5 long that fit at scale 0.6 gives a ReachLoss of 0.2.
        ReachLoss = (1 - scale) * off.Length();
        Solve(sk, _la, _lf, _lh, new Transform3D(tilt * lh.Basis, lTarget + off * scale));
        Solve(sk, _ra, _rf, _rh, new Transform3D(tilt * rh.Basis, rTarget + off * scale));
    }

    static bool Reach(Skeleton3D sk, int a, int f, int h, Vector3 w)
    {
        Vector3 A = sk.GetBoneGlobalPose(a).Origin, F = sk.GetBoneGlobalPose(f).Origin, T = sk.GetBoneGlobalPose(h).Origin;
        // Only 98.5% of the arm length counts as reachable, so a target is never accepted at a
        // fully straight arm.
        return (w - A).Length() <= 0.985f * ((F - A).Length() + (T - F).Length());
    }

    static void Solve(Skeleton3D sk, int a, int f, int h, Transform3D target)
    {
        var ta = sk.GetBoneGlobalPose(a); var tf = sk.GetBoneGlobalPose(f); var th = sk.GetBoneGlobalPose(h);
        Vector3 A = ta.Origin, F = tf.Origin, T = th.Origin;
        float L1 = (F - A).Length(), L2 = (T - F).Length();
        Vector3 d = target.Origin - A;
        // The distance is clamped between the shortest and longest lengths the two bones can span.
        // The 0.9995 factor keeps the arm from locking straight.
        float dist = Mathf.Clamp(d.Length(), Mathf.Abs(L1 - L2) + 0.001f, (L1 + L2) * 0.9995f);
        Vector3 n = d.Normalized();
        // The elbow bends in the plane that holds the current elbow, so it stays on the same side.
        // The hand is used when the elbow lies on the line, and the solve gives up when both do.
        Vector3 p = F - A; Vector3 perp = p - n * p.Dot(n);
        if (perp.LengthSquared() < 1e-8f) { Vector3 pt = T - A; perp = pt - n * pt.Dot(n); }
        if (perp.LengthSquared() < 1e-8f) return;
        perp = perp.Normalized();
        // By the law of cosines, cx is the cosine of the shoulder angle between the target line
        // and the upper arm.
        float cx = Mathf.Clamp((L1 * L1 + dist * dist - L2 * L2) / (2 * L1 * dist), -1, 1), sy = Mathf.Sqrt(1 - cx * cx);
        Vector3 elbow = A + n * (L1 * cx) + perp * (L1 * sy);
        Basis ra = Arc(F - A, elbow - A);
        sk.SetBoneGlobalPose(a, new Transform3D(ra * ta.Basis, A));
        Vector3 wrist = elbow + ra * (T - F);
        Vector3 endP = A + n * dist;
        Basis rf = Arc(wrist - elbow, endP - elbow);
        sk.SetBoneGlobalPose(f, new Transform3D(rf * ra * tf.Basis, elbow));
        // The hand goes to endP, which differs from the target when the distance was clamped.
        sk.SetBoneGlobalPose(h, new Transform3D(target.Basis, endP));
    }

    static Basis Arc(Vector3 from, Vector3 to)
    {
        from = from.Normalized(); to = to.Normalized();
        // Directions that are almost parallel return no rotation, which avoids building a
        // quaternion from a degenerate arc.
        if (from.Dot(to) > 0.999999f) return Basis.Identity;
        return new Basis(new Quaternion(from, to));
    }
}
