namespace QualeNix.Sim;

using System;
using System.Collections.Generic;
using System.Linq;
using QualeNix.Util;

/// <summary>Repertorio de tres lanzamientos del duelo arcade.</summary>
public static class PitchRepertoire
{
    /// <summary>Probabilidad de que la tirada incluya la recta.</summary>
    public static double RectaShare = 0.80;

    /// <summary>
    /// A new array on every call, so callers may modify it.
    /// </summary>
    public static PitchType[] Default => new[] { PitchType.Recta, PitchType.Slider, PitchType.Cambio };

    /// <summary>Tirada aleatoria: la recta con <see cref="RectaShare"/>; el resto se extrae sin
    /// reemplazo según RarityWeight.</summary>
    public static PitchType[] Draw(Rng rng)
    {
        // Slots left empty keep the default enum value until Normalize fills them in.
        var set = new PitchType[3];
        int n = 0;
        if (rng.NextDouble() < RectaShare)
        {
            set[n++] = PitchType.Recta;
        }

        while (n < 3)
        {
            double total = 0;
            foreach (PitchSpec p in PitchSpecs.All)
            {
                // The total counts only the candidates still eligible, so each draw happens
                // without replacement.
                if (p.Type != PitchType.Recta && Array.IndexOf(set, p.Type, 0, n) < 0)
                {
                    total += p.RarityWeight;
                }
            }

            double roll = rng.NextDouble() * total;
            // If rounding leaves roll ≥ 0 after the loop, the last eligible type is chosen.
            PitchType pick = PitchType.Slider;
            bool hit = false;
            foreach (PitchSpec p in PitchSpecs.All)
            {
                if (p.Type == PitchType.Recta || Array.IndexOf(set, p.Type, 0, n) >= 0 || p.RarityWeight <= 0)
                {
                    continue;
                }

                pick = p.Type;
                hit = true;
                roll -= p.RarityWeight;
                if (roll < 0)
                {
                    break;
                }
            }

            // No positive weight is left, so Normalize fills the remaining slots.
            if (!hit)
            {
                break;
            }

            set[n++] = pick;
        }

        // Normalize also clears out the zero-valued slots that were never filled.
        return Normalize(set);
    }

    /// <summary>Mismo relleno sobre una lista cualquiera: tipos válidos sin repetir,
    /// en orden y hasta tres; el resto se completa con la recta, el slider, el cambio y la curva.</summary>
    public static PitchType[] Normalize(IReadOnlyList<PitchType> list)
    {
        // A null or short list is completed from Pad; an invalid or repeated type is dropped, not
        // replaced in place.
        var set = new PitchType[3];
        int n = 0;
        if (list != null)
        {
            foreach (PitchType t in list)
            {
                if (n == 3)
                {
                    break;
                }

                if (PitchSpecs.IsDefined(t) && Array.IndexOf(set, t, 0, n) < 0)
                {
                    set[n++] = t;
                }
            }
        }

        // Pad has four entries, so three distinct fills are always possible.
        foreach (PitchType t in Pad)
        {
            if (n == 3)
            {
                break;
            }

            if (Array.IndexOf(set, t, 0, n) < 0)
            {
                set[n++] = t;
            }
        }

        return set;
    }

    /// <summary>¿La lista tiene exactamente tres tipos válidos sin repetir?</summary>
    public static bool IsValid(IReadOnlyList<PitchType> list) =>
           list != null && list.Count == 3 && list.All(PitchSpecs.IsDefined) && list.Distinct().Count() == 3;

    static readonly PitchType[] Pad = { PitchType.Recta, PitchType.Slider, PitchType.Cambio, PitchType.Curva };
}
