using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// TUAR-002 - One baked clip as plain runtime arrays: a value object the renderer samples each frame.
/// </summary>
public sealed class FigAnimClip
{
    // TUAR-002 - the head-forward and bat joints follow the body joints; MaxJ is the slot count.
    public const int HeadF = 17, BatK = 18, BatT = 19, MaxJ = 20;
    /// <summary>
    /// Name and Family default to empty so a clip without them never holds null.
    /// </summary>
    public string Name = "", Family = "";
    public int Frames, JointCount;
    /// <summary>
    /// With both at -1 the interval is empty and Loops is false.
    /// </summary>
    public int LoopA = -1, LoopB = -1;                                // half-open source interval; none if equal
    public float Rate, Duration, CycleUnits, SpeedUnits, TravelUnits;
    public bool Travel, Bat;
    public float[] J = [];                                            // Frames * JointCount * 3: godot x, y, z per joint
    public float[] Root = null;                                       // Frames * 3; null without a root track
    public Vector2 MarkBag, MarkBall;
    public bool HasBag, HasBall;
    public (string, float)[] Events = [];                             // claimed checkpoints, data-driven
    public float WindupT = -1, LiftT = -1, ReleaseT = -1, LaunchT = -1, ContactT = -1, CatchT = -1, FieldT = -1,
        ReadyT = -1, ImpactT = -1, LookT = -1, TrotT = -1, BagT = -1, RestT = -1, UpT = -1, HopT = -1, DropT = -1, DiveT = -1;
    /// <summary>
    /// Looping needs a non-empty interval; equal bounds, or LoopB below LoopA, play once and hold
    /// the last frame.
    /// </summary>
    public bool Loops => LoopB > LoopA;
    public float Event(string name, float fallback = -1f)
    {
        // First match wins, so a duplicate event name keeps its earliest entry; the lookup is
        // linear, which is why ResolveEvents caches the common names.
        foreach (var (n, t) in Events) if (n == name) return t;
        return fallback;
    }

    // Named event times, resolved once from the asset's event list.
    internal void ResolveEvents()
    {
        WindupT = Event("windup"); LiftT = Event("lift"); ReleaseT = Event("release"); LaunchT = Event("launch");
        ContactT = Event("contact"); CatchT = Event("catch"); FieldT = Event("field"); ReadyT = Event("ready");
        ImpactT = Event("impact"); LookT = Event("look"); TrotT = Event("trot"); BagT = Event("bag");
        RestT = Event("rest"); UpT = Event("up"); HopT = Event("hop"); DropT = Event("drop"); DiveT = Event("dive");
    }

    /// <summary>
    /// Mirror map: slot i is written to Swap[i], exchanging paired left and right joints (3/4, 5/6
    /// up to 15/16) while 0-2 and the head-forward and bat slots stay put.
    /// </summary>
    static readonly int[] Swap = [0, 1, 2, 4, 3, 6, 5, 8, 7, 10, 9, 12, 11, 14, 13, 16, 15, 17, 18, 19];

    /// <summary>Root position (x, y) at time t, clamped to the clip; mirror flips Y.</summary>
    public Vector2 RootAt(float t, bool mirror)
    {
        if (Root == null) return Vector2.Zero;
        // Unlike Sample, the root track never wraps on the loop: t past the end holds the final
        // root position.
        float f = Math.Clamp(t * Rate, 0, Frames - 1);
        // b is clamped so the last frame blends with itself instead of reading past the array.
        int a = (int)f, b = Math.Min(a + 1, Frames - 1);
        float k = f - a;
        float x = Root[a * 3] + (Root[b * 3] - Root[a * 3]) * k;
        float y = Root[a * 3 + 1] + (Root[b * 3 + 1] - Root[a * 3 + 1]) * k;
        return new(x, mirror ? -y : y);
    }

    /// <summary>Samples the whole figure into the scratch array buf and returns joint j.</summary>
    public Vector3 JointAt(float t, int j, bool mirror, Vector3[] buf)
    { Sample(t, buf, mirror, out _); return buf[j]; }

    public void Sample(float t, Vector3[] dst, bool mirror, out Vector3 root)
    {
        float f = t * Rate;
        // Double modulo keeps f inside [LoopA, LoopB) for negative offsets too: with LoopA 10,
        // LoopB 30 and f 5, (5-10)%20 is -5, then (-5+20)%20 is 15, giving frame 25.
        if (Loops) { float L = LoopB - LoopA; f = LoopA + ((f - LoopA) % L + L) % L; }
        // The clamp also covers time before frame 0 and loop bounds that run past the frame count.
        f = Math.Clamp(f, 0, Frames - 1);
        int a = (int)f, b = Math.Min(a + 1, Frames - 1);
        float w = f - a, s = mirror ? -1 : 1;
        // J is frame-major, so a frame's block starts at frame * JointCount * 3.
        int oa = a * JointCount * 3, ob = b * JointCount * 3;
        for (int i = 0; i < MaxJ; i++)
        {
            // Mirroring both negates Y and moves each side's joint to the opposite slot, so left
            // stays left in the flipped pose.
            int j = mirror ? Swap[i] : i;
            if (i >= JointCount) { dst[j] = Vector3.Zero; continue; }   // the no-bat skeleton carries 18 of the 20 slots
            int p = oa + i * 3, q = ob + i * 3;
            dst[j] = new(J[p] + (J[q] - J[p]) * w, (J[p + 1] + (J[q + 1] - J[p + 1]) * w) * s, J[p + 2] + (J[q + 2] - J[p + 2]) * w);
        }
        if (Root != null)
        {
            int oa3 = a * 3, ob3 = b * 3;
            // Root Z is negated with Y under mirroring as well, unlike the joints, where only Y
            // flips.
            root = new(Root[oa3] + (Root[ob3] - Root[oa3]) * w, (Root[oa3 + 1] + (Root[ob3 + 1] - Root[oa3 + 1]) * w) * s,
                   (Root[oa3 + 2] + (Root[ob3 + 2] - Root[oa3 + 2]) * w) * s);
        }
        else root = Vector3.Zero;
    }

    /// <summary>TUAR-012: blend two sampled figures (per-axis lerp) and re-set both arms so the 27 cm upper arm
    /// and the 24.5 cm forearm hold at the blend. a and dst may alias.</summary>
    public static void Blend(Vector3[] a, Vector3[] b, float w, Vector3[] dst)
    {
        // Lerp shortens limbs whose directions differ, so the arm lengths are restored below.
        for (int i = 0; i < MaxJ; i++) dst[i] = a[i].Lerp(b[i], w);
        const float r = .27f;
        for (int side = 0; side < 2; side++)
        {
            // Shoulders are slots 3-4, elbows 7-8 and wrists 9-10, one per side.
            int sh = 3 + side, el = 7 + side, wr = 9 + side;
            // The elbow is placed 0.27 along the blended shoulder-to-elbow direction; a shoulder
            // and elbow at the same point give a zero direction.
            Vector3 head = dst[sh] + (dst[el] - dst[sh]).Normalized() * r;
            // The wrist direction is taken from the old elbow, so the elbow must be overwritten
            // only after this line.
            dst[wr] = head + (dst[wr] - dst[el]).Normalized() * .245f;
            dst[el] = head;
        }
    }

    /// <summary>Write a sampled figure into an actor: the head is retargeted to the head-forward point and Derive
    /// recomputes the actor's facing, chest and up axes.</summary>
    public static void ToActor(Vector3[] s, FigActor a)
    {
        // Slots from HeadF upward (head-forward and bat) are not copied into the actor.
        for (int i = 0; i < HeadF; i++) a.J[i] = s[i];
        Vector3 hf = s[HeadF]; FigSkeleton.RetargetHead(a.J, ref hf);
        FigSkeleton.Derive(a.J, hf, out a.Fwd, out a.ChestN, out a.Up);
    }
}
