/*
 * Draws a baseball for two tracked slots, indexed by k (0 or 1), in several selectable looks, and
 * keeps per-slot motion state between frames. Track is called with screen position, radius, height
 * and time. It smooths velocity, publishes the latest values in the Qa fields, and advances both a
 * 3D orientation and a 2D seam angle by spin kind and turns per second. Draw picks a look from
 * Style and reads the stored seam angle and velocity, so Track should run before Draw for the same
 * slot. The helpers fill shared static point buffers, so each result must be used before the next
 * call.
 */
using System;
using Gd = Godot;
using Sim = QualeNix.Sim;

namespace Alnora.Game.Duel;

/// <summary>
/// ボールの選択。`--ball-style N` 指定時のみ差し替え、既定は 2（原色）。
///   0 旧 其の弐 1 旧 壱 2 原色(既定) 3 鮮やか 4 流れ線 5 帯+土星輪
/// </summary>
public static partial class BallLook
{
    public const int Count = 6;
    public const int Default = 2;

    static readonly Gd.Color Ink = DuelArt.Ink;
    static readonly Gd.Color Leather = Gd.Color.FromHtml("#F4EBD6");
    static readonly Gd.Color LeatherShade = Gd.Color.FromHtml("#C9B591");
    static readonly Gd.Color Seam = Gd.Color.FromHtml("#D3283A");
    static readonly Gd.Color VivoSeam = Gd.Color.FromHtml("#E23A3A");
    static readonly Gd.Color VivoCream = Gd.Color.FromHtml("#F7EEDB");
    /// <summary>
    /// Per-slot last position, smoothed velocity, last time and seam angle. _t starts at -9, so the
    /// first Track sees a large dt and zeroes the velocity.
    /// </summary>
    static readonly Gd.Vector2[] _p = new Gd.Vector2[2];
    static readonly Gd.Vector2[] _v = new Gd.Vector2[2];
    static readonly float[] _t = { -9f, -9f };
    static readonly float[] _ang = new float[2];
    /// <summary>
    /// Latest Track inputs exposed for other readers. QaLast and QaStart also start at -9, so the
    /// first call for a slot always counts as fresh.
    /// </summary>
    public static readonly Gd.Vector2[] QaC = new Gd.Vector2[2];
    public static readonly float[] QaR = new float[2];
    public static readonly float[] QaLast = { -9f, -9f };
    public static readonly float[] QaStart = { -9f, -9f };
    public static float QaHeight;
    public static PitchSpin QaSpin;
    static readonly Gd.Quaternion[] _q = { Gd.Quaternion.Identity, Gd.Quaternion.Identity }; // 積分中の姿勢
    static readonly Gd.Vector3 PanelDir = (new Gd.Vector3(1, 1, 0)).Normalized();
    static readonly Gd.Vector3 SideAxis = (new Gd.Vector3(0.18f, -0.32f, 1.0f)).Normalized();
    static readonly Gd.Vector2[] _arc = new Gd.Vector2[9], _tick = new Gd.Vector2[2];
    const int SeamN = 48;
    static readonly Gd.Vector3[] Seam3 = BuildSeam3();

    public static int Style = Parse();

    /// <summary>
    /// A missing flag, a missing value or a non-integer yields Default; out-of-range numbers are
    /// clamped, so 9 gives 5 and -1 gives 0.
    /// </summary>
    static int Parse()
    {
        var a = Gd.OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(a, "--ball-style");
        return i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out int n)
            ? Math.Clamp(n, 0, Count - 1) : Default;
    }

    public static PitchSpin SpinOf(Sim.PitchType t) => t switch
    {
        Sim.PitchType.Cutter or Sim.PitchType.Slider or Sim.PitchType.Cambio => PitchSpin.Side,
        Sim.PitchType.Splitter => PitchSpin.None,     // シュートは無回転が落ちる
        Sim.PitchType.Nudillo => PitchSpin.Lazy,   // ナックルはほぼ無回転だが揺れる
        Sim.PitchType.Tirabuzon => PitchSpin.Corkscrew, // 螺旋とうなりで分かる
        _ => PitchSpin.Back,
    };
    /// <summary>
    /// Turns per second for each spin kind; Side and Back both fall through to 3.2.
    /// </summary>
    static float Turns(PitchSpin s) => s switch
    {
        PitchSpin.None => 0f,
        PitchSpin.Lazy => 0.55f,
        PitchSpin.Corkscrew => 3.8f,
        _ => 3.2f,
    };
    public static float SpinRate(Sim.PitchType t) => t switch
    {
        Sim.PitchType.Sinker => 1.6f,   // Side 扱いの半分
        Sim.PitchType.Curva => 2.4f,
        _ => Turns(SpinOf(t)),
    };

    public static void Track(int k, Gd.Vector2 c, float r, float height, float now,
        PitchSpin spin = PitchSpin.Back, float turns = -1f)
    {
        bool fresh = now - QaLast[k] > 0.3f;       // 球は離散的に置かれる「瞬間移動」、基準を置き直す
        if (fresh) QaStart[k] = now;
        // Only slot 0 with Side or Corkscrew spin resets its orientation on a fresh appearance, to
        // the shortest rotation taking PanelDir onto Vector3.Back.
        if (fresh && k == 0 && spin is PitchSpin.Side or PitchSpin.Corkscrew)
            _q[0] = new Gd.Quaternion(PanelDir, Gd.Vector3.Back);
        QaLast[k] = now; QaC[k] = c; QaR[k] = r;
        if (k == 1) QaHeight = height;
        else QaSpin = spin;
        float tn = turns >= 0f ? turns : Turns(spin);
        float dt = now - _t[k];
        // A repeat call at the same instant still updates the Qa fields, but it returns before the
        // velocity division by dt.
        if (dt < 0.0001f) return;
        // A gap over 0.15 s counts as a jump, so velocity restarts at zero; otherwise it moves
        // halfway toward the new finite-difference velocity.
        if (dt > 0.15f) _v[k] = Gd.Vector2.Zero;
        else _v[k] = _v[k].Lerp((c - _p[k]) / dt, 0.5f);
        _p[k] = c; _t[k] = now;
        var v = _v[k]; float speed = v.Length();
        if (k == 0 && spin == PitchSpin.None) { _q[0] = _q[0].Normalized(); return; } // シュートは無回転が落ちる
        Gd.Vector3 ax; float ang;
        // Below speed 25 the ball idles about the screen normal at 0.9π rad/s, whatever the spin.
        if (speed < 25f) { ax = new Gd.Vector3(0, 0, 1); ang = (float)Math.PI * 0.9f; }
        else if (k == 0 && spin == PitchSpin.Side) { ax = SideAxis; ang = Gd.Mathf.Tau * tn; }
        else if (k == 0 && spin == PitchSpin.Corkscrew) { var d = v / speed; ax = new Gd.Vector3(d.X, d.Y, 0.25f).Normalized(); ang = Gd.Mathf.Tau * tn; } // 螺旋は投げた方向の軸
        else
        {
            var d = v / speed;
            // The axis lies in the screen plane, perpendicular to travel. Slot 0 always uses one
            // side, and slot 1 flips to the other at height 0.3 or below.
            ax = (height > 0.3f || k == 0)
                ? new Gd.Vector3(d.Y, -d.X, 0)
                : new Gd.Vector3(-d.Y, d.X, 0);
            ang = Gd.Mathf.Tau * (k == 0 ? tn : 2.4f);
        }
        // The rotation is applied in the world frame as rate times dt. For example, Back at 3.2
        // turns/s over a 1/60 s frame adds about 0.335 rad.
        _q[k] = (new Gd.Quaternion(ax, ang * dt) * _q[k]).Normalized();
        // The seam angle advances at 0.45 turns/s when slow. Otherwise it uses half of tn for slot
        // 0 (1.6 turns/s for Back) and 1.6 turns/s for slot 1.
        _ang[k] += (speed < 25f ? 0.45f : k == 0 ? tn * 0.5f : 1.6f) * Gd.Mathf.Tau * dt;
    }

    /// <summary>
    /// Styles 0 and 1, and style 4 with still set, fall through to Marked using the tracked seam
    /// angle.
    /// </summary>
    public static void Draw(Gd.CanvasItem ci, Gd.Vector2 c, float r, float a, int k, bool still = false)
    {
        switch (Style)
        {
            case 2: Sphere(ci, c, r, a, k); return;
            case 3: Vivo(ci, c, r, a, k); return;
            case 4: if (!still) { Streak(ci, c, r, a, k); return; } break; // 捕球済みは流さない
            case 5: Marked(ci, c, k == 1 ? r + 1f : r, a, _ang[k], 0f); return; // 帯+土星輪
        }
        Marked(ci, c, r, a, _ang[k], 0f);
    }

    /// <summary>
    /// Returns one seam arc point in ball-radius units, mirrored in x by s (±1). With small 0, t
    /// spans ±1.1: the midpoint sits at x 0.4 and the end near (0.63, 0.66), within the unit disc.
    /// </summary>
    static Gd.Vector2 SeamPt(int s, int i, int n, float small)
    {
        float span = 1.1f - 0.25f * small;
        float t = -span + 2f * span * i / (n - 1);
        return new Gd.Vector2(s * (0.4f + 0.12f * small + 0.42f * (1f - Gd.Mathf.Cos(t))),
                              (0.74f - 0.08f * small) * Gd.Mathf.Sin(t));
    }

    static void Seams2D(Gd.CanvasItem ci, Gd.Vector2 c, float ri, float ang, Gd.Color col, float w, float blur)
    {
        float cs = Gd.Mathf.Cos(ang), sn = Gd.Mathf.Sin(ang);
        // Goes from 0 at ri 4.5 to 1 at ri 2 or below, so ri 3.25 gives 0.5, which shortens and
        // tightens the arcs on tiny balls.
        float small = Math.Clamp((4.5f - ri) / 2.5f, 0f, 1f);
        for (int s = -1; s <= 1; s += 2)
        {
            for (int i = 0; i < _arc.Length; i++)
            {
                var p = SeamPt(s, i, _arc.Length, small);
                // Blur pulls each arc toward a straight line at x ±0.45 and stretches it up to 25%
                // along y.
                p = new Gd.Vector2(Gd.Mathf.Lerp(p.X, s * 0.45f, blur), p.Y * (1f + blur * 0.25f));
                _arc[i] = c + new Gd.Vector2(p.X * cs - p.Y * sn, p.X * sn + p.Y * cs) * ri;
            }
            ci.DrawPolyline(_arc, col, w, true);
            // Stitch ticks are drawn only on balls large enough and not blurred. They cross the
            // seven interior points along the local normal, ri*0.16 each way.
            if (ri >= 5.5f && blur < 0.5f)
            {
                for (int i = 1; i < _arc.Length - 1; i++)
                {
                    var d = (_arc[i + 1] - _arc[i - 1]).Normalized();
                    var n = new Gd.Vector2(-d.Y, d.X) * (ri * 0.16f);
                    _tick[0] = _arc[i] - n;
                    _tick[1] = _arc[i] + n;
                    ci.DrawPolyline(_tick, col, Math.Max(0.8f, w * 0.6f), true);
                }
            }
        }
    }

    static void Marked(Gd.CanvasItem ci, Gd.Vector2 c, float r, float a, float ang, float blur)
    {
        // For example, r 4 gives a 1.2 rim. The seams ride at the middle of the rim ring.
        float rim = r < 3f ? 0.75f : Math.Clamp(r * 0.3f, 0.9f, 1.6f);
        ci.DrawCircle(c, r, new Gd.Color(Ink, a), true, -1f, true);
        ci.DrawCircle(c, r - rim, new Gd.Color(Leather, a), true, -1f, true);
        Seams2D(ci, c, r - rim * 0.5f, ang, new Gd.Color(Seam, a), SeamW(r), blur);
    }

    /// <summary>
    /// At r 3 this gives 0.80. Just under r 3.5 it reaches about 0.86, then jumps to 1.0 from r
    /// 3.5.
    /// </summary>
    static float SeamW(float r) => r < 3.5f ? 0.68f + Math.Max(0, r - 2) * 0.12f
                                          : Math.Max(1f, r * 0.22f);
    static Gd.Vector3[] BuildSeam3()
    {
        // This amplitude makes x²+y²+z² equal 1 for every u, so each of the 49 points, first and
        // last coinciding, lies on the unit sphere.
        float amp = 2f * Gd.Mathf.Sqrt(0.7f * 0.3f);
        var p = new Gd.Vector3[SeamN + 1];
        for (int j = 0; j <= SeamN; j++)
        {
            float u = Gd.Mathf.Tau * j / SeamN;
            p[j] = new Gd.Vector3(0.7f * Gd.Mathf.Cos(u) + 0.3f * Gd.Mathf.Cos(3 * u),
                                 0.7f * Gd.Mathf.Sin(u) - 0.3f * Gd.Mathf.Sin(3 * u),
                                 amp * Gd.Mathf.Sin(2 * u));
        }
        return p;
    }
    static readonly Gd.Vector2[] _lens = new Gd.Vector2[26];
    /// <summary>
    /// Builds the overlap of the ball disc with a copy offset by s along l, which holds only if l
    /// has unit length. Both circles meet at angle acos(s/2r) from l.
    /// </summary>
    static Gd.Vector2[] Lens(Gd.Vector2 c, float r, Gd.Vector2 l, float s)
    {
        float a0 = Gd.Mathf.Atan2(l.Y, l.X);
        float t = Gd.Mathf.Acos(Math.Clamp(s / (2 * r), 0, 1));
        var o = c + l * s;
        int half = _lens.Length / 2;
        for (int i = 0; i < half; i++)
        {
            // bb skips both ends of the far arc, because those points coincide with the near arc's
            // endpoints.
            float aa = -t + 2f * t * i / (half - 1), bb = -t + 2f * t * (i + 1) / (half + 1);
            _lens[i] = c + new Gd.Vector2(Gd.Mathf.Cos(a0 + aa), Gd.Mathf.Sin(a0 + aa)) * r;
            _lens[half + i] = o + new Gd.Vector2(Gd.Mathf.Cos(a0 + Gd.Mathf.Pi + bb), Gd.Mathf.Sin(a0 + Gd.Mathf.Pi + bb)) * r;
        }
        return _lens;
    }
    static void Lit(Gd.CanvasItem ci, Gd.Vector2 c, float r, Gd.Vector2 l, float s, Gd.Color col)
    {
        // Balls under radius 3 use the circle inscribed in the lens instead of a polygon.
        if (r < 3f) ci.DrawCircle(c + l * (s * 0.5f), r - s * 0.5f, col, true, -1f, true);
        else ci.DrawColoredPolygon(Lens(c, r, l, s), col);
    }
    /// <summary>
    /// Falls back to FigPainter.LDir when the figure light is too short to normalize.
    /// </summary>
    static Gd.Vector2 LightDir => FigPainter.Light.LengthSquared() > 0.01f
        ? FigPainter.Light.Normalized() : FigPainter.LDir;

    static void Vivo(Gd.CanvasItem ci, Gd.Vector2 c, float r, float a, int k)
    {
        var L = LightDir;
        ci.DrawCircle(c, r, new Gd.Color(FigPainter.VividDeep(VivoCream), a), true, -1f, true);
        // The lit lens is offset half a radius toward the light over a deepened base.
        Lit(ci, c, r, L, r * 0.5f, new Gd.Color(VivoCream, a));
        Seams2D(ci, c, r * 0.96f, _ang[k], new Gd.Color(VivoSeam, a), r < 3.5f ? SeamW(r) + 0.1f : Math.Max(1.2f, r * 0.26f), 0f);
    }

    static readonly Gd.Vector2[] _tail = new Gd.Vector2[4];
    // 流れ線: 速い球をブラーに置く
    static void Streak(Gd.CanvasItem ci, Gd.Vector2 c, float r, float a, int k)
    {
        var v = _v[k];
        float s = v.Length();
        // Fades in between speeds 160 and 520. At speed 0 this stays under 0.02, so the early
        // return also avoids dividing by zero.
        float t = Gd.Mathf.SmoothStep(160f, 520f, s);
        if (t < 0.02f) { Marked(ci, c, r, a, _ang[k], 0f); return; }
        var d = v / s;
        var n = new Gd.Vector2(-d.Y, d.X);
        // For example, speed 400 at r 5 gives min(11.2, 18) = 11.2.
        float len = Math.Min(s * 0.028f, r * 3.6f);
        _tail[0] = c + n * (r * 0.82f);
        _tail[1] = c - n * (r * 0.82f);
        _tail[2] = c - d * (r + len) - n * (r * 0.18f);
        _tail[3] = c - d * (r + len) + n * (r * 0.18f);
        ci.DrawColoredPolygon(_tail, new Gd.Color(Leather, 0.42f * a * t));
        for (int s2 = -1; s2 <= 1; s2 += 2)
            ci.DrawLine(c + n * (s2 * r * 0.42f), c + n * (s2 * r * 0.3f) - d * (r + len * 0.6f),
                new Gd.Color(Seam, 0.32f * a * t), Math.Max(0.8f, r * 0.16f), true);
        // This angle turns the arcs' long axis onto the travel direction; t feeds the seam blur.
        Marked(ci, c, r, a, Gd.Mathf.Atan2(-d.X, d.Y), t);
    }
}
