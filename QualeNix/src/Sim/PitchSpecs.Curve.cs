namespace QualeNix.Sim;

using System;
using System.Collections.Concurrent;
using System.Linq;
using QualeNix.Util;

/// <summary>Curva de vuelo precalculada de un lanzamiento: tiempo, velocidad y desviación.</summary>
public sealed class FlightCurve
{
    /// <summary>El spec de origen, para que un consumidor resuelva rasgos sin volver a Of().</summary>
    public PitchSpec Spec { get; }

    /// <summary>
    /// 0 means an unshuffled curve.
    /// </summary>
    public int Seed { get; }

    /// <summary>Tiempo acumulado en cada uno de los NT pasos de u.</summary>
    public double[] Tab { get; }

    /// <summary>
    /// Total flight time relative to constant speed, equal to Tab[NT]. It is 1 when the speed is
    /// constant and above 1 when the pitch slows overall.
    /// </summary>
    public double Ratio { get; }

    /// <summary>Posición u de cada cambio de dirección del zigzag. Vacío = ninguno.</summary>
    public double[] ZigU { get; } = Array.Empty<double>();

    /// <summary>Desviación (signo y amplitud) en cada ZigU.</summary>
    public double[] ZigX { get; } = Array.Empty<double>();

    /// <summary>Puntos u de la pista de velocidad. Vacío = velocidad constante.</summary>
    public double[] SpeedU { get; } = Array.Empty<double>();

    /// <summary>
    /// Speed multiplier at each SpeedU point; same length as SpeedU.
    /// </summary>
    public double[] SpeedM { get; } = Array.Empty<double>();

    /// <summary>Multiplicador de velocidad en u, interpolado entre los puntos de la pista.</summary>
    public double SpeedAt(double u)
    {
        // SpeedU and SpeedM must have the same length and SpeedU must be ascending, or the
        // interpolation reads the wrong segment.
        int n = SpeedU.Length;
        if (n == 0)
        {
            return 1;
        }

        // Before the first knot the value clamps to the first multiplier.
        if (u <= SpeedU[0])
        {
            return SpeedM[0];
        }

        for (int i = 1; i < n; i++)
        {
            if (u <= SpeedU[i])
            {
                double t = SpeedU[i - 1];
                double tEnd = SpeedU[i];
                // Two knots at the same u would divide by zero, so the segment takes the later
                // value.
                double f = tEnd > t ? (u - t) / (tEnd - t) : 1;
                return SpeedM[i - 1] + ((SpeedM[i] - SpeedM[i - 1]) * f);
            }
        }

        // Past the last knot the value clamps to the last multiplier.
        return SpeedM[n - 1];
    }

    /// <summary>Desviación lateral en u (0…1): términos de Path más el zigzag, por brazo y escala.</summary>
    public double OffsetAt(double u, int arm, double scale)
    {
        double x = 0;
        PathTerm[] path = Spec.Path;
        for (int i = 0; i < path.Length; i++)
        {
            // arm sets the handedness: Glove terms follow the sign of arm and Arm terms take the
            // opposite sign.
            x += ((path[i].Side == PitchSide.Glove ? arm : -arm) * scale * path[i].At(u));
        }

        int n = ZigU.Length;
        // Before ZigU[0] there is no zigzag. ZigX[0] and the last entry stay 0, so the overlay
        // fades in from and out to zero deviation.
        if (n > 0 && u > ZigU[0])
        {
            for (int i = 1; i < n; i++)
            {
                if (u <= ZigU[i])
                {
                    double t = ZigU[i - 1];
                    double tEnd = ZigU[i];
                    double f = tEnd > t ? (u - t) / (tEnd - t) : 1;
                    x += (arm * scale * (ZigX[i - 1] + ((ZigX[i] - ZigX[i - 1]) * f)));
                    // Only one segment applies; the rest are skipped.
                    break;
                }
            }
        }

        return x;
    }

    /// <summary>Tiempo transcurrido hasta u, interpolando en Tab.</summary>
    public double TimeAt(double u)
    {
        // Clamps outside 0…1, so callers may pass u slightly out of range.
        if (u <= 0)
        {
            return 0;
        }

        if (u >= 1)
        {
            return Ratio;
        }

        // Linear interpolation on the table. For example, u = 0.5 with NT = 400 lands exactly on
        // Tab[200].
        double f = u * PitchSpecs.NT;
        int i = (int)f;
        // This guard is only reachable with u < 1 through rounding; it keeps i + 1 within Tab.
        return i >= PitchSpecs.NT ? Ratio : Tab[i] + ((Tab[i + 1] - Tab[i]) * (f - i));
    }

    /// <summary>Inversa de TimeAt: de un momento de la vuelta, dónde va la bola. Búsqueda binaria
    /// sobre el propio Tab.</summary>
    public double UAt(double tau)
    {
        // tau is measured on the same scale as Tab, so it runs from 0 to Ratio, not from 0 to 1.
        if (tau <= 0)
        {
            return 0;
        }

        if (tau >= Ratio)
        {
            return 1;
        }

        // This only works because Tab strictly increases, which holds while every speed multiplier
        // is positive.
        int lo = 0;
        int hi = PitchSpecs.NT;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (Tab[mid] <= tau)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        double span = Tab[hi] - Tab[lo];
        // The fractional position inside the step is added to lo before dividing by NT to give u.
        return (lo + (span > 0 ? (tau - Tab[lo]) / span : 0)) / PitchSpecs.NT;
    }

    /// <summary>Multiplicador de velocidad al llegar (u = 1).</summary>
    public double VEnd { get; }

    /// <summary>
    /// The build order matters: zigzag and jitter first, then the spec's knots, VEnd, and finally
    /// the time table, which needs the final speed profile.
    /// </summary>
    public FlightCurve(PitchSpec spec, int seed)
    {
        Spec = spec;
        Seed = seed;
        // With seed 0, even jitter specs skip randomness, so a Nudillo with seed 0 has no zigzag
        // and constant speed.
        if (seed != 0 && (spec.Zigzag != null || spec.Jitter != null))
        {
            // La semilla se mezcla antes de sembrar el generador.
            Rng r = new Rng(((uint)seed * 11400714819323198485UL) ^ 0x5EED0B1EUL);
            if (spec.Zigzag is { } w)
            {
                // Picks either the minimum or the maximum number of zigs, never a value in
                // between.
                int zigs = r.NextDouble() < 0.5 ? w.ZigsMin : w.ZigsMax;
                ZigU = new double[zigs + 2];
                ZigX = new double[zigs + 2];
                // The zigs are spread evenly from From to 1. For example, with From 0.6 and 4
                // zigs, step = 0.08.
                double step = (1 - w.From) / (zigs + 1);
                double side = r.NextDouble() < 0.5 ? -1 : 1;
                ZigU[0] = w.From;
                ZigU[zigs + 1] = 1;
                for (int i = 1; i <= zigs; i++)
                {
                    // The position of each zig moves by up to ±Jitter steps. If Jitter exceeds
                    // 0.5, neighbouring zigs can cross and break the ascending order that OffsetAt
                    // needs.
                    ZigU[i] = w.From + step * (i + ((r.NextDouble() * 2 - 1) * w.Jitter));
                    ZigX[i] = side * (w.AmpMin + ((w.AmpMax - w.AmpMin) * r.NextDouble()));
                    // The sides alternate, so consecutive zigs go in opposite directions.
                    side = -side;
                }
            }

            if (spec.Jitter is { } j)
            {
                int k = j.Knots;
                SpeedU = new double[k + 1];
                SpeedM = new double[k + 1];
                for (int i = 0; i <= k; i++)
                {
                    // Knots are evenly spaced; Knots must be at least 1, because 0 would divide by
                    // zero.
                    SpeedU[i] = (double)i / k;
                    // The first knot is fixed at 1, so the pitch always leaves at its nominal
                    // speed.
                    SpeedM[i] = i == 0 ? 1 : j.MultMin + ((j.MultMax - j.MultMin) * r.NextDouble());
                }
            }
        }

        // Los nudos deterministas del spec sólo entran si no hay pista aleatoria.
        if (SpeedU.Length == 0 && spec.Speed.Length != 0 && spec.Jitter == null)
        {
            // Copies the spec's knots; as with the jitter, the U values must be ascending.
            SpeedU = spec.Speed.Select(k => k.U).ToArray();
            SpeedM = spec.Speed.Select(k => k.Mult).ToArray();
        }

        VEnd = SpeedAt(1);

        const int N = PitchSpecs.NT;
        const double H = 1.0 / N;
        Tab = new double[N + 1];
        for (int i = 1; i <= N; i++)
        {
            // Midpoint rule: each step adds du over the speed at the middle of the step. At a
            // constant 1 this sums to 1.
            Tab[i] = Tab[i - 1] + (H / SpeedAt((i - 0.5) * H));
        }

        // Every multiplier must be greater than zero, or Tab would hold infinite values.
        Ratio = Tab[N];
    }
}
