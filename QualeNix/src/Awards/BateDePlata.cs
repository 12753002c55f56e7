using System;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Awards;

/// <summary>
/// El Bate de Plata de cada plaza: una carrera por plaza, con los mismos requisitos.
/// </summary>
public static partial class BateDePlata
{
    /// <summary>Plazas que se premian, en su orden.</summary>
    public static readonly Spot[] Spots = [Spot.C, Spot.B1, Spot.B2, Spot.B3, Spot.SS, Spot.OF,
        Spot.DH];

    /// <summary>Ganadores de la plaza: tres jardineros; las demás, uno.</summary>
    public static int Winners(Spot s) => s == Spot.OF ? 3 : 1;

    /// <summary>
    /// La plaza en que reúne méritos una posición; los tres jardines cuentan como una.
    /// Las posiciones sin plaza premiable, ninguna.
    /// </summary>
    public static Spot? Fold(Position p) => p switch
    {
        Position.C => Spot.C,
        Position.B1 => Spot.B1,
        Position.B2 => Spot.B2,
        Position.B3 => Spot.B3,
        Position.SS => Spot.SS,
        Position.LF or Position.CF or Position.RF => Spot.OF,
        Position.DH => Spot.DH,
        _ => null,
    };

    /// <summary>La plaza de una carrera de bateo; <c>ArgumentOutOfRangeException</c> en las demás.</summary>
    public static Spot SpotOf(RaceKind k) => k switch
    {
        RaceKind.BateC => Spot.C,
        RaceKind.Bate1B => Spot.B1,
        RaceKind.Bate2B => Spot.B2,
        RaceKind.Bate3B => Spot.B3,
        RaceKind.BateSS => Spot.SS,
        RaceKind.BateOF => Spot.OF,
        RaceKind.BateDH => Spot.DH,
        _ => throw new ArgumentOutOfRangeException(nameof(k), "No es un Bate de Plata."),
    };

    /// <summary>La carrera de cada plaza; cierra el mapeo plaza→carrera sin <c>switch</c> repetido.</summary>
    public static RaceKind RaceOf(Spot s) => (RaceKind)(4 + (int)s);

    /// <summary>En qué plaza reúne méritos <paramref name="p"/> en <paramref name="stats"/>;
    /// <c>null</c> si no defendió ninguna.</summary>
    public static Spot? SpotOf(SeasonStats stats, Player p) => Pick(stats.PositionsOf(p.Id), p);
}

/// <summary>Un candidato al premio de una carrera, con lo que lo ordena y la línea que lo sustenta.</summary>
public sealed class AwardCandidate
{
    /// <summary>
    /// Compute copies this id and TeamId straight into the award entry for each winner.
    /// </summary>
    public int PlayerId { get; init; }
    public int TeamId { get; init; }

    /// <summary>Valor del criterio que ordena la carrera; se imprime con <see cref="ScoreText"/>.</summary>
    public double Score { get; init; }

    /// <summary>Desempate ante igualdad del criterio, a mayor mejor. No se imprime.</summary>
    public double Tie { get; init; }

    /// <summary>
    /// This is the printed form of Score. It is never parsed back, so it may round or add units
    /// freely.
    /// </summary>
    public string ScoreText { get; init; } = "";
    /// <summary>
    /// This line becomes the Detail of the award entry when the candidate wins.
    /// </summary>
    public string Line { get; init; } = "";

    /// <summary>Ritmo del candidato de cara al cierre de temporada; vacío si no aplica.</summary>
    public string Pace { get; init; } = "";
}
