/*
 * Holds the table of ten pitch specs, lookups by PitchType, and a cache of flight curves. Of and
 * IsDefined read All by the enum's integer value, so each entry's position must equal its Type.
 * Curve goes through Of, then returns one of two kinds of curve. Types with no zigzag or speed
 * jitter, and any call with seed 0, get one shared curve per type, built lazily. Other types get a
 * curve per (type, seed), kept in a concurrent dictionary that is emptied entirely once it grows
 * past 256 entries.
 */
namespace QualeNix.Sim;

using System.Collections.Concurrent;
using System.Linq;

public static class PitchSpecs
{
    /// <summary>Pasos de la tabla de tiempos de cada curva.</summary>
    public const int NT = 400;

    // Atajo para escribir nudos de velocidad (U, multiplicador).
    static SpeedKnot[] K(params (double, double)[] k) => k.Select(x => new SpeedKnot(x.Item1, x.Item2)).ToArray();

    /// <summary>
    /// Lists every declared PitchType value, whether or not All has an entry for it; IsDefined
    /// tells the two apart.
    /// </summary>
    public static readonly PitchType[] AllTypes = (PitchType[])System.Enum.GetValues(typeof(PitchType));

    /// <summary>Los diez tipos, en el orden de PitchType.</summary>
    public static readonly PitchSpec[] All =
    {
        new()
        {
            // RarityWeight 0 keeps the recta out of the weighted part of PitchRepertoire.Draw,
            // which adds it separately with RectaShare. Its speed stays at 1 up to u = 0.75 and
            // then rises linearly to 1.12 at u = 1, so the curve's VEnd is 1.12.
            Type = PitchType.Recta, Id = "recta", Name = "Recta", Nick = "el cohete", Trail = "streaks",
            MphMin = 75, MphMax = 105, Rarity = PitchRarity.Comun,
            // El último cuarto acelera un 12 %.
            Speed = K((0, 1), (0.75, 1), (1, 1.12)),
            SpeedText = "acelera +12 % en el último cuarto",
            Desc = "Derecha como una regla y la más rápida. En el último cuarto todavía acelera: sube.",
            BreakCost = 0, DeceptionMs = 0, AiWeight = 1.6, RarityWeight = 0,
        },
        new()
        {
            Type = PitchType.Slider, Id = "slider", Name = "Slider", Nick = "la L", Trail = "elbow",
            MphMin = 67, MphMax = 94, Rarity = PitchRarity.Comun,
            Path = new[] { new PathTerm(PathKind.Break, PitchSide.Glove, 1.8, BreakShape.Late, 0.8, 1, 4.5, 0.5, 3, 0, 0, 0, false) },
            SpeedText = "constante",
            Desc = "Recta, recta, recta… y en el último quinto un paso al lado casi en ángulo recto.",
            BreakCost = 0.27, AiWeight = 1.0, RarityWeight = 10,
        },
        new()
        {
            Type = PitchType.Curva, Id = "curva", Name = "Curva", Nick = "el bumerán", Trail = "ribbon",
            MphMin = 58, MphMax = 80, Rarity = PitchRarity.Comun,
            Path = new[] { new PathTerm(PathKind.Arc, PitchSide.Glove, 3.7, BreakShape.Late, 0, 1, 2, 0.4, 3, 0, 0, 0, false) },
            // Se frena al 80 % hacia el 40 % del viaje y acaba al 105 %.
            Speed = K((0, 1), (0.4, 0.8), (1, 1.05)),
            SpeedText = "se frena en la vuelta (80 %) y vuelve",
            Desc = "Sale abierta casi cuatro metros hacia el guante y regresa al blanco como un bumerán.",
            BreakCost = 0.30, DeceptionMs = 4, AiWeight = 1.0, RarityWeight = 10,
        },
        new()
        {
            Type = PitchType.Cambio, Id = "cambio", Name = "Cambio", Nick = "freno de mano", Trail = "rings",
            Rarity = PitchRarity.Comun, MphMin = 75, MphMax = 105,
            Path = new[] { new PathTerm(PathKind.Break, PitchSide.Arm, 0.4, BreakShape.Late, 0.6, 1, 2, 0.5, 3, 0, 0, 0, false) },
            // Cae al 22 % entre U 0.40 y 0.48 y vuelve a la velocidad plena en 0.53.
            Speed = K((0, 1), (0.35, 1), (0.40, 0.22), (0.48, 0.22), (0.53, 1), (1, 1)),
            SpeedText = "flota al 22 % a mitad de camino",
            Desc = "Sale como la recta, se queda flotando un instante en el aire y sigue. Mata el tiempo del swing.",
            BreakCost = 0.05, DeceptionMs = 12, AiWeight = 1.0, RarityWeight = 10,
        },
        new()
        {
            Type = PitchType.Sinker, Id = "sinker", Name = "Sinker", Nick = "la diagonal", Trail = "ruled",
            Rarity = PitchRarity.Medio, MphMin = 72, MphMax = 99, ReleaseX = 1.35,
            SpeedText = "constante",
            Desc = "Soltada de costado: entra en una diagonal limpia desde el lado del brazo, sin curva.",
            BreakCost = 0.08, DeceptionMs = 0, AiWeight = 1.0, RarityWeight = 3.5,
        },
        new()
        {
            Type = PitchType.Cutter, Id = "cutter", Name = "Cutter", Nick = "el quiebre seco", Trail = "snap",
            Rarity = PitchRarity.Medio, MphMin = 73, MphMax = 101,
            Path = new[] { new PathTerm(PathKind.Break, PitchSide.Glove, 0.6, BreakShape.Ease, 0.85, 0.92, 2, 0.5, 3, 0, 0, 0, false) },
            SpeedText = "constante",
            Desc = "Una recta hasta el último metro y medio, y entonces un salto seco al lado en 30 ms.",
            BreakCost = 0.18, DeceptionMs = 0, AiWeight = 1.0, RarityWeight = 3.5,
        },
        new()
        {
            Type = PitchType.Splitter, Id = "splitter", Name = "Splitter", Nick = "se muere", Trail = "fade",
            Rarity = PitchRarity.Medio, MphMin = 72, MphMax = 100,
            Path = new[] { new PathTerm(PathKind.Break, PitchSide.Arm, 0.3, BreakShape.Late, 0.75, 1, 2, 0.5, 3, 0, 0, 0, false) },
            Speed = K((0, 1), (0.75, 1), (1, 0.45)),
            SpeedText = "frena al 45 % en el último cuarto",
            Desc = "Viene a toda velocidad y en el último cuarto se muere: llega arrastrándose al plato.",
            BreakCost = 0.08, DeceptionMs = 8, AiWeight = 1.0, RarityWeight = 3.5,
        },
        new()
        {
            Type = PitchType.Nudillo, Id = "nudillo", Name = "Nudillo", Nick = "mariposa", Trail = "flutter",
            // Lento e impredecible: revolotea, y la velocidad va a saltos.
            MphMin = 55, MphMax = 72, Rarity = PitchRarity.Raro, Scatter = 1.6,
            Zigzag = new ZigzagSpec(4, 5, 0.6, 1.0, 0.06, 0.3),
            Jitter = new SpeedJitterSpec(Knots: 6, MultMin: 0.6, MultMax: 1.3),
            SpeedText = "a saltos: entre 60 % y 130 %",
            Desc = "Revolotea: cuatro o cinco zigzags y una velocidad que va y viene. Nunca igual dos veces.",
            BreakCost = 0.30, DeceptionMs = 6, AiWeight = 1.0, RarityWeight = 0.75,
        },
        new()
        {
            Type = PitchType.Tirabuzon, Id = "tirabuzon", Name = "Tirabuzón", Nick = "sacacorchos", Trail = "helix",
            MphMin = 64, MphMax = 88, Rarity = PitchRarity.Raro,
            Path = new[] { new PathTerm(PathKind.Sine, PitchSide.Glove, 0, BreakShape.Late, 0, 1, 2, 0.5, 3, 0.3, 1, 2, false) },
            SpeedText = "constante",
            Desc = "Un sacacorchos: dos vueltas que se abren cada vez más y aterrizan justo en el blanco.",
            BreakCost = 0.30, DeceptionMs = 2, AiWeight = 1.0, RarityWeight = 0.75,
        },
        new()
        {
            Type = PitchType.Bombita, Id = "bombita", Name = "Bombita", Nick = "el globo", Trail = "puffs",
            // La más lenta con diferencia.
            MphMin = 35, MphMax = 45, Rarity = PitchRarity.Raro,
            // Un arco hacia el guante y un vaivén hacia el brazo.
            Path = new[]
            {
                new PathTerm(PathKind.Arc, PitchSide.Glove, 1.2, BreakShape.Late, 0, 1, 2, 0.5, 3, 0, 0, 0, false),
                new PathTerm(PathKind.Sine, PitchSide.Arm, 0, BreakShape.Late, 0, 1, 2, 0.5, 3, 0.12, 0.12, 3, true),
            },
            // Flota: 85 % a mitad.
            Speed = K((0, 1), (0.5, 0.85), (1, 0.95)),
            SpeedText = "flota (85 % a mitad)",
            Desc = "Absurdamente lenta, en un arco perezoso que flota y se mece. Desespera al que batea.",
            BreakCost = 0.12, DeceptionMs = 24, HangBonus = 0.5, AiWeight = 1.0, RarityWeight = 0.75,
        },
    };

    /// <summary>Ficha del tipo; fuera de rango, la de la recta.</summary>
    public static PitchSpec Of(PitchType t) => (uint)(int)t < (uint)All.Length ? All[(int)t] : All[0];

    /// <summary>¿El tipo tiene ficha en All?</summary>
    public static bool IsDefined(PitchType t) => (uint)(int)t < (uint)All.Length;

    /// <summary>
    /// One curve slot per spec, indexed by (int)spec.Type. A slot stays null until the first Curve
    /// call for that type.
    /// </summary>
    static readonly FlightCurve[] Fixed = new FlightCurve[All.Length];

    /// <summary>Curvas con semilla, cacheadas por (tipo, semilla).</summary>
    static readonly ConcurrentDictionary<long, FlightCurve> Seeded = new();

    /// <summary>Curva del tipo. Con zigzag o pista de velocidad y una semilla distinta de cero,
    /// se baraja con la semilla y se cachea por (tipo, semilla); si no, la curva es fija.</summary>
    public static FlightCurve Curve(PitchType type, int seed)
    {
        // Of turns an out-of-range type into the recta, so an undefined type gets the recta's
        // curve and fills slot 0.
        PitchSpec spec = Of(type);
        // In this table only the nudillo has Zigzag or Jitter, so every other type ignores the
        // seed.
        bool pista = spec.Zigzag != null || spec.Jitter != null;
        // FlightCurve skips the random track when the seed is 0, so that curve is identical to the
        // fixed one and can share its slot.
        if (!pista || seed == 0)
        {
            // The shared curve is built with seed 0, so its Seed reads 0 even when the caller
            // passed a nonzero seed for a type without a random track.
            return Fixed[(int)spec.Type] ??= new FlightCurve(spec, 0);
        }

        // The type goes in the high 32 bits and the seed's raw bits in the low 32. The seed is
        // cast to uint so a negative seed cannot sign-extend over the type bits. For example, type
        // 7 with seed -1 gives 0x00000007_FFFFFFFF.
        long key = ((long)(int)spec.Type << 32) | (uint)seed;
        // A hit returns the same instance to every caller that asks for this (type, seed).
        if (Seeded.TryGetValue(key, out FlightCurve built))
        {
            return built;
        }

        // Tope de la caché: al pasarlo se vacía entera.
        if (Seeded.Count > 256)
        {
            // The count is checked before inserting, so the cache can reach 257 entries. The next
            // miss then clears it and adds one, leaving 1.
            Seeded.Clear();
        }

        built = new FlightCurve(spec, seed);
        // The indexer overwrites any entry another thread stored under the same key in the
        // meantime, instead of failing.
        Seeded[key] = built;
        return built;
    }
}
