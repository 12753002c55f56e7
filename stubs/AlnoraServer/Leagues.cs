// Stand-in: part of the plain stand-in for the ALNORA game server (README.md). The leagues live
// in memory; each one's career is a real QualeNix career saved in its own SQLite file, and every
// change goes through the core: CareerCommand, LeagueAdvance, OnlineGame, Career.RecordOnline.
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Persistence;
using QualeNix.Season;
using QualeNix.Util;

namespace Alnora.Server;

/// <summary>Una liga en línea. Todo lo que toca su carrera va bajo <c>lock (league)</c>.</summary>
public sealed class League
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Name { get; init; }
    public required string Code { get; init; }
    public required Guid CommissionerId { get; init; }
    public required Career Career { get; init; }
    public required string DbPath { get; init; }
    public int Version { get; set; } = 1;
    /// <summary>Usuario → abreviatura de su equipo, en orden de entrada.</summary>
    public readonly Dictionary<Guid, string> Members = [];
    public readonly HashSet<int> Ready = [];
    public LiveDraft? Draft;

    public int TeamId(string abbr) => Career.League.Teams.First(t => t.Abbr == abbr).Id;
    public string Abbr(int teamId) => Career.League.Team(teamId).Abbr;
    public int? TeamOf(Guid user) => Members.TryGetValue(user, out var a) ? TeamId(a) : null;
    public Guid? UserOf(int teamId)
    {
        var abbr = Abbr(teamId);
        foreach (var m in Members) if (m.Value == abbr) return m.Key;
        return null;
    }
    public List<string> FreeTeams() => LeagueData.Provinces.Select(p => p.Abbr).Where(a => !Members.ContainsValue(a)).ToList();

    /// <summary>Guarda la carrera y sube la versión de la liga.</summary>
    public int Saved()
    {
        Career.Store.Save(Career);
        return ++Version;
    }
}

public sealed class LiveDraft
{
    public readonly CancellationTokenSource Stop = new();
    public TaskCompletionSource Picked = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed record LeagueInvite(Guid Id, Guid LeagueId, Guid From, Guid To);
public sealed record PendingGame(GameInviteDto Dto, Guid From, Guid To, Guid LeagueId);

public sealed class Leagues
{
    private readonly Dictionary<Guid, League> _leagues = [];
    private readonly List<LeagueInvite> _invites = [];
    private readonly Dictionary<Guid, PendingGame> _games = [];
    private readonly object _gate = new();
    private readonly Outbox _out;
    private readonly Accounts _accounts;
    private readonly LiveGames _live;
    private readonly string _dir;

    /// <summary>Segundos de una invitación a jugar en vivo y de un turno humano del draft.</summary>
    public const double InviteSeconds = 60, PickSeconds = 60, AiPickSeconds = 1.5;

    public Leagues(Outbox o, Accounts accounts, LiveGames live)
    {
        _out = o; _accounts = accounts; _live = live;
        // Las ligas viven en memoria: las bases de una ejecución anterior ya no son de nadie.
        _dir = Data.Sub("leagues");
        foreach (var f in Directory.GetFiles(_dir)) File.Delete(f);
        accounts.LeagueCount = u => Mine(u).Count;
        accounts.CoMembers = u => Mine(u).SelectMany(l => { lock (l) return l.Members.Keys.ToList(); });
    }

    public List<League> Mine(Guid user)
    {
        List<League> all;
        lock (_gate) all = [.. _leagues.Values];
        return all.Where(l => { lock (l) return l.Members.ContainsKey(user); }).ToList();
    }

    public League? Find(Guid id) { lock (_gate) return _leagues.GetValueOrDefault(id); }

    private static string Group(League l) => Outbox.LeagueGroup(l.Id);

    // ---- crear, unirse, invitar -------------------------------------------------------------

    public (Guid? Id, string? Error) Create(Guid me, CreateLeagueRequest r)
    {
        var name = (r.Name ?? "").Trim();
        var team = (r.Team ?? "").Trim().ToUpperInvariant();
        if (name.Length is < 3 or > 40) return (null, "El nombre de la liga lleva de 3 a 40 caracteres.");
        if (LeagueData.Provinces.All(p => p.Abbr != team)) return (null, "Ese equipo no existe.");
        var now = DateTime.Now;
        // Temporada como la del juego: desde septiembre, la del año en curso.
        var career = Career.New(name, team, now.Month >= 9 ? now.Year : now.Year - 1, (ulong)Random.Shared.NextInt64());
        career.State.Online = true;
        career.State.CommissionerTeamId = career.State.UserTeamId;
        career.AddHuman(career.State.UserTeamId);
        string code;
        lock (_gate)
            do code = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());
            while (_leagues.Values.Any(l => l.Code == code));
        var id = Guid.NewGuid();
        var path = Path.Combine(_dir, id.ToString("N") + ".db");
        career.Store = SqliteCareerStore.Open(path);
        var league = new League { Name = name, Code = code, CommissionerId = me, Career = career, DbPath = path };
        league.Members[me] = team;
        career.Store.Save(career);
        lock (_gate) _leagues[league.Id] = league;
        return (league.Id, null);
    }

    public List<LeagueSummary> List(Guid me) => Mine(me).Select(l =>
    {
        lock (l)
            return new LeagueSummary(l.Id, l.Name, l.Members[me], l.CommissionerId == me, l.Career.State.Phase.ToString(),
                l.Career.State.Jornada, l.Members.Count, l.Ready.Count, l.Version);
    }).ToList();

    public LeagueDetail Detail(League l)
    {
        lock (l)
        {
            List<string> invited;
            lock (_gate) invited = _invites.Where(i => i.LeagueId == l.Id).Select(i => _accounts.Name(i.To)).ToList();
            return new LeagueDetail(l.Id, l.Name, l.Code, l.CommissionerId, l.Version, l.Career.State.Phase.ToString(),
                l.Career.State.Jornada,
                l.Members.Select(m =>
                {
                    var t = l.TeamId(m.Value);
                    return new MemberDto(m.Key, _accounts.Name(m.Key), m.Value, m.Key == l.CommissionerId, l.Ready.Contains(t),
                        _accounts.Online(m.Key), l.Career.IssuesOf(t));
                }).ToList(),
                l.FreeTeams(), invited, _live.Summaries(l));
        }
    }

    public LeaguePreview? Preview(string code)
    {
        League? l;
        lock (_gate) l = _leagues.Values.FirstOrDefault(x => x.Code.Equals((code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (l is null) return null;
        lock (l) return new LeaguePreview(l.Id, l.Name, l.Members.Count, l.FreeTeams());
    }

    public string? JoinByCode(Guid me, JoinRequest r)
    {
        League? l;
        lock (_gate) l = _leagues.Values.FirstOrDefault(x => x.Code.Equals((r.Code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        return l is null ? "No hay ninguna liga con ese código." : Join(me, l, r.Team);
    }

    private string? Join(Guid me, League l, string? team)
    {
        team = (team ?? "").Trim().ToUpperInvariant();
        lock (l)
        {
            if (l.Members.ContainsKey(me)) return "Ya estás en esta liga.";
            if (l.Members.Count >= 16) return "La liga está llena.";
            if (LeagueData.Provinces.All(p => p.Abbr != team)) return "Ese equipo no existe.";
            if (l.Members.ContainsValue(team)) return "Ese equipo ya tiene GM.";
            l.Members[me] = team;
            var t = l.TeamId(team);
            l.Career.AddHuman(t);
            l.Career.Welcome(t);
            var v = l.Saved();
            lock (_gate) _invites.RemoveAll(i => i.LeagueId == l.Id && i.To == me);
            _out.Group(Group(l), "MembersChanged", l.Id, v);
            _out.User(me, "InvitesChanged");
        }
        return null;
    }

    public string? Invite(Guid me, League l, string username)
    {
        var to = _accounts.ByName(username ?? "");
        if (to is null) return "No hay ningún usuario con ese nombre.";
        lock (l)
        {
            if (!l.Members.ContainsKey(me)) return "No eres miembro de esta liga.";
            if (l.Members.ContainsKey(to.Id)) return "Ya está en la liga.";
            if (l.Members.Count >= 16) return "La liga está llena.";
            lock (_gate)
            {
                if (_invites.Any(i => i.LeagueId == l.Id && i.To == to.Id)) return "Ya tiene una invitación a esta liga.";
                _invites.Add(new LeagueInvite(Guid.NewGuid(), l.Id, me, to.Id));
            }
        }
        _out.User(to.Id, "InvitesChanged");
        return null;
    }

    public List<InviteDto> Invites(Guid me)
    {
        List<LeagueInvite> mine;
        lock (_gate) mine = _invites.Where(i => i.To == me).ToList();
        return mine.Select(i => (i, l: Find(i.LeagueId))).Where(x => x.l != null).Select(x =>
        {
            lock (x.l!)
                return new InviteDto(x.i.Id, x.l.Id, x.l.Name, _accounts.Name(x.i.From), x.l.Members.Count,
                    x.l.Career.State.Phase.ToString(), x.l.Career.State.Jornada, x.l.FreeTeams());
        }).ToList();
    }

    public (Guid? League, string? Error) Answer(Guid me, Guid inviteId, bool accept, string? team)
    {
        LeagueInvite? i;
        lock (_gate) i = _invites.FirstOrDefault(x => x.Id == inviteId && x.To == me);
        if (i is null || Find(i.LeagueId) is not { } l) return (null, "Esa invitación ya no existe.");
        if (accept) return Join(me, l, team) is { } e ? (null, e) : (l.Id, null);
        lock (_gate) _invites.Remove(i);
        _out.User(me, "InvitesChanged");
        lock (l) _out.Group(Group(l), "MembersChanged", l.Id, l.Version);
        return (l.Id, null);
    }

    // ---- la carrera: copia, hoy, comandos, listo, avance, plazas ---------------------------

    /// <summary>La base SQLite completa de la liga, sin las ofertas de staff de otros equipos,
    /// comprimida con gzip.</summary>
    public (byte[] Gzip, int Version) Snapshot(League l, Guid me)
    {
        var tmp = Path.Combine(Data.Sub("tmp"), Guid.NewGuid().ToString("N") + ".db");
        int version, viewer;
        lock (l)
        {
            version = l.Version;
            viewer = l.TeamOf(me)!.Value;
            using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = l.DbPath, Pooling = false }.ToString());
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "VACUUM INTO $file";
            cmd.Parameters.AddWithValue("$file", tmp);
            cmd.ExecuteNonQuery();
        }
        try
        {
            StaffOnline.ScrubOffers(tmp, viewer);
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            using (var f = File.OpenRead(tmp)) f.CopyTo(gz);
            return (ms.ToArray(), version);
        }
        finally
        {
            foreach (var f in new[] { tmp, tmp + "-wal", tmp + "-shm" }) if (File.Exists(f)) File.Delete(f);
        }
    }

    /// <summary>El juego de hoy del equipo, jugado o no (null: hoy no juega).</summary>
    private static ScheduledGame? TodayGame(League l, int team)
    {
        var c = l.Career;
        if (c.State.Phase is not (SeasonPhase.Regular or SeasonPhase.Playoffs)) return null;
        ScheduledGame? g;
        using (c.ActAs(team)) g = c.UserGameToday();
        return g ?? c.State.Schedule.LastOrDefault(x => x.Played && x.Jornada == c.State.Jornada && x.Involves(team));
    }

    public TodayGameDto? Today(League l, Guid me)
    {
        lock (l)
        {
            var team = l.TeamOf(me)!.Value;
            if (TodayGame(l, team) is not { } g) return null;
            var rival = g.HomeId == team ? g.AwayId : g.HomeId;
            var ru = l.UserOf(rival);
            return new TodayGameDto(g.Id, g.Jornada, l.Abbr(g.HomeId), l.Abbr(g.AwayId), l.Abbr(rival), ru != null,
                ru is { } u ? _accounts.Name(u) : null, ru is { } u2 && _live.InLeague(l.Id, u2),
                _live.Running(l.Id, g.Id)?.Game.Id, g.Played);
        }
    }

    /// <summary>Lee el comando de su JSON y lo aplica a la carrera como el equipo del miembro.</summary>
    public (CommandResponse Response, bool Ok) Command(League l, Guid me, CareerCommand cmd)
    {
        lock (l)
        {
            var team = l.TeamOf(me)!.Value;
            var r = cmd.Apply(l.Career, team);
            if (!r.Ok) return (new CommandResponse(false, r.Error, null, l.Version), false);
            var v = l.Saved();
            _out.Group(Group(l), "CommandApplied", l.Id, v, team);
            return (new CommandResponse(true, null, r.Info, v), true);
        }
    }

    public void SetReady(League l, Guid me, bool ready)
    {
        lock (l)
        {
            var team = l.TeamOf(me)!.Value;
            if (ready) l.Ready.Add(team); else l.Ready.Remove(team);
            _out.Group(Group(l), "ReadyChanged", l.Id, team, ready);
        }
    }

    /// <summary>Avance del comisionado: los juegos en vivo los termina la IA y el resto lo
    /// decide LeagueAdvance.</summary>
    public (AdvanceResponse? Response, string? Error, int Status) Advance(League l, Guid me, string? step)
    {
        if (!Enum.TryParse<AdvanceStep>(step, ignoreCase: true, out var s) || !Enum.IsDefined(s))
            return (null, "Paso de avance no válido.", 400);
        lock (l)
        {
            if (l.CommissionerId != me) return (null, "Solo el comisionado puede avanzar la liga.", 403);
            if (LeagueAdvance.Refusal(l.Career, s) is { } why) return (null, why, 409);
            CloseDraft(l);
            DropGameInvites(l, "La liga avanzó.");
            _live.FinishLeague(l);
            var rep = LeagueAdvance.Run(l.Career, s);
            l.Ready.Clear();
            var v = l.Saved();
            _out.Group(Group(l), "LiveGames", l.Id, new List<LiveGameDto>());
            _out.Group(Group(l), "Advanced", l.Id, v, rep.Phase.ToString(), rep.Jornada);
            return (new AdvanceResponse(v, rep.Phase.ToString(), rep.Jornada, rep.Games,
                rep.Fixed.ToDictionary(kv => l.Abbr(kv.Key), kv => kv.Value)), null, 200);
        }
    }

    /// <summary>La plaza vuelve a la IA y su GM sale de la liga.</summary>
    public string? Reopen(League l, Guid me, string abbr)
    {
        lock (l)
        {
            if (l.CommissionerId != me) return "Solo el comisionado puede reabrir una plaza.";
            var user = l.Members.FirstOrDefault(m => m.Value == abbr.ToUpperInvariant()).Key;
            if (user == Guid.Empty) return "Ese equipo no tiene GM.";
            if (user == me) return "No puedes reabrir tu propia plaza.";
            var team = l.TeamId(l.Members[user]);
            l.Members.Remove(user);
            l.Ready.Remove(team);
            l.Career.RemoveHuman(team);
            var v = l.Saved();
            _out.Group(Group(l), "MembersChanged", l.Id, v);
        }
        return null;
    }

    // ---- jugar hoy en vivo -----------------------------------------------------------------

    public PlayTodayResult PlayToday(Guid me, Guid leagueId)
    {
        if (Find(leagueId) is not { } l) return new PlayTodayResult("Esa liga no existe.", null, null);
        lock (l)
        {
            if (l.TeamOf(me) is not int team) return new PlayTodayResult("No eres miembro de esta liga.", null, null);
            if (TodayGame(l, team) is not { Played: false } g) return new PlayTodayResult("Hoy no tienes juego por jugar.", null, null);
            if (_live.Running(l.Id, g.Id) is { } running) return new PlayTodayResult(null, _live.Info(running), null);
            var rival = g.HomeId == team ? g.AwayId : g.HomeId;
            if (l.UserOf(rival) is not { } ru)
                return new PlayTodayResult(null, _live.Info(StartGame(l, g)), null);
            lock (_gate)
            {
                // Si el rival ya me invitó a este juego, pedirlo es aceptar.
                if (_games.Values.FirstOrDefault(p => p.LeagueId == l.Id && p.Dto.GameId == g.Id) is { } p)
                {
                    if (p.From == me) return new PlayTodayResult(null, null, p.Dto with { Seconds = InviteSeconds });
                    _games.Remove(p.Dto.Id);
                    var host = StartGame(l, g);
                    _out.Users([p.From, p.To], "GameInviteResult", new GameInviteResult(p.Dto.Id, true, host.Game.Id, null));
                    return new PlayTodayResult(null, _live.Info(host), null);
                }
                if (!_live.InLeague(l.Id, ru)) return new PlayTodayResult("Tu rival no está ahora en la liga.", null, null);
                var dto = new GameInviteDto(Guid.NewGuid(), l.Id, g.Id, _accounts.Name(me), l.Abbr(team), l.Abbr(rival), g.Jornada, InviteSeconds);
                _games[dto.Id] = new PendingGame(dto, me, ru, l.Id);
                _out.User(ru, "GameInvite", dto);
                _ = ExpireGameInvite(dto.Id);
                return new PlayTodayResult(null, null, dto);
            }
        }
    }

    private async Task ExpireGameInvite(Guid id)
    {
        await Task.Delay(TimeSpan.FromSeconds(InviteSeconds));
        PendingGame? p;
        lock (_gate) { if (!_games.Remove(id, out p)) return; }
        _out.Users([p.From, p.To], "GameInviteResult", new GameInviteResult(id, false, null, "La invitación caducó."));
    }

    public string? RespondGameInvite(Guid me, Guid inviteId, bool accept)
    {
        PendingGame? p;
        lock (_gate) { if (!_games.TryGetValue(inviteId, out p) || p.To != me) return "Esa invitación ya no está pendiente."; _games.Remove(inviteId); }
        if (!accept)
        {
            _out.Users([p.From, p.To], "GameInviteResult", new GameInviteResult(inviteId, false, null, $"{_accounts.Name(me)} no puede jugar ahora."));
            return null;
        }
        if (Find(p.LeagueId) is not { } l) return "Esa liga ya no existe.";
        lock (l)
        {
            var team = l.TeamOf(me);
            if (team is null || TodayGame(l, team.Value) is not { Played: false } g || g.Id != p.Dto.GameId)
            {
                _out.Users([p.From, p.To], "GameInviteResult", new GameInviteResult(inviteId, false, null, "Ese juego ya no se puede jugar."));
                return "Ese juego ya no se puede jugar.";
            }
            var host = _live.Running(l.Id, g.Id) ?? StartGame(l, g);
            _out.Users([p.From, p.To], "GameInviteResult", new GameInviteResult(inviteId, true, host.Game.Id, null));
        }
        return null;
    }

    public string? CancelGameInvite(Guid me, Guid inviteId)
    {
        PendingGame? p;
        lock (_gate) { if (!_games.TryGetValue(inviteId, out p) || p.From != me) return "Esa invitación ya no está pendiente."; _games.Remove(inviteId); }
        _out.Users([p.From, p.To], "GameInviteResult", new GameInviteResult(inviteId, false, null, "Invitación cancelada."));
        return null;
    }

    private void DropGameInvites(League l, string reason)
    {
        List<PendingGame> gone;
        lock (_gate) { gone = _games.Values.Where(p => p.LeagueId == l.Id).ToList(); foreach (var p in gone) _games.Remove(p.Dto.Id); }
        foreach (var p in gone) _out.Users([p.From, p.To], "GameInviteResult", new GameInviteResult(p.Dto.Id, false, null, reason));
    }

    /// <summary>Un juego de la liga en vivo: OnlineGame con el simulador de la carrera. Al terminar,
    /// Career.RecordOnline lo apunta si sigue siendo el de hoy.</summary>
    private LiveHost StartGame(League l, ScheduledGame g)
    {
        var c = l.Career;
        var rng = new Rng((ulong)Random.Shared.NextInt64());
        var directors = new[] { g.HomeId, g.AwayId }.Where(t => l.UserOf(t) != null).ToDictionary(t => t, t => l.UserOf(t)!.Value);
        var game = new OnlineGame(l.Id, g, c.State.SeasonNumber, c.NewSimulator(rng), rng, directors.Keys, [], LiveGames.Now);
        var host = _live.Add(game, l, l, directors);
        game.Over += r =>
        {
            // Llega dentro del candado de la liga (el reloj del juego lo toma).
            if (c.RecordOnline(r))
            {
                var v = l.Saved();
                _out.Group(Group(l), "LiveEnded", l.Id, v, g.Id);
            }
            _out.Group(Group(l), "LiveGames", l.Id, _live.Summaries(l));
        };
        _out.Group(Group(l), "LiveGames", l.Id, _live.Summaries(l));
        return host;
    }

    // ---- draft en vivo ---------------------------------------------------------------------

    public string? OpenLiveDraft(Guid me, Guid leagueId)
    {
        if (Find(leagueId) is not { } l) return "Esa liga no existe.";
        LiveDraft d;
        lock (l)
        {
            if (l.CommissionerId != me) return "Solo el comisionado abre el draft en vivo.";
            if (l.Career.State.Phase != SeasonPhase.Draft || l.Career.State.Draft is not { Done: false }) return "No hay draft por elegir.";
            if (l.Draft != null) return "El draft en vivo ya está abierto.";
            l.Draft = d = new LiveDraft();
        }
        _ = Task.Run(() => DraftLoop(l, d));
        return null;
    }

    /// <summary>El reloj del draft: el turno de un GM conectado al hub espera su elección; al vencer,
    /// o en un turno de la IA o de un GM ausente, elige la IA (con la lista del GM, si la dejó).</summary>
    private async Task DraftLoop(League l, LiveDraft d)
    {
        while (!d.Stop.IsCancellationRequested)
        {
            Task picked;
            double seconds;
            int number;
            lock (l)
            {
                if (l.Draft != d) return;
                var st = l.Career.State.Draft;
                if (l.Career.State.Phase != SeasonPhase.Draft || st is not { Done: false })
                {
                    l.Draft = null;
                    _out.Group(Group(l), "DraftDone", l.Id, l.Version);
                    return;
                }
                var team = st.OnTheClock!.Value;
                var user = l.UserOf(team);
                var human = user is { } h && _accounts.Online(h);
                seconds = human ? PickSeconds : AiPickSeconds;
                number = st.Picks.Count + 1;
                d.Picked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                picked = d.Picked.Task;
                _out.Group(Group(l), "DraftClock", l.Id,
                    new DraftClockDto(number, team, l.Abbr(team), seconds, human, user is { } u ? _accounts.Name(u) : null));
            }
            try { await Task.WhenAny(picked, Task.Delay(TimeSpan.FromSeconds(seconds), d.Stop.Token)); }
            catch (OperationCanceledException) { return; }
            lock (l)
            {
                if (l.Draft != d || picked.IsCompleted) continue;
                if (l.Career.State.Draft is { Done: false } st && st.Picks.Count + 1 == number && l.Career.DraftAutoPick() is { } p)
                {
                    var v = l.Saved();
                    _out.Group(Group(l), "DraftPick", l.Id, new DraftPickDto(number, p.TeamId, p.PlayerId, true, v));
                }
            }
        }
    }

    public string? DraftPick(Guid me, Guid leagueId, int playerId)
    {
        if (Find(leagueId) is not { } l) return "Esa liga no existe.";
        lock (l)
        {
            if (l.TeamOf(me) is not int team) return "No eres miembro de esta liga.";
            if (l.Draft is not { } d) return "El draft en vivo no está abierto.";
            if (l.Career.DraftPickFor(team, playerId) is { } e) return e;
            var v = l.Saved();
            _out.Group(Group(l), "DraftPick", l.Id, new DraftPickDto(l.Career.State.Draft!.Picks.Count, team, playerId, false, v));
            d.Picked.TrySetResult();
            return null;
        }
    }

    private void CloseDraft(League l)
    {
        if (l.Draft is not { } d) return;
        l.Draft = null;
        d.Stop.Cancel();
        _out.Group(Group(l), "DraftClosed", l.Id);
    }
}
