namespace QualeNix.History;

/// <summary>Los 16 récords de un juego: primero los de un jugador, después los de un equipo.</summary>
public static class GameStats
{
    /// <summary>
    /// Must equal the number of GameStat members, eleven player records plus five team records, and
    /// the number of labelled cases.
    /// </summary>
    public const int Count = 16;

    /// <summary>
    /// Relies on enum order: every team record must be declared at or after TeamRuns and every
    /// player record before it. Reordering GameStat silently reclassifies records.
    /// </summary>
    public static bool IsTeamStat(GameStat s) => s >= GameStat.TeamRuns;

    /// <summary>Solo el récord de menos hits en juego completo se ordena de menor a mayor.</summary>
    public static bool Ascending(GameStat s) => s == GameStat.FewestHitsCG;

    /// <summary>La etiqueta que se muestra para cada récord.</summary>
    public static string Label(GameStat s) => s switch
    {
        GameStat.H => "Hits",
        GameStat.HR => "Jonrones",
        GameStat.RBI => "Impulsadas",
        GameStat.R => "Anotadas",
        GameStat.SB => "Bases robadas",
        GameStat.D2 => "Dobles",
        GameStat.D3 => "Triples",
        GameStat.TB => "Bases totales",
        GameStat.K => "Ponches",
        GameStat.Outs => "Entradas lanzadas",
        GameStat.FewestHitsCG => "Menos hits en juego completo",
        GameStat.TeamRuns => "Carreras de un equipo",
        GameStat.TeamHits => "Hits de un equipo",
        GameStat.Margin => "Mayor diferencia",
        GameStat.Innings => "Juego más largo",
        GameStat.CombinedRuns => "Carreras entre los dos",
        _ => s.ToString(),
    };
}
