using QualeNix.Models;
using QualeNix.Sim.Field;

namespace QualeNix.Sim;

/// <summary>
/// Una aparición al plato que el motor rinde en vivo: el estado del juego en ese momento y, al
/// reanudar el iterador, la respuesta del lado humano (acción, lanzamiento, swing o resultado).
/// Con una pelota en juego el motor vuelve a rendir la misma petición con <see cref="Play"/>.
/// </summary>
public sealed class PaRequest
{
    // ---- estado del juego ----
    public Team Home { get; set; } = null!;
    public Team Away { get; set; } = null!;
    public Team Offense { get; set; } = null!;
    public Team Defense { get; set; } = null!;
    public Player Batter { get; set; } = null!;
    public Player Pitcher { get; set; } = null!;
    /// <summary>Corredores en primera, segunda y tercera; null = base vacía.</summary>
    public Player?[] Bases { get; set; } = new Player?[3];
    public BoxTeam HomeBox { get; set; } = null!;
    public BoxTeam AwayBox { get; set; } = null!;
    public int Inning { get; set; }
    public bool Bottom { get; set; }
    public int Outs { get; set; }
    public int HomeRuns { get; set; }
    public int AwayRuns { get; set; }
    public int PitcherPitches { get; set; }
    public int CatcherDefense { get; set; } = 50;
    public double TeamDefense { get; set; } = 50;
    /// <summary>Cansancio del lanzador, 0…100.</summary>
    public double PitcherFatigue { get; set; }
    public bool UserBatting { get; set; }
    public bool UserPitching { get; set; }
    public PitchStreak Streak { get; set; } = PitchStreak.Empty;
    public DuelContext Ctx { get; set; } = new();
    public LiveLineup HomeLineup { get; set; } = null!;
    public LiveLineup AwayLineup { get; set; } = null!;
    /// <summary>La alineación del equipo al bate.</summary>
    public LiveLineup OffenseLineup => Bottom ? HomeLineup : AwayLineup;
    /// <summary>La alineación del equipo a la defensa.</summary>
    public LiveLineup DefenseLineup => Bottom ? AwayLineup : HomeLineup;
    /// <summary>Los tres bateadores que siguen.</summary>
    public List<Player> OnDeck { get; } = new();
    /// <summary>Cambios que la computadora hizo desde la petición anterior.</summary>
    public List<SubReport> AiSubs { get; } = new();
    /// <summary>Brazos disponibles para el cambio de lanzador (solo si el humano defiende).</summary>
    public List<Player> Bullpen { get; set; } = new();

    // ---- respuesta ----
    public PaAction Action { get; set; }
    public int NewPitcherId { get; set; }
    public LineupSub? Sub { get; set; }
    public bool Pitchout { get; set; }
    public bool HitAndRun { get; set; }
    /// <summary>Resultado ya resuelto; null = lo resuelve el motor (con <see cref="Flight"/> o la IA).</summary>
    public PaOutcome? Outcome { get; set; }
    public BattedBall? Batted { get; set; }
    public ArcadeResult? Arcade { get; set; }
    public PitchFlight? Flight { get; set; }
    public PitchCall? Call { get; set; }

    /// <summary>La jugada en el campo mientras el motor la rinde; null en el resto.</summary>
    public FieldPlay? Play { get; set; }
}
