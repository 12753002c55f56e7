using System.Text.Json.Serialization;

namespace QualeNix.Models;

/// <summary>Puesto en el campo (o DH; el pitcher es lanzador, no un puesto).</summary>
public enum Position
{
    P, C, B1, B2, B3, SS, LF, CF, RF, DH
}

/// <summary>
/// Etiquetas tradicionales mexicanas de los puestos (CLAUDE.md §0). El juego
/// modela while/batazo/líneas/pasiva; estas son puro texto.
/// </summary>
public static class PositionInfo
{
    public static string Abbr(Position p) => p switch
    {
        Position.P => "L",   Position.C => "C",  Position.B1 => "1B", Position.B2 => "2B",
        Position.B3 => "3B", Position.SS => "SS", Position.LF => "LI", Position.CF => "CF",
        Position.RF => "RF", Position.DH => "BD", _ => "?"
    };

    /// <summary>
    /// Fielding excludes P and DH; LineupPositions is the same eight plus DH, in the same order.
    /// </summary>
    public static readonly Position[] Fielding =
        { Position.C, Position.B1, Position.B2, Position.B3, Position.SS, Position.LF, Position.CF, Position.RF };

    public static readonly Position[] LineupPositions =
        { Position.C, Position.B1, Position.B2, Position.B3, Position.SS, Position.LF, Position.CF, Position.RF, Position.DH };

    /// <summary>
    /// DECISIONS.md §13a — la importancia defensiva del puesto (de FBM): el
    /// fildeo del C pesa más que el del LI/RF en la valuación (escasez +
    /// dificultad). El fildeo del rankeo/draft ya no se "valúa y descarta":
    /// vuelve a existir como habilidad ratio en el juego.
    /// </summary>
    public static double DefenseWeight(Position p) => p switch
    {
        Position.C => 1.4, Position.SS => 1.4, Position.CF => 1.2,
        Position.B2 => 1.15, Position.B3 => 1.0,
        Position.LF or Position.RF => 0.8, Position.B1 => 0.6,
        _ => 0
    };

    /// <summary>INF = base + SS/2B/3B (agilidad alrededor del campo).</summary>
    public static bool IsInfield(Position p) => p is Position.B1 or Position.B2 or Position.B3 or Position.SS;
    /// <summary>LI = left + right + CF (campo exterior).</summary>
    public static bool IsOutfield(Position p) => p is Position.LF or Position.CF or Position.RF;

    /// <summary>Penalidad de defensa fuera de posición (FBM: <-AjusteFildeo.Posicion>; tabla en FBM_vs_Ours.md §1.2).</summary>
    public static int OutOfPositionPenalty(Position primary, Position at)
    {
        // Playing in the slot you own, or as DH, never costs defense.
        if (primary == at || at == Position.DH) return 0;
        // ensamblaje: único C cualificado → friccion maxima en cualquier otro sitio
        if (at == Position.C) return 30;
        // A catcher moved out from behind the plate: 5 at first base, 15 anywhere else.
        if (primary == Position.C) return at == Position.B1 ? 5 : 15; // despegado
        // intercambiable dentro del grupo agil del INF (base par, short/tercera impar)
        if (IsInfield(primary) && IsInfield(at))
            return at switch { Position.B1 => 0, Position.SS => 12, _ => 7 };
        // intercambiable dentro del grupo flexible del campo exterior
        if (IsOutfield(primary) && IsOutfield(at)) return at == Position.CF ? 10 : 3;
        // entre grupos: movimiento lateral sencillo (a la base) distinto a acrobatico
        if (at == Position.B1) return 5; // ambos intercambiables en la base
        // Every remaining cross-group move, such as an outfielder at short or a pitcher in the
        // outfield, costs 15.
        return 15;
    }
}

/// <summary>Programado / jugado. PlayoffLayoff = el viernes de descanso (§31).</summary>
public enum GamePhase { Regular, PlayoffLayoff, Playoff }

/// <summary>Un partido programado; se rellena al simularse.</summary>
public sealed class ScheduledGame
{
    public int Id { get; set; }                 // 0..1079 dentro de la liga
    public int Jornada { get; set; }            // 0..89
    public int HomeId { get; set; }             // Team.Id (anfitrión por serie)
    public int AwayId { get; set; }
    public GamePhase Phase { get; set; }
    public bool Played { get; set; }
    public int HomeRuns { get; set; }
    public int AwayRuns { get; set; }
    public int Innings { get; set; }            // entradas con que arrojó (9 = reglamentario)
    public int? SeriesId { get; set; }          // algún codificado de los playoffs: 0..78 (DECISIONS.md §26; nulo en Regular)

    /// <summary>
    /// Both winner and loser stay null until the game is played.
    /// </summary>
    public int? WinnerId => Played ? (HomeRuns > AwayRuns ? HomeId : AwayId) : null;
    public int? LoserId => Played ? (HomeRuns > AwayRuns ? AwayId : HomeId) : null;
    public bool Involves(int teamId) => HomeId == teamId || AwayId == teamId;
}

public sealed class BoxBatter
{
    public int PlayerId { get; set; }
    public Position Position { get; set; }
    public BattingLine Line { get; set; } = new();
    public int Order { get; set; }              // 0..11; los emergentes comparten número
    /// <summary>
    /// A starter's SubFor of 0 is left out of the JSON and reads back as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int SubFor { get; set; }             // 0 = inicia el partido
}

/// <summary>Línea de un lanzador por partido (orden de aparición = el verdadero).</summary>
public sealed class BoxPitcher
{
    public int PlayerId { get; set; }
    public PitchingLine Line { get; set; } = new();
}

/// <summary>
/// Resultado de un partido — el "box score". Lo producen el simulador y
/// DevSim con el mismo shape (DECISIONS.md §13c). Las líneas de bateo por
/// JORNADA se derivan de esto (no se guardan otra vez): DECISIONS.md §25.
/// </summary>
public sealed class BoxTeam
{
    public int TeamId { get; set; }
    public int Runs { get; set; }
    public int Hits { get; set; }
    public int Errors { get; set; }
    /// <summary>
    /// One entry per inning played, so its length follows Innings, including extra innings.
    /// </summary>
    public List<int> LineScore { get; set; } = new(); // por entrada
    public List<BoxBatter> Batters { get; set; } = new();    // en el orden al bate principal
    public List<BoxPitcher> Pitchers { get; set; } = new();  // en orden de aparición
}

public sealed class GameResult
{
    public int GameId { get; set; }
    public int Season { get; set; }
    public int Jornada { get; set; }
    public GamePhase Phase { get; set; }
    public int Innings { get; set; }
    public BoxTeam Home { get; set; } = new();  // Home.TeamId = equipo de la derecha
    public BoxTeam Away { get; set; } = new();
    public int? WinPitcherId { get; set; }        // §50 pg doble
    public int? LossPitcherId { get; set; }
    public int? SavePitcherId { get; set; }
}
