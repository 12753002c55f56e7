namespace QualeNix.Awards;

/// <summary>
/// Las carreras de premios, en su orden de presentación. Los Bates de Plata van de 4 a 10 en el
/// orden de <see cref="Spot"/> (<c>BateDePlata.RaceOf</c>).
/// </summary>
public enum RaceKind
{
    Mvp,
    Pitcher,
    Rookie,
    Reliever,
    BateC,
    Bate1B,
    Bate2B,
    Bate3B,
    BateSS,
    BateOF,
    BateDH,
}

/// <summary>Las plazas que premia el Bate de Plata, en su orden; los jardines son una (tres ganadores).</summary>
public enum Spot
{
    C,
    B1,
    B2,
    B3,
    SS,
    OF,
    DH,
}

/// <summary>El movimiento de un candidato respecto al corte anterior.</summary>
public enum RaceMove
{
    New,
    Up,
    Down,
    Same,
}
