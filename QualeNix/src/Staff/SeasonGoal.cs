namespace QualeNix.Staff;

/// <summary>Lo que mide una meta de la directiva.</summary>
public enum GoalKind
{
    /// <summary>Victorias en la serie regular.</summary>
    Wins,
    /// <summary>Hasta dónde llega: 1 playoffs, 2 final, 3 campeón.</summary>
    Playoffs,
    Final,
    /// <summary>Puesto en la tabla general (1..5; 0 fuera del top 5).</summary>
    TopFive,
    /// <summary>La química del vestuario, 0-100.</summary>
    Chemistry,
    /// <summary>Jugadores del equipo que debutan en la temporada.</summary>
    Growth,
    /// <summary>Victorias de serie regular contra el rival.</summary>
    Rivalry,
}

/// <summary>Pending hasta el cierre de la temporada: cumplida da 1 punto, superada 2.</summary>
public enum GoalResult { Pending, Cumplida, Superada, Fallada }

/// <summary>Una meta de la directiva para una temporada.</summary>
public sealed class SeasonGoal
{
    public int Season { get; set; }
    public int TeamId { get; set; }
    public GoalKind Kind { get; set; }
    public string Title { get; set; } = "";
    /// <summary>Qué la cumple y qué la supera, en palabras.</summary>
    public string MetText { get; set; } = "";
    public string BeatText { get; set; } = "";
    public int Target { get; set; }
    public int Beat { get; set; }
    /// <summary>El rival de una meta de rivalidad.</summary>
    public int? RivalId { get; set; }
    /// <summary>Lo alcanzado al evaluarla.</summary>
    public int Reached { get; set; }
    public int Points { get; set; }
    public GoalResult Result { get; set; }

    public bool Met => Result is GoalResult.Cumplida or GoalResult.Superada;
}
