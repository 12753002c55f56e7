using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// A procedural figure pose as joint angles (radians) plus a root lift, for the times no baked clip covers the
/// motion. The presets are a right-hander's: the glove on the left hand, the throwing and back batting hand on the
/// right; a left-hander is the same pose drawn mirrored. <see cref="Solve"/> turns the angles into the figure's joint
/// slots in figure space (x forward, y left, z up, the units of <see cref="FigAnimClip"/>), feet on the ground.
/// </summary>
public struct FigPose
{
    // Torso: lean forward, twist left (about z) and side roll left; the head's nod (down is positive).
    public float Lean, Twist, Roll, Head;
    /// <summary>Extra height of the whole figure above the ground (figure units).</summary>
    public float Lift;
    // Legs: the thigh's pitch forward from hanging straight down, its splay outward, and the knee's bend.
    public float HipL, HipR, SplL, SplR, KneeL, KneeR;
    // Arms, in the torso's frame: the upper arm's pitch forward (0 hanging, π/2 straight ahead, π overhead) and
    // its abduction outward (negative = across the chest); the forearm's pitch and abduction the same way.
    public float ShL, ShR, AbL, AbR, FpL, FpR, FaL, FaR;

    // ─── body measures (figure units: the standing figure is 1.7492 tall to the top of the head) ───
    public const float Shin = 0.42f, Thigh = 0.42f, Torso = 0.47f, NeckUp = 0.16f, HipHalf = 0.1f,
                       ShoulderHalf = 0.19f, UpperArm = 0.27f, Forearm = 0.245f, AnkleH = 0.08f, HeadFwd = 0.3f;

    public static readonly FigPose Stand = new()
    {
        Lean = 0.04f, SplL = 0.08f, SplR = 0.08f, KneeL = 0.06f, KneeR = 0.06f,
        ShL = 0.1f, ShR = 0.1f, AbL = 0.15f, AbR = 0.15f, FpL = 0.35f, FpR = 0.35f, FaL = 0.1f, FaR = 0.1f,
    };

    public static readonly FigPose Ready = new()
    {
        Lean = 0.42f, Head = -0.2f, HipL = 0.5f, HipR = 0.5f, SplL = 0.28f, SplR = 0.28f, KneeL = 0.75f, KneeR = 0.75f,
        ShL = 0.75f, ShR = 0.75f, AbL = 0.3f, AbR = 0.3f, FpL = 1.35f, FpR = 1.35f, FaL = 0.2f, FaR = 0.2f,
    };

    /// <summary>The throwing arm cocked back, the glove arm pointing at the target, the stride taken.</summary>
    public static readonly FigPose Cock = new()
    {
        Twist = -0.75f, Lean = 0.05f, HipL = 0.45f, KneeL = 0.25f, SplL = 0.15f, HipR = -0.25f, KneeR = 0.35f, SplR = 0.2f,
        ShL = 1.45f, AbL = 0.35f, FpL = 1.6f, FaL = 0.2f, ShR = -0.35f, AbR = 1.35f, FpR = 2.9f, FaR = 0.5f,
    };

    /// <summary>After the release: the torso turned through and bent over, the arm finished across the body.</summary>
    public static readonly FigPose Follow = new()
    {
        Twist = 0.8f, Lean = 0.75f, Head = -0.3f, HipL = 0.55f, KneeL = 0.45f, SplL = 0.15f, HipR = -0.55f, KneeR = 0.9f, SplR = 0.1f,
        ShL = 0.4f, AbL = 0.6f, FpL = 0.9f, FaL = 0.3f, ShR = 1.1f, AbR = -0.5f, FpR = 0.5f, FaR = -0.6f,
    };

    /// <summary>The pitcher's leg kick, hands together at the chest.</summary>
    public static readonly FigPose Kick = new()
    {
        Twist = -0.45f, Lean = -0.05f, HipL = 1.45f, KneeL = 1.9f, SplL = 0.05f, KneeR = 0.12f, SplR = 0.08f,
        ShL = 0.7f, AbL = -0.3f, FpL = 2.0f, FaL = -0.6f, ShR = 0.7f, AbR = -0.3f, FpR = 2.0f, FaR = -0.6f,
    };

    /// <summary>The catcher's squat, glove out front.</summary>
    public static readonly FigPose Crouch = new()
    {
        Lean = 0.35f, Head = -0.3f, HipL = 1.45f, HipR = 1.45f, SplL = 0.55f, SplR = 0.55f, KneeL = 2.3f, KneeR = 2.3f,
        ShL = 1.25f, AbL = 0.15f, FpL = 1.5f, FaL = 0.1f, ShR = 0.5f, AbR = 0.3f, FpR = 1.2f, FaR = 0.2f,
    };

    /// <summary>The batting stance, hands up by the back shoulder.</summary>
    public static readonly FigPose Stance = new()
    {
        Lean = 0.22f, Twist = -0.15f, Head = -0.1f, HipL = 0.1f, HipR = 0.1f, SplL = 0.28f, SplR = 0.28f, KneeL = 0.35f, KneeR = 0.35f,
        ShL = 0.9f, AbL = -0.55f, FpL = 2.2f, FaL = -0.8f, ShR = 0.55f, AbR = 0.35f, FpR = 2.3f, FaR = -0.3f,
    };

    /// <summary>The load: weight back, front leg lifting, hands further back.</summary>
    public static readonly FigPose Load = new()
    {
        Lean = 0.2f, Twist = -0.4f, Head = -0.1f, HipL = 0.3f, KneeL = 0.5f, SplL = 0.2f, HipR = 0.05f, KneeR = 0.4f, SplR = 0.28f,
        ShL = 0.85f, AbL = -0.65f, FpL = 2.25f, FaL = -0.85f, ShR = 0.4f, AbR = 0.55f, FpR = 2.4f, FaR = -0.2f,
    };

    static readonly FigPose Contact = new()
    {
        Twist = 0.35f, Lean = 0.25f, HipL = 0.35f, KneeL = 0.2f, SplL = 0.25f, HipR = -0.15f, KneeR = 0.55f, SplR = 0.25f,
        ShL = 1.35f, AbL = -0.1f, FpL = 1.5f, ShR = 1.25f, AbR = -0.45f, FpR = 1.4f, FaR = -0.3f,
    };

    /// <summary>The swing's finish, wrapped high over the front shoulder.</summary>
    public static readonly FigPose Finish = new()
    {
        Twist = 1.0f, Lean = 0.15f, HipL = 0.1f, KneeL = 0.15f, SplL = 0.25f, HipR = -0.2f, KneeR = 0.7f, SplR = 0.2f,
        ShL = 1.9f, AbL = 0.5f, FpL = 2.6f, FaL = 0.3f, ShR = 1.7f, AbR = -0.6f, FpR = 2.4f, FaR = -0.2f,
    };

    /// <summary>Full-length dive, body flat, glove reaching past the head.</summary>
    public static readonly FigPose Layout = new()
    {
        Lean = 1.5f, Head = -0.6f, HipL = -1.35f, KneeL = 0.35f, SplL = 0.1f, HipR = -1.2f, KneeR = 0.6f, SplR = 0.15f,
        ShL = 2.9f, AbL = 0.15f, FpL = 3.0f, FaL = 0.1f, ShR = 2.6f, AbR = 0.3f, FpR = 2.7f, FaR = 0.2f,
    };

    /// <summary>Feet-first slide: leaning back, lead leg out, the other tucked, hands up.</summary>
    public static readonly FigPose Slide = new()
    {
        Lean = -1.25f, Head = 0.4f, HipL = 1.45f, KneeL = 0.15f, SplL = 0.05f, HipR = 1.0f, KneeR = 1.7f, SplR = 0.2f,
        ShL = 2.3f, AbL = 0.4f, FpL = 2.6f, FaL = 0.3f, ShR = 2.1f, AbR = 0.5f, FpR = 2.4f, FaR = 0.4f,
    };

    /// <summary>One knee down, on the way back up.</summary>
    public static readonly FigPose Kneel = new()
    {
        Lean = 0.2f, HipL = 1.5f, KneeL = 1.55f, SplL = 0.15f, HipR = -0.1f, KneeR = 1.6f, SplR = 0.15f,
        ShL = 0.5f, AbL = 0.2f, FpL = 1.0f, FaL = 0.1f, ShR = 0.3f, AbR = 0.2f, FpR = 0.6f, FaR = 0.1f,
    };

    /// <summary>Down on a ground ball, glove low in front.</summary>
    public static readonly FigPose Field = new()
    {
        Lean = 1.05f, Head = -0.7f, HipL = 0.95f, HipR = 0.95f, SplL = 0.5f, SplR = 0.5f, KneeL = 1.05f, KneeR = 1.05f,
        ShL = 0.35f, AbL = 0.15f, FpL = 0.3f, FaL = 0.1f, ShR = 0.25f, AbR = 0.2f, FpR = 0.25f, FaR = 0.1f,
    };

    /// <summary>Glove up for a ball overhead.</summary>
    public static readonly FigPose Reach = new()
    {
        Lean = -0.08f, Head = -0.6f, SplL = 0.12f, SplR = 0.12f, KneeL = 0.1f, KneeR = 0.1f,
        ShL = 2.85f, AbL = 0.15f, FpL = 2.95f, FaL = 0.1f, ShR = 1.2f, AbR = 0.35f, FpR = 1.6f, FaR = 0.3f,
    };

    /// <summary>The first baseman's stretch toward the throw.</summary>
    public static readonly FigPose Stretch = new()
    {
        Lean = 0.75f, HipL = 1.15f, KneeL = 0.35f, SplL = 0.2f, HipR = -0.85f, KneeR = 0.12f, SplR = 0.1f,
        ShL = 1.55f, AbL = 0.2f, FpL = 1.6f, FaL = 0.15f, ShR = 0.35f, AbR = 0.4f, FpR = 0.6f, FaR = 0.2f,
    };

    /// <summary>Glove down at the bag for the tag.</summary>
    public static readonly FigPose Tag = new()
    {
        Lean = 0.95f, Head = -0.5f, HipL = 0.8f, HipR = 0.8f, SplL = 0.35f, SplR = 0.35f, KneeL = 0.95f, KneeR = 0.95f,
        ShL = 0.55f, AbL = 0.05f, FpL = 0.25f, ShR = 0.3f, AbR = 0.3f, FpR = 0.8f, FaR = 0.1f,
    };

    static readonly FigPose Set = new()
    {
        Lean = 0.05f, SplL = 0.1f, SplR = 0.1f, KneeL = 0.1f, KneeR = 0.1f,
        ShL = 0.6f, AbL = -0.3f, FpL = 1.9f, FaL = -0.6f, ShR = 0.6f, AbR = -0.3f, FpR = 1.9f, FaR = -0.6f,
    };

    static readonly FigPose Release = new()
    {
        Twist = 0.45f, Lean = 0.5f, HipL = 0.75f, KneeL = 0.45f, SplL = 0.15f, HipR = -0.5f, KneeR = 0.5f, SplR = 0.1f,
        ShL = 0.6f, AbL = 0.6f, FpL = 1.0f, FaL = 0.3f, ShR = 2.2f, AbR = 0.9f, FpR = 2.0f, FaR = 0.4f,
    };

    // ─── builders ───

    /// <summary>The same pose raised by l above the ground.</summary>
    public readonly FigPose WithLift(float l) { var p = this; p.Lift += l; return p; }

    /// <summary>Per-angle blend from a (t = 0) to b (t = 1).</summary>
    public static FigPose Mix(in FigPose a, in FigPose b, float t) => new()
    {
        Lean = Lerp(a.Lean, b.Lean, t), Twist = Lerp(a.Twist, b.Twist, t), Roll = Lerp(a.Roll, b.Roll, t),
        Head = Lerp(a.Head, b.Head, t), Lift = Lerp(a.Lift, b.Lift, t),
        HipL = Lerp(a.HipL, b.HipL, t), HipR = Lerp(a.HipR, b.HipR, t), SplL = Lerp(a.SplL, b.SplL, t),
        SplR = Lerp(a.SplR, b.SplR, t), KneeL = Lerp(a.KneeL, b.KneeL, t), KneeR = Lerp(a.KneeR, b.KneeR, t),
        ShL = Lerp(a.ShL, b.ShL, t), ShR = Lerp(a.ShR, b.ShR, t), AbL = Lerp(a.AbL, b.AbL, t), AbR = Lerp(a.AbR, b.AbR, t),
        FpL = Lerp(a.FpL, b.FpL, t), FpR = Lerp(a.FpR, b.FpR, t), FaL = Lerp(a.FaL, b.FaL, t), FaR = Lerp(a.FaR, b.FaR, t),
    };

    /// <summary>The run cycle at gait phase ph (radians, one stride per turn) and effort k (0 a jog, 1 a sprint).</summary>
    public static FigPose Run(float ph, float k)
    {
        float s = MathF.Sin(ph), c = MathF.Cos(ph);
        // The leg swinging forward folds its knee; the one pushing back stays long.
        float swingL = MathF.Max(0f, MathF.Sin(ph + 0.9f)), swingR = MathF.Max(0f, -MathF.Sin(ph + 0.9f));
        return new FigPose
        {
            Lean = 0.12f + 0.22f * k, Head = -0.1f, Lift = 0.07f * k * MathF.Abs(c),
            HipL = 0.15f + 0.85f * k * s, HipR = 0.15f - 0.85f * k * s, SplL = 0.06f, SplR = 0.06f,
            KneeL = 0.25f + k * (0.35f + 1.1f * swingL), KneeR = 0.25f + k * (0.35f + 1.1f * swingR),
            ShL = 0.2f - 0.9f * k * s, ShR = 0.2f + 0.9f * k * s, AbL = 0.15f, AbR = 0.15f,
            FpL = 1.7f - 0.9f * k * s, FpR = 1.7f + 0.9f * k * s, FaL = 0.1f, FaR = 0.1f,
        };
    }

    /// <summary>Locomotion over a base pose: standing still gives the base, moving blends in the run cycle,
    /// harder the faster (spd in world metres per second, ph the gait phase).</summary>
    public static FigPose Loco(in FigPose a, float spd, float ph)
    {
        float w = Math.Clamp(spd / 1.5f, 0f, 1f);
        if (w <= 0f) return a;
        return Mix(a, Run(ph, Math.Clamp(spd / 7f, 0.2f, 1f)), w);
    }

    /// <summary>The fielder's split step: a small hop into the base pose, t running 0..1 over the hop.</summary>
    public static FigPose SplitStep(in FigPose a, float t)
    {
        var p = a.WithLift(0.09f * MathF.Sin(MathF.PI * Math.Clamp(t, 0f, 1f)));
        // Knees give on the landing, the back half of the hop.
        float give = 0.25f * MathF.Max(0f, MathF.Sin(MathF.PI * Math.Clamp(t * 1.5f - 0.5f, 0f, 1f)));
        p.KneeL += give; p.KneeR += give;
        return p;
    }

    /// <summary>The pitching motion at phase t: set, leg kick, cocked stride, release at 0.65, follow-through at 1.</summary>
    public static FigPose Pitch(float t)
    {
        if (t < 0.22f) return Mix(Set, Kick, Ease(t / 0.22f));
        if (t < 0.45f) return Mix(Kick, Cock, Ease((t - 0.22f) / 0.23f));
        if (t < 0.65f) return Mix(Cock, Release, EaseIn((t - 0.45f) / 0.2f));
        return Mix(Release, Follow, EaseOutQ((t - 0.65f) / 0.35f));
    }

    /// <summary>The swing at phase k, on the same three phases as the bat (see FigParts): load to 0.3, swing to
    /// 0.6, follow-through to 1.</summary>
    public static FigPose Swing(float k)
    {
        if (k < 0.3f) return Mix(Stance, Load, Ease(k / 0.3f));
        if (k < 0.6f) return Mix(Load, Contact, EaseIn((k - 0.3f) / 0.3f));
        return Mix(Contact, Finish, EaseOutQ((k - 0.6f) / 0.4f));
    }

    // ─── easing ───

    /// <summary>Smoothstep, clamped to 0..1.</summary>
    public static float Ease(float t) { t = Math.Clamp(t, 0f, 1f); return t * t * (3f - 2f * t); }
    /// <summary>Quadratic ease-in, clamped.</summary>
    public static float EaseIn(float t) { t = Math.Clamp(t, 0f, 1f); return t * t; }
    /// <summary>Quadratic ease-out, clamped.</summary>
    public static float EaseOutQ(float t) { t = Math.Clamp(t, 0f, 1f); return 1f - (1f - t) * (1f - t); }
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    // ─── forward kinematics ───

    static Vector3 RotZ(Vector3 v, float a) { float c = MathF.Cos(a), s = MathF.Sin(a); return new(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z); }
    static Vector3 RotY(Vector3 v, float a) { float c = MathF.Cos(a), s = MathF.Sin(a); return new(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c); }
    static Vector3 RotX(Vector3 v, float a) { float c = MathF.Cos(a), s = MathF.Sin(a); return new(v.X, v.Y * c - v.Z * s, v.Y * s + v.Z * c); }

    /// <summary>A limb direction from its pitch p (0 down, π/2 forward) and abduction a toward side (+1 left).</summary>
    static Vector3 Limb(float p, float a, float side)
    {
        float ca = MathF.Cos(a);
        return new Vector3(MathF.Sin(p) * ca, side * MathF.Sin(a), -MathF.Cos(p) * ca);
    }

    /// <summary>Writes the pose's joints into dst (at least <see cref="FigAnimClip.MaxJ"/> slots, figure space):
    /// the body joints, the head-forward point in <see cref="FigAnimClip.HeadF"/>, the bat slots zeroed. The lowest
    /// body part rests on the ground, then the whole figure is raised by <see cref="Lift"/>.</summary>
    public readonly void Solve(Vector3[] dst)
    {
        float tw = Twist, lean = Lean, roll = Roll;
        Vector3 T(Vector3 v) => RotZ(RotY(RotX(v, -roll), lean), tw);
        Vector3 P(Vector3 v) => RotZ(v, tw * 0.35f);             // the pelvis follows a third of the twist
        var pel = Vector3.Zero;
        var sc = pel + T(new Vector3(0f, 0f, Torso));
        dst[FigJoints.Pelvis] = pel;
        dst[FigJoints.ShoulderC] = sc;
        var head = sc + T(RotY(new Vector3(0f, 0f, NeckUp), Head * 0.5f));
        dst[FigJoints.Head] = head;
        dst[FigAnimClip.HeadF] = head + T(RotY(new Vector3(HeadFwd, 0f, 0f), Head));
        for (int side = 0; side < 2; side++)
        {
            bool left = side == 0; float sg = left ? 1f : -1f;
            var sh = sc + T(new Vector3(0f, sg * ShoulderHalf, -0.03f));
            var el = sh + T(Limb(left ? ShL : ShR, left ? AbL : AbR, sg)) * UpperArm;
            var wr = el + T(Limb(left ? FpL : FpR, left ? FaL : FaR, sg)) * Forearm;
            dst[left ? FigJoints.ShoulderL : FigJoints.ShoulderR] = sh;
            dst[left ? FigJoints.ElbowL : FigJoints.ElbowR] = el;
            dst[left ? FigJoints.WristL : FigJoints.WristR] = wr;
            float h = left ? HipL : HipR, sp = left ? SplL : SplR, kn = left ? KneeL : KneeR;
            var hip = pel + P(new Vector3(0f, sg * HipHalf, -0.02f));
            var knee = hip + P(Limb(h, sp, sg)) * Thigh;
            float shinP = h - kn;
            var ankle = knee + P(Limb(shinP, sp * 0.6f, sg)) * Shin;
            // The foot stays near flat, pointing a little out; a leg swept far back points the toe down.
            float down = Math.Clamp((-shinP - 0.6f) * 0.9f, 0f, 1.2f);
            var foot = P(new Vector3(MathF.Cos(down), sg * 0.18f, -MathF.Sin(down)).Normalized()) * FigMeshes.ToeLen;
            dst[left ? FigJoints.HipL : FigJoints.HipR] = hip;
            dst[left ? FigJoints.KneeL : FigJoints.KneeR] = knee;
            dst[left ? FigJoints.AnkleL : FigJoints.AnkleR] = ankle;
            dst[left ? FigJoints.FootL : FigJoints.FootR] = ankle + foot;
        }
        // Rest the lowest part on the ground: each joint with the thickness of the part around it.
        float low = float.MaxValue;
        void Under(int j, float r) { float z = dst[j].Z - r; if (z < low) low = z; }
        Under(FigJoints.AnkleL, AnkleH); Under(FigJoints.AnkleR, AnkleH);
        Under(FigJoints.FootL, 0.03f); Under(FigJoints.FootR, 0.03f);
        Under(FigJoints.KneeL, 0.07f); Under(FigJoints.KneeR, 0.07f);
        Under(FigJoints.WristL, 0.05f); Under(FigJoints.WristR, 0.05f);
        Under(FigJoints.ElbowL, 0.06f); Under(FigJoints.ElbowR, 0.06f);
        Under(FigJoints.Pelvis, 0.12f); Under(FigJoints.HipL, 0.1f); Under(FigJoints.HipR, 0.1f);
        Under(FigJoints.ShoulderL, 0.09f); Under(FigJoints.ShoulderR, 0.09f); Under(FigJoints.Head, 0.19f);
        var up = new Vector3(0f, 0f, Lift - low);
        for (int i = 0; i <= FigAnimClip.HeadF; i++) dst[i] += up;
        dst[FigAnimClip.BatK] = dst[FigAnimClip.BatT] = Vector3.Zero;
    }
}
