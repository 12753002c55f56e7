namespace QualeNix.Sim.Field;

using QualeNix.Generation;
using QualeNix.Models;

/// <summary>
/// Stadium field geometry in meters, home at the origin, +y toward center field: fence (vertices
/// from the stadium profile in feet, straight segments between them), bases, mound, infield radius.
/// The constructor also accepts an abbr, resolved through StadiumData.For.
/// </summary>
public sealed class FieldGeometry
{
    public FieldGeometry(string abbr) : this(StadiumData.For(abbr)) { }

    public FieldGeometry(StadiumProfile p)
    {
        Abbr = p.Abbr;
        FenceVertex[] v = p.FenceVertices;
        _vTh = new double[v.Length];
        _vR = new double[v.Length];
        // Profile depths are in feet; converted to meters once here.
        for (int i = 0; i < v.Length; i++) { _vTh[i] = v[i].Th; _vR[i] = v[i].Ft * Ft; }
        // The table must be filled before MinFence, CfWall and shading read it.
        for (int i = 0; i < _fenceTab.Length; i++) _fenceTab[i] = FenceR(_vTh, _vR, -45.0 + i * 0.25);
        MinFence = _fenceTab.Min();
        // Slots 132..228 are bearings −12°..+12°, since slot 180 is center.
        double mx = 0; for (int i = 132; i <= 228; i++) mx = Math.Max(mx, _fenceTab[i]);
        CfWall = mx; // deepest fence point within ±12° of center
        // Center-field shading: compare the mean fence depth on both sides of center over CfShoulder
        // degrees; a gap of at least CfShadeMin shades the CF spot toward the deeper side.
        int half = (int)(CfShoulder * 4);
        double leftSum = 0, rightSum = 0;
        for (int s = 1; s <= half; s++) { leftSum += _fenceTab[180 - s]; rightSum += _fenceTab[180 + s]; }
        // Positive gap means the right side is deeper on average.
        CfShoulderGap = (rightSum - leftSum) / half;
        if (Math.Abs(CfShoulderGap) >= CfShadeMin)
        {
            int side = Math.Sign(CfShoulderGap);
            int extremum = 0; // deepest fence point on that side within 12° of center
            // 48 slots is 12°; extremum keeps the deepest slot offset on the deeper side.
            for (int s = 1; s <= 48; s++) if (_fenceTab[180 + side * s] > _fenceTab[180 + side * extremum]) extremum = s;
            // Bearing is the smallest of gap × 0.3, the offset of the deepest point, and 8°; a 10
            // m gap gives 3°.
            double bearing = Math.Min(Math.Min(CfShadePerM * Math.Abs(CfShoulderGap),
                                               extremum * 0.25), CfShadeCap);
            // Bearing stays 0 when the deepest point is center itself.
            if (bearing > 0) CfBearing = side * bearing;
        }
    }

    public readonly string Abbr;
    public double MinFence { get; private set; }
    public const double Ft = 0.3048, B = 19.4, WallH = 3.0;
    /// <summary>Deepest fence point within ±12° of center: the depth reference.</summary>
    public double CfWall { get; private set; }
    /// <summary>Center-field shading bearing in degrees (0 unless the alley depths differ by at least CfShadeMin).</summary>
    public double CfBearing { get; private set; }
    /// <summary>Mean fence-depth difference, right minus left, over CfShoulder degrees either side of center.</summary>
    public double CfShoulderGap { get; private set; }
    /// <summary>Bearing in degrees bounding right-center in Where.</summary>
    public const double CfZone = 12.0;
    public const double InfieldR = 46;
    public static double CfDepth = 0.80;
    public static double OfDepth = 0.82;
    /// <summary>CF shading: bearing CfShadePerM per unit of shoulder gap, capped at CfShadeCap degrees.</summary>
    public static double CfShoulder = 20.0, CfShadeMin = 3.0, CfShadePerM = 0.3, CfShadeCap = 8.0;

    private readonly double[] _vTh, _vR;
    /// <summary>
    /// Fence table at 0.25-degree steps over ±45 — slot i is bearing -45 + i*0.25 — built
    /// with the same segment solve as FenceR.
    /// </summary>
    private readonly double[] _fenceTab = new double[361];
    public IReadOnlyList<double> FenceTh => _vTh;
    public IReadOnlyList<double> FenceDist => _vR;
    /// <summary>0.25-degree table read (one index + lerp); bearings beyond ±45 are clamped.</summary>
    public double FenceFast(double th)
    {
        double f = (Math.Clamp(th, -45.0, 45.0) + 45.0) * 4.0;
        // Index is capped at 359 so the i + 1 read stays inside the 361-slot table at +45.
        int i = Math.Min(359, (int)f);
        return _fenceTab[i] + (_fenceTab[i + 1] - _fenceTab[i]) * (f - i);
    }

    /// <summary>Fence radius (m from home) at angle th: straight segments between vertices (th,r).</summary>
    public double FenceR(double th) => FenceR(_vTh, _vR, th);

    /// <summary>Fence radius at angle <paramref name="th"/> — the segment solve behind <see cref="FenceR(double)"/>,
    /// usable with any fence table.</summary>
    public static double FenceR(double[] vTh, double[] vR, double th)
    {
        int i = 0;
        // Picks the last vertex at or below th; bearings beyond the outer vertices extrapolate
        // along the end segments.
        for (int k = 1; k < vTh.Length - 1; k++) if (th >= vTh[k]) i = k;
        double a1 = vTh[i] * Math.PI / 180, a2 = vTh[i + 1] * Math.PI / 180, ai = th * Math.PI / 180;
        double x1 = Math.Sin(a1) * vR[i], y1 = Math.Cos(a1) * vR[i];
        double x2 = Math.Sin(a2) * vR[i + 1], y2 = Math.Cos(a2) * vR[i + 1];
        double dx = Math.Sin(ai), dy = Math.Cos(ai);
        // intersect ray t*(dx,dy) with segment (x1,y1)-(x2,y2)
        double ex = x2 - x1, ey = y2 - y1;
        // Parallel ray and segment would make denom zero; vertices must not line up with home.
        double denom = dx * ey - dy * ex;
        // Cross-product solve for t, the distance along the unit ray, so the result is already in
        // meters.
        return (x1 * ey - y1 * ex) / denom;
    }

    /// <summary>Point on the fence at angle th, scaled by k: (x,y) in m, th measured from +y (negative = LF side).</summary>
    public V2 FencePt(double th, double k = 1.0)
    {
        double r = FenceR(th) * k, a = th * Math.PI / 180;
        return new(r * Math.Sin(a), r * Math.Cos(a));
    }

    /// <summary>
    /// Default defensive spot for a position; corner outfielders at OfDepth of the fence, center at CfSpot().
    /// </summary>
    public V2 Home(int pos) => pos switch
    {
        (int)Position.P => new(0, 18.4),
        (int)Position.C => new(0, -2.5),
        (int)Position.B1 => new(18, 26),
        (int)Position.B2 => new(9, 41),
        (int)Position.B3 => new(-18, 26),
        (int)Position.SS => new(-9.5, 41),
        (int)Position.LF => FencePt(-27, OfDepth),
        (int)Position.CF => CfSpot(),
        _ => FencePt(27, OfDepth)
    };

    /// <summary>
    /// CF spot: CfDepth of CfWall along CfBearing.
    /// </summary>
    private V2 CfSpot()
    {
        double r = CfWall * CfDepth, a = CfBearing * Math.PI / 180;
        return new(r * Math.Sin(a), r * Math.Cos(a));
    }

    // Base cuadro: 90 ft sides.
    public static readonly double BaseLen = Math.Sqrt(2) * B; // 27.44
    /// <summary>
    /// Home appears twice so leg 3 can lerp from third back to home.
    /// </summary>
    public static readonly V2[] Bases = [new(0, 0), new(19.4, 19.4), new(0, 38.8), new(-19.4, 19.4), new(0, 0)];
    public static readonly V2 Mound = new(0, 18.4);
    public static V2 PathPos(double s) // s arc-length from home: 0-90 1B, 90-180 2B, 180-270 3B, 270-360 home
    {
        // s is clamped to one full circuit, 0..4 × BaseLen.
        s = Math.Clamp(s, 0, 4 * BaseLen);
        // Leg capped at 3 so s at exactly 4 × BaseLen lands on home, not past the array.
        int leg = Math.Min(3, (int)(s / BaseLen));
        return Bases[leg].Lerp(Bases[leg + 1], (s - leg * BaseLen) / BaseLen);
    }
    /// <summary>
    /// Unlike InInfield, this test has no y bound.
    /// </summary>
    public static bool InCuadro(V2 p) => p.X * p.X + p.Y * p.Y < InfieldR * InfieldR;
    public static bool InInfield(V2 p) => p.Y >= -3 && p.Length < InfieldR;
    public static readonly string[] PosCode = ["P", "C", "1B", "2B", "3B", "SS", "LF", "CF", "RF"];
    public static string Where(V2 p)
    {
        double a = p.FieldAngle, d = p.Length;
        if (d < InfieldR)
        {
            // Short balls near the middle are credited to the pitcher before the angle bands.
            if (d < 22 && Math.Abs(a) < 18) return "al lanzador";
            return a < -22 ? "por tercera" : a < -4 ? "al campo corto" : a < 16 ? "por segunda" : "por primera";
        }
        return a < -30 ? "por la línea del izquierdo" : a < -12 ? "al jardín izquierdo" : a < -5 ? "al callejón del izquierdo"
            : a <= 5 ? "al jardín central" : a <= 12 ? "al callejón del derecho" : a <= 30 ? "al jardín derecho" : "por la línea del derecho";
    }
}
