namespace QualeNix.Awards;

/// <summary>
/// El rótulo que cada premio lleva en la tabla de campeones y el que encabeza el top-5.
/// </summary>
public static class AwardNames
{
    /// <summary>
    /// These constants are also what Of returns, so renaming one changes the label in the champions
    /// table as well.
    /// </summary>
    public const string Mvp = "Jugador Más Valioso";
    public const string Pitcher = "Mejor Lanzador";
    public const string Rookie = "Novato del Año";
    public const string Reliever = "Relevista del Año";

    /// <summary>
    /// Bate prepends this to every position name. Keep the separator identical, or Silver Slugger
    /// labels will no longer share a common prefix.
    /// </summary>
    public const string BatePrefix = "Bate de Plata · ";

    /// <summary>Nombre divulgado de la plaza. <see cref="Spot.DH"/> se llama bateador designado.</summary>
    public static string SpotName(Spot s) => s switch
    {
        Spot.C => "Receptor",
        Spot.B1 => "Primera base",
        Spot.B2 => "Segunda base",
        Spot.B3 => "Tercera base",
        Spot.SS => "Campo corto",
        Spot.OF => "Jardineros",
        _ => "Bateador designado",
    };

    /// <summary>
    /// For example, Spot.C gives "Bate de Plata · Receptor". OF gives the plural "Jardineros"
    /// because that race has three winners.
    /// </summary>
    public static string Bate(Spot s) => BatePrefix + SpotName(s);

    /// <summary>El nombre de cada carrera: «Jugador Más Valioso», «Bate de Plata · Receptor»…</summary>
    public static string Of(RaceKind k) => k switch
    {
        RaceKind.Mvp => Mvp,
        RaceKind.Pitcher => Pitcher,
        RaceKind.Rookie => Rookie,
        RaceKind.Reliever => Reliever,
        _ => Bate(BateDePlata.SpotOf(k)),
    };

    /// <summary>
    /// Lo que sigue a «Líder actual …» y encabeza los parciales
    /// («Líder actual del Bate de Plata de receptor»): en minúsculas y con el artículo que pide.
    /// </summary>
    public static string LeadOf(RaceKind k) => k switch
    {
        RaceKind.Mvp => "del Jugador Más Valioso",
        RaceKind.Pitcher => "del Mejor Lanzador",
        RaceKind.Rookie => "del Novato del Año",
        RaceKind.Reliever => "del Relevista del Año",
        RaceKind.BateC => "del Bate de Plata de receptor",
        RaceKind.Bate1B => "del Bate de Plata de primera base",
        RaceKind.Bate2B => "del Bate de Plata de segunda base",
        RaceKind.Bate3B => "del Bate de Plata de tercera base",
        RaceKind.BateSS => "del Bate de Plata de campo corto",
        RaceKind.BateOF => "del Bate de Plata de los jardineros",
        _ => "del Bate de Plata de bateador designado",
    };
}
