using System.Collections.Generic;
using System.Linq;
using QualeNix.Models;
using QualeNix.Sim;

namespace Alnora.Game.Duel;

/// <summary>On-screen wording for a pitcher's repertoire and for each pitch's flight.</summary>
public static class PitchArsenal
{
    /// <summary>The pitcher's repertoire.</summary>
    public static IReadOnlyList<PitchType> For(Player pitcher) => ArcadeDuel.Repertoire(pitcher);

    /// <summary>
    /// Name, Nick and Shape all read from the same pitch spec, so wording follows the spec table.
    /// </summary>
    public static string Name(PitchType t) => PitchSpecs.Of(t).Name;

    /// <summary>The pitch's nickname.</summary>
    public static string Nick(PitchType t) => PitchSpecs.Of(t).Nick;

    /// <summary>
    /// Tirabuzon takes the irregular plural; every other pitch adds "s" to its lowercased name.
    /// </summary>
    public static string Plural(PitchType t) => t == PitchType.Tirabuzon ? "tirabuzones" : Name(t).ToLowerInvariant() + "s";
    /// <summary>
    /// Exactly one uses the singular, so 0 and 2 both read as plural, e.g. "2 sliders".
    /// </summary>
    public static string Count(PitchType t, int n) => $"{n} {(n == 1 ? Name(t).ToLowerInvariant() : Plural(t))}";

    /// <summary>Nickname and shape in one line.</summary>
    public static string Break(PitchType t) => "«" + Nick(t) + "» · " + Shape(t);

    /// <summary>A short description of how the pitch moves.</summary>
    public static string Shape(PitchType t) => t switch
    {
        PitchType.Recta        => "acelera al final",
        PitchType.Slider       => "quiebra tarde",
        PitchType.Curva        => "sale abierta y vuelve",
        PitchType.Cambio       => "flota a mitad",
        PitchType.Sinker       => "en diagonal, de costado",
        PitchType.Cutter       => "salto seco al final",
        PitchType.Splitter     => "se frena al final",
        PitchType.Nudillo      => "zigzag, nunca igual",
        PitchType.Tirabuzon    => "espiral que se abre",
        PitchType.Bombita      => "lentísima, en globo",
        _ => "",
    };

    /// <summary>The repertoire's names joined into one line.</summary>
    public static string Line(Player pitcher) =>
        string.Join(" · ", For(pitcher).Select(Name));

    /// <summary>Where along the flight (0 = mound, 1 = plate) the pitch breaks; −1 when there is no single
    /// break point.</summary>
    public static double BreakMarkU(PitchFlight f)
    {
        // Spec paths take precedence; the zigzag curve is consulted only when the spec has no
        // path.
        var spec = PitchSpecs.Of(f.Type);
        if (spec.Path.Length > 0)
        {
            var first = spec.Path[0];
            return first.Kind switch
            {
                PathKind.Break => first.Start,
                PathKind.Arc => first.Peak,
                PathKind.Sine => first.Cycles > 0 ? 1 / (4 * first.Cycles) : -1,
                _ => -1,
            };
        }
        if (spec.Zigzag is not null)
        {
            var c = ArcadeDuel.Curve(f);
            // The second zig position is used only when the curve has more than two, otherwise
            // there is no single break point.
            return c.ZigU.Length > 2 ? c.ZigU[1] : -1;
        }
        return -1;
    }
}
