namespace QualeNix.Awards;

/// <summary>Una fila de la clasificación de una carrera de premios en el corte de una jornada.</summary>
public sealed class RaceEntry
{
    /// <summary>Posición en esta jornada.</summary>
    public int Rank { get; set; }
    public int PlayerId { get; set; }
    public int TeamId { get; set; }
    /// <summary>Métrica, mayor es mejor.</summary>
    public double Score { get; set; }
    /// <summary>Métrica formateada para mostrar.</summary>
    public string ScoreText { get; set; } = "";
    /// <summary>Distancia al líder, formateada; el líder lleva "—".</summary>
    public string GapText { get; set; } = "";
    /// <summary>La distancia al líder en unidades de la métrica. El líder es 0.</summary>
    public double Gap { get; set; }
    /// <summary>Movimiento respecto a la jornada anterior.</summary>
    public RaceMove Move { get; set; }
    /// <summary>Posición en la jornada anterior, para las flechas de subida/bajada (null si no figuraba en ella).</summary>
    public int? PrevRank { get; set; }
    /// <summary>Puestos ganados (+) o perdidos (−) desde la jornada anterior; 0 si se mantiene.</summary>
    public int MoveBy { get; set; }
    /// <summary>Ritmo, formateado para mostrar.</summary>
    public string Pace { get; set; } = "";

    /// <summary>Si entra a repartir el premio: los "Winners" primeros.</summary>
    public bool Winning { get; set; }
    /// <summary>Línea de estadísticas del candidato, tal como la trae el cálculo del premio.</summary>
    public string Line { get; set; } = "";
}

/// <summary>Una carrera por un premio, en el corte de una jornada.</summary>
public sealed class AwardRace
{
    public RaceKind Kind { get; set; }
    /// <summary>Nombre del premio ("Bate de Plata", "Guante de Mercromina", "Premio Tolete", ...).</summary>
    public string Name { get; set; } = "";
    /// <summary>Cuántos entran a repartir el premio (los primeros de la clasificación).</summary>
    public int Winners { get; set; } = 1;
    /// <summary>Nº de jugadores en la carrera (los elegibles según el premio).</summary>
    public int Eligible { get; set; }
    /// <summary>Los primeros de la clasificación.</summary>
    public List<RaceEntry> Top { get; set; } = new();
    /// <summary>Ids de los primeros de la clasificación al corte, base del rastreo entre jornadas.</summary>
    public List<int> Ranking { get; set; } = new();
    /// <summary>El líder, quien "gana el premio" por el momento.</summary>
    public RaceEntry? Leader => Top.Count > 0 ? Top[0] : null;
}

/// <summary>La foto de las carreras de premios en el corte de una jornada.</summary>
public sealed class AwardRaceState
{
    public int Season { get; set; }
    /// <summary>Jornada jugada en el corte (las que van jugadas esta temporada).</summary>
    public int Jornada { get; set; }
    /// <summary>Temporada acabada.</summary>
    public bool Final { get; set; }
    /// <summary>La clasificación de cada premio al corte.</summary>
    public List<AwardRace> Races { get; set; } = new();
    /// <summary>Las marcas de portada de cada equipo humano.</summary>
    public List<HeadlineMark> Headlines { get; set; } = new();

    public AwardRace? Get(RaceKind k) => Races.FirstOrDefault(r => r.Kind == k);
}

/// <summary>Un equipo humano, la jornada de su última portada y quiénes entraban a repartir los premios
/// en ella.</summary>
public sealed class HeadlineMark
{
    public int TeamId { get; set; }
    public int LastJornada { get; set; }
    public List<AwardRace> Baseline { get; set; } = new();
}

/// <summary>Un cambio en el grupo que entra a repartir un premio: quiénes entran, quiénes salen y quién
/// lidera ahora.</summary>
public sealed record RaceChange(
    RaceKind Kind,
    IReadOnlyList<RaceEntry> Entered,
    IReadOnlyList<RaceEntry> Left,
    RaceEntry? NewLeader);
