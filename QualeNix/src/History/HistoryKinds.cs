namespace QualeNix.History;

/// <summary>
/// Los 16 récords de un juego. El orden es fijo: se guarda como entero en
/// <c>game_records.stat</c>, y los de equipo van desde <see cref="TeamRuns"/>
/// (<see cref="GameStats.IsTeamStat"/>).
/// </summary>
public enum GameStat
{
    H,
    HR,
    RBI,
    R,
    SB,
    D2,
    D3,
    TB,
    K,
    Outs,
    FewestHitsCG,
    TeamRuns,
    TeamHits,
    Margin,
    Innings,
    CombinedRuns,
}

/// <summary>Las clases de suceso de la cronología de un jugador; se guardan como entero en <c>player_events.kind</c>.</summary>
public enum PlayerEventKind
{
    Debut,
    Drafted,
    Signed,
    Released,
    FreeAgent,
    Renewed,
    Traded,
    TradeVetoed,
    Promoted,
    SentDown,
    Injury,
    Award,
    Champion,
    Retired,
    Hall,
}

/// <summary>Hasta dónde llegó un equipo en la postemporada; se guarda en <c>team_seasons.playoff_result</c>.</summary>
public enum PlayoffResult
{
    None,
    Semifinal,
    ZoneFinal,
    NationalFinal,
    Champion,
}

/// <summary>Quiénes cambian: dos clubes de la máquina, uno humano, o dos humanos en una liga en línea.</summary>
public enum TradeKind
{
    Inter,
    Human,
    OnlineClub,
}
