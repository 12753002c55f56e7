using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Util;

namespace QualeNix.Generation;

/// <summary>
/// Cuánto sabemos de cada jugador y cómo se difuminan sus valores cuando lo conocemos poco.
/// </summary>
public static class Scouting
{
    /// <summary>Lo que se sabe de un jugador al que nunca hemos visto (el informe de liga de siempre).</summary>
    public const double BaseKnowledge = 0.2;

    /// <summary>¿Vemos sus valores reales? Solo si es de nuestro equipo o ya lo conocemos del todo.</summary>
    public static bool Exact(Player p, int userTeamId) => p.TeamId == userTeamId || p.Knowledge >= 0.999;

    /// <summary>Porcentaje de lo que sabemos de él, redondeado.</summary>
    public static int KnownPercent(Player p) => (int)Math.Round(p.Knowledge * 100);

    /// <summary>Lo que un equipo sabe del jugador: sin conexión, <see cref="Player.Knowledge"/>; en línea, su entrada en <see cref="Player.KnowledgeBy"/>, o <see cref="BaseKnowledge"/> si no tiene.</summary>
    public static double KnowledgeOf(CareerState s, Player p, int teamId)
    {
        // Offline there is one shared value per player, so the team id is ignored.
        if (!s.Online) return p.Knowledge;
        // A team with no entry yet starts at the league baseline of 0.2, not at zero.
        return p.KnowledgeBy is not null && p.KnowledgeBy.TryGetValue(teamId, out double k) ? k : BaseKnowledge;
    }

    /// <summary>Fija lo que un equipo sabe del jugador, en <see cref="Player.Knowledge"/> sin conexión o en <see cref="Player.KnowledgeBy"/> en línea.</summary>
    public static void SetKnown(CareerState s, Player p, int teamId, double value)
    {
        // Clamping here also covers callers of SetKnown that bypass Learn, which keeps every
        // stored value in [0, 1].
        value = Math.Clamp(value, 0, 1);
        if (!s.Online) { p.Knowledge = value; return; }
        (p.KnowledgeBy ??= new Dictionary<int, double>())[teamId] = value;
    }

    /// <summary>Suma conocimiento de un equipo sobre el jugador, sin pasar de 1.</summary>
    public static void Learn(CareerState s, Player p, int teamId, double add)
        => SetKnown(s, p, teamId, Math.Min(1, KnowledgeOf(s, p, teamId) + add));

    /// <summary>Pseudoaleatorio en <c>[0, 1)</c>, determinado por la id del jugador y la etiqueta: el mismo jugador da siempre lo mismo.</summary>
    private static double Hash01(int id, string key)
    {
        unchecked
        {
            // The player id is mixed into the FNV-1a seed, so each player gets a different value
            // for the same key.
            ulong hash = 1469598103934665603UL ^ (ulong)id;   // base de FNV-1a, 64 bits.
            foreach (char c in key) { hash ^= c; hash *= 1099511628211UL; }
            // The top 53 bits are scaled by 2^-53. This uses the full double mantissa, so the
            // result is always below 1.
            return (hash >> 11) * (1.0 / (1UL << 53));     // los 53 bits altos en [0, 1).
        }
    }

    /// <summary>Intervalo <c>(low, high)</c> en escala 1-20 que contiene a <paramref name="display"/>, colocado según <paramref name="key"/>. Con <see cref="Player.Knowledge"/> = 1 es un solo valor; a menos conocimiento, más ancho.</summary>
    public static (int Low, int High) Range(Player p, string key, int display)
    {
        // Half-width runs from 0 to 7. Knowledge 0.2 gives round(5.6) = 6. Anything above about
        // 0.93 gives 0, an exact value.
        int half = (int)Math.Round((1 - p.Knowledge) * 7);
        if (half <= 0) return (display, display);
        // The hash decides where display sits inside the window. For example, display 12, half 6
        // and hash 0.5 give low 9 and high 15.
        int low = display - (int)Math.Round(half * Hash01(p.Id, key));
        int high = low + half;
        // Shifting instead of cutting keeps the width at half inside 1-20. A window of at most 8
        // values always fits.
        if (low < 1) { high += 1 - low; low = 1; }
        if (high > 20) { low -= high - 20; high = 20; }
        return (Math.Max(1, low), high);
    }

    /// <summary>El grado de potencial que se muestra. Si lo conocemos poco, se da un rango de dos grados contiguos en vez del grado exacto.</summary>
    public static string GradeShown(Player p, bool exact)
    {
        string grade = string.IsNullOrEmpty(p.PotentialGrade) ? PlayerText.GradeFor(p.Potential) : p.PotentialGrade;
        // From 0.6 knowledge up, the potential grade is shown exactly even if the ratings are
        // still ranges.
        if (exact || p.Knowledge >= 0.6) return grade;

        int i = PlayerText.GradeIndex(grade);
        // Grade indexes 0 and 3 pair only with their inner neighbour. Middle grades pick a side by
        // a stable per-player hash, so the shown pair never changes between views.
        int step = i is 0 or 3 ? (i == 0 ? 1 : 2) : (Hash01(p.Id, "pot") < 0.5 ? i - 1 : i + 1);
        int a = Math.Min(i, step), b = Math.Max(i, step);
        return $"{PlayerText.GradeAt(a)}–{PlayerText.GradeAt(b)}";
    }

    /// <summary>Igual, pero si el personal del equipo <paramref name="viewerTeamId"/> ve el potencial, el grado se muestra exacto.</summary>
    public static string GradeShown(Player p, bool exact, League league, int viewerTeamId)
        => GradeShown(p, exact || Staff.StaffEffects.SeesPotential(league, viewerTeamId));
}
