// Stand-in: part of the plain stand-in for the ALNORA game server (README.md). Hosts the live
// games: each is a QualeNix OnlineGame, ticked every 50 ms under its lock, whose output goes out
// on the hub as "Live" + method.
using System.Collections.Concurrent;
using System.Diagnostics;
using QualeNix.Online;

namespace Alnora.Server;

public sealed class LiveHost
{
    public required OnlineGame Game { get; init; }
    /// <summary>El candado del juego: el de su liga (comparte la carrera) o uno propio.</summary>
    public required object Gate { get; init; }
    public League? League { get; init; }
    /// <summary>Equipo → usuario que lo dirige; el que no está lo lleva la IA.</summary>
    public required Dictionary<int, Guid> Directors { get; init; }
    public bool Started;
    /// <summary>Conexión → equipo de las que están dentro del juego.</summary>
    public readonly Dictionary<string, int> Connections = [];
}

public sealed class LiveGames : BackgroundService
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>Reloj monótono en segundos para OnlineGame.</summary>
    public static double Now() => Clock.Elapsed.TotalSeconds;

    private readonly ConcurrentDictionary<Guid, LiveHost> _hosts = new();
    /// <summary>Liga → conexiones del hub que la tienen abierta (y de qué usuario).</summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, Guid>> _watch = new();
    private readonly Outbox _out;
    private readonly Accounts _accounts;
    private readonly ILogger<LiveGames> _log;

    public LiveGames(Outbox o, Accounts accounts, ILogger<LiveGames> log)
    {
        _out = o; _accounts = accounts; _log = log;
    }

    public LiveHost Add(OnlineGame game, object gate, League? league, Dictionary<int, Guid> directors)
    {
        var host = new LiveHost { Game = game, Gate = gate, League = league, Directors = directors };
        game.Out += o => Route(host, o);
        _hosts[game.Id] = host;
        return host;
    }

    /// <summary>Lo que emite el juego: a un equipo, a quien lo dirige; sin equipo, a todos los que
    /// están dentro.</summary>
    private void Route(LiveHost h, NetOut o)
    {
        var method = "Live" + o.Method;
        if (o.Team is int t) { if (h.Directors.TryGetValue(t, out var u)) _out.User(u, method, h.Game.Id, o.Payload); }
        else _out.Group(Outbox.GameGroup(h.Game.Id), method, h.Game.Id, o.Payload);
        if (h.League is { } l && o.Method is "Result" or "Status")
            _out.Group(Outbox.LeagueGroup(l.Id), "LiveGames", l.Id, Summaries(l));
    }

    public LiveHost? Get(Guid id) => _hosts.GetValueOrDefault(id);

    public LiveHost? Running(Guid league, int gameId)
        => _hosts.Values.FirstOrDefault(h => h.League?.Id == league && h.Game.Game.Id == gameId && !h.Game.Finished);

    public List<LiveGameDto> Summaries(League l)
        => _hosts.Values.Where(h => h.League == l).Select(h => h.Game.Summary(l.Abbr)).ToList();

    public NetGameInfo Info(LiveHost h)
    {
        var g = h.Game.Game;
        string? Director(int team) => h.Directors.TryGetValue(team, out var u) ? _accounts.Name(u) : null;
        return new NetGameInfo(h.Game.Id, h.League?.Id ?? Guid.Empty, g.Id, g.Jornada, g.HomeId, g.AwayId,
            Director(g.HomeId)!, Director(g.AwayId)!);
    }

    /// <summary>La liga avanza: la IA termina lo que sigue en juego y los juegos del día se van
    /// (uno al que nadie entró no ha empezado: lo juega la jornada).</summary>
    public void FinishLeague(League l)
    {
        foreach (var h in _hosts.Values.Where(h => h.League == l).ToList())
        {
            if (h.Started && !h.Game.Finished) h.Game.FinishWithAi();
            _hosts.TryRemove(h.Game.Id, out _);
        }
    }

    /// <summary>Dirige un equipo en un juego en curso y juega ahora.</summary>
    public bool Busy(Guid user) => _hosts.Values.Any(h =>
    {
        if (!h.Directors.ContainsValue(user)) return false;
        lock (h.Gate) return !h.Game.Finished && h.Directors.Any(d => d.Value == user && h.Game.IsPresent(d.Key));
    });

    // ---- dentro del juego -------------------------------------------------------------------

    /// <summary>Entra (o vuelve) al juego: el primero lo arranca; quien vuelve recibe el turno.</summary>
    public NetGameInfo? Join(Guid id, Guid user, string conn)
    {
        if (Get(id) is not { } h || h.Game.Finished) return null;
        lock (h.Gate)
        {
            var team = h.Directors.FirstOrDefault(d => d.Value == user);
            if (team.Value != user) return null;
            h.Connections[conn] = team.Key;
            h.Game.Join(team.Key);
            if (!h.Started) { h.Started = true; h.Game.Start(); }
            else if (h.Game.CurrentPa() is { } pa) _out.Client(conn, "LivePa", id, pa);
        }
        return Info(h);
    }

    public void Leave(Guid id, string conn)
    {
        if (Get(id) is not { } h) return;
        lock (h.Gate) LeaveCore(h, conn);
    }

    private static void LeaveCore(LiveHost h, string conn)
    {
        if (!h.Connections.Remove(conn, out var team)) return;
        // Con otra ventana del mismo equipo dentro, sigue presente.
        if (!h.Connections.ContainsValue(team)) h.Game.Leave(team);
    }

    /// <summary>Una entrada de un jugador al juego: lo resuelve OnlineGame con el equipo que dirige.</summary>
    public string? Act(Guid id, Guid user, Func<OnlineGame, int, string?> f)
    {
        if (Get(id) is not { } h) return "El juego ya no está en curso.";
        var team = h.Directors.FirstOrDefault(d => d.Value == user);
        if (team.Value != user) return "No juegas en este juego.";
        lock (h.Gate) return f(h.Game, team.Key);
    }

    // ---- la liga abierta en el hub ----------------------------------------------------------

    public void Watch(Guid league, string conn, Guid user) => _watch.GetOrAdd(league, _ => new())[conn] = user;
    public void Unwatch(Guid league, string conn) { if (_watch.TryGetValue(league, out var w)) w.TryRemove(conn, out _); }
    public bool InLeague(Guid league, Guid user) => _watch.TryGetValue(league, out var w) && w.Values.Contains(user);

    public void Disconnected(string conn)
    {
        foreach (var w in _watch.Values) w.TryRemove(conn, out _);
        foreach (var h in _hosts.Values)
            lock (h.Gate) LeaveCore(h, conn);
    }

    // ---- el reloj ---------------------------------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        while (await timer.WaitForNextTickAsync(stop))
        {
            foreach (var h in _hosts.Values)
            {
                // Los amistosos terminados se van cuando ya no queda nadie dentro.
                if (h.League is null && h.Game.Finished && h.Connections.Count == 0) { _hosts.TryRemove(h.Game.Id, out _); continue; }
                if (!h.Started || h.Game.Finished) continue;
                try { lock (h.Gate) h.Game.Tick(); }
                catch (Exception e) { _log.LogError(e, "juego en vivo {Id}", h.Game.Id); }
            }
        }
    }
}
