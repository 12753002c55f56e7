using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Util;

namespace QualeNix.Sim;

/// <summary>
/// Juego en vivo fuera de línea: uno o dos humanos (asiento caliente) en este dispositivo. Lleva el
/// iterador de <see cref="GameSimulator.RunLive(ScheduledGame, int, IEnumerable{int})"/> como
/// <see cref="OnlineGame"/> lo lleva en línea: <see cref="Current"/> es la petición en curso; se
/// lanza (<see cref="Throw"/>), se batea (<see cref="Resolve"/>) o se elige una acción y
/// <see cref="Submit"/> la entrega y avanza hasta la próxima petición, la jugada en el campo o el final.
/// </summary>
public sealed class LiveGame
{
    private readonly GameSimulator _sim;
    private readonly Rng _rng;
    private readonly IEnumerator<PaRequest> _it;
    private readonly List<int> _humans;

    public ScheduledGame Game { get; }
    /// <summary>El equipo del humano; en asiento caliente, el primero de los dos.</summary>
    public int UserTeamId { get; }
    /// <summary>Dos humanos en el mismo dispositivo.</summary>
    public bool HotSeat => _humans.Count > 1;
    /// <summary>La petición en curso; null cuando el juego terminó.</summary>
    public PaRequest? Current { get; private set; }
    public bool Finished { get; private set; }
    public GameResult? Result { get; private set; }

    public LiveGame(League league, Rng rng, SimEnvironment env, ScheduledGame game, int season, int userTeamId,
        HashSet<int>? topTeams, int year, Func<int, int, bool>? rivalGame = null, string? parkOverride = null)
        : this(league, rng, env, game, season, new[] { userTeamId }, topTeams, year, rivalGame, parkOverride) { }

    /// <summary>Con varios equipos humanos (asiento caliente): todos se dirigen desde aquí.</summary>
    public LiveGame(League league, Rng rng, SimEnvironment env, ScheduledGame game, int season,
        IEnumerable<int> humanTeams, HashSet<int>? topTeams, int year, Func<int, int, bool>? rivalGame = null,
        string? parkOverride = null)
    {
        Game = game; _rng = rng;
        _humans = humanTeams.Distinct().ToList();
        UserTeamId = _humans[0];
        _sim = new GameSimulator(league, rng, env)
        {
            TopTeams = topTeams ?? [], Year = year, RivalGame = rivalGame, ParkAbbr = parkOverride,
        };
        _it = _sim.RunLive(game, season, _humans).GetEnumerator();
        // El juego arranca parado en la primera petición.
        Advance();
    }

    /// <summary>Jugador del asiento caliente que dirige al equipo: 1 el visitante, 2 el local; 0 fuera
    /// del asiento caliente.</summary>
    public int HotSeatPlayer(int teamId) =>
        !HotSeat ? 0 : teamId == Game.AwayId ? 1 : teamId == Game.HomeId ? 2 : 0;

    /// <summary>Lanza el pitcheo de la petición en curso; null = lo elige la computadora.</summary>
    public PitchFlight Throw(PitchCall? call) => ArcadeDuel.ThrowFor(Now(), call, _rng);

    /// <summary>Resuelve el turno con el swing dado; null = batea la computadora. Sin lanzamiento
    /// previo, la computadora lanza.</summary>
    public ArcadeResult Resolve(SwingInput? swing) => ArcadeDuel.ResolveFor(Now(), swing, _rng);

    /// <summary>Entrega la respuesta de la petición en curso y avanza. Devuelve el reporte de lo resuelto.</summary>
    public PlayReport? Submit()
    {
        Advance();
        return _sim.LastReport;
    }

    /// <summary>La computadora juega el resto: a lo sumo <paramref name="maxSteps"/> peticiones.
    /// Devuelve las que entregó.</summary>
    public int SimulateRest(int maxSteps)
    {
        _sim.HandToAi();
        int steps = 0;
        for (; Current is { } r && steps < maxSteps; steps++)
        {
            // Una jugada a medias la termina la IA, fildeadores manuales incluidos; un turno se
            // deja entero a la computadora.
            if (r.Play != null) ManualFieldAi.RunToEnd(r.Play);
            else
            {
                r.Action = PaAction.Pitch;
                r.Outcome = null; r.Batted = null; r.Flight = null; r.Arcade = null; r.Call = null;
            }
            Advance();
        }
        return steps;
    }

    private PaRequest Now() => Current ?? throw new InvalidOperationException("El juego ya terminó.");

    private void Advance()
    {
        if (_it.MoveNext()) { Current = _it.Current; return; }
        Current = null;
        Finished = true;
        Result = _sim.LastResult;
    }
}
