/*
 * Turns game numbers into short Spanish display strings: matchdays, batting and pitching rates,
 * games behind, handedness and ordinals.
 */
using QualeNix.Models;

namespace Alnora.Game.Ui;

public static class Fmt
{
    public const int RegularJornadas = 90;

    /// <summary>
    /// Zero or less, or the preseason phase, gives PRE; 1 to 90 are regular-season matchdays; above
    /// 90 the postseason counts from 1, so 93 gives "PO 3".
    /// </summary>
    public static string Jornada(int j, SeasonPhase phase = SeasonPhase.Regular) =>
        j <= 0 || phase == SeasonPhase.Preseason ? "PRE" : j <= RegularJornadas ? $"J{j}" : $"PO {j - RegularJornadas}";

    public static string JornadaLong(int j, SeasonPhase phase = SeasonPhase.Regular) =>
        j <= 0 || phase == SeasonPhase.Preseason ? "Pretemporada" : j <= RegularJornadas ? $"Jornada {j}" : $"Postemporada · jornada {j - RegularJornadas}";

    public static string Avg(double v) => v.ToString(".000");
    public static string Era(double v) => v.ToString("0.00");
    public static string Pct(double v) => v.ToString(".000");
    /// <summary>
    /// Zero games behind shows a dash instead of 0.0.
    /// </summary>
    public static string GB(double v) => v == 0 ? "—" : v.ToString("0.0");
    /// <summary>
    /// R maps to D, L to Z, and any other hand to A.
    /// </summary>
    public static string Hand(Hand h) => h == QualeNix.Models.Hand.R ? "D" : h == QualeNix.Models.Hand.L ? "Z" : "A";

    /// <summary>
    /// 1 to 8 get fixed suffixes; from 9 on the º sign is used, so 12 gives "12º".
    /// </summary>
    public static string Ordinal(int n) => n switch
    {
        1 => "1ro", 2 => "2do", 3 => "3ro", 4 => "4to", 5 => "5to",
        6 => "6to", 7 => "7mo", 8 => "8vo", _ => $"{n}º"
    };
}
