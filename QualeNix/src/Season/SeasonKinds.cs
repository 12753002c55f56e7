namespace QualeNix.Season;

/// <summary>Por qué se detuvo una tanda de jornadas (<see cref="JornadaRun"/>).</summary>
public enum RunStop
{
    /// <summary>Se jugó lo pedido o cambió la fase.</summary>
    Done,
    /// <summary>Le toca jugar al usuario.</summary>
    UserGame,
    /// <summary>El receso del Juego de Estrellas.</summary>
    AllStar,
}

/// <summary>
/// El grado de una rivalidad, de menos a más: el orden cuenta (<c>Rivalries.Pressure</c> compara
/// con <see cref="Encendida"/>).
/// </summary>
public enum RivalryLevel
{
    Cordial,
    Tensa,
    Encendida,
    Clasico,
}

/// <summary>El papel de un elegido en el Juego de Estrellas.</summary>
public enum AllStarRole
{
    Titular,
    Banca,
    Abridor,
    Relevista,
}
