/*
 * Batting and pitching lines store counting stats as settable integers, and every rate stat is
 * derived on read with a guard for a zero denominator. Add sums another line field by field so
 * per-game lines can be merged into totals.
 */
namespace QualeNix.Models;

public sealed class BattingLine
{
    public int G { get; set; }
    public int PA { get; set; }
    public int AB { get; set; }
    public int R { get; set; }
    public int H { get; set; }
    public int D2 { get; set; }
    public int D3 { get; set; }
    public int HR { get; set; }
    public int RBI { get; set; }
    public int BB { get; set; }
    public int SO { get; set; }
    public int SB { get; set; }
    public int CS { get; set; }
    public int HBP { get; set; }
    public int SF { get; set; }
    public int GIDP { get; set; }
    public int E { get; set; }

    /// <summary>
    /// H counts every hit, so extra-base hits are subtracted to leave singles.
    /// </summary>
    public int Singles => H - D2 - D3 - HR;
    /// <summary>
    /// Example: 3 hits with one double and one homer leave 1 single, so 1 + 2 + 4 = 7 total bases.
    /// </summary>
    public int TB => Singles + 2 * D2 + 3 * D3 + 4 * HR;
    public double Avg => AB == 0 ? 0.0 : (double)H / AB;
    public double Obp => AB + BB + HBP + SF == 0 ? 0.0 : (double)(H + BB + HBP) / (AB + BB + HBP + SF);
    public double Slg => AB == 0 ? 0.0 : (double)TB / AB;
    public double Ops => Obp + Slg;
    /// <summary>
    /// Hits plus walks plus hit-by-pitch, times total bases, divided by those times on base chances
    /// excluding sacrifices.
    /// </summary>
    public double RC => AB + BB + HBP == 0 ? 0.0 : (double)(H + BB + HBP) * TB / (AB + BB + HBP);

    public void Add(BattingLine o)
    {
        G += o.G; PA += o.PA; AB += o.AB; R += o.R; H += o.H;
        D2 += o.D2; D3 += o.D3; HR += o.HR; RBI += o.RBI; BB += o.BB;
        SO += o.SO; SB += o.SB; CS += o.CS; HBP += o.HBP; SF += o.SF;
        GIDP += o.GIDP; E += o.E;
    }
}

public sealed class PitchingLine
{
    public int G { get; set; }
    public int GS { get; set; }
    public int Outs { get; set; }
    public int BF { get; set; }
    public int H { get; set; }
    public int R { get; set; }
    public int ER { get; set; }
    public int BB { get; set; }
    public int SO { get; set; }
    public int HR { get; set; }
    public int W { get; set; }
    public int L { get; set; }
    public int SV { get; set; }
    public int Pitches { get; set; }
    public int CG { get; set; }

    public double IP => Outs / 3.0;
    /// <summary>
    /// Thirds of an inning follow the dot: 20 outs display as 6.2, not a decimal.
    /// </summary>
    public string IPDisplay => $"{Outs / 3}.{Outs % 3}";
    /// <summary>
    /// Earned runs with no outs recorded show 99.99 instead of dividing by zero.
    /// </summary>
    public double Era => Outs == 0 ? (ER > 0 ? 99.99 : 0.0) : ER * 27.0 / Outs;
    public double Whip => Outs == 0 ? 0.0 : (BB + H) * 3.0 / Outs;
    public double K9 => Outs == 0 ? 0.0 : SO * 27.0 / Outs;

    public void Add(PitchingLine o)
    {
        G += o.G; GS += o.GS; Outs += o.Outs; BF += o.BF; H += o.H;
        R += o.R; ER += o.ER; BB += o.BB; SO += o.SO; HR += o.HR;
        W += o.W; L += o.L; SV += o.SV; Pitches += o.Pitches; CG += o.CG;
    }
}
