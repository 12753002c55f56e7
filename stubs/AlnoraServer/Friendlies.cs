// Stand-in: part of the plain stand-in for the ALNORA game server (README.md). Friendly
// challenges, the lobby and the friendly game itself: the league is generated from a seed with
// LeagueGenerator (the client rebuilds it and checks RosterHash) and played by OnlineGame.
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Sim;
using QualeNix.Util;

namespace Alnora.Server;

public sealed class Lobby
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid HostId { get; init; }
    public required Guid GuestId { get; init; }
    public string? Park;
    public string Hour = "tarde";
    public string HostSide = "local";
    public string? HostTeam, GuestTeam;
    public bool HostReady, GuestReady, Rematch;

    public bool Has(Guid u) => u == HostId || u == GuestId;
    public Guid Other(Guid u) => u == HostId ? GuestId : HostId;
}

public sealed record Challenge(FriendlyChallengeDto Dto, Lobby? Previous);

/// <summary>Un amistoso jugado: quién fue local y con qué sala, para la revancha.</summary>
public sealed record Match(Guid GameId, Guid HomeUser, Guid AwayUser, Lobby Settings);

public sealed class Friendlies
{
    public const double ChallengeSeconds = 30;
    private static readonly string[] Hours = ["dia", "tarde", "noche"];

    private readonly object _gate = new();
    private readonly Dictionary<Guid, Challenge> _challenges = [];
    private readonly Dictionary<Guid, Lobby> _lobbies = [];
    private readonly Dictionary<Guid, Match> _matches = [];
    private readonly Outbox _out;
    private readonly Accounts _accounts;
    private readonly LiveGames _live;

    public Friendlies(Outbox o, Accounts accounts, LiveGames live)
    {
        _out = o; _accounts = accounts; _live = live;
        accounts.Busy = u => live.Busy(u) || InLobby(u);
    }

    public bool InLobby(Guid u) { lock (_gate) return _lobbies.Values.Any(l => l.Has(u)); }

    private FriendlyLobbyDto Dto(Lobby l) => new(l.Id, l.HostId, _accounts.Name(l.HostId), l.GuestId, _accounts.Name(l.GuestId),
        l.Park!, l.Hour, l.HostSide, l.HostTeam!, l.GuestTeam!, l.HostReady, l.GuestReady, l.Rematch);

    private void Tell(Lobby l) => _out.Users([l.HostId, l.GuestId], "LobbyState", Dto(l));

    // ---- retos --------------------------------------------------------------------------------

    public FriendlyChallengeResponse ChallengeFriend(Guid me, Guid other)
    {
        if (me == other) return new("No puedes retarte a ti mismo.", null!);
        if (!_accounts.AreFriends(me, other)) return new("Solo puedes retar a tus amigos.", null!);
        if (!_accounts.Online(other)) return new("Tu amigo no está conectado.", null!);
        if (_accounts.Busy(other)) return new("Tu amigo está jugando ahora.", null!);
        return new(null!, Send(me, other, null));
    }

    public FriendlyChallengeResponse Rematch(Guid me, Guid gameId)
    {
        Match? m;
        lock (_gate) m = _matches.GetValueOrDefault(gameId);
        if (m is null || (m.HomeUser != me && m.AwayUser != me)) return new("Ese partido ya no admite revancha.", null!);
        var other = m.HomeUser == me ? m.AwayUser : m.HomeUser;
        if (!_accounts.Online(other)) return new("Tu rival ya no está conectado.", null!);
        return new(null!, Send(me, other, m.Settings));
    }

    private FriendlyChallengeDto Send(Guid me, Guid other, Lobby? previous)
    {
        var dto = new FriendlyChallengeDto(Guid.NewGuid(), me, _accounts.Name(me), other, _accounts.Name(other), ChallengeSeconds,
            previous != null, previous?.Park, previous?.Hour,
            previous is null ? null : previous.HostId == me ? previous.HostTeam : previous.GuestTeam,
            previous is null ? null : previous.HostId == me ? previous.GuestTeam : previous.HostTeam);
        List<Challenge> replaced;
        lock (_gate)
        {
            // Un reto saliente a la vez: el nuevo sustituye al anterior.
            replaced = _challenges.Values.Where(c => c.Dto.FromUserId == me).ToList();
            foreach (var c in replaced) _challenges.Remove(c.Dto.Id);
            _challenges[dto.Id] = new Challenge(dto, previous);
        }
        foreach (var c in replaced) Closed(c, "Reto retirado.");
        _out.User(other, "ChallengeArrived", dto);
        _ = Expire(dto.Id);
        return dto;
    }

    private async Task Expire(Guid id)
    {
        await Task.Delay(TimeSpan.FromSeconds(ChallengeSeconds));
        Challenge? c;
        lock (_gate) if (!_challenges.Remove(id, out c)) return;
        Closed(c, "El reto caducó.");
    }

    private void Closed(Challenge c, string reason)
        => _out.Users([c.Dto.FromUserId, c.Dto.ToUserId], "ChallengeResult", new FriendlyChallengeResult(c.Dto.Id, false, null, reason));

    public string? Respond(Guid me, Guid id, bool accept)
    {
        Challenge? c;
        Lobby lobby;
        lock (_gate)
        {
            if (!_challenges.TryGetValue(id, out c) || c.Dto.ToUserId != me) return "El reto ya no existe.";
            _challenges.Remove(id);
            if (!accept) { Closed(c, $"{_accounts.Name(me)} rechazó el reto."); return null; }
            if (_lobbies.Values.Any(l => l.Has(c.Dto.FromUserId) || l.Has(me)))
            {
                Closed(c, "Uno de los dos ya está en una sala.");
                return "Uno de los dos ya está en una sala.";
            }
            // La revancha conserva anfitrión, equipos, estadio y hora, y cambia los lados: en «Casa del
            // local» (Park null) el parque pasa al nuevo local.
            var p = c.Previous;
            lobby = p is null
                ? new Lobby { HostId = c.Dto.FromUserId, GuestId = me }
                : new Lobby { HostId = p.HostId, GuestId = p.GuestId, Park = p.Park, Hour = p.Hour,
                              HostSide = p.HostSide == "local" ? "visitante" : "local",
                              HostTeam = p.HostTeam, GuestTeam = p.GuestTeam, Rematch = true };
            _lobbies[lobby.Id] = lobby;
        }
        _out.Users([c.Dto.FromUserId, me], "ChallengeResult", new FriendlyChallengeResult(id, true, lobby.Id, null));
        Tell(lobby);
        return null;
    }

    public string? Cancel(Guid me)
    {
        List<Challenge> mine;
        lock (_gate)
        {
            mine = _challenges.Values.Where(c => c.Dto.FromUserId == me).ToList();
            foreach (var c in mine) _challenges.Remove(c.Dto.Id);
        }
        if (mine.Count == 0) return "No tienes ningún reto pendiente.";
        foreach (var c in mine) Closed(c, $"{_accounts.Name(me)} retiró el reto.");
        return null;
    }

    // ---- la sala ------------------------------------------------------------------------------

    private Lobby? LobbyOf(Guid me) => _lobbies.Values.FirstOrDefault(l => l.Has(me));

    public string? Set(Guid me, string? park, string? hour, string? side)
    {
        lock (_gate)
        {
            if (LobbyOf(me) is not { } l) return "No estás en ninguna sala.";
            if (l.HostId != me) return "Solo el anfitrión elige estadio, hora y lado.";
            if (park is not null && LeagueData.Provinces.All(p => p.Abbr != park)) return "Ese estadio no existe.";
            if (hour is not null && !Hours.Contains(hour)) return "Hora no válida.";
            if (side is not null && side is not ("local" or "visitante")) return "Lado no válido.";
            l.Park = park;
            if (hour is not null) l.Hour = hour;
            if (side is not null) l.HostSide = side;
            l.HostReady = l.GuestReady = false;
            Tell(l);
            return null;
        }
    }

    public string? PickTeam(Guid me, string? team)
    {
        team = (team ?? "").Trim().ToUpperInvariant();
        lock (_gate)
        {
            if (LobbyOf(me) is not { } l) return "No estás en ninguna sala.";
            if (LeagueData.Provinces.All(p => p.Abbr != team)) return "Ese equipo no existe.";
            var host = l.HostId == me;
            if ((host ? l.GuestTeam : l.HostTeam) == team) return "Tu rival ya eligió ese equipo.";
            if (host) { l.HostTeam = team; l.HostReady = false; } else { l.GuestTeam = team; l.GuestReady = false; }
            Tell(l);
            return null;
        }
    }

    public string? Ready(Guid me, bool ready)
    {
        lock (_gate)
        {
            if (LobbyOf(me) is not { } l) return "No estás en ninguna sala.";
            var host = l.HostId == me;
            if (ready && (host ? l.HostTeam : l.GuestTeam) is null) return "Elige tu equipo primero.";
            if (host) l.HostReady = ready; else l.GuestReady = ready;
            Tell(l);
            if (l.HostReady && l.GuestReady) Start(l);
            return null;
        }
    }

    public string? Leave(Guid me)
    {
        lock (_gate)
        {
            if (LobbyOf(me) is not { } l) return null;
            _lobbies.Remove(l.Id);
            _out.Users([l.HostId, l.GuestId], "LobbyClosed", new FriendlyLobbyClosed(l.Id, $"{_accounts.Name(me)} dejó la sala."));
            return null;
        }
    }

    /// <summary>Los dos listos: la liga sale de una semilla, como en el cliente, y el juego lo
    /// lleva OnlineGame con los dos humanos.</summary>
    private void Start(Lobby l)
    {
        _lobbies.Remove(l.Id);
        var seed = (ulong)Random.Shared.NextInt64();
        var now = DateTime.Now;
        var year = now.Month >= 9 ? now.Year : now.Year - 1;
        var league = LeagueGenerator.Create(new Rng(seed), year);
        var hostHome = l.HostSide == "local";
        Guid homeUser = hostHome ? l.HostId : l.GuestId, awayUser = hostHome ? l.GuestId : l.HostId;
        string home = (hostHome ? l.HostTeam : l.GuestTeam)!, away = (hostHome ? l.GuestTeam : l.HostTeam)!;
        int homeId = league.Teams.First(t => t.Abbr == home).Id, awayId = league.Teams.First(t => t.Abbr == away).Id;
        var g = new ScheduledGame { Id = 1, Jornada = 1, HomeId = homeId, AwayId = awayId, Phase = GamePhase.Regular };
        var rng = new Rng(seed + 1);
        var game = new OnlineGame(Guid.Empty, g, Career.SeasonNumberFor(year), new GameSimulator(league, rng), rng,
            [homeId, awayId], [], LiveGames.Now);
        _live.Add(game, new object(), null, new() { [homeId] = homeUser, [awayId] = awayUser });
        _matches[game.Id] = new Match(game.Id, homeUser, awayUser, l);
        game.Over += r =>
        {
            _accounts.Record(homeUser, r.Home.Runs > r.Away.Runs);
            _accounts.Record(awayUser, r.Away.Runs > r.Home.Runs);
            _out.Users([homeUser, awayUser], "FriendlyEnded", new FriendlyEndedDto(game.Id, r.Away.Runs, r.Home.Runs));
        };
        _out.Users([homeUser, awayUser], "FriendlyStart", new FriendlyStartDto(game.Id, l.Id, seed, year,
            RosterHash.Of(league, awayId, homeId), l.Park ?? home, l.Hour, homeId, awayId, home, away, homeUser, awayUser,
            _accounts.Name(homeUser), _accounts.Name(awayUser)));
    }

    /// <summary>Se fue la última conexión: su reto y su sala se cierran.</summary>
    public void Gone(Guid me)
    {
        Cancel(me);
        Leave(me);
    }
}
