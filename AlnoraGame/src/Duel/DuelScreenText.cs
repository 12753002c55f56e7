/*
 * Turns plate-appearance outcomes from the sim into the duel screen's Spanish texts: a short
 * headline, a play-by-play sentence built from the batter's name and a location phrase, and an
 * inning label made of an ordinal and a half arrow. Every method is pure and reads only the shared
 * ordinal table. An outcome with no case of its own falls back to a generic "in play" text.
 */
using QualeNix.Sim;

namespace Alnora.Game.Duel;

/// <summary>
/// The plain texts of the duel screen, not Godot nodes.
/// </summary>
public static class DuelScreenText
{
    /// <summary>
    /// Indexed by inning number, so slot 0 is blank and innings 1 to 9 map straight to their
    /// ordinal.
    /// </summary>
    private static readonly string[] Ord = ["", "1ra", "2da", "3ra", "4ta", "5ta", "6ta", "7ma", "8va", "9na"];

    /// <summary>The big line of the board wipe: "Sencillo",
    /// "¡Jonrón!", "Ponche"…</summary>
    public static string ResultBig(PaOutcome o) => o switch
    {
        PaOutcome.Strikeout => "Ponche",
        PaOutcome.StrikeoutLooking => "Ponche cantado",
        PaOutcome.Walk => "Base por bolas",
        PaOutcome.HitByPitch => "Pelotazo",
        PaOutcome.GroundOut => "Out · rolata",
        PaOutcome.FlyOut => "Out · elevado",
        PaOutcome.Single => "Sencillo",
        PaOutcome.Double => "Doble",
        PaOutcome.Triple => "Triple",
        PaOutcome.HomeRun => "¡Jonrón!",
        PaOutcome.LineOut => "Out · línea",
        PaOutcome.PopOut => "Out · elevado al cuadro",
        PaOutcome.ReachedOnError => "Llega por error",
        PaOutcome.FieldersChoice => "Selección del fildeador",
        _ => "En juego",
    };

    /// <summary>Whether the outcome is a hit.</summary>
    public static bool IsHit(PaOutcome o) => o is PaOutcome.Single or PaOutcome.Double
        or PaOutcome.Triple or PaOutcome.HomeRun;

    /// <summary>"3ra ▼" from the inning and the half (▲ top, ▼ bottom).</summary>
    public static string Inning(int n, bool bottom)
    {
        // Innings past the table use the number with "ma", so Inning(10, false) gives "10ma ▲" and
        // Inning(3, true) gives "3ra ▼". A negative inning would index the table directly.
        return (n < Ord.Length ? Ord[n] : $"{n}ma") + " " + (bottom ? "▼" : "▲");
    }

    /// <summary>The play-by-play line of a PA outcome.</summary>
    public static string Pbp(PaOutcome o, string name, string spot) => o switch
    {
        PaOutcome.Strikeout => $"{name}: ponche tirándole.",
        PaOutcome.StrikeoutLooking => $"{name}: ponche cantado, se quedó congelado.",
        PaOutcome.Walk => $"{name}: base por bolas.",
        PaOutcome.HitByPitch => $"{name}: golpeado por el lanzamiento.",
        PaOutcome.GroundOut => $"{name}: rolata {spot}.",
        PaOutcome.FlyOut => $"{name}: elevado {spot}.",
        PaOutcome.Single => $"{name}: sencillo {spot}.",
        PaOutcome.Double => $"{name}: doble {spot}.",
        PaOutcome.Triple => $"{name}: triple {spot}.",
        PaOutcome.HomeRun => $"¡{name}: jonrón {spot}!",
        PaOutcome.LineOut => $"{name}: línea {spot}, atrapada.",
        PaOutcome.PopOut => $"{name}: elevado al cuadro.",
        PaOutcome.ReachedOnError => $"{name}: llega por error.",
        PaOutcome.FieldersChoice => $"{name}: llega por selección del fildeador.",
        _ => $"{name}: en juego.",
    };
}
