/*
 * Builds a ballpark's real-size geometry from a StadiumProfile: the fence comes from its vertices
 * converted from feet to metres, and the stands come from 240 rays cast from StandsO, with each
 * ray's boundary distance and stand depth stored. InField is the shared test for the playable
 * area. The ray march, PhiOfTh, BehindStands and the tower placement all rely on it, so changing
 * it moves the fence, the stands and the towers together. The constructor must fill _secPhi before
 * it computes RayD, because StandDepth reads the sector ranges.
 */
using System;
using System.Collections.Generic;
using QualeNix.Generation;
using QualeNix.Sim.Field;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>球場実寸の幾何。
/// 実寸の FenceVertices から FieldGeometry.FenceR と同じ折れ線補間でフェンスを作り、
/// 観客席は StandsO から扇状にサンプルして手前縁と厚みを求める。</summary>
public sealed class ParkGeometry
{
    public const float Ft = 0.3048f;
    // 正面向きの球場盤の論理座標系（Godot 座標: 下=ホーム後方、上=センター）。
    public const float MinX = -200f, MaxX = 200f, MinY = -80f, MaxY = 200f;
    public static float WorldW => MaxX - MinX;   // 400
    public static float WorldH => MaxY - MinY;   // 280
    public const float RayStep = 1.5f;  // 240 本

    public readonly StadiumProfile Profile;
    public readonly ParkStyle Style;
    /// <summary>フェンス頂点の方位(°)と距離(m)（FenceVertices と同順）。</summary>
    public readonly float[] FenceTh, FenceDist;  // 方位・距離(m)
    readonly double[] _vTh, _vR;                  // FieldGeometry.FenceR 用（°/m）
    readonly float _poleL, _poleR;                // 両翼ポールの距離（m）
    readonly float _center;                       // 中堅（0°）の距離
    public readonly FieldGeometry Field;

    // ---- 観客席の扇 ----
    public const float FoulStrip = 18f;
    public readonly float[] RayB;     // StandsO から場外までの距離（m）
    public readonly float[] RayD;     // 観客席の厚み（m）
    public readonly int[] RaySector;  // 奥行きを出した区間（-1 は該当なし）

    public static readonly Vector2 Mound = new(0, 18.4f);          // 60'6"
    /// <summary>
    /// Home appears again as the fifth element, so BasePos can interpolate from third base back to
    /// home.
    /// </summary>
    public static readonly Vector2[] Bases = { new(0, 0), new(19.4f, 19.4f), new(0, 38.8f), new(-19.4f, 19.4f), new(0, 0) };
    public static readonly Vector2 StandsO = new(0, 44);           // 観客席の外周中心
    public static readonly Vector2 Sun = new(6.5f, -5);            // 本塁後ろ
    public static readonly string[] FieldPositions = { "P", "C", "1B", "2B", "SS", "3B", "LF", "CF", "RF" };

    public ParkGeometry(StadiumProfile p)
    {
        Profile = p;
        Style = ParkStyle.For(p.Abbr);
        var v = p.FenceVertices;
        int n = v.Length;
        FenceTh = new float[n]; FenceDist = new float[n];
        _vTh = new double[n]; _vR = new double[n];
        for (int i = 0; i < n; i++)
        {
            FenceTh[i] = (float)v[i].Th; FenceDist[i] = (float)v[i].Ft * Ft;
            // This keeps a parallel double copy in metres so that FenceR can hand the arrays
            // straight to FieldGeometry.FenceR.
            _vTh[i] = v[i].Th; _vR[i] = v[i].Ft * 0.3048;
        }
        _poleL = FenceDist[0]; _poleR = FenceDist[^1];
        // The vertex at exactly 0° is used if one exists; otherwise the centre-field distance is
        // interpolated from the polyline.
        int s = Array.IndexOf(FenceTh, 0f);
        _center = s >= 0 ? FenceDist[s] : (float)FieldGeometry.FenceR(_vTh, _vR, 0);
        Field = new FieldGeometry(p);
        int W = (int)(360f / RayStep);
        RayB = new float[W]; RayD = new float[W]; RaySector = new int[W];
        // StandsO から外方向へ、場内を抜けるまで進めた距離を扇ごとに記録する。
        for (int k = 0; k < W; k++)
        {
            float a = Mathf.DegToRad(k * RayStep); float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
            // The march moves out in 0.5 m steps until it leaves the field, stopping at 200 m, so
            // RayB has 0.5 m resolution.
            float g = 0; while (g < 200 && InField(StandsO.X + cs * g, StandsO.Y + sn * g)) g += 0.5f;
            RayB[k] = g;
        }
        // 区間ごとの角度レンジ（始点と反時計回りの幅）を StandsO 基準の方位で保持する。
        _secPhi = new (float from, float span)[Style.Stands.Count];
        for (int i = 0; i < _secPhi.Length; i++)
        {
            var s0 = Style.Stands[i];
            float a0 = PhiOfTh(s0.From);
            float a1 = PhiOfTh(s0.To);
            // Each entry starts at the phi of To and spans counterclockwise back to From. PosMod
            // keeps a range that wraps past 360° as one positive span.
            _secPhi[i] = (a1, Mathf.PosMod(a0 - a1, 360));
        }
        for (int k = 0; k < W; k++)
            RayD[k] = StandDepth(k * RayStep, out RaySector[k]);
    }

    /// <summary>本塁から方位 th(°) へ進んで場外に出た点を、StandsO から見た方位(°, 0..360) で返す。</summary>
    public float PhiOfTh(float th)
    {
        // Bearings are measured from straight-away centre, so x comes from sin and y from cos. The
        // names cs and sn are swapped relative to the values they hold.
        float a = Mathf.DegToRad(th); float cs = Mathf.Sin(a), sn = Mathf.Cos(a);
        float g = 1; while (g < 260 && InField(cs * g, sn * g)) g += 0.5f;
        return Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(sn * g - StandsO.Y, cs * g - StandsO.X)), 360);
    }

    /// <summary>方位 th の観客席の後ろから、さらに extra(m) 外の点。</summary>
    public Vector2 BehindStands(float th, float extra)
    {
        float phi = PhiOfTh(th); int n = RayB.Length;
        // The modulo wraps the rounded index, so phi = 359.5 gives round(239.67) = 240, which
        // becomes ray 0.
        int k = (int)Mathf.Round(phi / RayStep) % n;
        float a = Mathf.DegToRad(k * RayStep);
        // The extra 2.5 m puts the point just past the field edge before the stand depth and the
        // extra distance are added.
        return StandsO + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (RayB[k] + 2.5f + RayD[k] + extra);
    }

    /// <summary>方位 th(°) の方向での観客席の厚み m。</summary>
    public float StandDepthAtTh(float th) => StandDepth(PhiOfTh(th), out _);

    /// <summary>中堅フェンスの距離（m）。</summary>
    public float CenterField => _center;

    /// <summary>方位角 th (°) のフェンス距離 (m)。FieldGeometry.FenceR と同じ折れ線補間。</summary>
    public float FenceR(float th) => (float)FieldGeometry.FenceR(_vTh, _vR, th);
    public Vector2 FencePt(float th, float k = 1) { float r = FenceR(th) * k, a = Mathf.DegToRad(th); return new Vector2(r * Mathf.Sin(a), r * Mathf.Cos(a)); }
    public bool InField(float x, float y)
    {
        float r = Mathf.Sqrt(x * x + y * y);
        // フェアゾーンはフェンスまで。
        if (y >= Math.Abs(x)) return r <= FenceR(Mathf.RadToDeg(Mathf.Atan2(x, y)));
        // 本塁周り。
        if (r <= FoulStrip) return true;
        // ファウルラインの外側 FoulStrip 幅の帯（ポールまで）。
        const float c45 = 0.70710677f;
        float poleL = _poleL, poleR = _poleR;
        // This rotates the point by 45°: along runs down the right-field line and across is the
        // distance into foul ground, with positive values meaning x > y.
        float alongR = x * c45 + y * c45;
        float acrossR = x * c45 - y * c45;
        if (acrossR >= 0 && acrossR <= FoulStrip && alongR >= 0 && alongR <= poleR) return true;
        float alongL = -x * c45 + y * c45;
        float acrossL = -x * c45 - y * c45;
        return acrossL >= 0 && acrossL <= FoulStrip && alongL >= 0 && alongL <= poleL;
    }

    /// <summary>StandsO から見た方位 phi (°) の観客席の奥行き (m)。区間の外側 8° で滑らかに 0 へ落とす。
    /// sector: 奥行きを出した区間番号（-1 は該当なし）。</summary>
    public float StandDepth(float phi, out int sector)
    {
        float depth = 0, weight = 0; sector = -1;
        for (int s = 0; s < _secPhi.Length; s++)
        {
            var (from, span) = _secPhi[s];
            float d = Mathf.PosMod(phi - from, 360);
            // Inside the range, over is 0. Outside it, over is the angular distance to the nearer
            // end, whether that is past the end or before the start.
            float over = d <= span ? 0 : Math.Min(d - span, 360 - d);
            // For example, over = 4° gives t = 0.5, the smooth step is 0.5, and w = 0.5, which
            // halves the depth. At 8° or more, w = 0 and the section is skipped.
            float w = 1 - SmoothStep(0, 8, over);
            if (w <= 0) continue;
            float sd = Style.Stands[s].Depth * w;
            if (sd > depth) depth = sd;
            // The sector with the highest weight wins, and ties go to the deeper section. If no
            // section has weight above zero, the method returns depth 0 and sector -1.
            if (w > weight || (w == weight && sector >= 0 && Style.Stands[s].Depth > Style.Stands[sector].Depth))
            { weight = w; sector = s; }
        }
        return depth;
    }

    /// <summary>奥行きだけ知りたいとき用（sector は渡さない）。</summary>
    public float StandDepth(float phi) => StandDepth(phi, out _);

    /// <summary>
    /// This is a Hermite ease from 0 to 1, clamped outside the range [a, b].
    /// </summary>
    public static float SmoothStep(float a, float b, float x) { float t = Mathf.Clamp((x - a) / (b - a), 0, 1); return t * t * (3 - 2 * t); }

    /// <summary>守備位置の定位置（Godot 座標）。未知のポジションは RF 扱い。</summary>
    public Vector2 FielderHome(string pos)
    { int i = Array.IndexOf(FieldGeometry.PosCode, pos); var h = Field.Home(i >= 0 ? i : 8); return new((float)h.X, (float)h.Y); }

    /// <summary>照明塔の位置。距離の指定がなければ観客席の後ろに置く。</summary>
    public IEnumerable<(Vector2, TowerSpec)> TowerPositions()
    {
        // Results are lazy. A tower with an explicit distance is placed in polar form, and any
        // other tower is placed 3 m behind the stands.
        foreach (var t in Style.TowerList)
            yield return (t.R is float r ? ParkShader.Polar(t.Th, r) : BehindStands(t.Th, 3f), t);
    }

    /// <summary>塁数 f(0..4) に対応する走路上の位置（塁と塁の間は直線）。</summary>
    public static Vector2 BasePos(float f)
    { f = Mathf.Clamp(f, 0, 4); int k = Math.Min(3, (int)f); return Bases[k].Lerp(Bases[k + 1], f - k); }

    /// <summary>
    /// This holds the (from, span) range in degrees for each Style.Stands entry, measured as
    /// bearings from StandsO.
    /// </summary>
    private readonly System.ValueTuple<float, float>[] _secPhi;
}
